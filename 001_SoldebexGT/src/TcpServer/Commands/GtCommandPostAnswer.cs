/*
 * Accepts one questionnaire answer blob and queues it for the polling process. DoPostAnswer
 * optionally unwraps a CMS signature and then parses the answer to read its repository, campaign
 * and questionnaire ids. It saves the original blob under the environment's Polling\PostedAnswers
 * folder. It then appends a result item pointing to that file to the folder's result list, holding
 * a lock that the polling code shares. Execute here handles only unsigned, undeciphered data;
 * subclasses pass other flags.
 */
using System;
using System.Xml.Linq;

using System.Security.Cryptography.Pkcs;

using Soldebex.GT.Processes;
using System.Security.Cryptography.X509Certificates;
using Soldebex.GT.Polling;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Soldebex.GT.QstX;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandPostAnswer : GtCommandNoSessionCheck
    {
        /// <summary>
        /// The formats take the repository name, then the campaign id, then the questionnaire id.
        /// </summary>
        protected const string REPORT_SUBJECT = "Gathering Tools Answer Environment {0} Report {1},{2}";
        protected const string REPORT_SUBJECT_DECIPHERED = "Decyphered Gathering Tools Answer Environment {0} Report {1},{2}";

        /// <summary>
        /// ADecyphered only chooses the subject text; the blob must already be decrypted. signed
        /// controls whether the blob is first decoded as CMS.
        /// </summary>
        protected void DoPostAnswer(byte[] AAnswerBlob, bool ADecyphered, bool signed)
        {
            #region Read data
            String sError;

            var aAnswer = new Questionnaire();

            if (signed)
            {
                SignedCms signedCms = new SignedCms();
                signedCms.Decode(AAnswerBlob);
                // CheckSignature(true) checks only the signature, without building the certificate
                // chain. Both checks throw if they fail, so an invalid blob never reaches parsing.
                signedCms.CheckHash();
                signedCms.CheckSignature(true);
                // Only the signed content is parsed, but the whole signed blob is what gets saved
                // further down.
                if (!aAnswer.LoadFromBytes(signedCms.ContentInfo.Content, Soldebex.GT.QstX.AnswerMode.AnswerInfo, out sError))
                    aAnswer = null;
            }
            else
            {
                if (!aAnswer.LoadFromBytes(AAnswerBlob, AnswerMode.AnswerInfo, out sError))
                    aAnswer = null;
            }

            // A failed parse in either branch throws here with the parser's error message.
            if (aAnswer == null)
                throw new EGtCalDataInvalidData(sError);

            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Answer from {0} for QId {1}",
                string.IsNullOrEmpty(aAnswer.AnswerInfo.EffectiveAddress) ? "NULL" : aAnswer.AnswerInfo.EffectiveAddress,
                aAnswer.QstSentInfo.QId);
            #endregion


            #region Save file
            string sFilename = StringUtils.GetTmpName();
            string sDestDir = GTEnvironment.Instance.EnvDir + "\\Polling\\PostedAnswers";


            CalGetMail.Item resultItem = new CalGetMail.Item();
            resultItem.Subject = string.Format(
                ADecyphered ? REPORT_SUBJECT_DECIPHERED : REPORT_SUBJECT,
                    aAnswer.QstSentInfo.RepoName, aAnswer.QstSentInfo.CId, aAnswer.QstSentInfo.QId);
            resultItem.TimeStampUTC = DateTime.UtcNow;
            // The attachment name tells the later reader which format the saved file has: the
            // signed envelope or a plain answer.
            if (signed)
                resultItem.AddAttachment("envdata.signed", sFilename, sDestDir);
            else
                resultItem.AddAttachment("answer.xdat", sFilename, sDestDir);          

            IOUtils.CreateDirectory(sDestDir, false);
            // The bytes saved are the raw blob as received, still signed when signed is true.
            IOUtils.SaveBytesToFile(sDestDir + "\\" + sFilename, AAnswerBlob);
            #endregion


            #region Save data

            // Loading, appending and saving the result list is a read-modify-write; the shared
            // lock stops two posts at once from losing an item.
            lock (PollingManager.postAnswerLock)
            {
                CalGetMail gm = new CalGetMail(sDestDir, null);
                List<CalGetMail.Item> items = gm.LoadResults();
                // A missing or empty result list is treated as a new list.
                if (items == null)
                    items = new List<CalGetMail.Item>();
                items.Add(resultItem);
                gm.SaveResults(items);
            }
            #endregion
        }

        public override string Execute(string AParams)
        {
            XElement root = StringToXml(AParams);

            string sData = XmlUtils.ReadXmlEltStr(root, "Data");
            if (string.IsNullOrEmpty(sData))
                throw new EGtInvalidParams();

            DoPostAnswer(Convert.FromBase64String(sData), false, false);

            // Returns a bare "OK" and not a BuildResponse envelope.
            return "OK";
        }
    }
}
