/*
 * Resolves a logon token by asking a web endpoint for the authenticated user's profile, using its
 * email as both login and email. An existing unlocked user is returned, and a locked one yields
 * null. With no match, a new replier-level user is created, linked to matching sent questionnaire
 * models and queued for migration. Any exception is logged and turned into null, which the base
 * logon reports as a failed connection.
 */
using System;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
	internal class GtCommandLogonGTOnline : GtCommandLogonAuthToken
	{
		protected override int ClientCode()
		{
			return 106;
		}

		protected override User LoadAndCheckUserFromDB(Database.DB ADB, CmdParams AParams, out DateTime expirationDt)
		{
			// No expiry date is ever produced here, so the response carries an empty expiry field.
			expirationDt = DateTime.MinValue;
			
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Auth GtOnline");

			try
			{

				var lJSONResponse = HttpUtils.Get<MaterializedUserProfileAttributes>("/api/private/authenticated_user", AParams.Token, null);
				var profile = lJSONResponse.data.attributes;

				var email = profile.email;
				var login = email;
				var firstName = profile.firstName;
				var lastName = profile.lastName;

				var lUserInDB = GetUserByLoginOrEmail(ADB, login, email, false);
				User lUser = null;
				if (lUserInDB != null)
				{
					if (lUserInDB.locked)
						return null;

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

					var passwordIds = passwordId > 0 ? new long[] { passwordId } : null;
					MigrationRequest.MigrateNewUsers([lUser.Id], passwordIds);
				}

				return lUser;

			}
			catch (Exception e)
			{
				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, "GtOnline: " + e.Message);
				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.StackTrace);
				return null;
			}
		}
	}
}
