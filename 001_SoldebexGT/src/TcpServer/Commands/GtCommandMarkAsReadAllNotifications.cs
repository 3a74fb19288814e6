/*
 * Marks every notification addressed to the session user as read with one UPDATE, passing true
 * through a named parameter. The update runs in a transaction that is committed before
 * disconnecting.
 */
using System.Data.Common;

namespace Soldebex.GT.TcpServer.Commands
{

	internal class GtCommandMarkAsReadAllNotifications : GtCommand
	{
		public override string Execute(string AParams)
		{
			Database.DB lDB = GetCalConnection();
			try
			{
				lDB.BeginTransaction();

				// The placeholder text comes from SQLMakeParam, so it matches the parameter added
				// below.
				string lParamRead = lDB.SQLMakeParam("READ");
				var lCommand = lDB.CreateCommand(string.Format("UPDATE {0} SET NTF_READ = {1} WHERE USR_ID_TO = {2}",
																		lDB.GTTableName(GTDBConsts.GTTable.Notification),
																		lParamRead,
																		this.Session.User.Id));
				lCommand.AddParameter(lParamRead, true);

				lCommand.ExecuteNonQuery();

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
