/*
 * Creates a trigger from six tab-separated fields for developer-level users: name, description,
 * type, activated flag, model id and config. The Trigger is built with id 0 and checked for a
 * duplicate name. It is then inserted with the session user id, and the reply carries OK and the
 * new trigger id. Both connection variables come from GetCalConnection, and each is rolled back
 * and disconnected in finally.
 */
using Soldebex.GT.Database;
using System;
using System.Text;

namespace Soldebex.GT.TcpServer.Commands
{
	/// <summary>
	/// Classe de gestion de la commande InsertTrigger
	/// </summary>
	internal class GtCommandInsertTrigger : GtCommandAction
	{
		class CmdParams
		{
			public string Name;
			public string Desc;
			public TriggerType Type;
			public bool Activated;
			public long MdlId;
			public byte[] Config;
		}

		/// <summary>
		/// Unlike EditTrigger there is no id field, and the model id is the fifth field. Example:
		/// "N\tD\t2\t0\t9\t&lt;x/&gt;" gives a deactivated type-2 trigger for model 9. Any other
		/// field count, or a non-numeric type, flag or model id, returns null.
		/// </summary>
		private CmdParams ParseParams(string AParams)
		{
			CmdParams Params = new CmdParams();
			string[] Split = AParams.Split('\t');
			if (Split.Length != 6)
				return null;
			Params.Name = Split[0];
			Params.Desc = Split[1];
			int Type = 0;
			if (!int.TryParse(Split[2], out Type))
				return null;
			Params.Type = (TriggerType)Type;
			int Activated = 0;
			if (!int.TryParse(Split[3], out Activated))
				return null;
			Params.Activated = Activated != 0;
			if (!long.TryParse(Split[4], out Params.MdlId))
				return null;
			Params.Config = Encoding.UTF8.GetBytes(Split[5]);
			return Params;
		}

		public override string Execute(string AParams)
		{
			if (Session.User.Privilege < UserPrivilege.DEVELOPER)
				throw new EGtCommandInsufficientRights();
			CmdParams Params = ParseParams(RemoveSession(AParams));
			if (Params == null)
				throw new EGtInvalidParams();
			DB CalDB = GetCalConnection();
			DB CliDB = GetCalConnection();
			try {
                CalDB.BeginTransaction();
                CliDB.BeginTransaction();
                long NewTriggerId;
                using (Trigger Trigger = TriggerFactory.CreateTrigger(Params.Type, 0, Params.Name, Params.Desc, Params.MdlId, Params.Config, Params.Activated))
                {
                // The duplicate-name check runs before the insert in the same transaction, so a
                // clash throws before any row is written.
                Trigger.CheckDuplicateName(CalDB, Params.Name);
				NewTriggerId = Trigger.InsertDB(CalDB, Session.User.Id);
                }
                CalDB.CommitTransaction();
                CliDB.CommitTransaction();
				return BuildResponse("OK", NewTriggerId.ToString());
			} finally {
				// Rollback follows in finally whether or not the commit was reached.
				CalDB.RollbackTransaction();
                CalDB.Disconnect();
				CliDB.RollbackTransaction();
				CliDB.Disconnect();
            }
		}
	}
}
