/*
 * Deletes one notification for the current user inside a transaction, taking its id from the
 * parameters that follow the session, and disconnects on every exit path.
 */
using System;

namespace Soldebex.GT.TcpServer.Commands
{
	
	internal class GtCommandDeleteNotification : GtCommand
	{
		public override string Execute(string AParams)
		{
			Database.DB lDB = GetCalConnection();
			try
			{
				lDB.BeginTransaction();

				long lId = Convert.ToInt64(RemoveSession(AParams));

				Notification.DeleteDB(lDB, lId, this.Session.User.Id);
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
