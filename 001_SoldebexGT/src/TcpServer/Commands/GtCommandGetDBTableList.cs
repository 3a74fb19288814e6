/*
 * Returns an XML description of the client database's tables, read from the schema named in the
 * configuration. The tables are wrapped in a ClientDatabase element and sent as the single field
 * of an OK response.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{

	internal class GtCommandGetDBTableList : GtCommand
	{
		public static void GetDataToXml(XmlWriter AWriter, Database.DB ACalDB, Database.DB ACliDB)
		{
			List<Database.DBTable> lCliTables = ACliDB.GetTables(GTEnvironment.Instance.Config.cliDBParams.Schema);

			AWriter.WriteStartElement("ClientDatabase");

			foreach (var lCliTable in lCliTables)
			{
				lCliTable.ToXml(AWriter);
			}

			AWriter.WriteFullEndElement();
		}

		public override string Execute(string AParams)
		{
			GetBothConnection(out Database.DB lCalDB, out Database.DB lCliDB);

			try
			{
				MemoryStream lStream;
				using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lStream, false))
				{
					GetDataToXml(lWriter, lCalDB, lCliDB);
					// The writer is closed before the stream is read, so all buffered output has
					// reached the stream.
					lWriter.Close();
					return BuildResponse("OK", [StringUtils.StreamToString(lStream)]);
				}
			}
			finally
			{
				DisconnectBoth(lCalDB, lCliDB);
			}
		}
	}
}
