/*
 * Reopens a questionnaire sent in a campaign, clearing its refusal flag and optionally the refusal
 * status of all its answers. Execute parses the tab-separated parameters, opens the calendar and
 * client connections, and runs DoOpen inside a calendar transaction that it then commits. DoOpen
 * reads the questionnaire, checks model rights and the user's value filter, then issues the
 * updates. The refresh tab reported is Campaigns, and the required right is BIT_CLOSE_QST.
 */
using Soldebex.GT.Database;
using System;
using System.Data.Common;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandOpneQst : GtCommand
    {
        class CmdParams
        {
            public long QId;
            public bool PastAndFuture;
        }

        private CmdParams ParseParams(string AParams)
        {
            CmdParams lRes = new CmdParams();

            // Splits at the first tab: "42\t1" gives QId 42 and PastAndFuture true. Any non-zero
            // flag counts as true, and a missing tab or a non-numeric part returns null.
            int i = AParams.IndexOf('\t');
            if (i < 0) return null;
            if (!long.TryParse(AParams.Remove(i), out lRes.QId)) return null;

            int lPastAndFuture;
            if (!int.TryParse(AParams.Substring(i + 1), out lPastAndFuture)) return null;
            lRes.PastAndFuture = lPastAndFuture != 0;

            return lRes;
        }

        void DoOpen(DB ACalDB, DB ACliDB, CmdParams AParams)
        {
            long lModelId;
            AxesValues lValues;
            using (DBCommand lCmd = ACalDB.CreateCommand(string.Format("SELECT C.MDL_ID, Q.QSNT_KV_AXES_VALUES, Q.QSNT_REFUSREPONSE FROM {0} Q INNER JOIN {1} C ON C.CSNT_ID = Q.CSNT_ID WHERE Q.QSNT_ID = {2}",
                                        ACalDB.GTTableName(GTDBConsts.GTTable.QstSent), ACalDB.GTTableName(GTDBConsts.GTTable.CampagneSent), AParams.QId)))
            {
                using (DbDataReader lR = lCmd.ExecuteReader())
                {
                    // An unknown id throws, and model rights are checked from the same row before
                    // its axis values are decoded.
                    if (!lR.Read()) throw new EGtCalDataNotFound("Cannot find qst {0}", AParams.QId);

                    lModelId = Convert.ToInt64(lR.GetValue(0));
                    CheckRights(lModelId, GetCommandBit());
                    lValues = AxesValues.GetNewFromXml((byte[])lR.GetValue(1));

                    // A refusal flag of zero means the questionnaire is already open, and that is
                    // reported as an error rather than treated as a no-op.
                    if (Convert.ToInt32(lR.GetValue(2)) == 0) throw new EGtCalDataQstAlreadyOpen("Qst Id={0} already Open.", AParams.QId);
                }
            }

            // A null filter means no per-value restriction applies; otherwise the questionnaire's
            // axis values must pass it, checked through the client connection, before anything is
            // written.
            ItemFilter lFilter = this.Session.User.GetFilterForModelAndBit(ACalDB, lModelId, GetCommandBit());
            if (lFilter != null)
                lFilter.CheckRightsForKVValues(ACliDB, this.Session.User.Identifier, lValues);

            using (DBCommand lCmd = ACalDB.CreateCommand(string.Format("UPDATE {0} SET QSNT_REFUSREPONSE = {1} WHERE QSNT_ID = {2}",
                                        ACalDB.GTTableName(GTDBConsts.GTTable.QstSent), 0, AParams.QId)))
            {
                lCmd.ExecuteNonQuery();
            }
            // With PastAndFuture set, every answer of this questionnaire also has its refusal
            // status reset to AnswerRefused.No.
            if (AParams.PastAndFuture)
            {
                using (DBCommand lCmd = ACalDB.CreateCommand(string.Format("UPDATE {0} SET QANS_REFUSSTATUS = {1} WHERE QANS_ID IN (" +
                                        "SELECT A.QANS_ID FROM {0} A WHERE A.QSNT_ID = {2})", ACalDB.GTTableName(GTDBConsts.GTTable.Answer), (int)AnswerRefused.No, AParams.QId)))
                {
                    lCmd.ExecuteNonQuery();
                }
            }
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Campaigns };
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_CLOSE_QST;
        }

        public override string Execute(string AParams)
        {
            CmdParams lParams = ParseParams(RemoveSession(AParams));
            if (lParams == null) throw new EGtInvalidParams();
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "OpenQst QId {0} {1}", lParams.QId, lParams.PastAndFuture.ToString());

            DB lCal, lCli;
            GetBothConnection(out lCal, out lCli);
            try
            {
                lCal.BeginTransaction();

                DoOpen(lCal, lCli, lParams);

                lCal.CommitTransaction();
                return "OK";
            }
            finally
            {
                DisconnectBoth(lCal, lCli);
            }
        }
    }
}
