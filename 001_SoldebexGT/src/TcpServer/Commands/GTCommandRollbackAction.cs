/*
 * Undoes a Prepared or Diagnostic action run identified by its action-session id. After the rights
 * check on the model, it deletes the run's temporary location and then its action-session record,
 * and it asks clients to refresh the history tab. The action is disposed in finally.
 */
using System;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandRollbackAction : GtCommand
    {
        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Historique };
        }

        public override string Execute(string AParams)
        {
            Actions.GTAction act = null;
            try
            {
                long acsId;
                if (!long.TryParse(RemoveSession(AParams), out acsId)) throw new EGtInvalidParams();
                act = Actions.GTActionFactory.GetActionFromAcsId(GTEnvironment.Instance.Config.calDBParams,
                    GTEnvironment.Instance.Config.cliDBParams, acsId);
                // Actions without a model are refused before any state is read.
                if (act is Actions.GTActionWithModel) CheckRights(((Actions.GTActionWithModel) act).Model.Id, act.ActionBit());
                else throw new NotImplementedException();
                act.AcsId = acsId;
                act.Session = this.Session;
                string source;
                int status;
                act.GetTmpLocationAndStatus(out source, out status);
                // Only Prepared or Diagnostic runs can be rolled back, the same gate used for
                // previews.
                if (status != (int)Soldebex.GT.Actions.GTAction.Status.Prepared && status != (int)Soldebex.GT.Actions.GTAction.Status.Diagnostic)
                    throw new EGtCalData("Cannot rollback non prepared/diagnostic action {0}", act.Id);
                // The directory is removed before the record, so if DeleteAcs throws, the files
                // are already gone.
                IOUtils.DeleteDirectory(source);
                act.DeleteAcs();
                return "OK";
            }
            finally
            {
                if (act != null) act.Dispose();
            }
        }
    }
}
