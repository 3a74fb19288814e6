/*
 * Deletes one action for users at ADMIN privilege or above, taking its numeric id from what
 * RemoveSession leaves of the parameters. Only calDB runs a transaction. The finally block rolls
 * it back and disconnects both connections, on success or failure.
 */
using System;

using Soldebex.GT.Database;
using Soldebex.GT.Actions;

namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Command for deleting an action
    /// </summary>
    internal class GtCommandDeleteAction : GtCommandAction
    {
        #region IGtCommand

        public override string Execute(string AParams)
        {
            if (this.Session.User.Privilege < UserPrivilege.ADMIN)
                throw new EGtCommandInsufficientRights();

            DB calDB = GetCalConnection();
            DB cliDB = GetCliConnection();
            try
            {
                calDB.BeginTransaction();
                // A non-numeric id throws here, before anything is deleted.
                long actionId = Convert.ToInt64(RemoveSession(AParams));

                // Delete also the associated modele
                GTAction.DeleteDB(calDB, cliDB, actionId, true);
                calDB.CommitTransaction();

                return "OK";
            }
            finally
            {
                calDB.RollbackTransaction();
                calDB.Disconnect();
                cliDB.Disconnect();
            }
        }
        #endregion
    }

}
