/*
 * Resolves a logon token only when OAuth is configured, by sending it as a bearer token to the
 * OIDC profile URL and reading the JSON claims. email is required. preferred_username supplies the
 * login, falling back to the email, and given_name and family_name are optional. Unlocked users
 * are returned, while locked users, exceptions or a non-OAuth setup give null. Unknown users are
 * created as repliers and queued for migration.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
	internal class GtCommandLogonOAuthGTClient : GtCommandLogonAuthToken
	{
		protected override int ClientCode()
		{
			return 105;
		}

		protected override User LoadAndCheckUserFromDB(Database.DB ADB, CmdParams AParams, out DateTime expirationDt)
		{
			expirationDt = DateTime.MinValue;
			User lUser = null;
			if (GTEnvironment.Instance.Config.Auth.Type == GTEnvConfig.CAuthentication.AuthType.OAUTH)
			{
				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Auth OAUTH");

				try
				{

					var lHttpClient = new HttpClient();
					lHttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + AParams.Token);
					lHttpClient.DefaultRequestHeaders.Add("User-Agent", "GTSERVER");

					// The async request is waited on synchronously, so the command blocks until
					// the profile arrives or the request throws.
					var lJSONResponse = lHttpClient.GetStringAsync(GTEnvironment.Instance.Config.Auth.OidcProfileUrl) .GetAwaiter().GetResult();

					JObject profile = JObject.Parse(lJSONResponse);

					// A missing email throws, and the catch below logs it and converts it into
					// null.
					if (!profile.ContainsKey("email"))
						throw new EGtTokenAuthMissingUserProfileField("email");

					var email = profile["email"].ToString();

					var login = "";
					if (profile.ContainsKey("preferred_username"))
					{
						login = profile["preferred_username"].ToString();
					}
					else
					{
						login = email;
					}

					var firstName = "";
					if (profile.ContainsKey("given_name"))
						firstName = profile["given_name"].ToString();

					var lastName = "";
					if (profile.ContainsKey("family_name"))
						lastName = profile["family_name"].ToString();

					var lUserInDB = GetUserByLoginOrEmail(ADB, login, email, false);

					if (lUserInDB != null)
					{
						if (lUserInDB.locked)
							return null;

						// Existing users are rebuilt from stored values. The profile's names are
						// used only when a new user is created.
						lUser = new User(ADB, lUserInDB.Id, lUserInDB.login, "", lUserInDB.priv, lUserInDB.identifier, lUserInDB.email, false, "", "");
					}
					else
					{
						ADB.BeginTransaction();

						lUser = new User(0, login, "", UserPrivilege.REPLIER, login, email, false, firstName, lastName);

						lUser.Id = lUser.InsertDB(ADB, null, out var passwordId, true);
						lUser.Init(ADB);
						lUser.AddAsReplierToMatchingSentQstModels(ADB);

						ADB.CommitTransaction();

						// A password id of 0 or less sends null instead of an array to the
						// migration request.
						var passwordIds = passwordId > 0 ? new long[] { passwordId } : null;
						MigrationRequest.MigrateNewUsers([lUser.Id], passwordIds);
					}

					return lUser;

				}
				catch (Exception e)
				{
					GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, "OIDC: " + e.Message);
					GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.StackTrace);
					return null;
				}
			}
			else
			{
				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Auth NOT OIDC");
				return null;
			}
		}
	}
}
