/*
 * Looks up a message by model name and message name rather than by id, and returns its XML under a
 * root element. GetDisplayRefreshTab returns only None.
 */
using System;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewMessageFromNames : GtCommandMessage {
        class CmdParams {
            public string ModelName;
            public string MessageName;

            /// <summary>
            /// Splits at the first tab only, so the message name may itself contain tabs. For
            /// example, "Sales\tQ1\tdraft" gives model "Sales" and message "Q1\tdraft". No tab at
            /// all, or an empty part on either side such as "\tQ1", returns null, which Execute
            /// reports as EGtInvalidParams.
            /// </summary>
            public static CmdParams FromParams(string AParams) {
                CmdParams parsed = new CmdParams();
                int tabIndex = AParams.IndexOf('\t');
                if (tabIndex < 0) {
                    return null;
                }
                parsed.ModelName = AParams.Remove(tabIndex);
                parsed.MessageName = AParams.Substring(tabIndex + 1);
                if (string.IsNullOrEmpty(parsed.ModelName) || string.IsNullOrEmpty(parsed.MessageName)) {
                    return null;
                }
                return parsed;
            }
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab() {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.None };
        }

        public override string Execute(string AParams) {
            CmdParams cmdParams = CmdParams.FromParams(RemoveSession(AParams));
            if (cmdParams == null) {
                throw new EGtInvalidParams();
            }
            DB calDb = GetCalConnection();
            try {
                // Both names are passed straight to the lookup without trimming.
                Message msg = Message.GetMessage(calDb, cmdParams.ModelName, cmdParams.MessageName);

                MemoryStream output;
                using (XmlWriter xw = XmlUtils.GetNewWriter(out output)) {
                    xw.WriteStartElement("root");
                    msg.ToXml(xw);
                    xw.WriteFullEndElement();
                    xw.Close();
                    // Built inside the using block, after Close has flushed the writer into
                    // output.
                    return BuildResponse("OK", StringUtils.StreamToString(output));
                }
            }
            finally {
                calDb.Disconnect();
            }
        }
    }
}
