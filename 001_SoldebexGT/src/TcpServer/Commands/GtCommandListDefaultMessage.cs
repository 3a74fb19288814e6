/*
 * Loads every default message through the connection from GetCalConnection, writes them under a
 * Messages element and returns the XML in an OK response.
 */
using System.IO;
using System.Collections.Generic;
using System.Data.Common;
using System.Security;
using System.Xml;

using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandListDefaultMessage : GtCommand
    {
        public override string Execute(string AParams)
        {
            DB db = GetCalConnection();

            try
            {
                List<DefaultMessage> lstDefaultMessages = DefaultMessage.GetDefaultMessages(db);

                MemoryStream stm;
                // The writer is disposed before the stream is read, so its buffered output is
                // complete.
                using (XmlWriter writer = XmlUtils.GetNewWriter(out stm, false))
                {
                    DefaultMessage.ListToXml(lstDefaultMessages, writer, "Messages");
                }

                return BuildResponse("OK", StringUtils.StreamToString(stm));
            }
            finally
            {
                // Runs even if loading fails, so the connection is always closed.
                db.Disconnect();
            }
        }
    }
}
