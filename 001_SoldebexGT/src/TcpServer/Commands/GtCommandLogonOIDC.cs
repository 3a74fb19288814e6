/*
 * Logs a client on from an OpenID Connect bearer token. Execute splits the tab-separated
 * parameters and checks the protocol and database versions. LoadAndCheckUserFromDB then fetches
 * the profile from the configured endpoint and either matches an existing user by e-mail or
 * creates a new replier account. On success, Execute gets a session, optionally after deleting the
 * user's other sessions, and returns a tab-separated OK response. Every failure inside the lookup
 * becomes a null user, which Execute turns into EGtCalDataNotFound.
 */
using System;
using System.Net.Http;

using static Soldebex.GT.Logs;
using Soldebex.GT.TcpServer;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldebex.GT.TcpServer.Commands {
    ////////////////////////////////////////////////////////////////
    // Logon in OpenID Connect context.                           //
    //   Read the user profile from the OIDC profile endpoint.    //
    //   Create if it not exist the current user                   //
    ////////////////////////////////////////////////////////////////
    internal abstract class GtCommandLogonOIDC : GtCommandLogon {

        ///////////////////////////////////////////////////////////////////
        // Struct of value to use in Execute.                            //
        ///////////////////////////////////////////////////////////////////
        private class CmdParams {
            public string Version = null;
            public string Token = null;
            public bool KillPreviousSession;

            /// <summary>
            /// Needs at least three tab-separated fields; extra fields are ignored. For example
            /// "3\tabc\t1" gives Version "3", Token "abc" and KillPreviousSession true, and any
            /// value other than exactly "1" gives false.
            /// </summary>
            public static CmdParams FromParams(string AParams) {
                string[] lParams = AParams.Split('\t');
                if (lParams.Length < 3)
                    throw new EGtInvalidParams();
                return new CmdParams {
                    Version = lParams[0],
                    Token = lParams[1],
                    KillPreviousSession = lParams[2].Equals("1"),
                };
            } // FromParams
        } // CmdParams

        ///////////////////////////////////////////////////////////////////
        // LoadAndCheckUserFromDB LoadAndCheckUserFromDB                 //
        ///////////////////////////////////////////////////////////////////
        User LoadAndCheckUserFromDB(Database.DB ADB, CmdParams AParams, out DateTime expirationDt) {
            // expirationDt is assigned nowhere else, so Execute always sends an empty expiration
            // field.
            expirationDt = DateTime.MinValue;
            User ret = null;
            // Only the OAUTH setting reaches the profile endpoint; any other setting logs a
            // warning and returns null, so Execute throws.
            if(GTEnvironment.Instance.Config.Auth.Type == GTEnvConfig.CAuthentication.AuthType.OAUTH) {
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Auth OAUTH");
                try {
                    // A new client is built on each call, and the token goes in the Authorization
                    // header as a bearer token.
                    HttpClient const_client = new HttpClient {
                            DefaultRequestHeaders = { 
                                    {"Authorization", $"Bearer {AParams.Token}"},
                                    {"User-Agent", "GTSERVER"}
                            }
                    };
                    string str = GTEnvironment.Instance.Config.Auth.OidcProfileUrl;
                    // Blocks until the request completes; an HTTP failure or a body that is not
                    // JSON throws, and the catch below turns that into a null user.
                    JObject profileObject = JObject.Parse(const_client.GetStringAsync(str).GetAwaiter().GetResult());

                    // E-mail is the only required claim. Throwing here does not reach the caller,
                    // because the catch logs the error and returns null.
                    if(!profileObject.ContainsKey("email")) {
                        throw new EGtOIDCMissingField("email");
                    }

                    string email = profileObject["email"].ToString();
                    string login = "";
                            
                    // Without preferred_username the login falls back to the e-mail. A profile
                    // holding only "a@b" gives login "a@b" and empty first and last names.
                    if(profileObject.ContainsKey("preferred_username")) {
                        login = profileObject["preferred_username"].ToString();
                    } else {
                        login = email;
                    }
                    string firstname = "";
                    if(profileObject.ContainsKey("given_name")) {
                        firstname = profileObject["given_name"].ToString();
                    }
                    string lastname = "";
                    if(profileObject.ContainsKey("family_name")) {
                        lastname = profileObject["family_name"].ToString();
                    }

                    // A provider that says the e-mail is not verified does not log on to an
                    // existing account; one that sends no such claim does.
                    bool emailVerified = !profileObject.ContainsKey("email_verified")
                            || string.Equals(profileObject["email_verified"].ToString(), "true", StringComparison.OrdinalIgnoreCase);

                    // The e-mail is passed for both lookup arguments, so preferred_username plays
                    // no part in matching an existing account and is only used when a new one is
                    // created.
                    GtCommandLogon.DBUser dbUser = GetUserByLoginOrEmail(ADB, email, email, false);

                    // IF user exist.
                    if(dbUser != null) {
                        // IF user is locked or the email is not verified.
                        if(dbUser.locked || !emailVerified) {
                            // A null result makes Execute throw. The verified-e-mail check applies
                            // only to existing accounts; a new account is created whatever
                            // email_verified says.
                            return null;
                        }
                        // Create user for current token
                        ret = new User(ADB, dbUser.Id, dbUser.login, "", dbUser.priv, dbUser.identifier, dbUser.email, false);

                    } else {
                        // Insertion, Init and the attachment to matching sent models all run
                        // inside this transaction before it is committed.
                        ADB.BeginTransaction();
                        // New accounts start with REPLIER privilege, an empty password and the
                        // login reused as identifier.
                        ret = new User(0, login, "", UserPrivilege.REPLIER, login, email, false, firstname, lastname);
                        // Create user.
                        ret.Id = ret.InsertDB(ADB, null, out long _, true);
                        ret.Init(ADB);
                        ret.AddAsReplierToMatchingSentQstModels(ADB);
                        ADB.CommitTransaction();
                    }
                    return ret;

                } catch(Exception e) {
                    // Every exception, including a missing e-mail claim, is logged with its stack
                    // trace and then swallowed.
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "OIDC: " + e.Message);
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, e.StackTrace);
                    return null;
                }
            } else {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning, "Auth NOT OIDC");
                
                return ret;
            }
        } // LoadAndCheckUserFromDB

        ///////////////////////////////////////////////////////////////////
        // Execute Execute                                               //
        ///////////////////////////////////////////////////////////////////
        public override string Execute(string AParams) {
            // Parameters are parsed before any connection is opened, so malformed input throws
            // EGtInvalidParams with nothing to close.
            CmdParams lCmdParams = CmdParams.FromParams(AParams);

            CheckProtocolVersion(lCmdParams.Version);
            // This one connection serves the user lookup or creation and the session work, and the
            // finally block closes it on every path.
            Database.DB lDB = GetCalConnection();

            try {

                CheckDBVersion(lDB);

                DateTime expirationDt = DateTime.MinValue;

                // Load from database.
                User lUser = LoadAndCheckUserFromDB(lDB, lCmdParams, out expirationDt);
                if (lUser != null) {

                    // A second transaction, separate from the one that creates a new user, covers
                    // the session deletion and the session lookup.
                    lDB.BeginTransaction();
                    // Disconnect all previous session from this user
                    // except from mobile application
                    if (lCmdParams.KillPreviousSession && ClientCode() != GtCommandConsts.CMD_SYS_LOGON_AUTOMATION )
                        Session.DeleteUserSessions(lDB, lUser.Id, ClientCode());

                    // Get the current session
                    Session lSession = Session.GetUserSession(
                            lDB,
                            lUser,
                            this.EndPoint,
                            this.ClientCode()
                        );

                    string lMustChangePwd = lUser.MustChangePwd ? "1" : "0";
                    // Empty unless an expiration was set; with the current lookup it is always "".
                    string expiration = expirationDt == DateTime.MinValue ? "" : ConvertUtils.AsZuluStr(expirationDt);

                    // Fields, in order: session id, login, numeric privilege, expiration, and the
                    // must-change-password flag.
                    string lResult = BuildResponse("OK", new string[] { 
                                            lSession.Id, 
                                            lUser.Login, 
                                            ((int)lSession.User.Privilege).ToString(), 
                                            expiration,
                                            lMustChangePwd
                                        }
                                );

                    // Users below ADMIN get their rights appended as a sixth tab-separated field;
                    // admins get five fields.
                    if(lSession.User.Privilege < UserPrivilege.ADMIN) {
                        lResult = lResult + '\t' + lSession.User.OrRights();
                    }

                    lDB.CommitTransaction();
                    return lResult;
                }

                // Reached whenever the lookup returned null: a non-OAUTH setting, a locked
                // account, an unverified e-mail, or any caught exception.
                throw new EGtCalDataNotFound("Failed to connect with OIDC", "");
            }
            finally {
                // Runs on success and on exceptions alike, including after the return inside the
                // try.
                lDB.Disconnect();
            } // try
        } // Execute

        //---------------------------------------------------------------
        // Constructor.                                                  
        //---------------------------------------------------------------
        protected GtCommandLogonOIDC() {

        } // GtCommandLogonOidc
    } // GtCommandLogonOidc
} // Soldebex.GT.TcpServer.Commands
