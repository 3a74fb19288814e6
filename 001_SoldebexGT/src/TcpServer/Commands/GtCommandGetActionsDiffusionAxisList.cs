/*
 * Answers a TCP command with a project's action diffusion axes as XML: it parses the project id,
 * opens two database connections, writes each axis from Trigger as an Item under a DiffusionAxis
 * root, and returns an OK response built from the written stream.
 */
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetActionsDiffusionAxisList: GtCommand
    {
        public override string Execute(string AParams)
        {
            long   pjtId;

            // Whatever remains after the session is removed must parse as a long project id, or
            // the command fails with EGtInvalidParams.
            if (!long.TryParse(RemoveSession(AParams), out pjtId))
                throw new EGtInvalidParams();

            DB   db      ,
                 cliDB    ;

            // The connections are opened before the try, so the finally block only disconnects
            // them once both exist.
            GetBothConnection(out db, out cliDB);

            try
            {
                System.IO.MemoryStream respStream;

                using(System.Xml.XmlWriter  wr= XmlUtils.GetNewWriter(out respStream, false))
                {
                    var  list= Trigger.GetActionDiffusionAxes(db, cliDB, pjtId);

                    wr.WriteStartElement("DiffusionAxis");
                    foreach (var item in list)
                    {
                        wr.WriteStartElement("Item");
                        item.ToXml(wr);
                        wr.WriteEndElement();
                    }

                    wr.WriteEndElement();
                    // Close flushes the buffered XML into respStream before its text is read for
                    // the response.
                    wr.Close();

                    return BuildResponse("OK", StringUtils.StreamToString(respStream));
                }
            }
            finally
            { DisconnectBoth(db, cliDB); }
        }
    }
}
