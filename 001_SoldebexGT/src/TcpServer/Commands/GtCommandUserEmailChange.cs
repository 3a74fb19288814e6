/*
 * Lets the session user replace their own email address. The text after the session is taken as
 * the new address unchanged. Inside a transaction it is checked against other users for duplicates
 * and then written. After the commit the user is passed to MigrateNewUsers.
 */
using System;
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandUserEmailChange : GtCommand {
        /// <summary>
        /// Returning false lets a user who is flagged to change their password still run this
        /// command.
        /// </summary>
        protected override bool BlockIfMustChangePwd() {
            return false;
        }

        /// <summary>
        /// The address goes in as a bound parameter named EMAIL, while the id is formatted directly
        /// into the SQL text.
        /// </summary>
        static void ChangeEmail(DB ADB, Int64 Id, string Email) {
            string emailParam = ADB.SQLMakeParam("EMAIL");
            using (var cmd = ADB.CreateCommand("UPDATE {0} SET USR_EMAIL = {1} WHERE USR_ID = {2}",
                ADB.GTTableName(GTDBConsts.GTTable.User), emailParam, Id)) {
                cmd.AddParameter(emailParam, Email);
                cmd.ExecuteNonQuery();
            }
        }

        public override string Execute(string AParams) {
            string email = RemoveSession(AParams);
            DB calDb = GetCalConnection();
            try {
                calDb.BeginTransaction();
                User.CheckDuplicateEmailForUpdate(calDb, email, Session.User.Id);
                ChangeEmail(calDb, Session.User.Id, email); 
                calDb.CommitTransaction();
                MigrationRequest.MigrateNewUsers(new long[] { Session.User.Id }, null, null);
                return "OK";
            }
            finally {
                calDb.Disconnect();
            }
        }
    }
}
