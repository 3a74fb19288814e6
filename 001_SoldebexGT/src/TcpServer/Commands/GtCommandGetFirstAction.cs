/*
 * Finds the action of a given type for a model and returns its id together with its stored
 * parameters decoded as UTF-8 text. The parameters arrive as a model id and an action type
 * separated by a tab. ParseParams turns them into a CmdParams or into null, and null becomes an
 * invalid-parameters error. The action id is looked up first, then GTActionFactory.GetActionParams
 * reads the parameter bytes, and only those bytes are used from its outputs.
 */
using System;
using System.Text;
using Soldebex.GT.Actions;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetFirstAction : GtCommand
    {
        /// <summary>
        /// Paramètres de la commande, récupérés depuis la chaîne d'appel
        /// </summary>
        private class CmdParams
        {
            public long MdlId;
            public int ActType;
        }

        private CmdParams ParseParams(string AParams)
        {
            CmdParams res = new CmdParams();
            // Only the first tab splits the values, so "12\t3" gives MdlId 12 and ActType 3, while
            // "12\t3\t4" leaves "3\t4", which fails to parse as an int and makes the result null.
            int idx = AParams.IndexOf('\t');
            if (idx < 0) return null;
            if (!long.TryParse(AParams.Remove(idx), out res.MdlId)) return null;
            if (!int.TryParse(AParams.Substring(idx + 1), out res.ActType)) return null;
            return res;
        }

        public override string Execute(string AParams)
        {
            CmdParams cp = ParseParams(RemoveSession(AParams));
            if (cp == null)
                throw new EGtInvalidParams();
            DB Db = GetCalConnection();
            try
            {
                object obj;
                using (DBCommand cmd = Db.CreateCommand(string.Format("SELECT ACT_ID FROM {0} WHERE MDL_ID = {1} AND ACT_TYPE = {2}", Db.GTTableName(GTDBConsts.GTTable.Action), cp.MdlId, cp.ActType)))
                {
                    // ExecuteScalar gives only the first column of the first row, so a single
                    // ACT_ID comes back even when several rows match.
                    obj = cmd.ExecuteScalar();
                    if (obj == null || Convert.IsDBNull(obj))
                        throw new EGtCalDataNotFound("Cannot find action of type {0} for model {1}", cp.ActType, cp.MdlId);
                }
                long ActId = Convert.ToInt64(obj);
                int ActType;
                string ActName, ActDescription;
                long MdlId, SyncId;
                bool NonExec, Visible;
                byte[] bytes = GTActionFactory.GetActionParams(Db, ActId, out ActType, out ActName, out ActDescription, out MdlId, out SyncId, out NonExec, out Visible);
                return BuildResponse("OK", ActId.ToString(), Encoding.UTF8.GetString(bytes));
            }
            finally
            {
                Db.Disconnect();
            }
        }
    }
}
