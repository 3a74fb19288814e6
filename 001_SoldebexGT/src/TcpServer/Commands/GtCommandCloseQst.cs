/*
 * Closes a sent questionnaire for the session user. Execute strips the session prefix and parses
 * "id<TAB>flag". It then opens both connections and runs DoClose inside a transaction on CalDB.
 * DoClose reads the questionnaire's model, axis values and closed flag, and checks the user's
 * rights for this command bit on the model and, when a filter exists, on those axis values. It
 * then sets the closed flag and, if the flag parameter is nonzero, marks the questionnaire's
 * answers as refused with the QstClosed reason. DisconnectBoth runs in finally whether or not the
 * work succeeded.
 */
using Soldebex.GT.Database;
using System;

namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Classe de gestion de la commande CloseQst
    /// </summary>
	internal class GtCommandCloseQst : GtCommand
	{
        /// <summary>
        /// Values decoded from the command text by ParseParams.
        /// </summary>
        private class CmdParams
        {
            public long QId;
            public bool PastAndFuture;
        }
        /// <summary>
        /// Splits at the first tab: the left part must parse as a long and the right part as an
        /// int. Example: "42\t1" gives QId 42 with PastAndFuture true. Text with no tab, a
        /// non-numeric part, or a second tab in the right part returns null, which Execute turns
        /// into EGtInvalidParams.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams Params = new CmdParams();
            int Pos = AParams.IndexOf('\t');
            if (Pos < 0)
                return null;
            if (!long.TryParse(AParams.Remove(Pos), out Params.QId))
                return null;
            int PF;
            if (!int.TryParse(AParams.Substring(Pos + 1), out PF))
                return null;
            // Any nonzero integer, negatives included, counts as true.
            Params.PastAndFuture = PF != 0;
            return Params;
        }
        /// <summary>
        /// All reads and checks happen before any update. A missing questionnaire, one that is
        /// already closed, or missing rights therefore throws before anything is written, and the
        /// caller never reaches its commit.
        /// </summary>
        private void DoClose(Database.DB ACalDB, Database.DB ACliDB, CmdParams AParams)
        {
            using (DBCommand Cmd = ACalDB.CreateCommand(
                string.Format("SELECT C.MDL_ID, Q.QSNT_KV_AXES_VALUES, Q.QSNT_REFUSREPONSE FROM {0} Q INNER JOIN {1} C ON C.CSNT_ID = Q.CSNT_ID " +
                "WHERE Q.QSNT_ID = {2}", ACalDB.GTTableName(GTDBConsts.GTTable.QstSent), ACalDB.GTTableName(GTDBConsts.GTTable.CampagneSent), AParams.QId)))
            {
                long MdlId;
                AxesValues AV;
                using (var Reader = Cmd.ExecuteReader())
                {
                    // No row means the id is unknown or has no matching campaign row, because the
                    // campaign table is joined with INNER JOIN.
                    if (!Reader.Read())
                        throw new EGtCalDataNotFound("Cannot find qst {0}", AParams.QId);
                    MdlId = Convert.ToInt64(Reader.GetValue(0));
                    // Rights are checked against the model of the campaign the questionnaire was
                    // sent from, using this command's bit.
                    CheckRights(MdlId, GetCommandBit());
                    AV = AxesValues.GetNewFromXml((byte[])Reader.GetValue(1));
                    // A nonzero QSNT_REFUSREPONSE means the questionnaire is already closed, so a
                    // second close is rejected rather than ignored.
                    if (Convert.ToInt32(Reader.GetValue(2)) != 0)
                        throw new EGtCalDataQstAlreadyClosed("Qst Id={0} already closed.", AParams.QId);
                }
                // A null filter means no per-value restriction applies for this model and bit.
                // Otherwise the axis values read above must pass the filter, checked against
                // CliDB.
                ItemFilter Filter = Session.User.GetFilterForModelAndBit(ACalDB, MdlId, GetCommandBit());
                if (Filter != null)
                    Filter.CheckRightsForKVValues(ACliDB, Session.User.Identifier, AV);
                using (DBCommand Cmd2 = ACalDB.CreateCommand(
                    string.Format("UPDATE {0} SET QSNT_REFUSREPONSE = 1 WHERE QSNT_ID = {1}", ACalDB.GTTableName(GTDBConsts.GTTable.QstSent), AParams.QId)))
                {
                    Cmd2.ExecuteNonQuery();
                }
                // Answers are touched only when the flag is set. The subquery selects them by
                // QSNT_ID, so every answer row of this questionnaire gets the QstClosed refusal
                // status.
                if (AParams.PastAndFuture)
                    using (DBCommand Cmd2 = ACalDB.CreateCommand(
                        string.Format("UPDATE {0} SET QANS_REFUSSTATUS = {1} WHERE QANS_ID IN (SELECT A.QANS_ID FROM {0} A WHERE A.QSNT_ID = {2})",
                        ACalDB.GTTableName(GTDBConsts.GTTable.Answer), (int)AnswerRefused.QstClosed, AParams.QId)))
                    {
                        Cmd2.ExecuteNonQuery();
                    }
            }
	   }

        /// <summary>
        /// After success the client is told to refresh only the campaigns view.
        /// </summary>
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
            CmdParams Params = ParseParams(RemoveSession(AParams));
            if (Params == null)
                throw new EGtInvalidParams();
            GTEnvironment.Instance.AddToLog(Soldebex.GT.Logs.LogLevel.Debug, "CloseQst QId {0} {1}", Params.QId, Params.PastAndFuture.ToString());
            Database.DB CalDB, CliDB;
            // Only CalDB carries the transaction and is written to; CliDB is read only for the
            // filter check.
            GetBothConnection(out CalDB, out CliDB);
            try
            {
                CalDB.BeginTransaction();
                DoClose(CalDB, CliDB, Params);
                CalDB.CommitTransaction();
                return "OK";
            }
            finally
            {
                DisconnectBoth(CalDB, CliDB);
            }
        }
    }
}
