using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;

namespace Soldebex.GT.SMTP
{
    /// <summary>
    /// Builds CMS (PKCS #7) signatures and envelopes and looks up certificates in the current
    /// user's personal store.
    /// </summary>
    public static class CryptoHelper
    {
        /// <summary>
        /// signs the message
        /// </summary>
        /// <param name="message">the message to sign as an ascii string</param>
        /// <param name="signingCertificate">the certificate to use as a signing</param>
        /// <param name="encryptionCertificate">the certificate to include with the signature</param>
        /// <returns>the encoded detached signature</returns>
        internal static byte[] GetSignature(string message, X509Certificate2 signingCertificate, X509Certificate2 encryptionCertificate)
        {
            // ASCII encoding turns non-ASCII characters into '?'. The signed bytes match the
            // message only for ASCII text, and the receiver must hash the same bytes.
            ASCIIEncoding ascii = new ASCIIEncoding();
            // Detached (true): the encoded signature leaves the content out, so the content must
            // travel separately.
            SignedCms signedCms = new SignedCms(new ContentInfo(ascii.GetBytes(message)), true);

            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, signingCertificate);

            // WholeChain embeds the issuer chain so the receiver can build the path without
            // holding the intermediates.
            signer.IncludeOption = X509IncludeOption.WholeChain;

            // Optionaly, include the encryption certificate with the signer certificates
            if (encryptionCertificate != null)
                signer.Certificates.Add(encryptionCertificate);

            // Gets the current time， as SigningTime
            Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
            // Added as a signed attribute, so the signing time is covered by the signature.
            signer.SignedAttributes.Add(signingTime);

            // silent is false, so the key provider may show UI, such as a PIN prompt, to the user.
            signedCms.ComputeSignature(signer, false);

            //Encodes the CMS SignedCms object and returns the signature
            return signedCms.Encode();
        }

        /// <summary>
        /// Encrypts a message to generate an smime blob
        /// </summary>
        /// <param name="message">the message to encrypt</param>
        /// <param name="encryptionCertificates">the certificates of the recipients</param>
        /// <returns>the encoded enveloped message</returns>
        internal static byte[] EncryptMessage(string message, X509Certificate2Collection encryptionCertificates)
        {
            ASCIIEncoding ascii = new ASCIIEncoding();
            EnvelopedCms envelopedCms = new EnvelopedCms(new ContentInfo(ascii.GetBytes(message)));
            // One recipient entry per certificate; any listed recipient can decrypt.
            CmsRecipientCollection cmsRecipients = new CmsRecipientCollection(SubjectIdentifierType.IssuerAndSerialNumber, encryptionCertificates);

            envelopedCms.Encrypt(cmsRecipients);
            return envelopedCms.Encode();
        }
        /// <summary>
        /// finds a matching certificate by serial number. 
        /// </summary>
        /// <param name="serialNumber">serial number of the certificate to find</param>
        /// <returns>x509 certificate</returns>
        public static X509Certificate2 FindCertificate(string serialNumber)
        {
            // X509Store(StoreName.My) opens the CurrentUser store. OpenExistingOnly throws rather
            // than creating a missing store.
            var store = new X509Store(StoreName.My);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                // validOnly is true, so certificates that fail chain validation are skipped. When
                // several match, the first is returned.
                var certificates = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, true);
                if (certificates.Count > 0)
                {
                    return certificates[0];
                }
                return null;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// finds a matching signing certificate by distinguished name and key usage. 
        /// </summary>
        /// <param name="subjectDistinguishedName">subject of the certificate to find</param>
        /// <param name="usage">allowed key usage for the certificate</param>
        /// <returns>x509 certificate</returns>
        public static X509Certificate2 FindCertificate(string subjectDistinguishedName, X509KeyUsageFlags usage)
        {
            var store = new X509Store(StoreName.My);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectDistinguishedName, true);
                if (certificates.Count > 0)
                {
                    foreach (var certificate in certificates)
                    {
                        foreach (var extension in certificate.Extensions)
                        {
                            if (extension is X509KeyUsageExtension)
                            {
                                var keyUsage = extension as X509KeyUsageExtension;
                                // Every requested bit must be present. For example,
                                // DigitalSignature|NonRepudiation needs both. A certificate
                                // without a key-usage extension never matches.
                                if ((usage & keyUsage.KeyUsages) == usage)
                                    return certificate;
                            }
                        }
                    }
                    return null;
                }
                return null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
