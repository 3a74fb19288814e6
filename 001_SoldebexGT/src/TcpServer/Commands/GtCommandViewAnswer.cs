/*
 * Returns the blob and attachment name of one answer, chosen by the id at the start of the
 * parameters. For plain viewing the blob goes through SetPreviewQst; GtCommandViewAnswerForModif
 * returns it unchanged and requires a different bit. GetAnswer reads the answer with its model and
 * KV values. Repliers in the model skip the bit check but not the item filter.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Text;
using System.Xml.Linq;
using Soldebex.GT.Database;
namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewAnswer : GtCommand {
        class CmdParams {
            public long AId;
            public CmdParams() { }
        };
        /// <summary>
        /// Keeps only the text before the first tab, e.g. "42\tx" gives 42. A non-numeric id
        /// returns null, which Execute turns into EGtInvalidParams.
        /// </summary>
        CmdParams ParseParams(String AParams) {
            CmdParams ret = new CmdParams();
            int idx = AParams.IndexOf('\t');
            string id = AParams;
            if (idx>0)
                id = id.Remove(idx);
            if (!long.TryParse(id, out ret.AId))
                return null;
            return ret;
        }
        byte[] GetAnswer(DB ACalDB, DB ACliDB, long AId, out string ABlobName, bool AForModification)
        {
            // Assigned up front so the out parameter has a value even when the lookup throws.
            ABlobName = "";
            long modId;
            byte[] answerBlob;
            AxesValues kvValues;
            using (var cmd = ACalDB.CreateCommand(
                String.Format("SELECT A.QSNT_ID, A.QANS_BLOB, C.MDL_ID, A.QANS_KV_AXES_VALUES, Q.QSNT_ATTACHFILENAME FROM {0} A "
                + "INNER JOIN {1} Q ON Q.QSNT_ID = A.QSNT_ID INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID WHERE A.QANS_ID = {3}",
                    ACalDB.GTTableName(GTDBConsts.GTTable.Answer), ACalDB.GTTableName(GTDBConsts.GTTable.QstSent),
                    ACalDB.GTTableName(GTDBConsts.GTTable.CampagneSent), AId)))
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new EGtCalDataNotFound("Cannot find Answer {0}", AId);
                    modId = Convert.ToInt64(reader.GetValue(2));
                    Convert.ToInt64(reader.GetValue(0));
                    ABlobName = reader.GetString(4);
                    answerBlob = (byte[])reader.GetValue(1);
                    kvValues = AxesValues.GetNewFromXml((byte[])reader.GetValue(3));
                }
            }
            // Repliers of the model skip the command-bit check; everyone else must hold the bit.
            if (!Session.User.IsReplierInModel(ACalDB, modId))
                CheckRights(modId, GetCommandBit());

            // The item filter applies to repliers too, and checks the answer's KV values for this
            // user.
            ItemFilter filter = Session.User.GetFilterForModelAndBit(ACalDB, modId, GetCommandBit());
            if (filter != null)
                filter.CheckRightsForKVValues(ACliDB, Session.User.Identifier, kvValues);

            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "View answer for entity {0}", kvValues.GetEntityString());
            // For modification the stored blob is returned unchanged; otherwise SetPreviewQst
            // transforms it.
            return (AForModification ? answerBlob : Soldebex.GT.QstX.Questionnaire.SetPreviewQst(answerBlob));
        }
        protected virtual bool ViewForModif() { return false; }
        public override int GetCommandBit() { return GtCommandConsts.BIT_VIEW_ANSWER; }
        public override string Execute(string AParams) {
            CmdParams cmdPrms = ParseParams(RemoveSession(AParams));
            if (cmdPrms == null)
                throw new EGtInvalidParams();
            DB dbCal, dbCli;
            GetBothConnection(out dbCal, out dbCli);
            try {
                string blobName;
                byte[] ans = GetAnswer(dbCal, dbCli, cmdPrms.AId, out blobName, ViewForModif());
                return GtCommand.BuildResponse("OK",
                     ByteArrayToXml(ans, "Answer", "Data", "BlobName", blobName));
            }

            finally {
                // Both connections are released whether or not the lookup or a rights check
                // throws.
                DisconnectBoth(dbCal, dbCli);
            }
        }
    }
    /// <summary>
    /// Same lookup and checks, but requires the modification bit and returns the blob
    /// untransformed.
    /// </summary>
    internal class GtCommandViewAnswerForModif : GtCommandViewAnswer {
        protected override bool ViewForModif() { return true; }
        public override int GetCommandBit() { return GtCommandConsts.BIT_VIEW_ANSWER_FOR_MODIF; }
    }
}
