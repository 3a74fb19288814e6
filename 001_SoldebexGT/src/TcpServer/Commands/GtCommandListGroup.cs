/*
 * Builds the data a manager needs to edit groups and returns it as one XML document. The root
 * holds a Default block with two built-in rights presets, followed by the model list, the group
 * list and the database and model metadata. Both database connections stay open for the whole
 * build and are closed in the finally block.
 */
using System.IO;
using System.Data.Common;
using System.Xml;

using Soldebex.GT.Database;
using Soldebex.GT.Actions;
using System.Collections.Generic;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandListGroup : GtCommand
    {
        public override string Execute(string AParams)
        {
            // Users below MANAGER are refused before any connection is opened.
            if (Session.User.Privilege < UserPrivilege.MANAGER)
                throw new EGtCommandInsufficientRights();

            DB dbCal, dbCli;
            // The metadata writer needs both connections, and the lists need only dbCal.
            GetBothConnection(out dbCal, out dbCli);

            try
            {
                List<SmallModel> lstML = SmallModel.GetModelList(dbCal);
                List<Group> lstGroups = Group.GetGroupsFromDB(dbCal, true);

                MemoryStream stm;
                using (XmlWriter writer = XmlUtils.GetNewWriter(out stm, false))
                {
                    //DefaultGestionnaire :
                    writer.WriteStartElement("root");
                    // Each preset Item carries its rights string and its privilege as a plain
                    // number; the "d" format writes the enum's integer value, not its name.
                    writer.WriteStartElement("Default");
                    //Gestionnaire
                    RightsDefaultGestionnaire rights1 = new RightsDefaultGestionnaire();
                    writer.WriteStartElement("Item");
                    writer.WriteAttributeString("Rights", rights1.ToString());
                    writer.WriteAttributeString("Privilege", rights1.Privilege().ToString("d"));
                    writer.WriteFullEndElement();
                    //ValidatorOnly
                    RightsValidatorOnly rights2 = new RightsValidatorOnly();
                    writer.WriteStartElement("Item");
                    writer.WriteAttributeString("Rights", rights2.ToString());
                    writer.WriteAttributeString("Privilege", rights2.Privilege().ToString("d"));
                    writer.WriteFullEndElement();
                    writer.WriteFullEndElement();

                    SmallModel.SaveListToXml(writer, lstML);
                    Group.SaveListToXml(writer, lstGroups);

                    // Reuses the metadata serializer from GtCommandGetDBAndModelMetadata so this
                    // response matches that command's format.
                    GtCommandGetDBAndModelMetadata.GetDataToXml(writer, dbCal, dbCli, 0);

                    writer.WriteFullEndElement();
                    // Closing the writer flushes it; without this the stream could be incomplete
                    // when it is read on the next line.
                    writer.Close();

                    return BuildResponse("OK", StringUtils.StreamToString(stm));
                }
            }
            finally
            {
                // Closes both connections even when a list or the metadata fails to load.
                DisconnectBoth(dbCal, dbCli);
            }
        }
    }

}
