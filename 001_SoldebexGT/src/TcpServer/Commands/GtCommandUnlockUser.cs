/*
 * Unlocks a user account on behalf of an administrator. The text after the session is the user id.
 * UpdateLogonInfo is called with 0 and false inside a transaction, and after the commit the user
 * is passed to MigrateNewUsers.
 */
using System;
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandUnlockUser : GtCommand {
        public override string Execute(string AParams) {
            // Any privilege other than ADMIN is refused, before the parameters are parsed.
            if (Session.User.Privilege != UserPrivilege.ADMIN) {
                throw new EGtCommandInsufficientRights();
            }
            if (!Int64.TryParse(RemoveSession(AParams), out var uId)) {
                throw new EGtInvalidParams();
            }
            DB calDb = GetCalConnection();
            try {
                calDb.BeginTransaction();
                User.UpdateLogonInfo(calDb, uId, 0, false);
                calDb.CommitTransaction();
                MigrationRequest.MigrateNewUsers(new long[]{uId}, null, null);
                return "OK";
            }
            finally {
                calDb.Disconnect();
            }
        }
    }
}
