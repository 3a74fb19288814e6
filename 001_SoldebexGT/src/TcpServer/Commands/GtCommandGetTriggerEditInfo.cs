/*
 * Gathers what a trigger editor needs for one model: the parameter after the session part is the
 * model id, and the reply is XML with a DiffusionAxis list from Trigger.GetActionDiffusionAxes and
 * a Users list. Both the calendar and client connections are opened because the axis lookup takes
 * both, and they are released in finally whether or not serialization succeeds.
 */
using Soldebex.GT.Database;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetTriggerEditInfo : GtCommand
    {
        public override string Execute(string AParams)
        {
            long lModelId;
            // A non-numeric model id throws before any connection is opened.
            if (!long.TryParse(RemoveSession(AParams), out lModelId)) throw new EGtInvalidParams();

            DB lCalDB, lCliDB;
            GetBothConnection(out lCalDB, out lCliDB);
            try
            {
                MemoryStream lMemStream;
                using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lMemStream, false))
                {
                    // Each axis serializes itself inside its own Item element, so the axis list
                    // keeps the order returned by GetActionDiffusionAxes.
                    List<ActionDiffusionAxis> lAxes = Trigger.GetActionDiffusionAxes(lCalDB, lCliDB, lModelId);

                    lWriter.WriteStartElement("root");
                    lWriter.WriteStartElement("DiffusionAxis");
                    foreach (ActionDiffusionAxis lAxis in lAxes)
                    {
                        lWriter.WriteStartElement("Item");
                        lAxis.ToXml(lWriter);
                        lWriter.WriteEndElement();
                    }
                    lWriter.WriteEndElement();

                    List<User> lUsers = User.GetUsers(lCalDB, false);
                    lWriter.WriteStartElement("Users");
                    foreach (User lUser in lUsers)
                    {
                        // Users below ADMIN privilege are skipped, so the list holds only ADMIN
                        // and any higher privileges. Default below is "1" only for exactly ADMIN.
                        if ((int)lUser.Privilege < (int)UserPrivilege.ADMIN) continue;
                        lWriter.WriteStartElement("Item");
                        lWriter.WriteElementString("Login", lUser.Login);
                        lWriter.WriteElementString("Id", lUser.Id.ToString());
                        // Send back the Default value for historic purposes
                        // They should not use it anyway
                        lWriter.WriteElementString("Default", lUser.Privilege == UserPrivilege.ADMIN ? "1" : "0");
                        lWriter.WriteEndElement();
                    }
                    lWriter.WriteEndElement();

                    lWriter.WriteEndElement();
                    // Close flushes the XML into lMemStream before it is read; the using block
                    // then disposes the already closed writer.
                    lWriter.Close();

                    return BuildResponse("OK", StringUtils.StreamToString(lMemStream));
                }
            }
            finally
            {
                DisconnectBoth(lCalDB, lCliDB);
            }
        }
    }
}
