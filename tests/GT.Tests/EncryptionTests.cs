// SoldebexGT.dll carries its own public System.Security.Cryptography.CngKey and ECDiffieHellmanCng
// (stubs/Cng.cs, since Mono has none), as System.Core does: the reference to 001 needs
// Aliases="global,SoldebexGT" and those two types are named through the alias.
extern alias SoldebexGT;

using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Soldebex.GT;
using Xunit;
using Cng = SoldebexGT::System.Security.Cryptography;

namespace GT.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void ClientAndServerShareEcdhSecretAndAesPassword()
        {
            // Server key as GtCommandLogonGetInfo sends it; client key and secret as a client makes them.
            string serverPem = EncryptionHelper.ECDHCngKeyToPulicKeyPem(GTEnvironment.Instance.EcdhPrivateKey);
            byte[] clientSecret;
            string clientPubKey;
            using (var clientKey = Cng.CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, null,
                new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport }))
            using (var ecdh = new Cng.ECDiffieHellmanCng(clientKey))
            {
                ecdh.KeyDerivationFunction = Cng.ECDiffieHellmanKeyDerivationFunction.Hash;
                ecdh.HashAlgorithm = CngAlgorithm.Sha256;
                clientSecret = ecdh.DeriveKeyMaterial(EncryptionHelper.ECDHPublicKeyPemToCngKey(serverPem));
                clientPubKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(EncryptionHelper.ECDHCngKeyToPulicKeyPem(clientKey)));
            }

            // Server side, as Commands.ClientCommands.CmdParams.FromParams does with the logon's 6th field.
            byte[] serverSecret = EncryptionHelper.ECDHDeriveSecret(Encoding.UTF8.GetString(Convert.FromBase64String(clientPubKey)));
            Assert.Equal(32, serverSecret.Length);
            Assert.Equal(clientSecret, serverSecret);

            // Client encrypts the password as AES.cypher does, with the secret as key.
            const string password = "Mot de passe: é€ 123";
            string cypheredPwd, cypheredInit;
            using (var aes = new AesCryptoServiceProvider { Key = clientSecret })
            {
                aes.GenerateIV();
                cypheredInit = Convert.ToBase64String(aes.IV);
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(aes.Key, aes.IV), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs, Encoding.Unicode))
                        sw.Write(password);
                    cypheredPwd = Convert.ToBase64String(ms.ToArray());
                }
            }

            // Server decrypts as LoadAndCheckUserFromDB does: AES.decypher(CypheredPwd, EcdhSecret, CypheredInit).
            MethodInfo decypher = typeof(EncryptionHelper).Assembly.GetType("Soldebex.GT.AES", true).GetMethod("decypher",
                BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(byte[]), typeof(string) }, null);
            Assert.Equal(password, (string)decypher.Invoke(null, new object[] { cypheredPwd, serverSecret, cypheredInit }));
        }
    }
}
