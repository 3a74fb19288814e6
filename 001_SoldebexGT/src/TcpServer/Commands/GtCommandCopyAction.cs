/*
 * Duplicates an action for users with at least developer privilege. It reads the source action's
 * stored parameters and refuses campaign close and relaunch types. The copy gets a name that no
 * other action uses and is inserted in one CalDB transaction. The reply is OK followed by the new
 * action id.
 */
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;

namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Classe de gestion de la commande CopyAction
    /// </summary>
    internal class GtCommandCopyAction : GtCommandAction
    {
        /// <summary>
        /// Collects the names of every action except the source, then tries "Name (1)", "Name (2)"
        /// and so on until one is free. Example: with "Send (1)" and "Send (2)" taken, source
        /// "Send" yields "Send (3)". A suffix is added even when the bare name would be free.
        /// </summary>
        private string GetNewName(DB ADB, long ASrcId, string ASrcName)
        {
            HashSet<string> HSet = new HashSet<string>();
            using (DBCommand Cmd = ADB.CreateCommand("SELECT ACT_NAME FROM {0} WHERE ACT_ID <> {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), ASrcId))
            {
                using (var Iterator = Cmd.ExecuteReader())
                {
                    while (Iterator.Read())
                    {
                        string Name = Convert.ToString(Iterator.GetValue(0));
                        // Null or empty names are not collected.
                        if (!string.IsNullOrEmpty(Name) && !HSet.Contains(Name))
                            HSet.Add(Name);
                    }
                }
            }
            int Index = 0;
            string NewName;
            do
            {
                Index++;
                NewName = string.Format("{0} ({1})", ASrcName, Index);
            }
            while (HSet.Contains(NewName));
            return NewName;
        }

        public override string Execute(string AParams)
        {
            // Privileges are checked before parsing or opening a connection.
            if (Session.User.Privilege < UserPrivilege.DEVELOPER)
                throw new EGtCommandInsufficientRights();
                long ActionId;
            if (!long.TryParse(RemoveSession(AParams), out ActionId))
                throw new EGtInvalidParams();
            DB Db = GetCalConnection();
            try
            {
                Db.BeginTransaction();
                int ActionType;
                string ActionName;
                string ActionDesc;
                long ActionMdlId;
                long ActionSyncId;
                bool ActionNonExec;
                bool ActionVisible;
                byte[] ActionConfig = GTActionFactory.GetActionParams(Db, ActionId, out ActionType, out ActionName, out ActionDesc, out ActionMdlId, out ActionSyncId, out ActionNonExec, out ActionVisible);
                // Only these two types are refused. Any other type is copied with the same model,
                // type, config, description, sync id and flags.
                if (ActionType == GTAction.ACT_CLOSE_CAMP || ActionType == GTAction.ACT_RELANCE_CAMP)
                    throw new EGtInvalidParams("Cannot copy an action of type {0}", ActionType);
                // Changement du nom
                ActionName = GetNewName(Db, ActionId, ActionName);
                // Insertion de l'action dans son nouvel état
                long NewActionId = GTAction.InsertDB(Db, Session.User, ActionName, ActionDesc, ActionMdlId, ActionType, ActionConfig, ActionSyncId,
                    ActionNonExec, ActionVisible);
                Db.CommitTransaction();
                return BuildResponse("OK", NewActionId.ToString());
            }
            finally
            {
                // Disconnect runs in finally; the commit is reached only when every step
                // succeeded.
                Db.Disconnect();
            }
        }
    }
}
