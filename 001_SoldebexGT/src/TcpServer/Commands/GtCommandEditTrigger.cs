/*
 * Updates a trigger's name, description, type, activation flag and configuration from six
 * tab-separated fields, for developer-level users. Execute builds a Trigger through TriggerFactory
 * with the given id and model id 0, then calls UpdateDB with the session user id inside a
 * transaction. Both connection variables are obtained with GetCalConnection. Each connection is
 * rolled back and disconnected in finally.
 */
using Soldebex.GT.Database;
using System;
using System.Text;

namespace Soldebex.GT.TcpServer.Commands
{
	/// <summary>
	/// Classe de gestion de la commande EditTrigger
	/// </summary>
	internal class GtCommandEditTrigger : GtCommandAction
	{
        class CmdParams
        {
			public long Id;
			public string Name;
			public string Desc;
			public TriggerType Type;
			public bool Activated;
			public byte[] Config;
        }
        /// <summary>
        /// Requires exactly six fields: id, name, description, type, activated and config. Example:
        /// "5\tN\tD\t2\t1\t&lt;x/&gt;" updates trigger 5 with type 2, activated. Name and
        /// description may be empty. A tab inside the config text changes the field count and makes
        /// the result null. The config is kept as the UTF-8 bytes of its text.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams Params = new CmdParams();
            string[] Split = AParams.Split('\t');
            if (Split.Length != 6)
                return null;
            if (!long.TryParse(Split[0], out Params.Id))
                return null;
            Params.Name = Split[1];
            Params.Desc = Split[2];
            int Type = 0;
            if (!int.TryParse(Split[3], out Type))
                return null;
            // Any integer is cast to TriggerType with no range check.
            Params.Type = (TriggerType)Type;
            int Activated = 0;
            if (!int.TryParse(Split[4], out Activated))
                return null;
            // Any nonzero integer means activated.
            Params.Activated = Activated != 0;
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
            try
            {
                CalDB.BeginTransaction();
                CliDB.BeginTransaction();
                // The trigger object is disposed right after UpdateDB returns.
                using (Trigger Trigger = TriggerFactory.CreateTrigger(Params.Type, Params.Id, Params.Name, Params.Desc, 0, Params.Config, Params.Activated))
                Trigger.UpdateDB(CalDB, Session.User.Id);
                CalDB.CommitTransaction();
                CliDB.CommitTransaction();
                return "OK";
            } finally {
				CalDB.RollbackTransaction();
				CalDB.Disconnect();
				CliDB.RollbackTransaction();
				CliDB.Disconnect();
			}
		}
	}
}
