/*
 * Returns the text of one polling entry, looked up by the id after the session, wrapped in
 * root/Text XML.
 */
using System;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewPolling : GtCommand {

        public override string Execute(string AParams) {
            if (!Int64.TryParse(RemoveSession(AParams), out var plId)) {
                throw new EGtInvalidParams();
            }

            DB calDb = GetCalConnection();
            try {
                string text;
                using (var cmd = calDb.CreateCommand(string.Format(
                    "SELECT POL_TEXT FROM {0} WHERE POL_ID = {1}",
                    calDb.GTTableName(GTDBConsts.GTTable.Poller), plId))) {
                    // ExecuteScalar gives null when no row matches and DBNull when POL_TEXT is
                    // null; both cases are reported as not found.
                    object value = cmd.ExecuteScalar();
                    if (value == null || Convert.IsDBNull(value)) {
                        throw new EGtCalDataNotFound("Polling {0} not found", plId);
                    }
                    text = Convert.ToString(value);
                }

                MemoryStream output;
                using (XmlWriter xw = XmlUtils.GetNewWriter(out output)) {
                    xw.WriteStartElement("root");
                    XmlUtils.WriteStringToXml(xw, "Text", text);
                    xw.WriteFullEndElement();
                    xw.Close();
                    // The variable text is reused here and now holds the serialized XML instead of
                    // the raw polling text.
                    text = StringUtils.StreamToString(output);
                }                                                    
                return BuildResponse("OK", text);
            }
            finally {
                calDb.Disconnect();
            }
        }
    }
}
