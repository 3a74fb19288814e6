/*
 * Encrypts and decrypts strings with AES, using the shared 32-byte key field and an IV that the
 * caller passes as Base64. cypher writes the string as UTF-16 text through a CryptoStream and
 * returns the ciphertext as Base64. decypher reverses this, with either the shared key or a key
 * passed in. Both sides must use the same IV string and Unicode encoding for the round trip to
 * give back the original text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Soldebex.GT
{
    internal sealed class AES
    {
        /// <summary>
        /// A 32-byte key makes the provider run AES-256. readonly fixes only the array reference,
        /// so its elements can still be written.
        /// </summary>
        internal static readonly byte[] key = new byte[32];

        internal static string cypher(string s, string iv)
        {
            byte[] toload;
            using (AesCryptoServiceProvider aesservice = new AesCryptoServiceProvider())
            {
                aesservice.Key = key;
                // FromBase64String throws FormatException on malformed input, and setting IV
                // throws if the decoded length is not the 16-byte AES block size.
                aesservice.IV = System.Convert.FromBase64String(iv);
                var encryptor = aesservice.CreateEncryptor(aesservice.Key, aesservice.IV);
                using (var ms = new System.IO.MemoryStream())
                {
                    using (var cs = new System.Security.Cryptography.CryptoStream(ms, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        using (var sw = new System.IO.StreamWriter(cs, Encoding.Unicode))
                        {
                            sw.Write(s);
                        }

                        // This runs after the writer's using block has disposed it. That also
                        // closed the CryptoStream and flushed the final padded block, and
                        // MemoryStream.ToArray still works on a closed stream.
                        toload = ms.ToArray();
                    }
                }
            }
            return System.Convert.ToBase64String(toload);
        }

        internal static string decypher(string cypher, string iv)
        {
            return decypher(cypher, key, iv);
        }

        internal static string decypher(string cypher, byte[] key, string iv)
        {
            using (var aesAlg = new System.Security.Cryptography.AesCryptoServiceProvider())
            {
                aesAlg.Key = key;
                aesAlg.IV = System.Convert.FromBase64String(iv);
                // CBC and PKCS7 match the provider defaults that cypher relies on, so either
                // overload decrypts cypher's output when the IV matches.
                aesAlg.Mode = System.Security.Cryptography.CipherMode.CBC;
                aesAlg.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new System.IO.MemoryStream(System.Convert.FromBase64String(cypher)))
                {
                    using (var csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new System.IO.StreamReader(csDecrypt, Encoding.Unicode))
                        {
                            // ReadToEnd pulls every block through the decryptor. A wrong key or IV
                            // usually shows up here as a padding CryptographicException or as
                            // garbled text.
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
