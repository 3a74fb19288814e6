using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

namespace Soldebex.GT
{

    /// <summary>
    /// Security utils class.
    /// </summary>
    public sealed class SecurityUtils
    {
        /// <summary>
        /// Déchiffre un message CMS avec un certificat PKCS12
        /// </summary>
        /// <param name="ACryptBlob">Message a décoder</param>
        /// <param name="AP12">Certificat PKCS12</param>
        /// <param name="ARC4P12Pwd">Mot de passe du certificat crypté en RC4</param>
        /// <returns>Contenu déchiffré</returns>
        public static Byte[] Decrypt(byte[] ACryptBlob, byte[] AP12, String ARC4P12Pwd)
        {
            EnvelopedCms lDecryptEnvCms = new EnvelopedCms();
            // The password is turned back from its protected form before the PKCS#12 file is
            // opened; the private key must be in AP12.
            X509Certificate2 lCert = new X509Certificate2(AP12, Soldebex.GT.EncryptionHelper.Decrypt(ARC4P12Pwd));
            X509Certificate2Collection lRecipCertColl = new X509Certificate2Collection();
            lRecipCertColl.Add(lCert);
            // Decode must come before Decrypt, since it loads the recipient information that the
            // certificate is matched against.
            lDecryptEnvCms.Decode(ACryptBlob);
            lDecryptEnvCms.Decrypt(lRecipCertColl);
            // An exception is thrown if no recipient in the message matches lCert.
            return lDecryptEnvCms.ContentInfo.Content;
        }
    }
}
