/*
 * Deletes one message after checking rights on its model, and refuses to remove the last message
 * of its type for that model. Everything runs in one transaction on one connection, and the
 * finally block rolls back and disconnects.
 */
using System;

using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandDeleteMessage : GtCommandMessage
    {
        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_MESSAGE_MANAGEMENT;
        }

        public override string Execute(string AParams)
        {
            DB vCalDB = GetCalConnection();
            try
            {
                vCalDB.BeginTransaction();

                // Convert.ToInt64 throws a FormatException on non-numeric text instead of raising
                // EGtInvalidParams.
                var vMessageId = Convert.ToInt64(RemoveSession(AParams));

                var vModelId = GetModelId(vCalDB, vMessageId);
                CheckRights(vModelId, GetCommandBit());

                var vMessage = Message.GetMessage(vCalDB, vMessageId);

                //controle sur le nombre restant
                var vMessages = new MessageList();
                vMessages.FromDB(vCalDB, vModelId);
                // A count of 1 or less means this message is the only one of its type for the
                // model; with exactly one such message left, the delete is refused.
                if (vMessages.SubList(vMessage.Type).Count <= 1)
                {
                    throw new EGtCalDataCannotDeleteUniqueMessage("Cannot delete unique message of type {0} for model {1}", vMessage.Type, vModelId);
                }
                vMessage.DefaultDeleteDB(vCalDB);

                vCalDB.CommitTransaction();
                return "OK";
            }
            finally
            {
                vCalDB.RollbackTransaction();
                vCalDB.Disconnect();
            }
             
        }
    }
}
