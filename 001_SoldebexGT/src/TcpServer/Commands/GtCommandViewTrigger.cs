/*
 * Returns the configuration of one trigger as XML. The trigger row gives the stored config blob,
 * its model, and, through a left join, that model's project. Rights are checked on the model at
 * bit 22 before the blob is decoded against the client database. The project's action diffusion
 * axes are then attached to the config before it is written.
 */
using System;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewTrigger : GtCommand {
        public override int GetCommandBit() {
            return 22;
        }

        public override string Execute(string AParams) {
            if (!Int64.TryParse(RemoveSession(AParams), out var trggId)) {
                throw new EGtInvalidParams();
            }
            TriggerConfig trggConfig = null;
            long prjId = -1;
            GetBothConnection(out var calDb, out var cliDb);
            try {
                calDb.BeginTransaction();
                using (var cmd = calDb.CreateCommand(string.Format(
                    "SELECT T.TGG_CONFIG, T.MDL_ID, M.PJT_ID FROM {0} T "
                    + "LEFT JOIN {1} M ON T.MDL_ID = M.MDL_ID "
                    + "WHERE T.TGG_ID = {2}",
                    calDb.GTTableName(GTDBConsts.GTTable.Trigger),
                    calDb.GTTableName(GTDBConsts.GTTable.Modele),
                    trggId))) {
                    using (var dr = cmd.ExecuteReader()) {
                        // Missing trigger and null config blob raise different exceptions.
                        if (!dr.Read()) {
                            throw new EGtCalDataNotFound("Cannot find trigger {0}", trggId);
                        }
                        object configValue = dr.GetValue(0);
                        if (Convert.IsDBNull(configValue)) {
                            throw new EGtCalDataNullBlob("Invalid TGG_CONFIG for Id = {0}", trggId);
                        }
                        // Checked while the reader is still open and before decoding, so the
                        // config of a model the user has no rights on is never parsed.
                        CheckRights(Convert.ToInt64(dr.GetValue(1)), GetCommandBit());
                        trggConfig = Trigger.GetConfig(cliDb, (byte[])configValue);
                        prjId = Convert.ToInt64(dr.GetValue(2));
                    }
                }

                // Needs both connections and the project id read above.
                trggConfig.ActionDiffusionAxis = Trigger.GetActionDiffusionAxes(calDb, cliDb, prjId);

                MemoryStream output;
                using (XmlWriter xw = XmlUtils.GetNewWriter(out output)) {
                    xw.WriteStartElement("root");
                    trggConfig.ToXml(xw, null);
                    // Close ends the root element that is still open and flushes the writer before
                    // the stream is read.
                    xw.Close();
                }

                return BuildResponse("OK", StringUtils.StreamToString(output));
            }
            finally {
                DisconnectBoth(calDb, cliDb);
            }
        }
    }
}
