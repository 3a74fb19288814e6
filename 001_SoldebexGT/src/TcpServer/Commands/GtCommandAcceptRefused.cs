/*
 * Clears the refused flag on one answer. Execute parses the answer id, opens both connections and
 * runs DoAccept inside a transaction on the first connection, then disconnects both whatever
 * happens. DoAccept joins the answer to its sent question and sent campaign to read the model id
 * and the answer's axes values. It checks the user's command rights on that model and, when the
 * model has an item filter, checks those values against the second connection. Only then does it
 * set QANS_REFUSSTATUS to 0, so any failed lookup or check escapes before the commit.
 */
using System;

using Soldebex.GT.Database;
using Soldebex.GT.TcpServer;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandAcceptRefused : GtCommand
    {
        class CmdParams
        {
            public long ARId;
        }

        /// <summary>
        /// Returns null when the text is not a whole 64-bit number, which Execute turns into
        /// EGtInvalidParams; for example "42" gives ARId 42, while "42a" or an empty string gives
        /// null.
        /// </summary>
        CmdParams ParseParams(string AParams)
        {
            CmdParams vCmdParams = new CmdParams();
            if (!long.TryParse(AParams, out vCmdParams.ARId))
            {
                return null;
            }

            return vCmdParams;
        }

        void DoAccept(DB ACalDB, DB ACliDB, long ARId)
        {
            // We get all elements from answer and check if it's not in limbo
            long vMdlId;
            AxesValues vAVs;
            // The inner joins drop an answer whose sent-question or sent-campaign row is missing,
            // so such an answer raises EGtCalDataNotFound just as an unknown id does.
            using (var vCmd = ACalDB.CreateCommand(string.Format("SELECT C.MDL_ID, A.QANS_KV_AXES_VALUES FROM {0} A INNER JOIN {1} Q ON Q.QSNT_ID = A.QSNT_ID INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID WHERE A.QANS_ID = {3}",
                                                            ACalDB.GTTableName(GTDBConsts.GTTable.Answer),
                                                            ACalDB.GTTableName(GTDBConsts.GTTable.QstSent),
                                                            ACalDB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                                            ARId)))
            {
                using (var vRdr = vCmd.ExecuteReader())
                {
                    if (!vRdr.Read())
                    {
                        throw new EGtCalDataNotFound("Cannot find refused answer {0}", ARId);
                    }
                    vMdlId = Convert.ToInt64(vRdr.GetValue(0));
                    // Check Rights
                    CheckRights(vMdlId, GetCommandBit() );

                    vAVs = AxesValues.GetNewFromXml((byte[])vRdr.GetValue(1));
                }
            }

            // A null filter means the user has no item restriction for this model and bit, so the
            // per-value check is skipped.
            ItemFilter vFilter = Session.User.GetFilterForModelAndBit(ACalDB, vMdlId, GetCommandBit());
            if (vFilter != null)
            {
                vFilter.CheckRightsForKVValues(ACliDB, Session.User.Identifier, vAVs);
            }

            using (var vCmd = ACalDB.CreateCommand(string.Format("UPDATE {0} SET QANS_REFUSSTATUS = 0 WHERE QANS_ID = {1}",
                                                          ACalDB.GTTableName(GTDBConsts.GTTable.Answer),
                                                          ARId)))
            {
                vCmd.ExecuteNonQuery();
            }
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Campaigns };
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_ACCEPT_REFUSED;
        }

        public override string Execute(string AParams)
        {
            CmdParams vCommandParams = ParseParams(RemoveSession(AParams));
            if (vCommandParams == null)
            {
                throw new EGtInvalidParams();
            }

            DB vCalDB, vCliDB;
            GetBothConnection(out vCalDB, out vCliDB);
            try
            {
                // Only the first connection takes a transaction, because the update is written
                // there; the second connection is only read by the filter check.
                vCalDB.BeginTransaction();
                DoAccept(vCalDB, vCliDB, vCommandParams.ARId);
                vCalDB.CommitTransaction();

                return "OK";
            }
            finally
            {
                DisconnectBoth(vCalDB, vCliDB);
            }
        }
    }
}
