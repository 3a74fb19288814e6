/*
 * Deletes a user on behalf of an administrator. It requires ADMIN privilege, a numeric id and an
 * id other than the caller's own. It then deletes the user from the database and passes the id to
 * MigrationRequest.MigrationDeleteUser, without opening an explicit transaction.
 */
using Soldebex.GT.Database;
using Soldebex.GT.TcpServer;
using static Soldebex.GT.Logs;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandDeleteUser : GtCommand
    {
        public override string Execute(string AParams)
        {
            // Check Rights
            if (Session.User.Privilege != UserPrivilege.ADMIN)
            {
                throw new EGtCommandInsufficientRights();
            }

            long vDeleteUserId;
            if (!long.TryParse(RemoveSession(AParams), out vDeleteUserId))
            {
                throw new EGtInvalidParams();
            }
            // Stops an administrator from deleting the account they are logged in with.
            if (vDeleteUserId == Session.User.Id)
            {
                throw new EGtCalDataCannotDeleteCurrentUser();
            }

            DB vCalDB = GetCalConnection();
            try
            {
                User.DeleteDB(vCalDB, vDeleteUserId);


                // Sur Online - suppression user
                MigrationRequest.MigrationDeleteUser(vDeleteUserId, null);

                return "OK";
            }
            finally
            {
                vCalDB.Disconnect();
            }
        }
    }
}
