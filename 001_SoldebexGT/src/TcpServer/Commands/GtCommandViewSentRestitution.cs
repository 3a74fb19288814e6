/*
 * Returns the stored questionnaire of a sent restitution. GetSentRestitution reads the sent row,
 * joined to its campaign, for the model id, blob, axis values, attachment name and recipient
 * email. It then checks access: repliers in the model skip the model rights check. Non-admins who
 * are not among the recipients must also pass the item filter on the axis values, checked against
 * the client database. The blob goes through SetPreviewQst and is returned with the attachment
 * name through ByteArrayToXml.
 */
using System;
using System.Linq;
using System.Text;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using Soldebex.GT.QstX;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewSentRestitution : GtCommand {
        class CmdParams {
            public Int64 QsntId;
        }

        /// <summary>
        /// Requires a single field with no tab that parses as an Int64; anything else returns null.
        /// </summary>
        CmdParams ParseParams(string AParams) {
            CmdParams parsedParams = new CmdParams();
            string[] strElts = AParams.Split(new char[] { '\t' });
            if (strElts.Length != 1) {
                return null;
            }
            if (!Int64.TryParse(strElts[0], out parsedParams.QsntId)) {
                return null;
            }
            return parsedParams;
        }

        private byte[] GetSentRestitution(DB ACalDB, DB ACliDB, Int64 QsntId, out string ABlobName) {
            ABlobName = "";

            Int64 mdlId;
            AxesValues kvValues;
            byte[] qstData;
            string email = "";
            // The INNER JOIN means a sent row with no matching campaign is reported as not found.
            using (DBCommand cmd = ACalDB.CreateCommand(
                string.Format("SELECT S.QSNT_ID, S.QSNT_BLOB, R.MDL_ID, S.QSNT_KV_AXES_VALUES, S.QSNT_ATTACHFILENAME, "
                    + " S.QSNT_EMAIL"
                    + " FROM {0} S "
                    + " INNER JOIN {1} R ON R.CSNT_ID = S.CSNT_ID "
                    + " WHERE S.QSNT_ID = {2}",
                    ACalDB.GTTableName(GTDBConsts.GTTable.QstSent),
                    ACalDB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                    QsntId)
                )
            ) {
                using (var dr = cmd.ExecuteReader()) {
                    if (!dr.Read()) {
                        throw new EGtCalDataNotFound("Cannot find sent restitution {0}", QsntId);
                    }
                    mdlId = Convert.ToInt64(dr.GetValue(2));
                    Convert.ToInt64(dr.GetValue(0));
                    qstData = (byte[])dr.GetValue(1);
                    kvValues = AxesValues.GetNewFromXml((byte[])dr.GetValue(3));
                    ABlobName = dr.GetString(4);
                    // A null QSNT_EMAIL becomes an empty string before the address-list check
                    // below.
                    email = dr.IsDBNull(5) ? "" : dr.GetString(5);
                }
            }

            // L'utilisateur peut visualiser ses propres valeurs d'axe.
            if (!Session.User.IsReplierInModel(ACalDB, mdlId)) {
                CheckRights(mdlId, GetCommandBit());
            }

            // The session address is trimmed before it is looked up in the stored address list. A
            // user with no email never counts as a recipient.
            string userEmail = Session.User.EMail;
            bool sentToUser = !string.IsNullOrEmpty(userEmail)
                && User.IsInAddressList(email, userEmail.Trim());
            // Admins and recipients skip this check. When no filter exists for this model and bit,
            // nothing more is checked.
            if (Session.User.Privilege < UserPrivilege.ADMIN && !sentToUser) {
                ItemFilter filtre = Session.User.GetFilterForModelAndBit(ACalDB, mdlId, GetCommandBit());
                if (filtre != null) {
                    filtre.CheckRightsForKVValues(ACliDB, Session.User.Identifier, kvValues);
                }
            }

            GTEnvironment.Instance.AddToLog(LogLevel.Info, "View sent restitution for entity {0}", kvValues.GetEntityString());
            // The preview transform is applied only after all access checks have passed.
            return Questionnaire.SetPreviewQst(qstData);
        }

        public override int GetCommandBit() {
            return GtCommandConsts.BIT_VIEW_QSTENVOYE;
        }

        /// <summary>
        /// Both connections are opened: the client one is used only by the item filter check.
        /// </summary>
        public override string Execute(string AParams) {
            CmdParams cmdParams = ParseParams(RemoveSession(AParams));
            if (cmdParams == null) {
                throw new EGtInvalidParams();
            }
            GetBothConnection(out var calDb, out var cliDb);
            try {
                string blobName;
                byte[] data = GetSentRestitution(calDb, cliDb, cmdParams.QsntId, out blobName);
                return BuildResponse("OK", ByteArrayToXml(data, "Restitution", "Data", "BlobName" , blobName));
            }
            finally {
                DisconnectBoth(calDb, cliDb);
            }
        }
    }
}
