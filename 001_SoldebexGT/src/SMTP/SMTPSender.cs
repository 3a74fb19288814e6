using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Soldebex.GT.Processes;
using MailAttachment = System.Net.Mail.Attachment;

namespace Soldebex.GT.SMTP
{
    /// <summary>
    /// Queue of mails sent through the SMTP account of the environment (or the one given to the
    /// constructor). Items are sent one by one: an item that cannot be sent, for example because
    /// one of its addresses is invalid, does not stop the others.
    /// </summary>
    public class SMTPSender
    {
        /// <summary>
        /// One mail. Address lists are separated by commas (semicolons are accepted too). Every
        /// string member is empty, never null, on a new item, so callers may split them directly.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// A file sent with the mail, under DisplayName. The file is only read when the mail is
            /// sent, so it must still exist then.
            /// </summary>
            public class Attachment
            {
                public string FilePath;
                public string DisplayName;
            }

            /// <summary>
            /// Numeric for the items whose sending result is wanted: Send keys its results by
            /// long.Parse(Id).
            /// </summary>
            public string Id = String.Empty;
            /// <summary>Entity the mail is about, only used in logs.</summary>
            public string Entity = String.Empty;
            public string To = String.Empty;
            public string CC = String.Empty;
            public string BCC = String.Empty;
            public string ReplyTo = String.Empty;
            public string Subject = String.Empty;
            /// <summary>Mail body, sent as HTML when it holds HTML tags, as plain text otherwise.</summary>
            public string BodyText = String.Empty;
            /// <summary>Body before any later change of BodyText (footer removal...), never sent.</summary>
            public string OriginalBody = String.Empty;
            public readonly List<Attachment> PJs = new List<Attachment>();

            /// <summary>
            /// Attaches the file AFilePath, shown in the mail as ADisplayName (the file name when
            /// ADisplayName is empty).
            /// </summary>
            public void AddAttachment(string AFilePath, string ADisplayName)
            {
                if (string.IsNullOrEmpty(AFilePath))
                {
                    throw new ArgumentNullException("AFilePath");
                }
                Attachment lAttachment = new Attachment();
                lAttachment.FilePath = AFilePath;
                lAttachment.DisplayName = string.IsNullOrEmpty(ADisplayName) ? IOUtils.GetFileName(AFilePath) : ADisplayName;
                PJs.Add(lAttachment);
            }
        }

        /// <summary>Used when the account timeout is not positive, in milliseconds.</summary>
        private const int DEF_TIMEOUT_MS = 100000;

        private static readonly char[] ADDRESS_SEPARATORS = new char[] { ',', ';' };

        /// <summary>UTF-8 without byte order mark, which some runtimes would put before the body.</summary>
        private static readonly Encoding m_Encoding = new UTF8Encoding(false);

        /// <summary>Any of these tags in a body makes it an HTML body.</summary>
        private static readonly Regex m_HtmlTagRegex = new Regex(
            @"<\s*/?\s*(html|head|body|p|br|div|span|table|tr|td|th|a|b|i|u|font|img|ul|ol|li|h[1-6]|strong|em|hr|center|pre|style)\b[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly GTMail m_Mail;
        private readonly List<Item> m_Items = new List<Item>();
        private readonly object m_ItemsLock = new object();

        /// <summary>Sends through the sender account of the environment configuration.</summary>
        public SMTPSender() : this(GetEnvSender())
        {
        }

        /// <summary>Sends through AMail, which must be an SMTP account (GTMailSMTP).</summary>
        public SMTPSender(GTMail AMail)
        {
            m_Mail = AMail;
        }

        private static GTMail GetEnvSender()
        {
            GTEnvConfig lConfig = GTEnvironment.Instance.Config;
            return (lConfig != null) ? lConfig.Mails.Sender : null;
        }

        public List<Item> Items
        {
            get { return m_Items; }
        }

        /// <summary>Adds AItem; may be called from several threads at once.</summary>
        public void ItemsSafeAdd(Item AItem)
        {
            lock (m_ItemsLock)
            {
                m_Items.Add(AItem);
            }
        }

        #region Send

        /// <summary>
        /// Sends every item and returns how many were sent. AResults gets, for each item whose Id
        /// is numeric, whether it was sent. Errors are logged, never thrown.
        /// </summary>
        public int Send(out Dictionary<long, bool> AResults)
        {
            return DoSend(m_Mail, out AResults, null);
        }

        /// <summary>
        /// Sends every item through the sender account of AConfig when this sender has no account
        /// of its own (tools which have no GTEnvironment). Throws when any item was not sent.
        /// </summary>
        public int Send(GTEnvConfig AConfig)
        {
            GTMail lMail = m_Mail;
            if ((lMail == null) && (AConfig != null))
            {
                lMail = AConfig.Mails.Sender;
            }
            StringBuilder lOutput = new StringBuilder();
            Dictionary<long, bool> lResults;
            int lSent = DoSend(lMail, out lResults, lOutput);
            if (lSent != m_Items.Count)
            {
                throw new EGtException("{0}/{1} mails sent.\n{2}", lSent, m_Items.Count, lOutput.ToString().Trim());
            }
            return lSent;
        }

        /// <summary>
        /// Sends every item (a test mail) and returns true when all were sent. AOutput describes
        /// the account used and what happened to each item, for display to the user.
        /// </summary>
        public bool SendForTest(out string AOutput)
        {
            StringBuilder lOutput = new StringBuilder();
            Dictionary<long, bool> lResults;
            int lSent = DoSend(m_Mail, out lResults, lOutput);
            lOutput.AppendFormat("{0}/{1} mails sent.", lSent, m_Items.Count);
            AOutput = lOutput.ToString();
            return (m_Items.Count > 0) && (lSent == m_Items.Count);
        }

        private int DoSend(GTMail AMail, out Dictionary<long, bool> AResults, StringBuilder AOutput)
        {
            AResults = new Dictionary<long, bool>();
            if (m_Items.Count == 0)
            {
                return 0;
            }

            GTMailSMTP lSMTP = AMail as GTMailSMTP;
            MailAddress lFrom = null;
            SmtpClient lClient = null;
            try
            {
                if (lSMTP == null)
                {
                    throw new EGtException("No SMTP mail sender configured ({0})", (AMail == null) ? "none" : AMail.ClassName());
                }
                if (string.IsNullOrEmpty(lSMTP.Server))
                {
                    throw new EGtException("No SMTP server");
                }
                Report(AOutput, Logs.LogLevel.Debug, "SMTP server {0}:{1}, security {2}, login '{3}', from {4}",
                    lSMTP.Server, lSMTP.Port, lSMTP.SSLMode, lSMTP.Login, lSMTP.EMailAddr);
                lFrom = string.IsNullOrEmpty(lSMTP.Name) ? new MailAddress(lSMTP.EMailAddr) : new MailAddress(lSMTP.EMailAddr, lSMTP.Name, m_Encoding);
                lClient = CreateClient(lSMTP);
            }
            catch (Exception e)
            {
                Report(AOutput, Logs.LogLevel.Error, "Cannot send {0} mails: {1}", m_Items.Count, GetMessages(e));
                foreach (Item lItem in m_Items)
                {
                    SetResult(AResults, lItem, false);
                }
                return 0;
            }

            int lSent = 0;
            using (lClient)
            {
                foreach (Item lItem in m_Items)
                {
                    bool lOk = SendItem(lClient, lFrom, lItem, AOutput);
                    if (lOk)
                    {
                        lSent++;
                    }
                    SetResult(AResults, lItem, lOk);
                }
            }
            return lSent;
        }

        /// <summary>
        /// The client only does STARTTLS: SSL and Auto modes are sent as TLS, as the account
        /// reader already does for SMTP accounts. No login means no authentication.
        /// </summary>
        private static SmtpClient CreateClient(GTMailSMTP ASMTP)
        {
            SmtpClient lClient = new SmtpClient(ASMTP.Server, (ASMTP.Port > 0) ? ASMTP.Port : ASMTP.DefaultPort());
            try
            {
                lClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                switch (ASMTP.SSLMode)
                {
                    case GTMailPopImapSmtp.SecurityMode.SSL:
                    case GTMailPopImapSmtp.SecurityMode.TLS:
                    case GTMailPopImapSmtp.SecurityMode.Auto:
                        lClient.EnableSsl = true;
                        break;
                    default:
                        lClient.EnableSsl = false;
                        break;
                }
                lClient.Timeout = (ASMTP.TimeOut > 0) ? ASMTP.TimeOut * 1000 : DEF_TIMEOUT_MS;
                lClient.UseDefaultCredentials = false;
                if (!string.IsNullOrEmpty(ASMTP.Login))
                {
                    lClient.Credentials = new NetworkCredential(ASMTP.Login, DecryptPassword(ASMTP.Password));
                }
                return lClient;
            }
            catch
            {
                lClient.Dispose();
                throw;
            }
        }

        /// <summary>The password of the account is stored encrypted.</summary>
        private static string DecryptPassword(string APassword)
        {
            try
            {
                return EncryptionHelper.Decrypt(APassword);
            }
            catch (Exception e)
            {
                throw new EGtException("Cannot decrypt the password of the mail sender: {0}", e.Message);
            }
        }

        private bool SendItem(SmtpClient AClient, MailAddress AFrom, Item AItem, StringBuilder AOutput)
        {
            string lError;
            if (!CheckItemAddresses(AItem, out lError))
            {
                Report(AOutput, Logs.LogLevel.Warning, "Entity '{0}', mail {1} to {2} not sent: {3}", AItem.Entity, AItem.Id, AItem.To, lError);
                return false;
            }
            try
            {
                using (MailMessage lMessage = BuildMessage(AFrom, AItem))
                {
                    AClient.Send(lMessage);
                }
                Report(AOutput, Logs.LogLevel.Debug, "Entity '{0}', mail {1} sent to {2}", AItem.Entity, AItem.Id, AItem.To);
                return true;
            }
            catch (Exception e)
            {
                Report(AOutput, Logs.LogLevel.Warning, "Entity '{0}', sending mail {1} to {2} failed: {3}", AItem.Entity, AItem.Id, AItem.To, GetMessages(e));
                return false;
            }
        }

        private static MailMessage BuildMessage(MailAddress AFrom, Item AItem)
        {
            MailMessage lMessage = new MailMessage();
            try
            {
                lMessage.From = AFrom;
                foreach (MailAddress lAddr in ParseAddresses(AItem.To))
                    lMessage.To.Add(lAddr);
                foreach (MailAddress lAddr in ParseAddresses(AItem.CC))
                    lMessage.CC.Add(lAddr);
                foreach (MailAddress lAddr in ParseAddresses(AItem.BCC))
                    lMessage.Bcc.Add(lAddr);
                foreach (MailAddress lAddr in ParseAddresses(AItem.ReplyTo))
                    lMessage.ReplyToList.Add(lAddr);

                // A subject cannot hold line breaks.
                string lSubject = AItem.Subject ?? "";
                lMessage.Subject = lSubject.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
                lMessage.SubjectEncoding = m_Encoding;
                lMessage.HeadersEncoding = m_Encoding;

                string lBody = AItem.BodyText ?? "";
                lMessage.Body = lBody;
                lMessage.BodyEncoding = m_Encoding;
                lMessage.IsBodyHtml = IsHtml(lBody);

                foreach (Item.Attachment lPJ in AItem.PJs)
                {
                    MailAttachment lAttachment = new MailAttachment(lPJ.FilePath, MediaTypeNames.Application.Octet);
                    lMessage.Attachments.Add(lAttachment);
                    lAttachment.Name = lPJ.DisplayName;
                    lAttachment.ContentDisposition.FileName = lPJ.DisplayName;
                    // .NET makes up a Content-ID when asked for one, Mono leaves it null: set it
                    // so that every part carries one whatever the runtime (some servers and
                    // tools expect it).
                    lAttachment.ContentId = Guid.NewGuid().ToString("N");
                }
                return lMessage;
            }
            catch
            {
                lMessage.Dispose();
                throw;
            }
        }

        private static bool IsHtml(string ABody)
        {
            return m_HtmlTagRegex.IsMatch(ABody);
        }

        private static void SetResult(Dictionary<long, bool> AResults, Item AItem, bool ASent)
        {
            long lId;
            if (!long.TryParse(AItem.Id, out lId))
            {
                return;
            }
            bool lPrevious;
            // Two items with the same id: the id is reported as sent only if both were.
            if (AResults.TryGetValue(lId, out lPrevious))
            {
                ASent = ASent && lPrevious;
            }
            AResults[lId] = ASent;
        }

        /// <summary>Message of AException and of its inner exceptions.</summary>
        private static string GetMessages(Exception AException)
        {
            StringBuilder lResult = new StringBuilder(AException.Message);
            for (Exception lInner = AException.InnerException; lInner != null; lInner = lInner.InnerException)
            {
                lResult.Append(" (").Append(lInner.Message).Append(")");
            }
            return lResult.ToString();
        }

        private static void Report(StringBuilder AOutput, Logs.LogLevel ALevel, string AFormat, params object[] AArgs)
        {
            string lLine = string.Format(AFormat, AArgs);
            GTEnvironment.Instance.AddToLog(ALevel, lLine);
            if (AOutput != null)
            {
                AOutput.AppendLine(lLine);
            }
        }

        #endregion

        #region Addresses

        /// <summary>
        /// True when AAddress holds at least one address and all of its comma or semicolon
        /// separated addresses are valid.
        /// </summary>
        public static bool IsValidAddress(string AAddress)
        {
            List<string> lInvalid;
            return (ParseAddresses(AAddress, out lInvalid).Count > 0) && (lInvalid.Count == 0);
        }

        /// <summary>
        /// Checks the addresses of every item (To required, CC, BCC and ReplyTo when set) and
        /// throws one EGtCliDataInvalidEMail listing every invalid one.
        /// </summary>
        public void TestAddresses()
        {
            StringBuilder lMessage = new StringBuilder();
            foreach (Item lItem in m_Items)
            {
                string lError;
                if (!CheckItemAddresses(lItem, out lError))
                {
                    if (lMessage.Length > 0)
                    {
                        lMessage.Append("\n");
                    }
                    lMessage.AppendFormat("Entity: {0}  {1}", lItem.Entity, lError);
                }
            }
            if (lMessage.Length > 0)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, lMessage.ToString());
                throw new EGtCliDataInvalidEMail(lMessage.ToString());
            }
        }

        private static bool CheckItemAddresses(Item AItem, out string AError)
        {
            List<string> lInvalid = new List<string>();
            List<string> lInvalidList;
            bool lHasTo = ParseAddresses(AItem.To, out lInvalidList).Count > 0;
            lInvalid.AddRange(lInvalidList);
            ParseAddresses(AItem.CC, out lInvalidList);
            lInvalid.AddRange(lInvalidList);
            ParseAddresses(AItem.BCC, out lInvalidList);
            lInvalid.AddRange(lInvalidList);
            ParseAddresses(AItem.ReplyTo, out lInvalidList);
            lInvalid.AddRange(lInvalidList);

            if (lInvalid.Count > 0)
            {
                AError = "Invalid email: " + string.Join(", ", lInvalid.ToArray());
                return false;
            }
            if (!lHasTo)
            {
                AError = "empty email";
                return false;
            }
            AError = "";
            return true;
        }

        private static List<MailAddress> ParseAddresses(string AList)
        {
            List<string> lInvalid;
            List<MailAddress> lResult = ParseAddresses(AList, out lInvalid);
            if (lInvalid.Count > 0)
            {
                throw new FormatException("Invalid email: " + string.Join(", ", lInvalid.ToArray()));
            }
            return lResult;
        }

        /// <summary>
        /// Parses a comma or semicolon separated address list; empty entries are skipped. Each
        /// entry is an address, possibly with a display name ("Name &lt;a@b.com&gt;"); separators
        /// inside quotes or angle brackets do not split.
        /// </summary>
        private static List<MailAddress> ParseAddresses(string AList, out List<string> AInvalid)
        {
            List<MailAddress> lResult = new List<MailAddress>();
            AInvalid = new List<string>();
            foreach (string lEntry in SplitAddresses(AList))
            {
                try
                {
                    MailAddress lAddr = new MailAddress(lEntry);
                    if (string.IsNullOrEmpty(lAddr.User) || string.IsNullOrEmpty(lAddr.Host))
                    {
                        AInvalid.Add(lEntry);
                        continue;
                    }
                    lResult.Add(lAddr);
                }
                catch (Exception)
                {
                    AInvalid.Add(lEntry);
                }
            }
            return lResult;
        }

        private static List<string> SplitAddresses(string AList)
        {
            List<string> lResult = new List<string>();
            if (string.IsNullOrEmpty(AList))
            {
                return lResult;
            }
            StringBuilder lCurrent = new StringBuilder();
            bool lInQuotes = false;
            bool lInBrackets = false;
            foreach (char lChar in AList)
            {
                if (lChar == '"')
                {
                    lInQuotes = !lInQuotes;
                }
                else if (!lInQuotes && (lChar == '<'))
                {
                    lInBrackets = true;
                }
                else if (!lInQuotes && (lChar == '>'))
                {
                    lInBrackets = false;
                }
                else if (!lInQuotes && !lInBrackets && (Array.IndexOf(ADDRESS_SEPARATORS, lChar) >= 0))
                {
                    AddEntry(lResult, lCurrent.ToString());
                    lCurrent.Length = 0;
                    continue;
                }
                lCurrent.Append(lChar);
            }
            AddEntry(lResult, lCurrent.ToString());
            return lResult;
        }

        private static void AddEntry(List<string> AList, string AEntry)
        {
            string lEntry = AEntry.Trim();
            if (lEntry.Length > 0)
            {
                AList.Add(lEntry);
            }
        }

        #endregion

        #region Xml

        /// <summary>
        /// Writes every item to AFilePath: root/Items/Item, attachments as PJs/PJ elements holding
        /// the file path with a DisplayName attribute. Attached files are referenced, not copied.
        /// </summary>
        public void SaveItemsToXml(string AFilePath)
        {
            XmlWriterSettings lSettings = XmlUtils.GetWriterSettings(false);
            // Carriage returns are written as character references so that bodies read back
            // unchanged.
            lSettings.NewLineHandling = NewLineHandling.Entitize;
            using (XmlWriter lWriter = XmlWriter.Create(AFilePath, lSettings))
            {
                lWriter.WriteStartElement(XmlConsts.XML_ROOT);
                lWriter.WriteStartElement(XmlConsts.XML_ITEMS);
                lock (m_ItemsLock)
                {
                    foreach (Item lItem in m_Items)
                    {
                        lWriter.WriteStartElement(XmlConsts.XML_ITEM);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_ID, lItem.Id);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_ENTITY, lItem.Entity);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_TO, lItem.To);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_CC, lItem.CC);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_BCC, lItem.BCC);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_REPLYTO, lItem.ReplyTo);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_SUBJECT, lItem.Subject);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_BODYTEXT, lItem.BodyText);
                        XmlUtils.WriteStringToXml(lWriter, XmlConsts.XML_ORIGINALBODY, lItem.OriginalBody);
                        lWriter.WriteStartElement(XmlConsts.XML_PJS);
                        foreach (Item.Attachment lPJ in lItem.PJs)
                        {
                            lWriter.WriteStartElement(XmlConsts.XML_PJ);
                            lWriter.WriteAttributeString(XmlConsts.XML_DISPLAYNAME, lPJ.DisplayName);
                            lWriter.WriteString(lPJ.FilePath);
                            lWriter.WriteFullEndElement();
                        }
                        lWriter.WriteFullEndElement();
                        lWriter.WriteFullEndElement();
                    }
                }
                lWriter.WriteFullEndElement();
                lWriter.WriteFullEndElement();
            }
        }

        /// <summary>Replaces the items by the ones written by SaveItemsToXml in AFilePath.</summary>
        public void LoadItemsFromXml(string AFilePath)
        {
            XElement lRoot;
            using (XmlReader lReader = XmlReader.Create(AFilePath))
            {
                lRoot = XElement.Load(lReader, LoadOptions.PreserveWhitespace);
            }
            XElement lItemsElt = lRoot.Element(XmlConsts.XML_ITEMS);
            if (lItemsElt == null)
            {
                throw new EGtException("Invalid mail file {0}: no {1} element", AFilePath, XmlConsts.XML_ITEMS);
            }
            List<Item> lItems = new List<Item>();
            foreach (XElement lItemElt in lItemsElt.Elements(XmlConsts.XML_ITEM))
            {
                Item lItem = new Item();
                lItem.Id = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_ID, true);
                lItem.Entity = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_ENTITY, true);
                lItem.To = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_TO, true);
                lItem.CC = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_CC, true);
                lItem.BCC = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_BCC, true);
                lItem.ReplyTo = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_REPLYTO, true);
                lItem.Subject = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_SUBJECT, true);
                lItem.BodyText = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_BODYTEXT, true);
                lItem.OriginalBody = XmlUtils.ReadXmlEltStr(lItemElt, XmlConsts.XML_ORIGINALBODY, true);
                XElement lPJsElt = lItemElt.Element(XmlConsts.XML_PJS);
                if (lPJsElt != null)
                {
                    foreach (XElement lPJElt in lPJsElt.Elements(XmlConsts.XML_PJ))
                    {
                        lItem.AddAttachment(lPJElt.Value, XmlUtils.ReadXmlAttrStr(lPJElt, XmlConsts.XML_DISPLAYNAME));
                    }
                }
                lItems.Add(lItem);
            }
            lock (m_ItemsLock)
            {
                m_Items.Clear();
                m_Items.AddRange(lItems);
            }
        }

        #endregion
    }
}
