/*
 * Returns a model's XML by id, with no rights check in this command. The client decides whether
 * blob and Excel data are included, and the same two flags drive both loading and serialization.
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewModelNoRights : GtCommand {
        class CmdParams {
            public long MId;
            public bool WithBlob;
            public bool WithExcel;
        }

        /// <summary>
        /// Expects exactly three tab-separated fields: the id, then two integer flags where any
        /// non-zero value means true. For example, "5\t1\t0" loads model 5 with blob data and
        /// without Excel data. Non-integer flags such as "true" return null.
        /// </summary>
        CmdParams ParseParams(string AParams) {
            CmdParams parsedParams = new CmdParams();
            string[] strElts = AParams.Split(new char[] { '\t' });
            if (strElts.Length != 3) {
                return null;
            }
            if (!Int64.TryParse(strElts[0], out parsedParams.MId)) {
                return null;
            }
            int tmp;
            if (!Int32.TryParse(strElts[1], out tmp)) {
                return null;
            }
            parsedParams.WithBlob = tmp != 0;
            if (!Int32.TryParse(strElts[2], out tmp)) {
                return null;
            }
            parsedParams.WithExcel = tmp != 0;
            return parsedParams;
        }

        public override string Execute(string AParams) {
            CmdParams cmdParams = ParseParams(RemoveSession(AParams));
            if (cmdParams == null) {
                throw new EGtInvalidParams();
            }
            DB calDb = GetCalConnection();
            try {
                Modele modele = new Modele();
                // The flags passed here must match those given to ToXml below, so the serialized
                // parts were actually loaded.
                modele.FromDB(calDb, cmdParams.MId, cmdParams.WithBlob, true, cmdParams.WithExcel);
                return BuildResponse("OK", modele.ToXml("Model", cmdParams.WithBlob, cmdParams.WithExcel));
            }
            finally {
                calDb.Disconnect();
            }
        }
    }
}
