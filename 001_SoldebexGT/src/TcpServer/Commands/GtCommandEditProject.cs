/*
 * Updates an existing project from client-supplied XML for users at developer level or above.
 * Parameters arrive tab-separated after the session, as the id, an integer blob flag and the XML.
 * The project is rebuilt from the XML and checked for a duplicate name. It is then updated and
 * committed in a transaction and queued for migration.
 */
using System;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
	
	internal class GtCommandEditProject : GtCommand
	{
		private class CmdParams
		{
			public long PId;
			public bool keepBlob;
			public string DataXml;

			/// <summary>
			/// Requires exactly three fields, so XML that contains a tab splits into extra fields
			/// and is rejected. For "12\t0\t&lt;x/&gt;" this gives PId 12 and keepBlob false. Any
			/// non-zero integer gives true, and non-numeric fields return null.
			/// </summary>
			public static CmdParams FromParams(string AParams)
			{
				var lResult = new CmdParams();

				var lItems = AParams.Split('\t');
				if (lItems.Length != 3)
				{
					return null;
				}

				var lItemIndex = 0;

				if (!long.TryParse(lItems[lItemIndex++], out lResult.PId))
				{
					return null;
				}

				if (!int.TryParse(lItems[lItemIndex++], out var lTmp))
				{
					return null;
				}

				lResult.keepBlob = Convert.ToBoolean(lTmp);

				lResult.DataXml = lItems[lItemIndex++];

				return lResult;
			}
		}

		public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
		{
			return [
				GtClientDisplayRefreshTab.Actions,
				GtClientDisplayRefreshTab.Models,
				GtClientDisplayRefreshTab.Campaigns,
				GtClientDisplayRefreshTab.Messages
			];
		}

		public override string Execute(string AParams)
		{
			if (Convert.ToInt32(this.Session.User.Privilege) < Convert.ToInt32(UserPrivilege.DEVELOPER))
				throw new EGtCommandInsufficientRights();

			var lCmdParams = CmdParams.FromParams(RemoveSession(AParams));
			if (lCmdParams == null)
			{
				throw new EGtInvalidParams();
			}

			var lDB = GetCalConnection();

			try
			{
				lDB.BeginTransaction();

				Project lProject = Project.FromXml(StringToXml(lCmdParams.DataXml), lCmdParams.PId);
				lProject.CheckDuplicateNameForUpdate(lDB, lProject.Name);
				// The keepBlob flag parsed from the parameters is passed straight to UpdateDB.
				lProject.UpdateDB(lDB, lCmdParams.keepBlob);

				lDB.CommitTransaction();

				MigrationRequest.MigrateNewProject(lProject.Id);
				return "OK";
			}
			finally
			{
				lDB.Disconnect();
			}
		}
	}
}
