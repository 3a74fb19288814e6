/*
 * Changes the session user's password. The client sends five tab-separated fields: the cipher text
 * and init value for the old password, the same pair for the new one, and a Base64 public key. An
 * ECDH secret is derived from that key, and both passwords are AES-decrypted with it.
 * ChangePassword accepts the old password if it matches the SHA1 hash on the user row or any
 * salted hash in the password history. It then inserts the new password, clears the must-change
 * flag and passes both ids to migration, all within the caller's transaction.
 */
using System;
using System.Text;
using System.Data.Common;
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;
using System.Runtime.CompilerServices;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandUserPasswordChange : GtCommand {
        class CmdParams {
            public string OldCypher;
            public string OldInit;
            public string NewCypher;
            public string NewInit;
            public byte[] EcdhSecret;
        }

        /// <summary>
        /// Returns null only when there are not exactly five fields. Errors from decoding or
        /// deriving the key are not caught here and propagate to Execute.
        /// </summary>
        CmdParams ParseParams(string AParams) {
            string[] strElts = AParams.Split(new char[] { '\t' });
            if (strElts.Length != 5) {
                return null;
            }
            CmdParams parsedParams = new CmdParams {
                OldCypher = strElts[0],
                OldInit = strElts[1],
                NewCypher = strElts[2],
                NewInit = strElts[3]
            };
            // The fifth field is Base64 of the key's UTF-8 text, decoded to a string before the
            // secret is derived.
            string publicKey = Encoding.UTF8.GetString(Convert.FromBase64String(strElts[4]));
            parsedParams.EcdhSecret = EncryptionHelper.ECDHDeriveSecret(publicKey);
            return parsedParams;
        }

        /// <summary>
        /// Empty old or new values are rejected before any query runs.
        /// </summary>
        static void ChangePassword(DB ADB, Int64 Id, string AOld, string ANew) {
            if (string.IsNullOrEmpty(AOld) || string.IsNullOrEmpty(ANew)) {
                throw new EGtInvalidParams();
            }

            bool equalPwd = false;

            // These defaults stay in place when no user row is read, and they are then passed to
            // InsertNewPassword.
            UserPrivilege privilege = UserPrivilege.REPLIER;
            bool mustChangePwd = false;
            using (var cmd = ADB.CreateCommand("SELECT USR_PWDHASH, USR_PRIVILEGE, USR_MUSTCHANGE_PWD FROM {0} WHERE USR_ID = {1}",
                ADB.GTTableName(GTDBConsts.GTTable.User), Id)) {
                using (var dr = cmd.ExecuteReader()) {
                    // Each row read refreshes the privilege and the flag. A row with an empty hash
                    // moves on to the next row. The first non-empty hash decides equalPwd through
                    // a case-insensitive comparison with GetSHA1 of the old password.
                    while (dr.Read()) {
                        string pwd = Convert.ToString(dr.GetValue(0));
                        privilege = (UserPrivilege)Convert.ToInt32(dr.GetValue(1));
                        mustChangePwd = Convert.ToInt32(dr.GetValue(2)) != 0;
                        if (!string.IsNullOrEmpty(pwd)) {
                            equalPwd = string.Compare(User.GetSHA1(AOld), pwd, StringComparison.InvariantCultureIgnoreCase) == 0;
                            break;
                        }
                    }
                }

                // Fallback check against the password history. Rows are read newest first, and the
                // loop stops at the first salted hash that matches the old password.
                if (!equalPwd) {
                    using (var pwdCmd = ADB.CreateCommand("SELECT PWD_HASH, PWD_SALT FROM {0} WHERE USR_ID = {1} ORDER BY PWD_CREATION_TIME DESC",
                       ADB.GTTableName(GTDBConsts.GTTable.Password), Id)) {
                        using (var pwdDr = pwdCmd.ExecuteReader()) {
                            while (pwdDr.Read()) {
                                string pwd = pwdDr.GetString(0);
                                string salt = pwdDr.GetString(1);
                                if (string.Compare(User.GetSHA(AOld, salt), pwd, StringComparison.InvariantCultureIgnoreCase) == 0) {
                                    equalPwd = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // The same message is used whether the user row is missing or the password is
                // wrong.
                if (!equalPwd) {
                    throw new EGtCalDataNotFound("login or password invalid");
                }

                // Uses the privilege and must-change values read above. The returned password id
                // is what goes to migration.
                Int64 pwdId = User.InsertNewPassword(ADB, Id, privilege, mustChangePwd, ANew, null);

                // Cleared after the insert, so the user is no longer flagged to change password.
                using (var upd = ADB.CreateCommand("UPDATE {0} SET USR_MUSTCHANGE_PWD = 0 WHERE USR_ID = {1}",
                    ADB.GTTableName(GTDBConsts.GTTable.User), Id)) {
                    upd.ExecuteNonQuery();
                }

                MigrationRequest.MigrateNewUsers(new long[] { Id }, new long[] { pwdId }, null);
            }

        }

        /// <summary>
        /// Returning false lets a user who is flagged to change password reach this command.
        /// </summary>
        protected override bool BlockIfMustChangePwd() {
            return false;
        }

        public override string Execute(string AParams) {
            CmdParams cmdParams = ParseParams(RemoveSession(AParams));
            if (cmdParams == null) {
                throw new EGtInvalidParams();
            }
            DB calDb = GetCalConnection();
            try {
                calDb.BeginTransaction();
                // Decryption runs inside the try, so the connection is closed even when it fails.
                // Both values share the derived secret but each has its own init value.
                string old = AES.decypher(cmdParams.OldCypher, cmdParams.EcdhSecret, cmdParams.OldInit);
                string @new = AES.decypher(cmdParams.NewCypher, cmdParams.EcdhSecret, cmdParams.NewInit);
                ChangePassword(calDb, Session.User.Id, old, @new);
                calDb.CommitTransaction();
                return "OK";
            }
            finally {
                calDb.Disconnect();
            }
        }
    }
}
