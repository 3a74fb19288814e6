/*
 * Marks one notification of the current user as read, inside a transaction. The parameter left
 * after the session part is the notification id, and Convert.ToInt64 throws on a non-numeric
 * value.
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandMarkAsReadNotification : GtCommand
    {
        public override string Execute(string AParams)
        {
            DB db = GetCalConnection();
            try
            {
                db.BeginTransaction();
                var id = Convert.ToInt64(this.RemoveSession(AParams));

                string readParam = db.SQLMakeParam("BOOLEANPARAM");
                // USR_ID_TO limits the update to the session user's own notifications; an id
                // belonging to another user matches no row, and S_OK is still returned.
                var ps = db.CreateCommand(String.Format(
                    "UPDATE {0} SET NTF_READ = {1} WHERE USR_ID_TO = {2} AND NTF_ID = {3}",
                    db.GTTableName(GTDBConsts.GTTable.Notification), readParam, this.Session.User.Id, id));
                ps.AddParameter(readParam, true);
                ps.ExecuteNonQuery();

                db.CommitTransaction();
                return GtCommandConsts.S_OK;
            }
            finally
            {
                db.RollbackTransaction();
                db.Disconnect();
            }
        }
    }
}
