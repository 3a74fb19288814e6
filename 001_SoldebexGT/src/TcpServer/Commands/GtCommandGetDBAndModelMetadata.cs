/*
 * Returns, as XML, metadata a client needs around a model: server capability flags, the table
 * definitions of the client database and, optionally, the model itself. Execute reads the model id
 * from the request and opens both database connections. It writes the document through
 * GetDataToXml and ToXml into a memory stream and sends it back as an OK response. Both
 * connections are closed afterwards, even on failure.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetDBAndModelMetadata : GtCommand
    {
        private static void ToXml(
          XmlWriter AWriter,
          Soldebex.GT.Database.DB ACalDB,
          Soldebex.GT.Database.DB ACliDB,
          List<DBTable> ATables,
          Modele AModel)
        {
            AWriter.WriteStartElement("MetaData");
            XmlUtils.WriteBoolToXml(AWriter, "HasPublishURL", GTEnvironment.Instance.HasPublishURL);
            // HasPublishSetup is always written as false.
            XmlUtils.WriteBoolToXml(AWriter, "HasPublishSetup", false);
            XmlUtils.WriteBoolToXml(AWriter, "HasXLStoPDF", GTEnvironment.Instance.XLStoPDFAvailable);
            AWriter.WriteStartElement("ClientDatabase");
            foreach (DBTable aTable in ATables)
                aTable.ToXml(AWriter);
            // WriteFullEndElement keeps an empty ClientDatabase or Model element as an explicit
            // start and end pair rather than a self-closing tag.
            AWriter.WriteFullEndElement();
            AWriter.WriteStartElement("Model");
            if (AModel != null)
                AModel.ToXml(AWriter, false, false);
            AWriter.WriteFullEndElement();
            AWriter.WriteFullEndElement();
        }

        public static void GetDataToXml(
          XmlWriter AWriter,
          Soldebex.GT.Database.DB ACalDB,
          Soldebex.GT.Database.DB ACliDB,
          long AMdlId)
        {
            // The tables are read from the client database schema named in the configuration.
            List<DBTable> tables = ACliDB.GetTables(GTEnvironment.Instance.Config.cliDBParams.Schema);
            Modele AModel = null;
            // A model id of 0 or below means no model, and the Model element is then written
            // empty.
            if (AMdlId > 0L)
            {
                AModel = new Modele();
                AModel.FromDB(ACalDB, AMdlId, true, true, false);
            }
            GtCommandGetDBAndModelMetadata.ToXml(AWriter, ACalDB, ACliDB, tables, AModel);
        }

        public override string Execute(string AParams)
        {
            Soldebex.GT.Database.DB ACalDB;
            Soldebex.GT.Database.DB ACliDB;
            this.GetBothConnection(out ACalDB, out ACliDB);
            try
            {
                // Everything after the session part must be a number. long.Parse throws otherwise,
                // and the finally block still closes the connections.
                long AMdlId = long.Parse(RemoveSession(AParams));
                MemoryStream xmlMemStream;
                using (XmlWriter AWriter = XmlUtils.GetNewWriter(out xmlMemStream, false))
                {
                    GtCommandGetDBAndModelMetadata.GetDataToXml(AWriter, ACalDB, ACliDB, AMdlId);
                    // The writer is closed before the stream is read, so all buffered output has
                    // reached the stream.
                    AWriter.Close();
                    return GtCommand.BuildResponse("OK", StringUtils.StreamToString(xmlMemStream));
                }
            }
            finally
            {
                this.DisconnectBoth(ACalDB, ACliDB);
            }
        }
    }
}
