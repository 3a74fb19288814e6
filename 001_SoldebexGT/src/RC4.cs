/*
 * Implements RC4 stream encryption of UTF-16 strings with the 16-byte PwdSoldebex password. Each
 * public method builds a fresh key schedule with RC4Initialize and runs RC4Crypt once, so every
 * call starts from the same table. Because RC4 XORs data with a keystream, one routine both
 * encrypts and decrypts. CryptString and DecryptString wrap the result in Base64, while the byte
 * variants work on raw arrays.
 */
using System;
using System.Text;

namespace Soldebex.GT
{
    /// <summary>
    /// Encodage et décodage RC4 (Chiffrememnt symétrique)
    /// </summary>
    public static class RC4
    {
        /// <summary>
        /// Size of the state table. Every index is masked with 0xff, which equals kLen - 1.
        /// </summary>
        private const int kLen = 256;

        /// <summary>
        /// Initialisation de la clef d'encodage et de décodage
        /// </summary>
        /// <param name=AKey>variable de la clef de chiffrement</param>
        /// <param name=APwd>mot de passe</param>
        private static void RC4Initialize(out byte[] AKey, byte[] APwd)
        {
            byte[] lPwd;
            lPwd = new byte[kLen];
            AKey = new byte[kLen];
            // chargement des tableaux
            int i, j;
            for (i = 0; i < kLen; i++)
            {
                // The password bytes repeat to fill 256 entries, so a 16-byte password appears 16
                // times. An empty APwd throws DivideByZeroException here.
                lPwd[i] = APwd[i % APwd.Length];
                AKey[i] = (byte)i;
            }

            // permutation du tableau des clefs
            j = 0;
            for (i = 0; i < kLen; i++)
            {
                // j moves through the table driven by the password bytes. Each step swaps two
                // entries, so AKey stays a permutation of 0..255.
                j = ((j + AKey[i] + lPwd[i]) & 0xff);

                byte temp = AKey[i];
                AKey[i] = AKey[j];
                AKey[j] = temp;
            }
        }

        /// <summary>
        /// Chiffrement des données RC4
        /// </summary>
        /// <param name="AKey">tableau hexadecimal de la clef</param>
        /// <param name="AInData">variable du texte à chiffrer</param>
        private static byte[] RC4Crypt(ref byte[] AKey, byte[] AInData)
        {
            byte[] result;
            result = new byte[AInData.Length];
            // chargement du tableau
            int j = 0;
            int k = 0;
            for (int i = 0; i < AInData.Length; i++)
            {
                // j and k start at zero on every call, so the output depends only on the table
                // passed in. AKey is permuted in place as bytes are produced.
                j = (j + 1) & 0xff;
                k = (k + AKey[j]) & 0xff;

                byte temp = AKey[j];
                AKey[j] = AKey[k];
                AKey[k] = temp;

                // lecture clef + xor
                int a = AKey[j] + AKey[k];
                // The keystream byte is the entry at (AKey[j]+AKey[k]) mod 256. For example,
                // entries 200 and 100 sum to 300, which masks to 44.
                result[i] = (byte)((AInData[i] ^ AKey[a & 0xff]) & 0xff);

            }
            return result;
        }


        static private readonly byte[] PwdSoldebex = new byte[16];

        public static string CryptString(string S)
        {
            // Null or empty input returns "" without encrypting, and DecryptString maps "" back to
            // "".
            if (string.IsNullOrEmpty(S))
                return "";
            RC4Initialize(out byte[] lCle, PwdSoldebex);
            byte[] lData = Encoding.Unicode.GetBytes(S);
            return Convert.ToBase64String(RC4Crypt(ref lCle, lData));
        }

        public static string DecryptString(string S)
        {
            if (string.IsNullOrEmpty(S))
                return "";
            RC4Initialize(out byte[] lCle, PwdSoldebex);
            // Throws FormatException when the input is not valid Base64.
            byte[] lData = Convert.FromBase64String(S);
            lData = RC4Crypt(ref lCle, lData);
            return Encoding.Unicode.GetString(lData);
        }

        public static string DecryptBytesString(byte[] AData)
        {
            if (AData == null || AData.Length == 0)
                return "";
            RC4Initialize(out byte[] lCle, PwdSoldebex);
            byte[] lData = RC4Crypt(ref lCle, AData);
            return Encoding.Unicode.GetString(lData);
        }

        public static byte[] CryptStringBytes(string S)
        {
            // Empty input yields a single zero byte rather than an empty array.
            if (string.IsNullOrEmpty(S))
                return new byte[1];
            RC4Initialize(out byte[] lCle, PwdSoldebex);
            byte[] lData = System.Text.Encoding.Unicode.GetBytes(S);
            return RC4Crypt(ref lCle, lData);
        }
    }
}
