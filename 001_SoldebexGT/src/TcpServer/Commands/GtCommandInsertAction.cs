/*
 * Creates a new action from a tab-separated request sent by a user with at least DEVELOPER
 * privilege. ParseParams reads the type, name, description, model id, flags and XML.
 * GetConfigAndMessages splits that XML into the stored action configuration, an optional message
 * list and an id taken from an Additional element. The factory builds an action of the requested
 * type, its name is checked for uniqueness, it is inserted and any messages are saved for the
 * model. All of this runs inside the calibration and client transactions. The new action id is
 * returned after commit.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandInsertAction : GtCommandAction
    {
        private GtCommandInsertAction.CmdParams ParseParams(string AParams)
        {
            GtCommandInsertAction.CmdParams cmdParams = new GtCommandInsertAction.CmdParams();
            // Seven fields are expected, and the limit of 7 keeps tabs inside the trailing XML.
            // "3\tExp\tDesc\t12\t0\t1\t<Root/>" gives Type 3, MdlId 12, NonExec false and Visible
            // true. Any numeric field that does not parse returns null.
            string[] strArray = AParams.Split(new char[1] { '\t' }, 7);
            if (strArray.Length != 7)
                return null;
            if (!int.TryParse(strArray[0], out cmdParams.Type))
                return null;
            cmdParams.Name = strArray[1];
            cmdParams.Description = strArray[2];
            if (!long.TryParse(strArray[3], out cmdParams.MdlId))
                return null;
            int nonExec = 0;
            if (!int.TryParse(strArray[4], out nonExec))
                return null;
            cmdParams.NonExec = nonExec != 0;
            int visible = 0;
            if (!int.TryParse(strArray[5], out visible))
                return null;
            cmdParams.Visible = visible != 0;
            cmdParams.XmlData = strArray[6];
            return cmdParams;
        }

        /// <summary>
        /// Parses a root element. Its "Action" child is serialized on its own and returned as UTF-8
        /// bytes. Its optional "Messages" child becomes AMessages, which is null when the child is
        /// absent. Its optional "Additional" child supplies the SyncActId attribute, which is 0
        /// when missing. GtCommandEditAction also calls this method.
        /// </summary>
        public static byte[] GetConfigAndMessages(
          string AXmlString,
          out MessageList AMessages,
          out long ASyncActId)
        {
            ASyncActId = 0L;
            byte[] bytes = null;
            using (XmlReader xmlReader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlString))))
            {
                XElement xelement = XElement.Load(xmlReader);
                AMessages = null;
                if (xelement.Element("Messages") != null)
                {
                    AMessages = new MessageList();
                    AMessages.FromXml(xelement, "Messages", "Message");
                }
                XElement element = xelement.Element("Action");
                MemoryStream xmlMemStream;
                using (XmlWriter AWriter = XmlUtils.GetNewWriter(out xmlMemStream, false))
                {
                    element.WriteTo(AWriter);
                    AWriter.Close();
                    bytes = Encoding.UTF8.GetBytes(StringUtils.StreamToString(xmlMemStream));
                }
                XElement xelement2 = xelement.Element("Additional");
                if (xelement2 != null)
                    ASyncActId = XmlUtils.ReadXmlAttrInt64(xelement2, "SyncActId", 0L);
                return bytes;
            }
        }

        public override string Execute(string AParams)
        {
            if (this.Session.User.Privilege < UserPrivilege.DEVELOPER)
                throw new EGtCommandInsufficientRights();
            GtCommandInsertAction.CmdParams cmdParams = this.ParseParams(RemoveSession(AParams));
            if (cmdParams == null)
                throw new EGtInvalidParams();
            GTAction newAction = GTActionFactory.GetNewAction(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, cmdParams.Type);
            long nextMsgId = -1;
            try
            {
                newAction.dbCal.BeginTransaction();
                newAction.dbCli.BeginTransaction();
                MessageList ASenderMessages;
                byte[] configAndMessages = GtCommandInsertAction.GetConfigAndMessages(cmdParams.XmlData, out ASenderMessages, out nextMsgId);
                newAction.LoadConfig(cmdParams.Name, cmdParams.MdlId, configAndMessages);
                // The name is checked before InsertDB, so a clash aborts the command before the
                // action row is inserted.
                newAction.CheckDuplicateName(newAction.dbCal, cmdParams.Name);
                long actionId = GTAction.InsertDB(newAction.dbCal, this.Session.User, cmdParams.Name, cmdParams.Description, cmdParams.MdlId, cmdParams.Type, configAndMessages, nextMsgId, cmdParams.NonExec, cmdParams.Visible);
                if (ASenderMessages != null)
                {
                    // nbAttr is the model's message-type count, or 0 when the action has no model.
                    int nbAttr = 0;
                    if (newAction is GTActionWithModel)
                        nbAttr = ((GTActionWithModel)newAction).Model.MessagesTypes().Count;
                    ASenderMessages.UpdateDBModeleMessages(newAction.dbCal, cmdParams.MdlId, nbAttr, this.Session.User);
                }
                newAction.dbCal.CommitTransaction();
                newAction.dbCli.CommitTransaction();
                // The migration request is raised only after both commits, so it is never sent for
                // an action that was not stored.
                GtOnline.MigrationRequest.MigrationNewAction(actionId, null);
                return GtCommand.BuildResponse("OK", actionId.ToString());
            }
            finally
            {
                newAction.Dispose();
            }
        }

        /// <summary>
        /// Every successful parse replaces the field defaults; a failed parse returns null rather
        /// than a partly filled object.
        /// </summary>
        private class CmdParams
        {
            public int Type = -1;
            public string Name;
            public string Description;
            public long MdlId = -1;
            public bool NonExec;
            public bool Visible = true;
            public string XmlData;
        }
    }
}
