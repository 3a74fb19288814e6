/*
 * Tells a client, without a session check, whether a sent questionnaire is still current. The
 * request gives a repository GUID, a sent campaign id, a sent questionnaire id and an optional
 * diff flag. After the GUID is verified, the code reads the campaign row, the questionnaire's
 * stored axes values and its refusal flag. The reply is one of the HTTP_QST_* codes. With the diff
 * flag set, the reply also carries a questionnaire blob: that of a newer questionnaire sent to the
 * same address with equal axes values when one exists, else the original's.
 */
using System;
using System.Data.Common;
using Soldebex.GT.Database;
using Soldebex.GT.QstX;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandQstSync : GtCommandNoSessionCheck
    {
        private class CmdParams
        {
            public string RepoGUID;
            public long CId;
            public long QId;
            public bool Diff;
            public bool IsNewWay;
        }

        /// <summary>
        /// Two request forms exist. A single field is a key passed to GetURLPublishQstId, whose
        /// result is split again, and this marks IsNewWay; otherwise the fields come directly.
        /// Either way 3 or 4 tab-separated fields are needed: GUID, campaign id, questionnaire id
        /// and an optional flag where any non-zero integer means true. For example "g\t5\t9\t1"
        /// gives CId 5, QId 9 and Diff true, while "g\t5" returns null.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams res = new CmdParams();
            string[] splitted = AParams.Split('\t');
            res.IsNewWay = (splitted.Length == 1);
            if (res.IsNewWay) splitted = GTEnvironment.Instance.GetURLPublishQstId(splitted[0]).Split('\t');
            if (splitted.Length < 3 || splitted.Length > 4) return null;
            res.RepoGUID = splitted[0];
            if (!long.TryParse(splitted[1], out res.CId)) return null;
            if (!long.TryParse(splitted[2], out res.QId)) return null;
            res.Diff = false;
            if (splitted.Length == 4)
            {
                int i;
                if (!int.TryParse(splitted[3], out i)) return null;
                res.Diff = (i != 0);
            }
            return res;
        }

        /// <summary>
        /// Returns -1 when no sent campaign has that id. Otherwise it returns the stored status and
        /// also gives back the model id and the cut-off date for HasNewQst.
        /// </summary>
        private int CheckCampaignStatus(Database.DB ADB, long ACSntId, out long AMId, out DateTime ADateArrete)
        {
            AMId = 0;
            ADateArrete = DateTime.MinValue;
            using (DBCommand cmd = ADB.CreateCommand("SELECT CSNT_STATUS, MDL_ID, CSNT_DATEARRETE " +
                "FROM {0} WHERE CSNT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), ACSntId))
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                if (!reader.Read()) return -1;
                int statut = Convert.ToInt32(reader.GetValue(0));
                AMId = Convert.ToInt64(reader.GetValue(1));
                // The time part is dropped here and again when the value is bound in HasNewQst, so
                // whole days are compared.
                ADateArrete = Convert.ToDateTime(reader.GetValue(2)).Date;
                return statut;
            }
        }

        /// <summary>
        /// Reads the sent questionnaire's axes values blob and e-mail address. It returns null when
        /// the row or the blob is missing, and the address then stays empty.
        /// </summary>
        private AxesValues GetOrigValues(Database.DB ADB, long AQId, out string ASentAddress)
        {
            ASentAddress = "";
            using (DBCommand cmd = ADB.CreateCommand("SELECT QSNT_KV_AXES_VALUES, QSNT_EMAIL FROM {0} WHERE " +
                "QSNT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.QstSent), AQId))
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                if (!reader.Read()) return null;
                object val = reader.GetValue(0);
                if (Convert.IsDBNull(val)) return null;
                AxesValues res = AxesValues.GetNewFromXml((byte[]) val, 
                    ColumnUsage.cuEMail | ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
                // The values are sorted by column name, as the candidates in HasNewQst are, before
                // Equals compares them.
                res.SortByColumnNames();
                ASentAddress = Convert.ToString(reader.GetValue(1));
                return res;
            }
        }

        /// <summary>
        /// A NULL refusal flag and any non-zero value both count as closed; only 0 means open. With
        /// no row, ExecuteScalar returns null and Convert.ToInt32 turns that into 0, so the
        /// questionnaire counts as open.
        /// </summary>
        private bool IsQstClosed(Database.DB ADB, long AQId)
        {
            using (DBCommand cmd = ADB.CreateCommand("SELECT Q.QSNT_REFUSREPONSE FROM {0} Q WHERE Q.QSNT_ID = {1}", 
                ADB.GTTableName(GTDBConsts.GTTable.QstSent), AQId))
            {
                object val = cmd.ExecuteScalar();
                if (Convert.IsDBNull(val)) return true;
                return Convert.ToInt32(val) != 0;
            }
        }

        /// <summary>
        /// Searches for a questionnaire that meets all of these conditions: its sent campaign
        /// belongs to the same model and cut-off date but is a different campaign, it went to the
        /// same address, its id is greater than the requested one, and its refusal flag is 0.
        /// Campaigns are read most recently executed first. The first candidate whose sorted axes
        /// values equal AOrig wins, and its id is returned.
        /// </summary>
        private bool HasNewQst(Database.DB ADB, long AMId, DateTime ADateArrete, CmdParams AParams, AxesValues AOrig, 
            string ASentAddress, out long ANewQId)
        {
            ANewQId = 0;
            string pd1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string pd2 = ADB.SQLMakeParam("QSNT_EMAIL");
            using (DBCommand cmd = ADB.CreateCommand("SELECT Q.QSNT_ID, Q.QSNT_KV_AXES_VALUES FROM {0} Q INNER JOIN {1} C ON " +
                "C.CSNT_ID = Q.CSNT_ID WHERE (C.MDL_ID = {2}) AND (C.CSNT_DATEARRETE = {3}) AND " +
                "(C.CSNT_ID <> {4}) AND (Q.QSNT_EMAIL = {5}) AND (Q.QSNT_ID > {6}) AND (Q.QSNT_REFUSREPONSE = 0) " +
                "ORDER BY C.CSNT_EXEC DESC", 
                ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, pd1, AParams.CId, pd2, AParams.QId))
            {
                // The date and the address are bound as parameters, while the ids are formatted
                // into the SQL text.
                cmd.AddParameter(pd1, ADateArrete.Date);
                cmd.AddParameter(pd2, ASentAddress);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object axes = reader.GetValue(1);
                        // Rows without axes values cannot match and are skipped.
                        if (Convert.IsDBNull(axes)) continue;
                        AxesValues vals = AxesValues.GetNewFromXml((byte[]) axes, 
                            ColumnUsage.cuEMail | ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
                        vals.SortByColumnNames();
                        if (vals.Equals(AOrig))
                        {
                            ANewQId = Convert.ToInt64(reader.GetValue(0));
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reply codes: 1000 still current, 1001 campaign closed, 1002 campaign not found, 1003
        /// questionnaire blob follows, 1004 questionnaire closed.
        /// </summary>
        private const int HTTP_QST_OK = 1000;
        private const int HTTP_QST_CAMPCLOSED = 1001;
        private const int HTTP_QST_DELETED = 1002;
        private const int HTTP_QST_NEWQST = 1003;
        private const int HTTP_QST_QSTCLOSED = 1004;

        public override string Execute(string AParams)
        {
            CmdParams cmdParams = ParseParams(AParams);
            if (cmdParams == null) throw new EGtInvalidParams();
            Database.DB db = GetCalConnection();
            try
            {
                // The repository GUID is read before the transaction starts. A mismatch aborts
                // with both values.
                string currentGUID = db.GetRepoGUID();
                db.BeginTransaction();

                if (cmdParams.RepoGUID != currentGUID)
                    throw new EGtInvalidRepoGUID(cmdParams.RepoGUID, currentGUID);

                long mId;
                DateTime dateArrete;
                // The early exits run in order: missing campaign, closed campaign, then missing
                // axes values. Each one returns before any later lookup runs.
                int cStatut = CheckCampaignStatus(db, cmdParams.CId, out mId, out dateArrete);
                if (cStatut == -1) return BuildResponse("OK", HTTP_QST_DELETED.ToString());
                if (cStatut == (int)CampaignStatus.Closed) return BuildResponse("OK", HTTP_QST_CAMPCLOSED.ToString());
                string sentAdress;
                AxesValues orig = GetOrigValues(db, cmdParams.QId, out sentAdress);
                // A priori lié à la diffusion de questionnaire suite à une relance mail supprimée 
                // ("Modifier les listes de diffusion" obligatoirement).
                if (orig == null) return "OK";
                // Without the diff flag, only the open or closed state of the requested
                // questionnaire is reported and no blob is sent.
                if (!cmdParams.Diff)
                {
                    if (IsQstClosed(db, cmdParams.QId)) return BuildResponse("OK", HTTP_QST_QSTCLOSED.ToString());
                    return BuildResponse("OK", HTTP_QST_OK.ToString());
                }

                long newQId;
                // With the diff flag and no newer match, a closed original answers 1004. An open
                // original keeps its own id, and its own blob is returned with 1003.
                if (!HasNewQst(db, mId, dateArrete, cmdParams, orig, sentAdress, out newQId))
                {
                    if (IsQstClosed(db, cmdParams.QId)) return BuildResponse("OK", HTTP_QST_QSTCLOSED.ToString());
                    newQId = cmdParams.QId;
                }

                string newQstName;
                // Loads the blob and the name of whichever questionnaire id was chosen above.
                byte[] qstBlob = FilteredAnswers.GetQstEnvoyeBlob(db, newQId, false, out newQstName, out orig);
                // The single-field request form gets the blob as base64. The other form gets it
                // wrapped in XML together with the questionnaire name.
                if (cmdParams.IsNewWay) return BuildResponse("OK", HTTP_QST_NEWQST.ToString(), Convert.ToBase64String(qstBlob));
                return BuildResponse("OK", HTTP_QST_NEWQST.ToString(), ByteArrayToXml(qstBlob, "root", "Data", "BlobName", newQstName));
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
