/*
 * Returns the preview XML for an action run, chosen by its run id, after checking model rights and
 * that the run is prepared or in diagnostic state; the action is always disposed.
 */
using System;
using Soldebex.GT.Actions;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandPreviewAction : GtCommand
    {
        public override string Execute(string AParams)
        {
            GTAction action = null;
            try
            {
                long lId;
                if (!long.TryParse(RemoveSession(AParams), out lId))
                    throw new EGtInvalidParams();

                // The id is a run id, not an action id; the factory resolves the action from it.
                action = GTActionFactory.GetActionFromAcsId(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, lId);
                if (action is GTActionWithModel)
                    CheckRights((action as GTActionWithModel).Model.Id, action.ActionBit());
                else
                    throw new System.NotSupportedException();

                // AcsId and Session are set before status lookup and preview so both act on this
                // run for this user.
                action.AcsId = lId;
                action.Session = Session;

                string sTmpDir;
                int nStatus;
                action.GetTmpLocationAndStatus(out sTmpDir, out nStatus);
                // Any other run state is refused, because only these two states have preview data
                // in the temporary location.
                if ((nStatus != (int)GTAction.Status.Prepared) && (nStatus != (int)GTAction.Status.Diagnostic))
                    throw new EGtCalData("Cannot preview non prepared/diagnostic action {0}", action.Id);

                var res = action.GetPreviewXml(sTmpDir);

                return BuildResponse("OK", res);
            }
            finally
            {
                // The action is disposed even when parsing, the rights check or preview fails; it
                // stays null if the factory was never reached.
                if (action != null)
                    action.Dispose();
            }
        }
    }
}
