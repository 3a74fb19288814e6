/*
 * Updates default messages from an XML list of Message elements for users of MANAGER privilege or
 * above, writing every one inside a single transaction that commits only after all updates have
 * run.
 */
using System.Collections.Generic;

using Soldebex.GT.Database;
using Soldebex.GT.TcpServer;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandEditDefaultMessages : GtCommand
    {
        public override string Execute(string AParams)
        {
            // Check Rights
            if (Session.User.Privilege < UserPrivilege.MANAGER)
            {
                throw new EGtCommandInsufficientRights();
            }

            DB vCalDB = GetCalConnection();
            try
            {
                // The XML is parsed before the transaction starts, so malformed input fails before
                // anything is written.
                List<DefaultMessage> vMsgList = DefaultMessage.ListFromXml(StringToXml(RemoveSession(AParams)), "Message");

                vCalDB.BeginTransaction();
                foreach (DefaultMessage vDMsg in vMsgList)
                {
                    vDMsg.UpdateDB(vCalDB);
                }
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
