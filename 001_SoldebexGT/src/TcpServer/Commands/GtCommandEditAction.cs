/*
 * Updates an existing action from a tab-separated client request, and only users at DEVELOPER
 * privilege or above may do it. CmdParams parses the request and GTActionFactory loads the action.
 * GtCommandInsertAction.GetConfigAndMessages then splits the new XML into the stored configuration
 * and optional sender messages. The writes run inside both the calibration and client database
 * transactions, which are committed only after every step succeeds. A migration request for the
 * action is raised after that.
 */
using System;
using System.Security.Cryptography;
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandEditAction : GtCommandAction
    {
        private class CmdParams
        {
            public long AId;
            public string Name;
            public string Description;
            public bool NonExec;
            public bool Visible;
            public string DataXml;

            public static CmdParams FromParams(string AParams)
            {
                CmdParams cmdParams = new CmdParams();
                // The count limit of 6 keeps any further tabs inside the last field, so DataXml
                // may itself contain tabs: "7\tName\tDesc\t1\t0\t<a>\t</a>" gives AId 7, NonExec
                // true, Visible false and DataXml "<a>\t</a>". Fewer than six fields make the
                // request invalid.
                string[] strArray = AParams.Split(new char[1] { '\t' }, 6);
                if (strArray.Length != 6)
                    return null;
                int result;
                if (!long.TryParse(strArray[0], out cmdParams.AId))
                    return null;
                cmdParams.Name = strArray[1];
                cmdParams.Description = strArray[2];
                if (!int.TryParse(strArray[3], out result))
                    return null;
                // Any non-zero integer counts as true, so "2" and "-1" both set the flag.
                cmdParams.NonExec = result != 0;
                if (!int.TryParse(strArray[4], out result))
                    return null;
                cmdParams.Visible = result != 0;
                cmdParams.DataXml = strArray[5];
                return cmdParams;
            }
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[2]
            {
        GtClientDisplayRefreshTab.Actions,
        GtClientDisplayRefreshTab.Messages
            };
        }

        public override string Execute(string AParams)
        {
            if (this.Session.User.Privilege < UserPrivilege.DEVELOPER)
                throw new EGtCommandInsufficientRights();
            GtCommandEditAction.CmdParams cmdParams = GtCommandEditAction.CmdParams.FromParams(RemoveSession(AParams));
            if (cmdParams == null)
                throw new EGtInvalidParams();
            long mdl_id;
            // The id from the request selects the action, and mdl_id receives the id of its model,
            // which is used later for the message update.
            GTAction action = GTActionFactory.GetAction(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, cmdParams.AId, false, out mdl_id);
            try
            {
                action.dbCal.BeginTransaction();
                action.dbCli.BeginTransaction();
                long nextMsgId = -1;
                MessageList ASenderMessages;
                byte[] configAndMessages = GtCommandInsertAction.GetConfigAndMessages(cmdParams.DataXml, out ASenderMessages, out nextMsgId);
                // The configuration is loaded into the action before anything is written, and the
                // write only runs if this step and the name check return without throwing.
                action.LoadConfig(cmdParams.AId, configAndMessages);
                action.CheckDuplicateNameForUpdate(action.dbCal, cmdParams.Name);
                GTAction.UpdateDB(action.dbCal, this.Session.User, cmdParams.Name, cmdParams.Description, cmdParams.AId, configAndMessages, nextMsgId, cmdParams.NonExec, cmdParams.Visible);
                if (ASenderMessages != null)
                {
                    // nbAttr stays 0 for an action without a model; otherwise it is the number of
                    // message types its model defines.
                    int nbAttr = 0;
                    if (action is GTActionWithModel)
                        nbAttr = ((GTActionWithModel)action).Model.MessagesTypes().Count;
                    ASenderMessages.UpdateDBModeleMessages(action.dbCal, mdl_id, nbAttr, this.Session.User);
                }
                action.dbCal.CommitTransaction();
                action.dbCli.CommitTransaction();
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, " action id {0} {1}", action.AcsId, cmdParams.AId);
                GtOnline.MigrationRequest.MigrationNewAction(cmdParams.AId, null);
            }
            finally
            {
                // Runs both on success and on any exception; when an exception occurred, neither
                // commit above has run.
                action.Dispose();
            }
            return "OK";
        }
    }
}
