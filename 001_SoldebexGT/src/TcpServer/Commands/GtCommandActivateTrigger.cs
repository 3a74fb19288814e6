/*
 * Sets or clears the activation flag of one trigger row for an ADMIN-or-higher user whose
 * environment licence has an nAuto count of at least one. After the session part, the parameters
 * are a trigger id and an integer flag separated by a tab. The update runs inside a
 * calendar-connection transaction and the command answers "OK".
 */
using Soldebex.GT.Database;
using System;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandActivateTrigger : GtCommand
    {
        class CmdParams
        {
            public bool Activated;
            public long Id = -1;
        }

        /// <summary>
        /// Expects exactly two tab-separated fields: for "12\t1", Id becomes 12 and Activated true.
        /// Any non-zero integer counts as true, and a wrong field count or an unparsable number
        /// yields null.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams lRes = new CmdParams();

            string[] lParams = RemoveSession(AParams).Split('\t');
            if (lParams.Length != 2) return null;

            if (!long.TryParse(lParams[0], out lRes.Id)) return null;
            int lActivated = 0;
            if (!int.TryParse(lParams[1], out lActivated)) return null;
            lRes.Activated = lActivated != 0;

            return lRes;
        }

        public override string Execute(string AParams)
        {
            // The licence and privilege checks run before any connection is opened, so a rejected
            // caller causes no database work.
            if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1) throw new EGtCommandInsufficientUsersLic();
            if ((int)this.Session.User.Privilege < (int)UserPrivilege.ADMIN) throw new EGtCommandInsufficientRights();

            DB lCalDB = GetCalConnection();
            try
            {
                lCalDB.BeginTransaction();

                CmdParams lParams = ParseParams(AParams);
                if (lParams == null) throw new EGtInvalidParams();

                // The boolean goes through a named parameter, while the id, already a parsed long,
                // is formatted into the SQL text.
                string lSParamActivated = lCalDB.SQLMakeParam("BOOLEANPARAM");
                DBCommand lCmd = lCalDB.CreateCommand(string.Format("UPDATE {0} SET TGG_ACTIVATED = {1} WHERE TGG_ID = {2}",
                                                                lCalDB.GTTableName(GTDBConsts.GTTable.Trigger), lSParamActivated, lParams.Id));
                lCmd.AddParameter(lSParamActivated, lParams.Activated);
                lCmd.ExecuteNonQuery();

                lCalDB.CommitTransaction();
                return "OK";
            }
            finally
            {
                // This block runs on success and on exceptions alike, calling RollbackTransaction
                // and then Disconnect on the calendar connection.
                lCalDB.RollbackTransaction();
                lCalDB.Disconnect();
            }
        }
    }
}
