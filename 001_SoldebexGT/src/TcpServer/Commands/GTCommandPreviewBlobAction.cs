/*
 * Returns a preview of one attachment item of an existing action run, identified by an
 * action-session id and a view id. It loads the action for that id and checks the user's rights on
 * the action's model. It then binds the id and the session to the action and reads the preview
 * only when the run is Prepared or Diagnostic. The action is disposed on every exit path.
 */
using System;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandPreviewBlobAction : GtCommand
    {
        private class CmdParams
        {
            public long AcsId;
            public long ViewId;
        }

        /// <summary>
        /// Expects "acsId&lt;TAB&gt;viewId"; for example "42\t7" gives AcsId 42 and ViewId 7.
        /// Returns null when there is no tab or when either part is not a long. Everything after
        /// the first tab is parsed as one number, so a second tab makes parsing fail.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams res = new CmdParams();
            int p = AParams.IndexOf('\t');
            if (p < 0) return null;
            if (!long.TryParse(AParams.Remove(p), out res.AcsId)) return null;
            if (!long.TryParse(AParams.Substring(p + 1), out res.ViewId)) return null;
            return res;
        }

        public override string Execute(string AParams)
        {
            Actions.GTAction act = null;
            try
            {
                CmdParams cmdParams = ParseParams(RemoveSession(AParams));
                if (cmdParams == null) throw new EGtInvalidParams();

                act = Actions.GTActionFactory.GetActionFromAcsId(GTEnvironment.Instance.Config.calDBParams, 
                    GTEnvironment.Instance.Config.cliDBParams, cmdParams.AcsId);
                // Rights are checked against the action's model using the action's own bit.
                // Actions without a model are refused.
                if (act is Actions.GTActionWithModel) CheckRights(((Actions.GTActionWithModel) act).Model.Id, act.ActionBit());
                else throw new NotImplementedException();
                act.AcsId = cmdParams.AcsId;
                act.Session = this.Session;
                string source;
                int status;
                // The temporary location read here becomes the preview source, and the status
                // decides whether the preview is allowed at all.
                act.GetTmpLocationAndStatus(out source, out status);
                if (status != (int)Soldebex.GT.Actions.GTAction.Status.Prepared && status != (int)Soldebex.GT.Actions.GTAction.Status.Diagnostic)
                    throw new EGtCalData("Cannot view attachment from non prepared/diagnostic action {0}", act.Id);
                return BuildResponse("OK", act.GetPreviewItemXml(source, cmdParams.ViewId));
            }
            finally
            {
                // Disposal happens even when parsing, the rights check or the status check throws,
                // as long as the action was created.
                if (act != null) act.Dispose();
            }
        }
    }
}
