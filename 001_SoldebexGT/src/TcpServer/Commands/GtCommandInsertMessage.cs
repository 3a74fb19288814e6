/*
 * Adds one message to a model: parses "modelId<TAB>xml", checks the caller's message-management
 * rights on that model, rejects a name already used in the model, inserts inside a transaction and
 * returns the new id.
 */
namespace Soldebex.GT.TcpServer.Commands
{
    using Soldebex.GT.Database;
    using System;
    using System.Xml.Linq;

    internal class GtCommandInsertMessage : GtCommandMessage
    {
        private class CmdParams
        {
            public string DataXml;
            public long MdlId = -1;
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_MESSAGE_MANAGEMENT;
        }

        /// <summary>
        /// Splits at the first tab only, so the XML may contain tabs; "42\t&lt;x/&gt;" gives MdlId
        /// 42 and DataXml "&lt;x/&gt;". No tab or a non-numeric prefix returns null.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams lRes = new CmdParams();
            int lPos = AParams.IndexOf('\t');
            if (lPos < 0)
            {
                return null;
            }
            if (!long.TryParse(AParams.Remove(lPos), out lRes.MdlId))
            {
                return null;
            }
            lRes.DataXml = AParams.Substring(lPos + 1);
            return lRes;
        }

        public override string Execute(string AParams)
        {
            CmdParams lCmd = ParseParams(RemoveSession(AParams));
            if (lCmd == null)
            {
                throw new EGtInvalidParams();
            }

            DB lDB = GetCalConnection();
            try
            {
                lDB.BeginTransaction();
                // Rights are checked inside the transaction; a failure throws before commit.
                CheckRights(lCmd.MdlId, GetCommandBit());
                Message lMessage = Message.FromXml(StringToXml(lCmd.DataXml).Element("Message"), -1);

                lMessage.CheckDuplicateNameForModel(lDB, lCmd.MdlId, lMessage.Name);

                long lId = lMessage.InsertIntoDB(lDB, lCmd.MdlId, Session.User);

                lDB.CommitTransaction();

                return BuildResponse("OK", lId.ToString());
            }
            finally
            {
                lDB.Disconnect();
            }
        }

    }
}
