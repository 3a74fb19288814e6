/*
 * Deletes a project for callers at developer privilege or above, and refuses while any model row
 * still references it. The dependency count and the delete run in one transaction, so they are
 * committed together.
 */
using System;

namespace Soldebex.GT.TcpServer.Commands
{
	internal class GtCommandDeleteProject : GtCommand
	{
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
			// Privileges are compared as integers, so any level numerically below DEVELOPER is
			// rejected before a connection is opened.
			if (Convert.ToInt32(this.Session.User.Privilege) < Convert.ToInt32(UserPrivilege.DEVELOPER))
				throw new EGtCommandInsufficientRights();

			Database.DB lDB = GetCalConnection();
			try
			{
				long lPjtId = Convert.ToInt64(RemoveSession(AParams));

				lDB.BeginTransaction();
				using (var lCommand = lDB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE PJT_ID = {1}", lDB.GTTableName(GTDBConsts.GTTable.Modele), lPjtId)))
				{
					// A count of one or more models with this PJT_ID aborts the delete. The
					// exception skips the commit and goes straight to the finally block.
					if ((Convert.ToInt32(lCommand.ExecuteScalar())) > 0)
					{
						throw new EGtCalDataDependencies("Cannot delete project {0} due to dependencies: project has models", lPjtId);
					}
				}

				Project.DeleteDB(lDB, lPjtId);

				lDB.CommitTransaction();

				return "OK";
			}
			finally
			{
				lDB.RollbackTransaction();
				lDB.Disconnect();
			}
		}
	}
}
