/*
 * Deletes every row of the session log table for ADMIN users only and answers a plain "OK".
 */
using System.Data.Common;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandPurgeSessionHisto : GtCommand
    {
        public override string Execute(string AParams)
        {
            if (Session.User.Privilege != UserPrivilege.ADMIN)
                throw new EGtCommandInsufficientRights();

            DB db = GetCalConnection();
            try
            {
                // Without a WHERE clause the whole history is removed in one statement. The
                // connection is closed in finally even if the statement throws.
                using (DBCommand cmd = db.CreateCommand("DELETE FROM {0}", db.GTTableName(GTDBConsts.GTTable.SessionLog)))
                    cmd.ExecuteNonQuery();
                return "OK";
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
