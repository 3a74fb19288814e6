/*
 * Deletes a model for ADMIN users. Inside one calDB transaction, Modele.DeleteDB removes the
 * model, then DeleteHisto reads and removes its action-status rows and collects their temporary
 * locations. Those locations are deleted from disk only after the commit, so a database failure
 * leaves the files in place. The finally block rolls back and disconnects whether or not the
 * commit happened.
 */
using System;

using Soldebex.GT.Database;


namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandDeleteModel : GtCommand
    {
        /// <summary>
        /// Reads every ACS_TMPLOCATION of the model's ActionStatus rows before deleting those rows,
        /// since the paths are gone once the rows are. Returns an empty list when there are none.
        /// </summary>
        private System.Collections.Generic.List<string> DeleteHisto (DB ADB, long AMId) {
            System.Collections.Generic.List<string> Ret = new System.Collections.Generic.List<string> ();
            using (DBCommand cmd = ADB.CreateCommand(String.Format ("SELECT ACS_TMPLOCATION FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName (GTDBConsts.GTTable.ActionStatus), AMId))) {
                using (System.Data.Common.DbDataReader Reader = cmd.ExecuteReader ()) {
                    while (Reader.Read()) {
                        Ret.Add (System.Convert.ToString(Reader.GetValue (0)));
                    }
                }
            }
            using (DBCommand cmd = ADB.CreateCommand(String.Format ("DELETE FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName (GTDBConsts.GTTable.ActionStatus), AMId))) {
                cmd.ExecuteNonQuery();
            }
            return Ret;
        }

        /// <summary>
        /// Lists the client tabs to refresh after this command: models, actions, messages and
        /// history.
        /// </summary>
        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] {    GtClientDisplayRefreshTab.Models,
                                                        GtClientDisplayRefreshTab.Actions,
                                                        GtClientDisplayRefreshTab.Messages, 
                                                        GtClientDisplayRefreshTab.Historique };
        }

        #region IGtCommand
        public override string Execute(string AParams)
        {
            if (this.Session.User.Privilege < UserPrivilege.ADMIN)
                throw new EGtCommandInsufficientRights();

            DB calDB = GetCalConnection();
            try
            {
                calDB.BeginTransaction();
                long modeleId = Convert.ToInt64(RemoveSession(AParams));
                Modele.DeleteDB(calDB, modeleId);
                // Runs on the same calDB transaction as the model deletion, so both commit or roll
                // back together.
                System.Collections.Generic.List<string> dirs = DeleteHisto (calDB, modeleId);
                calDB.CommitTransaction();

                // delete in the bin dir
                if (dirs != null) {
                    foreach (string dirToDelete in dirs) {
                        Soldebex.GT.IOUtils.DeleteDirectory( dirToDelete );
                    }
                }

                return "OK";
            }
            finally
            {
                calDB.RollbackTransaction(); // maybe done no need for check if started before.
                calDB.Disconnect();
            }
        }
        #endregion
    }
}
