/*
 * Reads, updates and deletes the rows that record a campaign sent for a model, keyed by model id,
 * ADateArrete and a restitution flag, and checks that the questionnaire stored with each sent
 * campaign still has the model's compartment structure. Every query truncates ADateArrete to its
 * date part and binds it as a parameter. The model id is formatted straight into the SQL text, and
 * table names come from ADB.GTTableName. Deleting a campaign chains several deletes whose
 * subqueries all go through the campaign-sent rows, so those rows have to be removed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Soldebex.GT
{
    internal class Campaign
    {
        /// <summary>
        /// Calls GetCampaignStatus with AErrOnNotFound set to true and throws the status away, so
        /// the only effect is the EGtCalDataCampaignNotFound exception when no matching row exists.
        /// </summary>
        public static void CheckCampaignExists(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestitution)
        {
            GetCampaignStatus(ADB, AMId, ADateArrete, isRestitution, true);
        }

        /// <summary>
        /// Selects CSNT_STATUS for the model, date and restitution flag and casts the first row's
        /// integer to CampaignStatus. When there is no row it throws if AErrOnNotFound is set, and
        /// otherwise reports Opened, so a campaign that was never sent is treated as open.
        /// </summary>
        public static CampaignStatus GetCampaignStatus(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestitution, bool AErrOnNotFound)
        {
            // Every method here truncates the date the same way before binding it, so lookups,
            // updates and deletes all compare against the same midnight value.
            ADateArrete = ADateArrete.Date;
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string p2 = ADB.SQLMakeParam("BOOLEANPARAM");

            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("SELECT CSNT_STATUS FROM {0} WHERE MDL_ID = {1} " +
                    "AND CSNT_DATEARRETE = {2} AND CSNT_RESTITUTION = {3}",
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1, p2)))
            {
                qry.AddParameter(p1, ADateArrete);
                qry.AddParameter(p2, isRestitution);

                using (System.Data.Common.DbDataReader l_rd = qry.ExecuteReader())
                {
                    if (l_rd.Read() == false)
                    {
                        if (AErrOnNotFound)
                            throw new EGtCalDataCampaignNotFound("Campaign {0}:{1} not found", AMId, ConvertUtils.ToDateArreteFmt(ADateArrete, false));

                        else
                            return CampaignStatus.Opened;
                    }
                    // Only the first row is read; any further row with the same key is ignored.
                    return (CampaignStatus)Convert.ToInt32(l_rd.GetValue(0));
                }
            }
        }

        /// <summary>
        /// Unlike the other lookups, this one does not filter on CSNT_RESTITUTION, so if rows for
        /// both flag values exist the id comes from whichever row the reader yields first. It
        /// returns 0 when no row matches.
        /// </summary>
        public static long GetCampaignId(Database.DB ADB, long AMId, DateTime ADateArrete)
        {
            ADateArrete = ADateArrete.Date;
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("SELECT CSNT_ID FROM {0} WHERE MDL_ID = {1} " +
                    "AND CSNT_DATEARRETE = {2}",
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1)))
            {
                qry.AddParameter(p1, ADateArrete);
                using (System.Data.Common.DbDataReader l_rd = qry.ExecuteReader())
                {
                    if (l_rd.Read())
                        return Convert.ToInt64(l_rd.GetValue(0));
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes the status as its integer value. It does not check the affected row count, so a
        /// missing campaign row is silently left unchanged.
        /// </summary>
        public static void SetCampaignStatus(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestit, CampaignStatus AStatus)
        {
            ADateArrete = ADateArrete.Date;
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string p2 = ADB.SQLMakeParam("BOOLEANPARAM");
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("UPDATE {0} SET CSNT_STATUS = {1} WHERE MDL_ID = {2} " +
                    "AND CSNT_DATEARRETE = {3} AND CSNT_RESTITUTION = {4}",
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), (int)AStatus, AMId, p1, p2)))
            {
                qry.AddParameter(p1, ADateArrete);
                qry.AddParameter(p2, isRestit);
                qry.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes rows of ARepTable whose QSNT_ID belongs to a question sent with the matching
        /// campaign. The subquery joins QstSent to CampagneSent, so it must run while both still
        /// hold the campaign's rows.
        /// </summary>
        static void DeleteResponses(Database.DB ADB, GTDBConsts.GTTable ARepTable, long AMId, DateTime ADateArrete, bool isRestit)
        {
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string p2 = ADB.SQLMakeParam("BOOLEANPARAM");
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("DELETE FROM {0} WHERE QSNT_ID IN " +
                    "(SELECT Q.QSNT_ID FROM {1} Q INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID " +
                    "WHERE (C.MDL_ID = {3} AND C.CSNT_DATEARRETE = {4} AND C.CSNT_RESTITUTION = {5}))",
                ADB.GTTableName(ARepTable), ADB.GTTableName(GTDBConsts.GTTable.QstSent), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1, p2)))
            {
                qry.AddParameter(p1, ADateArrete.Date);
                qry.AddParameter(p2, isRestit);
                qry.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Matches NTF_CID against the CSNT_ID of the matching campaign rows. It therefore has to
        /// run before DeleteCampaignSent removes those ids.
        /// </summary>
        static void DeleteNotifications(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestit)
        {
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string p2 = ADB.SQLMakeParam("BOOLEANPARAM");
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("DELETE FROM {0} WHERE " +
                    " NTF_CID IN ( SELECT C.CSNT_ID FROM {1} C WHERE (C.MDL_ID = {2} " +
                    "AND C.CSNT_DATEARRETE = {3} AND C.CSNT_RESTITUTION = {4}))",
                ADB.GTTableName(GTDBConsts.GTTable.Notification), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1, p2)))
            {
                qry.AddParameter(p1, ADateArrete.Date);
                qry.AddParameter(p2, isRestit);
                qry.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes email rows linked by CSNT_ID to the matching campaign. Like the other child
        /// deletes, it depends on the campaign-sent rows still existing.
        /// </summary>
        static void DeleteEmails(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestit)
        {
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string p2 = ADB.SQLMakeParam("BOOLEANPARAM");
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("DELETE FROM {0} WHERE CSNT_ID IN " +
                    "(SELECT C.CSNT_ID FROM {1} C WHERE (C.MDL_ID = {2} AND C.CSNT_DATEARRETE = {3} AND C.CSNT_RESTITUTION = {4}))",
                ADB.GTTableName(GTDBConsts.GTTable.Email), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1, p2)))
            {
                qry.AddParameter(p1, ADateArrete.Date);
                qry.AddParameter(p2, isRestit);
                qry.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the sent-question rows for the campaign. It must follow DeleteResponses, whose
        /// subquery reads these rows to find the answers to delete.
        /// </summary>
        private static void DeleteQstSent(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestit)
        {
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string p2 = ADB.SQLMakeParam("BOOLEANPARAM");
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("DELETE FROM {0} WHERE CSNT_ID IN " +
                    "(SELECT C.CSNT_ID FROM {1} C WHERE (C.MDL_ID = {2} AND C.CSNT_DATEARRETE = {3} AND C.CSNT_RESTITUTION = {4}))",
                ADB.GTTableName(GTDBConsts.GTTable.QstSent), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1, p2)))
            {
                qry.AddParameter(p1, ADateArrete.Date);
                qry.AddParameter(p2, isRestit);
                qry.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the campaign-sent rows themselves. The child-table deletes above all locate
        /// their rows through these, so this step comes after them.
        /// </summary>
        static void DeleteCampaignSent(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestit)
        {
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string p2 = ADB.SQLMakeParam("BOOLEANPARAM");
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("DELETE FROM {0} WHERE (MDL_ID = {1} AND CSNT_DATEARRETE = {2} AND CSNT_RESTITUTION = {3})",
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1, p2)))
            {
                qry.AddParameter(p1, ADateArrete.Date);
                qry.AddParameter(p2, isRestit);
                qry.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every ACS_TMPLOCATION of the matching ActionStatus rows, then deletes those same
        /// rows and returns the collected locations to the caller. The restitution flag is not a
        /// column filter here; it chooses which ACT_TYPE values match.
        /// </summary>
        static List<string> DeleteHisto(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestit)
        {
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            List<string> templocs = new List<string>();
            string histotype;
            // The clause is appended as literal SQL after the date condition. A restitution run
            // matches only ACT_TYPE 7, and any other run matches every other type.
            if (isRestit)
                histotype = " AND ACT_TYPE = 7";
            else
                histotype = " AND ACT_TYPE != 7";
            // The select and the delete share the same WHERE text, so the returned list covers
            // exactly the rows that are removed.
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("SELECT ACS_TMPLOCATION FROM {0} WHERE " +
                    "(MDL_ID = {1} AND ACS_DATEARRETE = {2}{3})",
                ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), AMId, p1, histotype)))
            {
                qry.AddParameter(p1, ADateArrete.Date);
                using (System.Data.Common.DbDataReader reader = qry.ExecuteReader())
                {
                    while (reader.Read())
                        templocs.Add(Convert.ToString(reader.GetValue(0)));
                }
            }
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("DELETE FROM {0} WHERE (MDL_ID = {1} AND ACS_DATEARRETE = {2}{3})",
                ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), AMId, p1, histotype)))
            {
                qry.AddParameter(p1, ADateArrete.Date);
                qry.ExecuteNonQuery();
            }
            return templocs;
        }

        /// <summary>
        /// Deletes in dependency order: emails, notifications, answers, sent questions, then the
        /// campaign rows. Running DeleteCampaignSent earlier would empty the subqueries of the
        /// other deletes and leave their rows behind. It returns the history's temp locations only
        /// when ADeleteHisto is set, and null otherwise.
        /// </summary>
        public static List<string> DeleteCampaign(Database.DB ADB, long AMId, DateTime ADateArrete, bool isRestit, bool ADeleteHisto)
        {
            DeleteEmails(ADB, AMId, ADateArrete, isRestit);
            DeleteNotifications(ADB, AMId, ADateArrete, isRestit);
            DeleteResponses(ADB, GTDBConsts.GTTable.Answer, AMId, ADateArrete, isRestit);
            DeleteQstSent(ADB, AMId, ADateArrete, isRestit);
            DeleteCampaignSent(ADB, AMId, ADateArrete, isRestit);
            if (ADeleteHisto)
                return DeleteHisto(ADB, AMId, ADateArrete, isRestit);
            else
                return null;
        }

        /// <summary>
        /// Reads QSNT_KV_AXES_VALUES from the first sent question of the campaign for the model and
        /// date, without filtering on restitution. It parses the blob with AxesValues.GetNewFromXml
        /// and returns its column names, or an empty list when there is no value.
        /// </summary>
        public static List<string> GetKernelAxes(Database.DB ADB, long AMId, DateTime ADateArrete)
        {
            ADateArrete = ADateArrete.Date;
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            string sql = String.Format("SELECT Q.QSNT_KV_AXES_VALUES FROM {0} Q INNER JOIN {1} C ON Q.CSNT_ID = C.CSNT_ID WHERE C.MDL_ID = {2} AND C.CSNT_DATEARRETE = {3}",
                ADB.GTTableName(GTDBConsts.GTTable.QstSent), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1);

            // ExecuteScalar on a query with no row returns null rather than DBNull; both give no
            // axes.
            using (Database.DBCommand qry = ADB.CreateCommand(ADB.SQLTransformToFirstRow(sql)))
            {
                qry.AddParameter(p1, ADateArrete);
                object res = qry.ExecuteScalar();
                if (res == null || Convert.IsDBNull(res))
                    return new List<string>();
                else
                    return AxesValues.GetNewFromXml((byte[])res).GetColumns().ToList();
            }
        }

        /// <summary>
        /// Check if two byte arrays are equals
        /// </summary>
        /// <param name="ABlob1">First byte array</param>
        /// <param name="ABlob2">Second byte array</param>
        /// <returns>True if equal, false otherwise</returns>
        private static bool BlobEquals(byte[] ABlob1, byte[] ABlob2)
        {
            // Comparing the lengths first keeps the loop from indexing past the end of ABlob2.
            if (ABlob1.Length != ABlob2.Length)
                return false;
            for (int i = 0, s = ABlob1.Length; i < s; i++)
            {
                if (ABlob1[i] != ABlob2[i])
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Loads the model, requires it to be a questionnaire, and compares its blob against the
        /// blob stored with each campaign sent on that date, for both restitution values. Returns
        /// true when every sent blob is byte-identical or has the same compartment tree. Otherwise
        /// returns false and fills ADifferences with one block per differing campaign.
        /// </summary>
        public static bool CheckCompartmentStructures(Database.DB ADB, long AMId, DateTime ADateArrete, out StringBuilder ADifferences)
        {
            ADifferences = new StringBuilder();
            string name;
            byte[] blob;
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("SELECT MDL_NAME, MDL_TYPE, MDL_BLOB FROM {0} WHERE MDL_ID = {1}",
                ADB.GTTableName(GTDBConsts.GTTable.Modele), AMId)))
            {
                using (System.Data.Common.DbDataReader reader = qry.ExecuteReader())
                {
                    // A missing model throws EGtCalDataNotFound, and a model whose type is not
                    // MODELE_QST throws EGtCalDataTypeMismatch, before any campaign row is read.
                    if (reader.Read() == false)
                        throw new EGtCalDataNotFound("Cannot find model {0}", AMId);
                    name = Convert.ToString(reader.GetValue(0));
                    if (Convert.ToInt32(reader.GetValue(1)) != Modele.MODELE_QST)
                        throw new EGtCalDataTypeMismatch("Model '{0}' is not a questionnaire", name);
                    blob = (byte[])reader.GetValue(2);
                }
            }

            List<CampaignSent> csnts = new List<CampaignSent>();
            ADateArrete = ADateArrete.Date;
            string p1 = ADB.SQLMakeParam("CSNT_DATEARRETE");
            using (Database.DBCommand qry = ADB.CreateCommand(
                String.Format("SELECT CSNT_ID, CSNT_EXEC, CSNT_MDL_BLOB FROM {0} WHERE MDL_ID = {1} AND CSNT_DATEARRETE = {2}",
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId, p1)))
            {
                qry.AddParameter(p1, ADateArrete);
                using (System.Data.Common.DbDataReader reader = qry.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        CampaignSent csnt = new CampaignSent();
                        csnt.Id = Convert.ToInt64(reader.GetValue(0));
                        csnt.DateExec = reader.GetDateTime(1).AsZulu();
                        csnt.Blob = (byte[])reader.GetValue(2);
                        // Only sent blobs that differ byte for byte are kept, so identical copies
                        // skip the questionnaire parsing below.
                        if (BlobEquals(blob, csnt.Blob) == false)
                            csnts.Add(csnt);
                    }
                }
            }
            if (csnts.Count == 0) // Nothing was modified
                return true;

            QstX.Questionnaire refQst = new QstX.Questionnaire();
            // The reference questionnaire is parsed once and reused for every kept campaign. A
            // load failure on either side throws EGtCalDataQstLoad carrying the loader's message.
            if (refQst.LoadFromBytes(blob, QstX.AnswerMode.None, out string emsg) == false)
                throw new EGtCalDataQstLoad(emsg);
            bool ret = true; // No error
            foreach (CampaignSent csnt in csnts)
            {
                QstX.Questionnaire qst = new QstX.Questionnaire();
                if (qst.LoadFromBytes(csnt.Blob, QstX.AnswerMode.None, out emsg) == false)
                    throw new EGtCalDataQstLoad(emsg);

                if (refQst.Tree.StructureEqualsTo(qst.Tree, out List<string> newCmptNames, out List<string> missingCmptNames) == false)
                {
                    // ret is still true only before the first difference, so blocks get separated
                    // by a blank line. For example, two differing campaigns yield block one,
                    // "\n\n", then block two.
                    if (ret == false) // It's not the first error, add newlines
                        ADifferences.Append("\n\n");
                    ret = false;
                    ADifferences.Append(String.Format("The compartment structure is different from campaign sent on {0}", csnt.DateExec.ToString()));
                    // Each name goes on its own tab-indented line under a header, and the header
                    // is written only when its list is non-empty.
                    if(newCmptNames.Count > 0)
                    {
                        ADifferences.Append("\n\tThe following compartments are new:");
                        foreach (string newName in newCmptNames)
                        {
                            ADifferences.Append("\n\t");
                            ADifferences.Append(newName);
                        }
                    }
                    if (missingCmptNames.Count > 0)
                    {
                        ADifferences.Append("\n\tThe following compartments are missing:");
                        foreach (string missingName in missingCmptNames)
                        {
                            ADifferences.Append("\n\t");
                            ADifferences.Append(missingName);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Holds the columns read for one sent campaign while its blob is compared with the model's
        /// blob.
        /// </summary>
        class CampaignSent
        {
            public long Id;
            public DateTime DateExec;
            public byte[] Blob;
        }
    }
}
