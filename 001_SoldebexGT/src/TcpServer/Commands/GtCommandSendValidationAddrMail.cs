/*
 * Sends an address-validation mail with no session check. The caller posts XML holding RepoID, CId
 * and a Base64 Data blob, and RepoID must match the database's repository id. The decoded blob is
 * written to a temporary file, which becomes the mail attachment. The blob's header is read in
 * memory to get the language and the encrypted recipient address. BuildMail assembles a single
 * SMTP item, and Execute returns "OK" when Send reports 1, or "ERR" otherwise.
 */
using Soldebex.GT.Database;
using System;
using System.IO;
using System.Xml.Linq;
using Soldebex.GT.SMTP;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandSendValidationAddrMail : GtCommandNoSessionCheck {
        private const string VALIDATION_FILENAME = "Answer.checkmail";
        /// <summary>
        /// Expected value of the blob's first eight bytes; any other value rejects the blob before
        /// anything else is read.
        /// </summary>
        private const Int64 SPECIAL_SENTINEL = 1080863906273951744;
        private const int SPECIAL_VERSION = 2;
        private const int LNG_FR = 0, LNG_EN = 1;
        private const string SUBJECT_FR = @"Gathering Tools : Test des paramètres";
        private const string SUBJECT_EN = @"Gathering Tools: settings test";
        private const string BODY_FR =
            "Bonjour,\r\n\r\nAfin de procéder à la validation de votre adresse mail, il vous suffit d'exécuter le fichier 'Answer.checkmail' qui figure en pièce attachée à ce mail.\r\n"
            + "Une fois le fichier exécuté, une boite de dialogue affichant le message 'Votre adresse a été validée' apparaitra.\r\n"
            + "La procédure de validation sera alors terminée.";
        private const string BODY_EN =
            "In order to complete your email address validation process, you just have to double-click on the file \"Answer.checkmail\" that is attached to this email.\r\n"
            + "A dialog box saying \"Your email address has been validated\" should appear.\r\n"
            + "Your email address validation process will be then completed.";

        /// <summary>
        /// Builds a sender holding one item. Any language other than LNG_EN, including unknown
        /// values, gets the French subject and body. The file at AFileName is attached under
        /// VALIDATION_FILENAME, so the recipient sees the same attachment name whatever the temp
        /// path is.
        /// </summary>
        private SMTPSender BuildMail(string ATo, int ALang, string AFileName) {
            SMTPSender mail = new SMTPSender();
            SMTPSender.Item smtpEntry = new SMTPSender.Item();
            if (ALang == LNG_EN) {
                smtpEntry.Subject = SUBJECT_EN;
                smtpEntry.BodyText = BODY_EN;
            }
            else {
                smtpEntry.Subject = SUBJECT_FR;
                smtpEntry.BodyText = BODY_FR;
            }
            smtpEntry.To = ATo;
            smtpEntry.Id = "0";
            smtpEntry.Entity = "! Validation mail !";
            smtpEntry.AddAttachment(AFileName, VALIDATION_FILENAME);
            mail.Items.Add(smtpEntry);
            return mail;
        }

        public override string Execute(string AParams) {
            DB caldb = GetCalConnection();
            // GetTempFileName creates the file at once, so it exists before the try and the
            // finally block deletes it even when parsing fails.
            string tempPath = Path.GetTempFileName();
            try {
                XElement xmlElt = StringToXml(AParams);
                string guid = XmlUtils.ReadXmlEltStr(xmlElt, "RepoID");
                string dbGuid = caldb.GetRepoGUID();
                // A request built for another repository is refused before the blob is touched.
                if (guid != dbGuid) {
                    throw new EGtInvalidRepoGUID(guid, dbGuid);
                }

                XElement cidElt = xmlElt.Element("CId");
                if (cidElt == null) {
                    throw new EGtCalDataInvalidData("Cannot read CId");
                }
                // CId must be present and must parse as a 64-bit integer, otherwise
                // EGtCalDataInvalidData is thrown.
                if (!Int64.TryParse(cidElt.Value, out var cid)) {
                    throw new EGtCalDataInvalidData("Invalid CId = {0}", cidElt.Value);
                }

                string data = XmlUtils.ReadXmlEltStr(xmlElt, "Data");
                if (string.IsNullOrEmpty(data)) {
                    throw new EGtInvalidParams();
                }

                // FromBase64String throws FormatException on malformed Data. The decoded bytes are
                // saved whole as the attachment and are also parsed from memory.
                byte[] buf = Convert.FromBase64String(data);
                IOUtils.SaveBytesToFile(tempPath, buf);
                // Fields are read in this order: Int64 sentinel, Int32 version, Int64 date, Int32
                // language, Int32 length, then that many RC4-encrypted bytes holding the recipient
                // address. BinaryReader reads them little-endian.
                using (BinaryReader br = new BinaryReader(new MemoryStream(buf))) {
                    if (br.ReadInt64() != SPECIAL_SENTINEL) {
                        throw new EGtException("Invalid validation file");
                    }
                    if (br.ReadInt32() != SPECIAL_VERSION) {
                        throw new EGtException("Invalid validation version");
                    }
                    var date = br.ReadInt64();
                    int lang = br.ReadInt32();
                    // ReadBytes returns fewer bytes when the buffer ends early, so a short blob
                    // gives a truncated address rather than an exception. A negative length makes
                    // ReadBytes throw.
                    int to_len = br.ReadInt32();

                    string to = RC4.DecryptBytesString(br.ReadBytes(to_len));

                    var mail = BuildMail(to, lang, tempPath);
                    // Only a Send result of exactly 1 counts as success.
                    if (mail.Send(out var itemState) == 1) {
                        return "OK";
                    }
                    return "ERR";
                }
            }
            finally {
                IOUtils.DeleteFile(tempPath);
                caldb.Disconnect();
            }
        }
    }
}
