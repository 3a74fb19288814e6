/*
 * Deletes one poller row by id, or every poller row when the id is zero or negative, for users of
 * MANAGER privilege or above, without a transaction.
 */
using Soldebex.GT.TcpServer;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandDeletePolling : GtCommand
    {
        void DeletePolling(DB ADB, long AId)
        {
            string vStrCommandText = string.Format("DELETE FROM {0}", ADB.GTTableName(GTDBConsts.GTTable.Poller));
            // Only a positive id adds the WHERE clause; 0 or -1 leaves a bare DELETE that empties
            // the poller table.
            if (AId > 0)
            {
                vStrCommandText += string.Format(" WHERE POL_ID = {0}", AId);
            }

            using (var vCmd = ADB.CreateCommand(vStrCommandText))
            {
                vCmd.ExecuteNonQuery();
            }
        }

        public override string Execute(string AParams)
        {
            long vPollerId;
            // Parsing comes before the privilege check, so malformed input raises EGtInvalidParams
            // even for a user who lacks the privilege.
            if (!long.TryParse(RemoveSession(AParams), out vPollerId))
            {
                throw new EGtInvalidParams();
            }

            // Check Rights
            if (Session.User.Privilege < UserPrivilege.MANAGER)
            {
                throw new EGtCommandInsufficientRights();
            }

            DB vCalDB = GetCalConnection();
            try
            {
                DeletePolling(vCalDB, vPollerId);

                return "OK";
            }
            finally
            {
                vCalDB.Disconnect();
            }
        }
    }
}
