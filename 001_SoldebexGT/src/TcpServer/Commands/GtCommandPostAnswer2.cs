/*
 * Accepts an answer for a specific repository and sent campaign, decrypts it when the campaign
 * requires that, and passes it to DoPostAnswer. The request must name the local repository GUID
 * and a numeric campaign id. The security flags and key material for that campaign are read from
 * the database. After the answer is saved, a soft poll is started only if both polling mutexes are
 * free at that moment.
 */
using System;
using System.Data.Common;
using System.Xml.Linq;

using Soldebex.GT.Database;
using Soldebex.GT.Polling;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandPostAnswer2 : GtCommandPostAnswer
    {
        /// <summary>
        /// Holds the three columns that Execute needs from the sent-campaign row.
        /// </summary>
        private class CampSent
        {
            public byte[] P12;
            public String P12Pwd;
            public SecurityFlags SecFlags;
        }

        private CampSent GetCampSent(DB ADB, long ACId)
        {
            using (DBCommand commandP12 = ADB.CreateCommand("SELECT CSNT_SECURITY_FLAGS, CSNT_P12, CSNT_P12_PWD FROM {0} WHERE CSNT_ID = {1}",
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), ACId))
            using (DbDataReader reader = commandP12.ExecuteReader())
            {
                // A deleted campaign means there is no row, and the answer is refused.
                if (!reader.Read())
                    throw new EGtCalDataNotFound("Invalid questionnaire, the campaign is deleted\nDetails: cannot find camp sent {0}", ACId);

                var oCampSent = new CampSent();
                oCampSent.SecFlags = (SecurityFlags) Convert.ToInt32(reader.GetValue(0));

                Object oP12 = reader.GetValue(1);
                // A NULL key column leaves P12 null.
                if (!Convert.IsDBNull(oP12))
                    oCampSent.P12 = (byte[])oP12;

                oCampSent.P12Pwd = Convert.ToString(reader.GetValue(2));

                return oCampSent;
            }
        }

        public override string Execute(string AParams)
        {
            DB db = GetCalConnection();
            bool lockAcquired = false;
            bool Signed = false;
            try
            {
                XElement root = StringToXml(AParams);

                // Signed is true only when AnswerFile is exactly envdata.signed; anything else, or
                // no element, counts as unsigned.
                Signed = XmlUtils.ReadXmlEltStr(root, "AnswerFile") == "envdata.signed";

                // Repo GUID
                string sRepoID = XmlUtils.ReadXmlEltStr(root, "RepoID");
                string sLocalRepoID = db.GetRepoGUID();
                // Answers meant for another repository are refused before the data is decoded.
                if (sRepoID != sLocalRepoID)
                    throw new EGtInvalidRepoGUID(sRepoID, sLocalRepoID);

                // Check CId
                XElement eltCId = root.Element("CId");
                if (eltCId == null)
                    throw new EGtCalDataInvalidData("Cannot read CId");
                long lCId;
                if (!long.TryParse(eltCId.Value, out lCId))
                    throw new EGtCalDataInvalidData("Invalid CId = {0}", eltCId.Value);

                string sData = XmlUtils.ReadXmlEltStr(root, "Data");
                if (string.IsNullOrEmpty(sData))
                    throw new EGtInvalidParams();

                byte[] lstData = Convert.FromBase64String(sData);

                CampSent oCampSent = GetCampSent(db, lCId);
                // When the campaign has AnsCrypt set, the data is decrypted with the campaign's
                // stored key and password before being parsed, and the report subject marks it as
                // deciphered.
                bool bDecyphered = (oCampSent.SecFlags & SecurityFlags.AnsCrypt) != 0;

                if (bDecyphered)
                    lstData = SecurityUtils.Decrypt(lstData, oCampSent.P12, oCampSent.P12Pwd);

                DoPostAnswer(lstData, bDecyphered, Signed);
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "[DLOG] wait mutex to start auto polling");
                // WaitOne(0) does not block; if another thread holds SoftPollingMutex, the soft
                // poll is skipped and the answer stays queued.
                lockAcquired = GTEnvironment.SoftPollingMutex.WaitOne(0);
                // SynchMutex is only checked here: it is taken and released right away, so a soft
                // poll starts only when no synchronisation holds it.
                if (lockAcquired && GTEnvironment.SynchMutex.WaitOne(0))
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "[DLOG] start auto polling");
                    GTEnvironment.SynchMutex.ReleaseMutex();
                    GTEnvironment.Instance.Polling.StartSoftPoll();
                }
                return "OK";
            }
            finally
            {
                db.Disconnect();
                // The mutex is released only if this call took it, and always after the connection
                // is closed, even if StartSoftPoll throws.
                if (lockAcquired)
                    GTEnvironment.SoftPollingMutex.ReleaseMutex();
            }
        }
    }
}
