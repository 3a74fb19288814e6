/*
 * Returns the full log of one action status as XML. The id follows the session, and rights are
 * checked at bit 2. The query for ACS_FULLLOG and ACT_NAME may be narrowed by a model filter from
 * the base class. The result is wrapped as root/Name and root/Text and sent with "OK".
 */
using System;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewActionLog : GtCommand {
        public override int GetCommandBit() {
            return 2;
        }

        public override string Execute(string AParams) {
            // Parsing comes before the rights check, so malformed input yields EGtInvalidParams
            // even for a user without the right.
            if (!Int64.TryParse(RemoveSession(AParams), out var acssId)) {
                throw new EGtInvalidParams();
            }
            CheckRights(GetCommandBit());
            DB calDb = GetCalConnection();
            try {
                string sqlCmd = string.Format("SELECT S.ACS_FULLLOG, S.ACT_NAME FROM {0} S "
                    + "WHERE S.ACS_ID = {1} ",
                    calDb.GTTableName(GTDBConsts.GTTable.ActionStatus),
                    acssId);

                // The clause is appended after the ACS_ID condition with alias S. A row it
                // excludes reads as not found, which is why that error message also mentions
                // rights.
                string modelFilter = GetSQLModelFilter(calDb, "S", true, false);
                if (!string.IsNullOrEmpty(modelFilter)) {
                    sqlCmd += modelFilter;
                }

                string reportContent = "";
                string actionName = "";
                using (var cmd = calDb.CreateCommand(sqlCmd)) {
                    using (var dr = cmd.ExecuteReader()) {
                        if (!dr.Read()) {
                            throw new EGtCalDataNotFound("Cannot find action status {0} or insufficient rights", acssId);
                        }

                        object logValue = dr.GetValue(0);
                        // A row that exists but has a null log gets its own message, distinct from
                        // a missing row.
                        if (Convert.IsDBNull(logValue)) {
                            throw new EGtCalDataNotFound("Log is null for action status {0}", acssId);
                        }
                        reportContent = Convert.ToString(logValue);
                        actionName = Convert.ToString(dr.GetValue(1));
                    }
                }

                MemoryStream output;
                using (XmlWriter xw = XmlUtils.GetNewWriter(out output)) {
                    xw.WriteStartElement("root");
                    XmlUtils.WriteStringToXml(xw, "Name", actionName);
                    XmlUtils.WriteStringToXml(xw, "Text", reportContent);
                    xw.WriteFullEndElement();
                    xw.Close();
                    // Close flushes the writer before the stream is read, and reportContent is
                    // then replaced with the XML wrapping the raw log.
                    reportContent = StringUtils.StreamToString(output);
                }                
                return BuildResponse("OK", reportContent);
            }
            finally {
                calDb.Disconnect();
            }
        }
    }
}
