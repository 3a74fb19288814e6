/*
 * Shows one message together with its model. After the id is parsed, the message is loaded, and
 * the model is found through GetModelId. Both are written as a root element holding the message
 * XML followed by a Model element. GetDisplayRefreshTab returns only None.
 */
using System;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewMessage : GtCommandMessage {
        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab() {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.None };
        }

        public override string Execute(string AParams) {
            DB calDb = GetCalConnection();
            try {
                // Parsed inside the try, after the connection has been opened, so the connection
                // is also closed on bad input.
                if (!Int64.TryParse(RemoveSession(AParams), out var id)) {
                    throw new EGtInvalidParams();
                }

                Message msg = Message.GetMessage(calDb, id);
                Modele modele = new Modele();
                modele.FromDB(calDb, GetModelId(calDb, id), false, true, false);

                MemoryStream output;
                using (XmlWriter xw = XmlUtils.GetNewWriter(out output)) {
                    xw.WriteStartElement("root");
                    msg.ToXml(xw);
                    xw.WriteStartElement("Model");
                    modele.ToXml(xw, false, false);
                    xw.WriteFullEndElement();
                    xw.WriteFullEndElement();
                    xw.Close();
                    // Close flushes the writer, so the stream holds the complete XML when it is
                    // read into the response.
                    return BuildResponse("OK", StringUtils.StreamToString(output));
                }
            }
            finally {
                calDb.Disconnect();
            }
        }
    }
}
