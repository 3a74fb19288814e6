/*
 * Commits an action that was prepared earlier, identified by its action status id. PreExecute
 * parses the parameters and only returns that id to the asynchronous base class. Execute parses
 * again, loads the action, checks model rights and, for questionnaire/XLSX actions, attaches the
 * message decoded from the XML text. It then requires Prepared status, writes InProgress and
 * commits. The log captured between StartLogLogging and EndLogLogging is stored with the final
 * Terminated or Error status through GtCommandExecuteAction.UpdateActionStatus.
 */
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Classe de gestion de la commande CommitAction
    /// </summary>
    internal class GtCommandCommitAction : GtCommandAsynchronous
    {
        private class CmdParams
        {
            public string MessageXml;
            public long AcsId = -1;
        }
        /// <summary>
        /// Splits at the first tab: the left side must be a long status id. Everything after the
        /// tab, further tabs included, is kept verbatim as the message XML. Example:
        /// "7\t&lt;msg/&gt;" gives AcsId 7 and MessageXml "&lt;msg/&gt;". With no tab or a
        /// non-numeric id the result is null.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams Params = new CmdParams();
            int Pos = AParams.IndexOf('\t');
            if (Pos < 0)
                return null;
            if (!long.TryParse(AParams.Remove(Pos), out Params.AcsId))
                return null;
            Params.MessageXml = AParams.Substring(Pos + 1);
            return Params;
        }
        private void UpdateActionStatusInProgress(GTAction AAction)
        {
            using (DBCommand Cmd = AAction.dbCal.CreateUpdateCommand(GTDBConsts.GTTable.ActionStatus, "ACS_ID", AAction.AcsId,
                    new string[] { "ACS_STATUS" }))
            {
                Cmd.Parameters[0].Value = (int)GTAction.Status.InProgress;
                Cmd.ExecuteNonQuery();
            }
        }
                
        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Historique, GtClientDisplayRefreshTab.Campaigns };
        }

        /// <summary>
        /// Only validates the parameters and hands back the status id; nothing is loaded or written
        /// here.
        /// </summary>
        public override long PreExecute(string AParams)
        {
            CmdParams Params = ParseParams(RemoveSession(AParams));
            if (Params == null)
                throw new EGtInvalidParams();
            return Params.AcsId;
        }

        public override string Execute(string AParams)
        {
            GTAction GTA = null;
            try
            {
                CmdParams Params = ParseParams(RemoveSession(AParams));
                if (Params == null)
                    throw new EGtInvalidParams();
                GTA = GTActionFactory.GetActionFromAcsId(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, Params.AcsId);
                // Only actions with a model are handled. Any other kind ends with
                // NotImplementedException before its status is touched.
                if (GTA is GTActionWithModel)
                {
                    CheckRights(((GTActionWithModel)GTA).Model.Id, GTA.ActionBit());
                    if (GTA is GTActionQstOrXLSX)
                    {
                        // The XML text is encoded to UTF-8 bytes and read back through an
                        // XmlReader so that Message.FromXml receives an XElement.
                        using (XmlReader XR = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(Params.MessageXml))))
                        {
                            ((GTActionQstOrXLSX)GTA).MsgSend = Message.FromXml(XElement.Load(XR), -1);
                        }
                    }
                }
                else
                    throw new NotImplementedException();
                string TmpLocation;
                int Status;
                LogStringBuilder LogStr = GTEnvironment.Instance.StartLogLogging();
                try
                {
                    GTA.AcsId = Params.AcsId;
                    GTA.Session = Session;
                    GTA.GetTmpLocationAndStatus(out TmpLocation, out Status);
                    // Committing is allowed only from Prepared. A repeated commit of the same id
                    // fails here once the status has been set to Terminated or Error.
                    if (Status != (int)GTAction.Status.Prepared)
                        throw new EGtCalData("Cannot commit non prepared action {0}", GTA.Id);
                    // InProgress is written before Commit runs and replaced afterwards by
                    // Terminated or Error.
                    UpdateActionStatusInProgress(GTA);
                    GTA.Commit(true);
                } catch (Exception E)
                {
                    GTEnvironment.Instance.EndLogLogging();
                    GtCommandExecuteAction.UpdateActionStatus(GTA, GTAction.Status.Error, E, LogStr);
                    throw;
                }
                GTEnvironment.Instance.EndLogLogging();
                GtCommandExecuteAction.UpdateActionStatus(GTA, GTAction.Status.Terminated, null, LogStr);
                return "OK";
            }
            finally
            {
                // GTA stays null when parsing or loading failed, so there is nothing to dispose.
                if (GTA != null)
                    GTA.Dispose();
            }
        }
    }
}
