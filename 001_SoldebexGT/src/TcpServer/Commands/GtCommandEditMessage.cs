/*
 * Updates one message from XML inside one transaction. Before writing, it checks rights on the
 * message's model and checks that no other message of that model already uses its name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;


using Soldebex.GT.Database;


namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandEditMessage : GtCommandMessage
    {
        class CmdParams
        {
            public long Id;
            public string DataXml;
        }

        /// <summary>
        /// Expects an id, a tab, then XML, split at the first tab so any tabs inside the XML are
        /// kept; for example "5", a tab and a Root element give Id 5. No tab, or an id that is not
        /// numeric, returns null.
        /// </summary>
        CmdParams ParseParams(string AParams)
        {
            CmdParams vCmdParams = new CmdParams();
            int vPos = AParams.IndexOf('\t');
            if (vPos < 0)
            {
                return null;
            }
            if (!long.TryParse(AParams.Remove(vPos), out vCmdParams.Id))
            {
                return null;
            }
            vCmdParams.DataXml = AParams.Substring(vPos + 1);
            

            return vCmdParams;
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_MESSAGE_MANAGEMENT;
        }

        public override string Execute(string AParams)
        {
            CmdParams vCommandParams = ParseParams(RemoveSession(AParams));
            if (vCommandParams == null)
            {
                throw new EGtInvalidParams();
            }

            DB vCalDB = GetCalConnection();
            try
            {
                // The id comes from the parameters rather than from the XML, and the model is then
                // looked up from that id.
                var vMessage = Message.FromXml(StringToXml(vCommandParams.DataXml).Element("Message"), vCommandParams.Id);

                vCalDB.BeginTransaction();

                long vModelId = GetModelId(vCalDB, vMessage.Id);
                CheckRights(vModelId, GetCommandBit());
                vMessage.CheckDuplicateNameForModel(vCalDB, vModelId, vMessage.Name);

                vMessage.UpdateDB(vCalDB, Session.User);

                vCalDB.CommitTransaction();

                return "OK";
            }
            finally
            {
                vCalDB.Disconnect();
            }
        }
    }
}
