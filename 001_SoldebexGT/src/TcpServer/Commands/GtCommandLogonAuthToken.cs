/*
 * Runs the token logon flow shared by the subclasses. Parameters are tab-separated: protocol
 * version, token and a kill-previous flag. After the version and database checks, the subclass
 * resolves the user from the token. On success a session is fetched in a transaction and its
 * details are returned.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace Soldebex.GT.TcpServer.Commands
{
	internal abstract class GtCommandLogonAuthToken : GtCommandLogon
	{
		protected class CmdParams
		{
			public string Version;
			public string Token;
			public bool KillPreviousSession;

			/// <summary>
			/// Fewer than three fields throws, and extra fields are ignored. Only the exact text
			/// "1" sets KillPreviousSession.
			/// </summary>
			public static CmdParams FromParams(string AParams)
			{
				var lsplitParams = AParams.Split('\t');
				if (lsplitParams.Length < 3)
				{
					throw new EGtInvalidParams();
				}
				
				return new CmdParams
				{
					Version = lsplitParams[0],
					Token = lsplitParams[1],
					KillPreviousSession = lsplitParams[2].Equals("1"),
				};
			}
		}

		protected abstract User LoadAndCheckUserFromDB(Database.DB ADB, CmdParams AParams, out DateTime expirationDt);

		public override string Execute(string AParams)
		{
			var lParams = CmdParams.FromParams(AParams);

			CheckProtocolVersion(lParams.Version);

			var lDB = GetCalConnection();
			try
			{
				CheckDBVersion(lDB);

				var lUser = LoadAndCheckUserFromDB(lDB, lParams, out DateTime expireDt);

				if (lUser != null)
				{
					lDB.BeginTransaction();

					// Automation logons never delete earlier sessions, even when asked to.
					if (lParams.KillPreviousSession && ClientCode() != GtCommandConsts.CMD_SYS_LOGON_AUTOMATION)
						Session.DeleteUserSessions(lDB, lUser.Id, ClientCode());

					var lSession = Session.GetUserSession(lDB, lUser, EndPoint, this.ClientCode());

					var mustChangePassword = lUser.MustChangePwd ? "1" : "0";
					// MinValue means no expiry and is sent as an empty field. Any other date is
					// sent in Zulu format.
					var expireDate = expireDt == DateTime.MinValue ? "" : ConvertUtils.AsZuluStr(expireDt);
					var response = BuildResponse("OK", [lSession.Id, lUser.Login, ((int)lSession.User.Privilege).ToString(), expireDate, mustChangePassword]);

					// Users below developer privilege get one extra tab-separated field holding
					// the value of OrRights().
					if (Convert.ToInt32(lSession.User.Privilege) < Convert.ToInt32(UserPrivilege.DEVELOPER))
						response += $"\t{lSession.User.OrRights()}";

					lDB.CommitTransaction();

					return response;
				}
				else
				{
					throw new EGtCalDataNotFound("Failed to connect with OIDC", "");
				}
			}
			finally
			{
				lDB.Disconnect();
			}
		}
	}
}
