/*
 * Converts P-256 ECDH public keys between PEM text and Windows CNG keys, creates exportable P-256
 * keys, and derives a secret shared with a server's PEM key. Import drops the fixed DER header and
 * puts the X||Y coordinates behind the CNG blob header. Export does the reverse, so both
 * directions depend on the same two static prefixes. ECDHDeriveSecret chains key generation, PEM
 * import and a SHA-256 derivation.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace Soldebex.Automation
{
    class EncryptionHelper
    {

        /// <summary>
        /// Fixed DER header that precedes X||Y in PEM form: import checks for it and export writes
        /// it.
        /// </summary>
        private static readonly byte[] s_secp256r1Prefix = Convert.FromBase64String(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE"
        );
        private static readonly byte[] s_cngBlobPrefix = new byte[]
        {
            0x45, 0x43, 0x4B, 0x31, 0x20, 0x00, 0x00, 0x00
        };

        public static CngKey ECDHPublicKeyPemToCngKey(string pem)
        {
            var keyPair = Convert.FromBase64String(
                pem.Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "")
                .Trim()
            );

            // Any other decoded length or header throws InvalidOperationException; malformed
            // base64 fails earlier in FromBase64String.
            if (keyPair.Length != 91)
                throw new InvalidOperationException();
            if (!keyPair.Take(s_secp256r1Prefix.Length).SequenceEqual(s_secp256r1Prefix))
                throw new InvalidOperationException();

            // Construct a CNG ECC public blob: magic + length + X + Y
            var eccBlob = new byte[s_cngBlobPrefix.Length + 64];
            Buffer.BlockCopy(s_cngBlobPrefix, 0, eccBlob, 0, s_cngBlobPrefix.Length);
            // The 64 bytes after the DER header are X then Y, 32 bytes each, copied unchanged
            // behind the CNG header.
            Buffer.BlockCopy(keyPair, s_secp256r1Prefix.Length, eccBlob, s_cngBlobPrefix.Length, 64);

            return CngKey.Import(eccBlob, CngKeyBlobFormat.EccPublicBlob);
        }

        public static string ECDHCngKeyToPulicKeyPem(CngKey key)
        {
            using (var ecdh = new ECDiffieHellmanCng(key))
            {
                // Build final DER: prefix + (X || Y), skipping the 8-byte CNG blob header
                byte[] der = new byte[s_secp256r1Prefix.Length + 64];
                Buffer.BlockCopy(s_secp256r1Prefix, 0, der, 0, s_secp256r1Prefix.Length);

                // Copy X||Y part (skip first 8 bytes = CNG EccPublicBlob header)
                byte[] rawPublicKey = ecdh.PublicKey.ToByteArray();
                // Copies everything after the 8-byte header, so der is filled exactly when the
                // exported blob holds 64 coordinate bytes.
                Buffer.BlockCopy(rawPublicKey, 8, der, s_secp256r1Prefix.Length, rawPublicKey.Length - 8);

                var sb = new StringBuilder();
                sb.AppendLine("-----BEGIN PUBLIC KEY-----");
                // InsertLineBreaks wraps the base64 body every 76 characters.
                sb.AppendLine(Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks));
                sb.AppendLine("-----END PUBLIC KEY-----");

                return sb.ToString();
            }
        }


        public static CngKey GenerateECDHKey()
        {
            CngKeyCreationParameters parameters = new CngKeyCreationParameters()
            {
                ExportPolicy = CngExportPolicies.AllowPlaintextExport,
            };

            // A null key name makes this an ephemeral key that is not persisted.
            return CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, null, parameters);
        }

        public static ECDiffieHellman ECDHDeriveSecret(string ServerPem) 
        {
            ECDiffieHellman clientECDH = new ECDiffieHellman
            {
                privateKey = EncryptionHelper.GenerateECDHKey(),
            };

            CngKey serverKey = ECDHPublicKeyPemToCngKey(ServerPem);
             
            // Only this wrapper is disposed; the key stays on clientECDH for the caller.
            using (var ecdh = new ECDiffieHellmanCng(clientECDH.privateKey))
            {
                // With the Hash function and SHA-256, the secret is the 32-byte digest of the raw
                // agreement value.
                ecdh.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
                ecdh.HashAlgorithm = CngAlgorithm.Sha256;

                byte[] derivedSecret = ecdh.DeriveKeyMaterial(serverKey);
                clientECDH.secret = derivedSecret;
            }

            return clientECDH;
        }


        public static string ECDHPublicKeyToBase64(CngKey key) 
        {
            // Encodes the whole PEM text, headers included, as UTF-8 and then base64 again.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(ECDHCngKeyToPulicKeyPem(key)));
        }
    }
}
