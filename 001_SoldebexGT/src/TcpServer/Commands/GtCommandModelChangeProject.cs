/*
 * Moves a model to another project. The parameters after the session hold a model id and a project
 * id, separated by a tab. After a rights check at bit 0, the command sets the model row's PJT_ID
 * inside a transaction and replies "OK".
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandModelChangeProject : GtCommand {
        class CmdParams {
            public long MId;
            public long PId;
        }

        /// <summary>
        /// Returns null instead of throwing for any input that is not exactly two tab-separated
        /// 64-bit integers. For example, "12\t7" gives MId 12 and PId 7, while "12" or "12\t7\t1"
        /// give null. Execute turns that null into EGtInvalidParams.
        /// </summary>
        CmdParams ParseParams(string AParams) {
            string[] strElts = AParams.Split(new char[] { '\t' });
            if (strElts.Length != 2) {
                return null;
            }
            CmdParams parsedParams = new CmdParams();
            if (!Int64.TryParse(strElts[0], out parsedParams.MId)) {
                return null;
            }
            if (!Int64.TryParse(strElts[1], out parsedParams.PId)) {
                return null;
            }
            return parsedParams;
        }

        public override int GetCommandBit() {
            return 0;
        }

        public override string Execute(string AParams) {
            CheckRights(GetCommandBit());
            CmdParams cmdParams = ParseParams(RemoveSession(AParams));
            if (cmdParams == null) {
                throw new EGtInvalidParams();
            }
            DB calDb = GetCalConnection();
            try {
                calDb.BeginTransaction();
                // The update is keyed on MDL_ID = MId and carries one parameter per listed column,
                // so Parameters[0] is the PJT_ID value.
                using (var cmd = calDb.CreateUpdateCommand(GTDBConsts.GTTable.Modele,
                    "MDL_ID", cmdParams.MId,
                    new string[] { "PJT_ID" })) {
                    cmd.Parameters[0].Value = cmdParams.PId;
                    cmd.ExecuteNonQuery();
                }
                calDb.CommitTransaction();
                return "OK";
            }
            finally {
                // Runs on every path, including exceptions thrown before the commit.
                calDb.Disconnect();
            }
        }
    }
}
