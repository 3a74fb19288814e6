/*
 * Handles the logon, logout, status-ping and view-action commands of the TCP command protocol. A
 * logon's Execute parses tab-separated parameters into CmdParams, checks the protocol and database
 * schema versions and, for client code 103, the licence. LoadAndCheckUserFromDB then authenticates
 * the user against LDAP or against the local password tables. On success the logon opens or reuses
 * a session, purges old notifications and returns a tab-separated response. The four logon
 * subclasses differ only in the client code they return, which selects the parameter format, the
 * licence check and the session-kill rule. Failed local attempts are counted per user, and a lock
 * triggers an email to the admins.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Soldebex.GT.Database;
using System.Net.NetworkInformation;
using System.Xml.XPath;
using System.Xml;
using System.Xml.Linq;
using static Soldebex.GT.Logs;
using System.IO;
using Soldebex.GT.SMTP;
using Soldebex.GT.Actions;
using Soldebex.GT.GtOnline;
using System.Data.Common;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Cryptography.X509Certificates;


namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Shared logon flow. Each subclass supplies only ClientCode, and every other step of Execute
    /// is common.
    /// </summary>
    internal abstract class GtCommandLogon : GtCommandNoSessionCheck
    {

        /// <summary>
        /// Subject and body of the lock notification sent by SendBlockedMailToAdmin. The body
        /// arguments are the login, the environment name and the policy's configured lock count.
        /// </summary>
        protected const string BLOCKED_SUBJECT = "Compte d'utilisateur bloqué.";
        protected const string BLOCKED_BODYTEXT = "Le compte de l'utilisateur {0} pour l'instance {1} a été bloqué après {2} tentatives.";

        /// <summary>
        /// Hard limit on failed attempts. GetUserByLoginOrEmail refuses any user at or above it
        /// whatever the policy says, and GTLogon uses it as the lock threshold when the policy's
        /// lock feature is disabled. Example: with the policy disabled, the tenth wrong password
        /// sets locked.
        /// </summary>
        private const int DEFAULT_MAX_FAILED_ATTEMPTS = 10;

        /// <summary>
        /// Client kind sent to the session layer (GetUserSession, DeleteUserSessions). It also
        /// decides the parameter format in ParseParam and the licence check in Execute.
        /// </summary>
        protected abstract int ClientCode();

        /// <summary>
        /// A logon happens before any session exists, so a pending password change must not block
        /// it.
        /// </summary>
        protected override bool BlockIfMustChangePwd() { return false; }

        protected void CheckProtocolVersion(string AVersionStr)
        {
            int AVersion;
            // A non-numeric value and a mismatched number raise the same exception, which carries
            // the raw string. Example: "abc" fails TryParse, and "3" fails when the expected
            // version differs.
            if (!Int32.TryParse(AVersionStr, out AVersion)) throw new EGtInvalidProtocolVersion(AVersionStr);
            if (AVersion != GtCommandConsts.I_PROTOCOL_VERSION) throw new EGtInvalidProtocolVersion(AVersionStr);
        }

        /// <summary>
        /// Reads the version rows in descending order, and ExecuteScalar takes the first column of
        /// the first row, i.e. the highest version. Any value other than I_DB_VERSION aborts the
        /// logon before the user is looked up.
        /// </summary>
        protected void CheckDBVersion(Soldebex.GT.Database.DB ADB)
        {
            //Va récupérer la dernière mise à jour de la table version
            using (DBCommand cmd = ADB.CreateCommand(String.Format("SELECT VER_VERSION FROM {0} ORDER BY VER_VERSION DESC",
                ADB.GTTableName(GTDBConsts.GTTable.Version))))
            {
                object ver = cmd.ExecuteScalar();
                // A NULL top version is reported with an empty version string.
                if (Convert.IsDBNull(ver))
                {
                    throw new EGtInvalidGTDBVersion("");
                }
                else
                {
                    Int32 DBVersion = Convert.ToInt32(ver);
                    if (DBVersion != GTDBConsts.I_DB_VERSION) throw new EGtInvalidGTDBVersion(DBVersion.ToString());
                }
            }
        }

        /// <summary>
        /// Decoded logon request. The wire layout is Version, Login, CypheredPwd, CypheredInit,
        /// then an optional kill flag and an optional base64 public key, separated by tabs.
        /// </summary>
        protected class CmdParams
        {

            public string Version;
            public string UserLogin;
            public string CypheredPwd;
            public string CypheredInit;
            /// <summary>
            /// Key that AES.decypher uses with CypheredInit to recover the password. It is AES.key
            /// for the legacy format and an ECDH-derived secret otherwise. It stays null in the new
            /// format when no public key field is sent.
            /// </summary>
            public byte[] EcdhSecret;

            /// <summary>
            /// Stays false when the fifth field is absent.
            /// </summary>
            public bool KillPreviousSession;

            /// <summary>
            /// Reads the first four positions without checking the length, so callers must check it
            /// first. A fifth field must be exactly "0" or "1"; anything else, such as "true" or
            /// "", raises EGtInvalidParams.
            /// </summary>
            private static CmdParams ParseCommonParams(string[] split)
            {
                CmdParams result = new CmdParams();

                result.Version = split[0];
                result.UserLogin = split[1];
                result.CypheredPwd = split[2];
                result.CypheredInit = split[3];


                if (split.Length > 4)
                {
                    if (split[4].Equals("0"))
                        result.KillPreviousSession = false;
                    else if (split[4].Equals("1"))
                        result.KillPreviousSession = true;
                    else
                        throw new EGtInvalidParams();
                }

                return result;

            }

            /// <summary>
            /// Format used for the design client. It rejects fewer than three fields and uses the
            /// fixed AES.key rather than a negotiated secret.
            /// </summary>
            public static CmdParams FromLegacyParams(string AParams)
            {
                string[] split = AParams.Split('\t');

                if (split.Length < 3) throw new EGtInvalidParams();

                CmdParams result = ParseCommonParams(split);
                result.EcdhSecret = AES.key;

                return result;

            }


            /// <summary>
            /// Requires at least four fields. A sixth field holding the client's public key
            /// switches decryption to a secret derived by ECDH.
            /// </summary>
            public static CmdParams FromParams(string AParams)
            {
                string[] split = AParams.Split('\t');

                if (split.Length < 4) throw new EGtInvalidParams();

                CmdParams result = ParseCommonParams(split);
                if (split.Length > 5)
                {
                    // We only have the login command from gtclient that sends a public key
                    string strBase64PubKey = Encoding.UTF8.GetString(Convert.FromBase64String(split[5]));
                    result.EcdhSecret = EncryptionHelper.ECDHDeriveSecret(strBase64PubKey);
                }
                return result;

            }
        }

        /// <summary>
        /// Snapshot of one user row. GTLogon changes failedattempts and locked on this copy and
        /// then writes them back through UpdateLogonInfo.
        /// </summary>
        protected class DBUser
        {
            public string login;
            /// <summary>
            /// A non-empty value marks a legacy unsalted hash. When it is empty, the password lives
            /// in the password table instead.
            /// </summary>
            public string pwdhash;
            public long Id;
            public UserPrivilege priv;
            public string identifier;
            public string email;
            public int failedattempts;
            public bool locked;
            public bool mustChangePwd;
        }

        /// <summary>
        /// One row of the password table. Expired is the stored PWD_EXPIRED flag, and CreationTime
        /// feeds the policy's expiry check.
        /// </summary>
        protected class DBPassword
        {
            public long Id;
            public string Hash;
            public string Salt;
            public DateTime CreationTime;
            public bool Expired;
        }




        /// <summary>
        /// Rows are sorted newest first, and the loop returns on the first one, so only the most
        /// recent password is ever checked. Returns null when the user has no password rows.
        /// </summary>
        protected DBPassword GetPasswordForUser(Soldebex.GT.Database.DB ADB, long UsrId)
        {
            using (var cmd = ADB.CreateCommand("SELECT PWD_ID, PWD_HASH, PWD_SALT, PWD_EXPIRED, PWD_CREATION_TIME FROM {0} WHERE USR_ID = {1} ORDER BY PWD_CREATION_TIME DESC",
                ADB.GTTableName(GTDBConsts.GTTable.Password), UsrId))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    return new DBPassword
                    {
                        Id = Convert.ToInt64(reader.GetValue(0)),
                        Hash = reader.GetString(1),
                        Salt = reader.GetString(2),
                        Expired = Convert.ToInt32(reader.GetValue(3)) != 0,
                        CreationTime = reader.GetDateTime(4).AsZulu()
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Passes the same text as both login and email, so a user can type either one.
        /// </summary>
        protected DBUser GetUserByLoginOrEmail(Database.DB ADB, string identifier, bool nullIfLocked = true)
        {
            return GetUserByLoginOrEmail(ADB, identifier, identifier, nullIfLocked);
        }

        /// <summary>
        /// The SQL selects rows whose login or email matches. The C# loop then re-checks each row,
        /// because stored emails are trimmed before comparing. When nullIfLocked is true, a locked
        /// row raises EGtCalDataNotFound instead of returning. The failed-attempts ceiling raises
        /// the same exception in both modes.
        /// </summary>
        protected DBUser GetUserByLoginOrEmail(Database.DB ADB, string ALogin, string AEmail, bool nullIfLocked = true)
        {
            //query sur email, il faut donc comparer sans les caractères de fin, il faut donc supprimer les caractères inutiles
            AEmail = AEmail.Trim();

            string loginParamName = ADB.SQLMakeParam("USR_LOGIN");
            string emailParamName = ADB.SQLMakeParam("USR_EMAIL");
            string qry = String.Format("SELECT USR_LOGIN, USR_PWDHASH, USR_ID, USR_PRIVILEGE, USR_IDENTIFIER, USR_EMAIL, USR_FAILED_ATTEMPTS, USR_LOCKED, USR_MUSTCHANGE_PWD FROM {0} WHERE USR_LOGIN = {1} OR USR_EMAIL = {2}",
                ADB.GTTableName(GTDBConsts.GTTable.User), loginParamName, emailParamName);
            using (Soldebex.GT.Database.DBCommand command = ADB.CreateCommand(qry))
            {
                command.AddParameter(loginParamName, ALogin);
                command.AddParameter(emailParamName, AEmail);
                using (System.Data.Common.DbDataReader dr = command.ExecuteReader())
                {
                    // No matching row gives null rather than an exception.
                    if (!dr.HasRows)
                        return null;

                    while (dr.Read())
                    {
                        string login = dr.GetString(0);
                        string email = dr.GetString(5).Trim();
                        string pwdhash = Convert.ToString(dr.GetValue(1));
                        // Ordinal, case-sensitive comparison after trimming. Rows that pass the
                        // SQL filter but fail here are skipped, and if none pass the method
                        // returns null.
                        if (login == ALogin || email == AEmail)
                        {
                            if (nullIfLocked && Convert.ToInt32(dr.GetValue(7)) != 0)
                                throw new EGtCalDataNotFound("User \"{0}\", \"{1}\" locked", login, email);

                            int iFailedAttempts = Convert.ToInt32(dr.GetValue(6));
                            // Example: with the policy enabled and a lock count of 5, a stored
                            // count of 5 throws. With the policy disabled, 9 passes and 10 throws.
                            // The default ceiling of 10 also applies when the policy's count is
                            // higher.
                            if((GTEnvironment.Instance.Config.PasswordPolicy.EnableLockFailedAttempts && iFailedAttempts >= GTEnvironment.Instance.Config.PasswordPolicy.LockFailedAttemptsCount)
                                || iFailedAttempts >= DEFAULT_MAX_FAILED_ATTEMPTS)
                                throw new EGtCalDataNotFound("User \"{0}\", \"{1}\" locked", login, email);


                            // Column order follows the SELECT list. A NULL identifier becomes an
                            // empty string.
                            return new DBUser
                            {
                                login = login,
                                pwdhash = pwdhash,
                                Id = Convert.ToInt64(dr.GetValue(2)),
                                priv = (UserPrivilege)Convert.ToInt32(dr.GetValue(3)),
                                identifier = dr.IsDBNull(4) ? string.Empty : Convert.ToString(dr.GetValue(4)),
                                email = email,
                                failedattempts = iFailedAttempts,
                                locked = Convert.ToInt32(dr.GetValue(7)) != 0,
                                mustChangePwd = Convert.ToInt32(dr.GetValue(8)) != 0,
                            };

                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// TLS certificate callback for LDAP connections. X509Certificate2.Verify checks the chain
        /// under the default policy. A false result rejects the connection, and the failure is
        /// logged.
        /// </summary>
        public bool ServerCallback(LdapConnection connection, X509Certificate cert)
        {
            X509Certificate2 c = new X509Certificate2(cert);
            bool chainIsVaild = c.Verify();
            if (!chainIsVaild)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "invalid certificate");
            }
            return chainIsVaild;
        }

        /// <summary>
        /// Builds an LDAPv3 connection that uses a simple bind with DN and password. The
        /// certificate callback is attached only when SSL is on, because it is meaningful only for
        /// a TLS session.
        /// </summary>
        LdapConnection CreateConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, bool isSecure)
        {
            LdapConnection connection = new LdapConnection(identifier, credential);
            connection.SessionOptions.SecureSocketLayer = isSecure;
            connection.SessionOptions.ProtocolVersion = 3;
            connection.AuthType = AuthType.Basic;//DN and password

            //dont do this if not secured
            if (isSecure)
            {
                connection.SessionOptions.VerifyServerCertificate = new VerifyServerCertificateCallback(ServerCallback);
            }
            return connection;
        }

        /// <summary>
        /// True only when the attribute exists with at least one non-null first value. This guards
        /// the [0] indexing done by every caller.
        /// </summary>
        bool EntryHasAttribute(SearchResultEntry entry, string attribute)
        {
            return entry.Attributes[attribute] != null && entry.Attributes[attribute].Count > 0 && entry.Attributes[attribute][0] != null;
        }

        /// <summary>
        /// Escapes the LDAP filter special characters as backslash plus two hex digits, so user
        /// input cannot change the filter's structure. Example: "a*b(c)" becomes "a\2ab\28c\29". A
        /// null value is returned as is.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return value;
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                    sb.AppendFormat("\\{0:x2}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// this method will test if the connection's credential can bind the directory
        /// </summary>
        /// <param name="connection">LDAP directory connection</param>
        /// <returns></returns>
        bool CanBind(LdapConnection connection)
        {
            try
            {
                connection.Bind();//test ldapcredential
            }
            catch (LdapException ex)
            {
                //cant login
                GTEnvironment.Instance.AddToLog(LogLevel.Error, ex.Message);
                GTEnvironment.Instance.AddToLog(LogLevel.Error, ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the authenticated User or null, and expirationDt is set only when the work
        /// reaches GTLogon. In LDAP mode it binds as the configured admin, finds the user's entry,
        /// binds as that entry with the supplied password, then reuses the matching local user or
        /// creates one. Any other authentication type goes straight to GTLogon.
        /// </summary>
        User LoadAndCheckUserFromDB(Soldebex.GT.Database.DB ADB, CmdParams AParams, out DateTime expirationDt)
        {
            expirationDt = DateTime.MinValue;

            // Decrypted here for the user bind; GTLogon decrypts the same fields again for its own
            // hash check.
            string pwd = AES.decypher(AParams.CypheredPwd, AParams.EcdhSecret, AParams.CypheredInit);

            User result = null;

            if (GTEnvironment.Instance.Config.Auth.Type == GTEnvConfig.CAuthentication.AuthType.LDAP)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Auth LDAP");
                //connect to ldap with admin credentials (provided in config file)
                try
                {
                    LdapDirectoryIdentifier ldapDir = new LdapDirectoryIdentifier(GTEnvironment.Instance.Config.Auth.LdapUrl, GTEnvironment.Instance.Config.Auth.LdapPort);


                    // The admin password is stored encrypted in the configuration and decrypted
                    // for each logon.
                    NetworkCredential adminCredentials = new NetworkCredential(GTEnvironment.Instance.Config.Auth.LdapAdminDN, EncryptionHelper.Decrypt(GTEnvironment.Instance.Config.Auth.LdapAdminPwd));

                    using (LdapConnection adminConnection = CreateConnection(ldapDir, adminCredentials, GTEnvironment.Instance.Config.Auth.LdapSsl))
                    {
                        // A failed admin bind raises the LDAP authentication error, which the
                        // catch below turns into the local fallback.
                        if (!CanBind(adminConnection))//valid ldapconnection
                        {
                            GTEnvironment.Instance.AddToLog(LogLevel.Error, "Fail to bind admin");
                            throw new EGtCalDataLdapAuthentificationError("Fail to connect to  the LDAP server");
                        }

                        DBUser user = null; //Utilisateur GT

                        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "search ldap directory");
                        //with the admin credentials, perform search based-off the user-search filter
                        string filter = string.Format("{0}={1}", GTEnvironment.Instance.Config.Auth.LdapUsernameAttribute, EscapeLdapFilterValue(AParams.UserLogin));
                        // A null attribute list asks the server for all attributes of the entry.
                        SearchRequest request = new SearchRequest(GTEnvironment.Instance.Config.Auth.LdapUserDN, filter, GTEnvironment.Instance.Config.Auth.LdapSearchScope, null);

                        //limit the seach to 1 element
                        request.SizeLimit = 1;

                        SearchResponse response = (SearchResponse)adminConnection.SendRequest(request);

                        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "enties result {0}, count : {1}", response.ResultCode, response.Entries.Count);

                        SearchResultEntry entry = null;

                        // No matching entry raises the authentication error, which is also routed
                        // to the local fallback.
                        if (response.Entries.Count == 0)
                        {
                            throw new EGtCalDataLdapAuthentificationError("LDAP Search return an empty result");
                        }
                        entry = response.Entries[0];

                        //get attribute for autentification in GT db

                        //validate attribuate
                        if (!EntryHasAttribute(entry, GTEnvironment.Instance.Config.Auth.LdapUsernameAttribute))
                        {
                            throw new EGtCalDataLdapMissingAttribute(GTEnvironment.Instance.Config.Auth.LdapUsernameAttribute);
                        }
                        //from the entry, get the attribute wich will acuratly identify the user by its username
                        string gtUIdentifier = entry.Attributes[GTEnvironment.Instance.Config.Auth.LdapUsernameAttribute][0].ToString();

                        //get identifier attribute mapped in GT
                        string ldapIdentifier = "mail";

                        //validate attribute
                        if (!EntryHasAttribute(entry, ldapIdentifier))
                        {
                            throw new EGtCalDataLdapAuthentificationError(ldapIdentifier);
                        }
                        string email = entry.Attributes[ldapIdentifier][0].ToString();

                        // Locked users are not rejected here; they are checked after the bind. The
                        // failed-attempts ceiling can still throw EGtCalDataNotFound, which the
                        // generic catch turns into null.
                        user = GetUserByLoginOrEmail(ADB, gtUIdentifier, email, false);

                        string dn = "distinguishedname";
                        //in user specific credentials to bind
                        if (!EntryHasAttribute(entry, dn))
                        {
                            throw new EGtCalDataLdapAuthentificationError(dn);
                        }
                        // The directory itself checks the password by binding as the entry's
                        // distinguished name; no local hash is compared on this path.
                        NetworkCredential userCredentials = new NetworkCredential(entry.Attributes[dn][0].ToString(), pwd);

                        using (LdapConnection userConnection = CreateConnection(ldapDir, userCredentials, GTEnvironment.Instance.Config.Auth.LdapSsl))
                        {
                            if (!CanBind(userConnection))//valid connection usere
                            {
                                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Fail to bind User");
                                throw new EGtCalDataLdapAuthentificationError("Fail to bind User");
                            }
                        }
                        if (user != null)
                        {
                            // A locked local account is refused even when the directory accepted
                            // the password.
                            if (user.locked)
                                return null;
                            result = new User(ADB, user.Id, user.login, String.Empty, user.priv, user.identifier, user.email, user.mustChangePwd);
                        }
                        else
                        {
                            // A user missing locally is created with REPLIER privilege. One
                            // transaction covers the insert, the Init call and the replier
                            // registration, and it is committed before the migration request.
                            ADB.BeginTransaction();
                            // Id 0 is replaced by the value InsertDB returns. The typed login also
                            // serves as the identifier.
                            result = new User(0, AParams.UserLogin, "", UserPrivilege.REPLIER, AParams.UserLogin, email, false);

                            long passwordId;
                            result.Id = result.InsertDB(ADB, null, out passwordId, true);
                            result.Init(ADB);

                            result.AddAsReplierToMatchingSentQstModels(ADB);
                            ADB.CommitTransaction();

                            // The password id is passed only when InsertDB reported a positive
                            // one; otherwise null is passed.
                            MigrationRequest.MigrateNewUsers(new long[] { result.Id }, (passwordId > 0 ? new long[] { passwordId } : null), null);
                        }
                    }
                    return result;
                }
                catch (LdapException ex)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "LDAP: " + ex.Message);
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, ex.StackTrace);
                    // Fallback to the local password check. It is allowed only for an existing
                    // admin, or for any user when AllowGTLogon is set; otherwise the result is
                    // null. When allowed, control leaves the catch and reaches GTLogon.
                    DBUser user = GetUserByLoginOrEmail(ADB, AParams.UserLogin, false);
                    if (user == null || (user.priv != UserPrivilege.ADMIN && !GTEnvironment.Instance.Config.Auth.AllowGTLogon))
                        return null;
                }
                catch (EGtCalDataLdapAuthentificationError ex)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "LDAP: " + ex.Message);
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, ex.StackTrace);
                    // Same fallback rule as for LdapException. An exception thrown by this lookup
                    // propagates to Execute.
                    DBUser user = GetUserByLoginOrEmail(ADB, AParams.UserLogin, false);
                    if (user == null || (user.priv != UserPrivilege.ADMIN && !GTEnvironment.Instance.Config.Auth.AllowGTLogon))
                        return null;
                }
                catch (Exception ex)
                {
                    // Any other failure, including a locked or over-limit user, ends the logon
                    // with null and no local fallback.
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "LDAP: " + ex.Message);
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, ex.StackTrace);
                    return null;
                }
            }
            return GTLogon(ADB, AParams, out expirationDt);
        }

        /// <summary>
        /// Local password check. It finds the user, with locked rows raising. It then compares
        /// either the legacy SHA1 hash or the newest salted password, updates the failure counter
        /// and lock flag, and commits. A newly locked account triggers migration, an admin mail and
        /// an exception.
        /// </summary>
        User GTLogon(Soldebex.GT.Database.DB ADB, CmdParams AParams, out DateTime expirationDt)
        {

            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Auth NONE");
            expirationDt = DateTime.MinValue;

            string pwd = AES.decypher(AParams.CypheredPwd, AParams.EcdhSecret, AParams.CypheredInit);

            User result = null;

            // No matching user gives null before any transaction is opened.
            DBUser user = GetUserByLoginOrEmail(ADB, AParams.UserLogin);
            if (user == null)
                return null;

            // Every branch below returns or throws inside this try, so the finally block rolls
            // back anything left uncommitted.
            ADB.BeginTransaction();
            try
            {
                var pwdPolicy = GTEnvironment.Instance.Config.PasswordPolicy;

                if (!String.IsNullOrEmpty(user.pwdhash)) //Legacy
                {
                    //The legacy password has no expiration time
                    if (String.Compare(user.pwdhash, User.GetSHA1(pwd), StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        user.failedattempts = 0;

                        // Insert the passwords in the new format and check it
                        User.InsertNewPassword(ADB, user.Id, user.priv, user.mustChangePwd, pwd, pwdPolicy);
                        // The must-change flag is passed as false here, whereas the salted branch
                        // passes the stored user.mustChangePwd.
                        result = new User(ADB, user.Id, user.login, String.Empty, user.priv, user.identifier, user.email, false);
                    }
                    else
                    {
                        // Example: with the policy enabled and a lock count of 3, a stored count
                        // of 2 becomes 3 and the user is locked. With the policy disabled, 9
                        // becomes 10 and the user is locked.
                        if (pwdPolicy.EnableLockFailedAttempts)
                        {
                            user.failedattempts += 1;
                            user.locked = user.failedattempts >= pwdPolicy.LockFailedAttemptsCount;
                        }
                        else
                        {
                            user.failedattempts += 1;
                            user.locked = user.failedattempts >= DEFAULT_MAX_FAILED_ATTEMPTS;
                        }
                    }
                }
                else
                {
                    var pwdData = GetPasswordForUser(ADB, user.Id);

                    // No password row returns null with nothing written, since the transaction is
                    // rolled back in finally.
                    if (pwdData == null)
                    {
                        return null;
                    }

                    // The salted hash of the supplied password is compared case-insensitively with
                    // the stored hash.
                    bool pwdOk = String.Compare(User.GetSHA(pwd, pwdData.Salt), pwdData.Hash, StringComparison.InvariantCultureIgnoreCase) == 0;

                    // A password already flagged expired still logs the user in, but marked
                    // must-change. The failure counter is left untouched.
                    if (pwdOk && pwdData.Expired)
                    {
                        return new User(ADB, user.Id, user.login, String.Empty, user.priv, user.identifier, user.email, true);
                    }

                    // Short-circuit evaluation means CheckExpired runs only for a correct
                    // password. When it reports expiry, the row is flagged and committed, so later
                    // logons take the branch above. For a correct password, expirationDt keeps
                    // whatever CheckExpired assigned, and Execute sends it to the client.
                    if (pwdOk && pwdPolicy.CheckExpired(pwdData.CreationTime, out expirationDt))
                    {
                        using (var cmd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.Password, "PWD_ID", pwdData.Id, new[] { "PWD_EXPIRED" }))
                        {
                            cmd.Parameters[0].Value = 1; // Set Expired
                            cmd.ExecuteNonQuery();
                        }
                        ADB.CommitTransaction();
                        return new User(ADB, user.Id, user.login, String.Empty, user.priv, user.identifier, user.email, true);
                    }


                    if (pwdOk)
                    {
                        //Password OK
                        user.failedattempts = 0;
                        // A success resets the counter, and UpdateLogonInfo below persists the
                        // reset.
                        result = new User(ADB, user.Id, user.login, String.Empty, user.priv, user.identifier, user.email, user.mustChangePwd);
                    }
                    else
                    {
                        //If password not correct
                        if (pwdPolicy.EnableLockFailedAttempts)
                        {
                            user.failedattempts += 1;
                            user.locked = user.failedattempts >= pwdPolicy.LockFailedAttemptsCount;
                        }
                        else
                        {
                            user.failedattempts += 1;
                            user.locked = user.failedattempts >= DEFAULT_MAX_FAILED_ATTEMPTS;
                        }
                    }
                }

                // Counter and lock flag are written for successes and failures alike, so a wrong
                // password that does not lock still increments the stored count and returns null.
                User.UpdateLogonInfo(ADB, user.Id, user.failedattempts, user.locked);
                ADB.CommitTransaction();

                // The lock is committed before the exception, so it persists even though the
                // caller only sees the error.
                if (user.locked)
                {
                    MigrationRequest.MigrateNewUsers(new long[] { user.Id });
                    SendBlockedMailToAdmin(ADB, user.login);
                    throw new EGtCalDataNotFound("User \"{0}\" locked", AParams.UserLogin);
                }

            }
            finally
            {
                ADB.RollbackTransaction(); //We call RollbackTransaction after the CommitTransaction, but only rollbacks if there was not commit. Thus guaranteeing that the transaction is always committed or rollbacked
            }

            return result;
        }

        /// <summary>
        /// Sends one email listing every admin with a valid address, comma-separated. With no such
        /// admin it only logs a warning. The item id comes from the database sequence.
        /// </summary>
        protected void SendBlockedMailToAdmin(Database.DB ADB, string ALogin)
        {
            var admins = User.GetAdminUsersWithValidMail(ADB);
            if (admins.Count == 0)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning, "No admin with a valid email found.");
                return;
            }

            SMTPSender sender = new SMTPSender();
            var mail = new SMTPSender.Item();
            mail.Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id).ToString();
            mail.Entity = "<Blocked account, message to admins>";
            mail.Subject = BLOCKED_SUBJECT;

            mail.To = StringUtils.ListToString(admins, ',');
            // The body always reports the policy's LockFailedAttemptsCount as the attempt count.
            mail.BodyText = string.Format(BLOCKED_BODYTEXT, ALogin, GTEnvironment.Instance.EnvName, GTEnvironment.Instance.Config.PasswordPolicy.LockFailedAttemptsCount);

            sender.Items.Add(mail);

            Dictionary<long, bool> resultsPerID = null;
            // Per-item send results are not inspected.
            sender.Send(out resultsPerID);
        }

        /// <summary>
        /// The design client code selects the legacy parameter layout, and every other client uses
        /// the new one.
        /// </summary>
        protected virtual CmdParams ParseParam(string AParams)
        {
            if (ClientCode() == GtCommandConsts.CMD_SYS_LOGON_DESIGN)
            {
                return CmdParams.FromLegacyParams(AParams);
            }
            else
            {
                return CmdParams.FromParams(AParams);
            }
        }


        /// <summary>
        /// The order matters. Parameters and protocol version are checked before a database
        /// connection exists, then the schema version and licence, then authentication. The
        /// connection is disconnected in the finally block on every path.
        /// </summary>
        public override string Execute(string AParams)
        {

            CmdParams param = ParseParam(AParams);

            CheckProtocolVersion(param.Version);

            Database.DB calConnection = GetCalConnection();

            try
            {
                CheckDBVersion(calConnection);

                // Client code 103 needs a licence whose nAuto count is at least 1.
                if (ClientCode() == 103)
                {
                    Licence licence = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                    if (licence.nAuto < 1)
                    {
                        throw new EGtCommandInsufficientUsersLic();
                    }
                }

                DateTime expiredt;
                // Null means bad credentials or a refused account, which becomes
                // EGtCalDataNotFound in the else branch.
                User user = LoadAndCheckUserFromDB(calConnection, param, out expiredt);

                if (user != null)
                {
                    // A single transaction, committed just before returning, covers session
                    // handling, the LDAP must-change reset and the notification purge.
                    calConnection.BeginTransaction();
                    // Existing sessions of this user and client code are removed on request,
                    // except for the automation client.
                    if (param.KillPreviousSession && ClientCode() != GtCommandConsts.CMD_SYS_LOGON_AUTOMATION)
                        Session.DeleteUserSessions(calConnection, user.Id, ClientCode());

                    Session session = Session.GetUserSession(calConnection, user, EndPoint, ClientCode());

                    bool mustchgpwd = user.MustChangePwd;

                    //Check if user must change it's password
                    if (GTEnvironment.Instance.Config.Auth.Type == GTEnvConfig.CAuthentication.AuthType.LDAP)
                    {
                        mustchgpwd = false;
                        user.MustChangePwd = false;
                        long passwordId;
                        user.UpdateDB(calConnection, null, out passwordId);//force update, dont care about id (same as inserted value)
                    }

                    string mustchgpwdStr = mustchgpwd ? "1" : "0";

                    // MinValue means no expiry was computed; the field is then sent empty.
                    string expiredStr = expiredt == DateTime.MinValue ? "" : expiredt.AsZuluStr();

                    // Adds the OR-combined rights for privileges below VALIDATOR, then always
                    // appends the email as the last tab-separated field.
                    string resultStr = BuildResponse(GtCommandConsts.S_OK, session.Id, ((int)session.User.Privilege).ToString(), expiredStr, mustchgpwdStr);

                    if (session.User.Privilege < UserPrivilege.VALIDATOR)
                        resultStr += "\t" + session.User.OrRights().ToString();

                    resultStr += "\t" + user.EMail;

                    // Admins purge with short windows: 7 days for read and 6 months for unread
                    // notifications. Others use 2 and 12 months. The DELETE has no user condition,
                    // so it applies to every row of the notification table.
                    if (session.User.Privilege >= UserPrivilege.ADMIN)
                    {
                        // On supprime les notifications de plus de 7j si l'utilisateur les a déjà lues
                        DateTime dateLimitRead = DateTime.UtcNow.AddDays(-7).AsZulu();
                        string DATE_LIMIT_7D = calConnection.SQLMakeParam("DATE_LIMIT_7D");
                        // On supprime les notifications de plus de 6 mois
                        DateTime dateLimitUnread = DateTime.UtcNow.AddMonths(-6).AsZulu();
                        string DATE_LIMIT_6M = calConnection.SQLMakeParam("DATE_LIMIT_6M");


                        string TRUE_DBPARAM_NAME = calConnection.SQLMakeParam("sTRUE");
                        string FALSE_DBPARAM_NAME = calConnection.SQLMakeParam("sFALSE");

                        using (DBCommand purgeOldMsgCommand = calConnection.CreateCommand(
                            String.Format("DELETE FROM {0} WHERE (NTF_READ = {1} AND NTF_DATE < {2}) OR (NTF_READ = {3} AND NTF_DATE < {4})",
                            calConnection.GTTableName(GTDBConsts.GTTable.Notification), TRUE_DBPARAM_NAME, DATE_LIMIT_7D, FALSE_DBPARAM_NAME, DATE_LIMIT_6M)))
                        {
                            purgeOldMsgCommand.AddParameter(TRUE_DBPARAM_NAME, true);
                            purgeOldMsgCommand.AddParameter(DATE_LIMIT_7D, dateLimitRead);
                            purgeOldMsgCommand.AddParameter(FALSE_DBPARAM_NAME, false);
                            purgeOldMsgCommand.AddParameter(DATE_LIMIT_6M, dateLimitUnread);

                            purgeOldMsgCommand.ExecuteNonQuery();
                        }

                    }
                    else
                    {
                        // On supprime les notifications de plus de 2 mois si l'utilisateur les a déjà lues
                        DateTime dateLimitRead = DateTime.UtcNow.AddMonths(-2).AsZulu();
                        // The parameter names keep the 7D and 6M labels, but here they carry the
                        // 2- and 12-month limits.
                        string DATE_LIMIT_7D = calConnection.SQLMakeParam("DATE_LIMIT_7D");
                        // On supprime les notifications de plus de 12 mois
                        DateTime dateLimitUnread = DateTime.UtcNow.AddMonths(-12).AsZulu();
                        string DATE_LIMIT_6M = calConnection.SQLMakeParam("DATE_LIMIT_6M");


                        string TRUE_DBPARAM_NAME = calConnection.SQLMakeParam("sTRUE");
                        string FALSE_DBPARAM_NAME = calConnection.SQLMakeParam("sFALSE");

                        using (DBCommand purgeOldMsgCommand = calConnection.CreateCommand(
                            String.Format("DELETE FROM {0} WHERE (NTF_READ = {1} AND NTF_DATE < {2}) OR (NTF_READ = {3} AND NTF_DATE < {4})",
                            calConnection.GTTableName(GTDBConsts.GTTable.Notification), TRUE_DBPARAM_NAME, DATE_LIMIT_7D, FALSE_DBPARAM_NAME, DATE_LIMIT_6M)))
                        {
                            purgeOldMsgCommand.AddParameter(TRUE_DBPARAM_NAME, true);
                            purgeOldMsgCommand.AddParameter(DATE_LIMIT_7D, dateLimitRead);
                            purgeOldMsgCommand.AddParameter(FALSE_DBPARAM_NAME, false);
                            purgeOldMsgCommand.AddParameter(DATE_LIMIT_6M, dateLimitUnread);

                            purgeOldMsgCommand.ExecuteNonQuery();
                        }
                    }

                    calConnection.CommitTransaction();
                    return resultStr;
                }
                else
                    throw new EGtCalDataNotFound("User \"{0}\" login or password invalid", param.UserLogin);
            }
            finally
            {
                calConnection.Disconnect();
            }
        }
    }

    /// <summary>
    /// Each subclass only fixes the client code that drives the shared logon flow.
    /// </summary>
    internal class GtCommandLogonGTClient : GtCommandLogon
    {
        protected override int ClientCode()
        {
            return 100;
        }
    }

    internal class GtCommandLogonDesign : GtCommandLogon
    {
        protected override int ClientCode()
        {
            return 101;
        }
    }

    internal class GtCommandLogonGTWeb : GtCommandLogon
    {
        protected override int ClientCode()
        {
            return 102;
        }
    }

    internal class GtCommandLogonAutomation : GtCommandLogon
    {
        protected override int ClientCode()
        {
            // 103 is the value Execute checks by literal for the licence requirement.
            return 103;
        }
    }
    /// <summary>
    /// Ends a session: deletes the session row and stamps the logout time in the session log, both
    /// inside one transaction.
    /// </summary>
    internal class GtCommandLogout : GtCommand
    {

        /// <summary>
        /// Uses UTC for the logout time. A session id with no log row updates nothing and raises no
        /// error.
        /// </summary>
        private void UpdateSessionLog(Soldebex.GT.Database.DB ADB, string ASesId)
        {

            string paramName = ADB.SQLMakeParam("SEL_LOGOUT_TIME");
            string SES_IDParamName = ADB.SQLMakeParam("SES_ID");

            string sql = String.Format("UPDATE {0} SET SEL_LOGOUT_TIME = {1} WHERE SES_ID = {2}",
                ADB.GTTableName(GTDBConsts.GTTable.SessionLog), paramName, SES_IDParamName);
            using (DBCommand cmd = ADB.CreateCommand(sql))
            {
                cmd.AddParameter(paramName, DateTime.UtcNow);
                cmd.AddParameter(SES_IDParamName, ASesId);
                cmd.ExecuteNonQuery();
            }
        }

        protected override bool BlockIfMustChangePwd() { return false; }


        public override string Execute(string AParams)
        {
            Database.DB calConnection = GetCalConnection();
            try
            {
                calConnection.BeginTransaction();
                // The raw parameter string is used both to build the Session and as the
                // session-log key.
                Session session = new Session(AParams);
                Session.DefaultDeleteDB(calConnection, session.Id);

                this.UpdateSessionLog(calConnection, AParams);

                calConnection.CommitTransaction();
                return "OK";
            }
            finally
            {
                calConnection.Disconnect();
            }
        }

    }

    /// <summary>
    /// Ping command that runs without the usual session check.
    /// </summary>
    internal class GtCommandStatus : GtCommandNoSessionCheck
    {

        protected override bool BlockIfMustChangePwd() { return false; }

        /// <summary>
        /// Ping commmand
        /// </summary>
        /// <param name="AParams"></param>
        /// <returns></returns>
        public override string Execute(string AParams)
        {
            // The literal "2" is answered without a session check. Any other value is validated as
            // a session, and a failed check returns "ERR" instead of throwing.
            if (AParams != 2.ToString())
            {
                // We check the session at already send a pong,
                // this is a patch so that old designs don't trip out because the session is invalid, 
                // because the status command is sent each after each command, 
                // so the session is updated and re-written to log.
                try
                {
                    this.SetAndCheckSession(AParams);
                }
                catch (Exception)
                {
                    return "ERR";
                }
            }

            return "OK";
        }

    }

    /// <summary>
    /// Returns an action's stored reply as base64 plus XML. The XML wraps the stored XML with
    /// program metadata and an optional sync action id, after licence and rights checks.
    /// </summary>
    internal class GtCommandViewAction : GtCommand
    {

        public override int GetCommandBit() { return GtCommandConsts.BIT_VIEW_ACTION; }


        public override string Execute(string AParams)
        {
            long ActId;
            // The text left after the session part is removed must parse as a 64-bit action id.
            if (!Int64.TryParse(this.RemoveSession(AParams), out ActId))
                throw new EGtInvalidParams();


            Soldebex.GT.Database.DB gtConnection, calConnection;
            this.GetBothConnection(out gtConnection, out calConnection);
            try
            {
                // The transaction on the GT connection is committed only after the XML is fully
                // built.
                gtConnection.BeginTransaction();
                int actiontype;
                string replyBase64;
                string replyXML;
                long usrId, SyncActId;
                bool usercycle;
                bool cycleincycles;
                byte[] reply = GTActionFactory.GetActionParams(gtConnection, ActId, out actiontype, out replyBase64, out replyXML, out usrId, out SyncActId, out usercycle, out cycleincycles);
                // Action type 8 needs the same nAuto licence count of at least 1 that logon code
                // 103 needs.
                if (actiontype == 8 && LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1)
                {
                    throw new EGtCommandRequireAutomationLicense();
                }

                // Rights are checked for the user id returned with the action, using the
                // view-action bit.
                CheckRights(usrId, this.GetCommandBit());

                MemoryStream message;

                // The stored reply bytes are parsed as XML, and the whole root element is copied
                // under a new "root" wrapper before the metadata.
                using (XmlReader reader = XmlReader.Create(new MemoryStream(reply)))
                {
                    XElement root = XElement.Load(reader);
                    using (XmlWriter writer = XmlUtils.GetNewWriter(out message, false))
                    {
                        writer.WriteStartElement("root");

                        root.WriteTo(writer);

                        GtCommandGetDBAndModelMetadata.GetDataToXml(writer, gtConnection, calConnection, usrId); //Program metadata

                        // An Additional element carrying SyncActId is written only for a positive
                        // id.
                        if (SyncActId > 0)
                        {
                            writer.WriteStartElement("Additional");
                            writer.WriteAttributeString("SyncActId", SyncActId.ToString());
                            writer.WriteFullEndElement();
                        }

                        writer.WriteFullEndElement();

                        // The writer is closed before the stream is read, so the buffered XML
                        // reaches the stream.
                        writer.Close();

                        gtConnection.CommitTransaction();

                        return BuildResponse(GtCommandConsts.S_OK, replyBase64, message.StreamToString());

                    }
                }

            }
            finally
            {
                DisconnectBoth(gtConnection, calConnection);
            }
        }

    }
}
