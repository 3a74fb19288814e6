/*
 * Wraps Windows DPAPI in machine scope for strings and byte arrays, and converts RC4-encrypted
 * strings to it. It also translates ECDH public keys between PEM text and CNG key blobs by
 * swapping one fixed header for the other around the same key bytes. ECDHDeriveSecret builds on
 * the PEM import to combine a peer's key with the environment's private key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using static Soldebex.GT.RC4;

namespace Soldebex.GT
{
    public class EncryptionHelper
    {
        /// <summary>
        /// Null or empty input returns an empty string without calling DPAPI. Otherwise it decodes
        /// the Base64 text, unprotects it with no extra entropy, and reads the bytes as UTF-16.
        /// Data protected in LocalMachine scope can be unprotected only on the same machine.
        /// </summary>
        public static string Decrypt(string str)
        {
            if (String.IsNullOrEmpty(str))
                return "";

            return Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(str), null, DataProtectionScope.LocalMachine));
        }
        /// <summary>
        /// Null or empty input gives a new empty array instead of reaching DPAPI.
        /// </summary>
        public static byte[] Decrypt(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0)
                return new byte[0];

            return ProtectedData.Unprotect(byteArray, null, DataProtectionScope.LocalMachine);
        }
        /// <summary>
        /// The mirror of the string Decrypt: UTF-16 bytes are protected and then Base64-encoded,
        /// and empty input maps to an empty string.
        /// </summary>
        public static string Encrypt(string str)
        {
            if (String.IsNullOrEmpty(str))
                return "";

            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(str), null, DataProtectionScope.LocalMachine));
        }
        public static byte[] Encrypt(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0)
                return new byte[0];

            return ProtectedData.Protect(byteArray, null, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Change encryption method from RC4 to DPAPI
        /// </summary>
        /// <param name="rc4EncryptedStr">RC4-encrypted string</param>
        /// <returns> DPAPI-encrypted string </returns>
        public static string ChangeEncryptionMethod(string rc4EncryptedStr)
        {
            return Encrypt(RC4.DecryptString(rc4EncryptedStr));
        }

		/// <summary>
		/// Strips the PEM markers and Base64-decodes the rest, which tolerates the embedded line
		/// breaks. The result must be exactly 91 bytes and begin with s_secp256r1Prefix, or an
		/// InvalidOperationException is thrown without a message. The 64 bytes after that prefix
		/// are placed behind s_cngBlobPrefix to form the blob imported as an ECC public key.
		/// </summary>
		public static System.Security.Cryptography.CngKey ECDHPublicKeyPemToCngKey(string pem)
		{
            byte[] publicKeyBytes = Convert.FromBase64String(
                pem.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Trim());
            if (publicKeyBytes.Length != 91)
                throw new InvalidOperationException();

            byte[] prefix = s_secp256r1Prefix;
            if (!publicKeyBytes.Take(prefix.Length).SequenceEqual(prefix))
                throw new InvalidOperationException();

            byte[] cngPublicKeyBytes = new byte[s_cngBlobPrefix.Length + 64];

			System.Buffer.BlockCopy(s_cngBlobPrefix, 0, cngPublicKeyBytes, 0, s_cngBlobPrefix.Length);
            System.Buffer.BlockCopy(publicKeyBytes, s_secp256r1Prefix.Length, cngPublicKeyBytes, s_cngBlobPrefix.Length, 64);
            
			return System.Security.Cryptography.CngKey.Import(cngPublicKeyBytes, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob);
		}

        /// <summary>
        /// ToByteArray yields the CNG blob. Its first eight bytes, the same count as
        /// s_cngBlobPrefix, are skipped, and the rest is written after the DER prefix into a
        /// 91-byte buffer. Base64 with InsertLineBreaks wraps the body every 76 characters between
        /// the PEM markers.
        /// </summary>
        public static string ECDHCngKeyToPulicKeyPem(System.Security.Cryptography.CngKey key)
		{
            using (System.Security.Cryptography.ECDiffieHellmanCng ecdhKey = new System.Security.Cryptography.ECDiffieHellmanCng(key))
			{
                var prefix = s_secp256r1Prefix;

                byte[] publicKey = new byte[91];
                System.Buffer.BlockCopy(prefix, 0, publicKey, 0, prefix.Length);

                byte[] ecdhPublicKeyBytes = ecdhKey.PublicKey.ToByteArray();
                System.Buffer.BlockCopy(ecdhPublicKeyBytes, 8, publicKey, prefix.Length, ecdhPublicKeyBytes.Length - 8);

                var builder = new StringBuilder();
                builder.AppendLine("-----BEGIN PUBLIC KEY-----");
                builder.AppendLine(Convert.ToBase64String(publicKey, Base64FormattingOptions.InsertLineBreaks));
                builder.AppendLine("-----END PUBLIC KEY-----");

                return builder.ToString();
            }
		}
        
        /// <summary>
        /// Uses the hash key derivation with SHA-256, so the result is 32 bytes. A peer gets the
        /// same bytes only when it derives with the same function and hash.
        /// </summary>
        public static byte[] ECDHDeriveSecret(string pem)
        {
            var publicKey = ECDHPublicKeyPemToCngKey(pem);
            using (var ecdh = new ECDiffieHellmanCng(GTEnvironment.Instance.EcdhPrivateKey))
            {
                ecdh.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
                ecdh.HashAlgorithm = CngAlgorithm.Sha256;
                return ecdh.DeriveKeyMaterial(publicKey);
            }
        }

        // hard-coded and defined for OpenSSL for clarity
        static readonly byte[] s_secp256r1Prefix = // ASN.1 DER prefix that specifies Prime256v1 (Secp256r1) for .NET ECDiffieHellmanPublicKey
            Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE");

        // hard-coded and implied by the BCRYPT_ECDH_PUBLIC_P256_MAGIC header for .NET CngKey
        static readonly byte[] s_cngBlobPrefix = new byte[] 
        {
            0x45, // BCRYPT_ECDH_PUBLIC_P256_MAGIC (0x314B4345 'ECK1') header
			0x43,
            0x4B,
            0x31,
            0x20, // KeyLength (256) 
			0x00,
            0x00,
            0x00
        };
    }
}
