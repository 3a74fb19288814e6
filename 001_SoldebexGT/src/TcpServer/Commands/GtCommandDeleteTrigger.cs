/*
 * Deletes a trigger by id for developer-level users inside a CalDB transaction.
 * RollbackTransaction and Disconnect run in finally, after either the commit or a failure.
 */
using Soldebex.GT.Database;
using System;

namespace Soldebex.GT.TcpServer.Commands
{
	/// <summary>
	/// Classe de gestion de la commande DeleteTrigger
	/// </summary>
	internal class GtCommandDeleteTrigger : GtCommandAction
	{
		public override string Execute(string AParams)
		{
            if (Session.User.Privilege < UserPrivilege.DEVELOPER)
                throw new EGtCommandInsufficientRights();
            DB Db = GetCalConnection();
			try {
				Db.BeginTransaction();
				// Convert.ToInt64 throws FormatException on non-numeric text, not
				// EGtInvalidParams.
				long Id = Convert.ToInt64(RemoveSession(AParams));
				Trigger.DeleteDB(Db, Id);
				Db.CommitTransaction();
				return "OK";
			} finally {
				Db.RollbackTransaction();
				Db.Disconnect();
			}
		}
	}
}
