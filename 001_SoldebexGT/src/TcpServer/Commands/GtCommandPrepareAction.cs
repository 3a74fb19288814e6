/*
 * Prepares an action for execution and returns its id, its configuration and any prepared
 * parameters. Parameters are an action id, optionally followed by a tab and free text that is
 * passed to Prepare. The licence limit is checked first on a short-lived connection; the action is
 * then loaded, checked for executability and rights, and its stored configuration is wrapped with
 * its name.
 */
using System.IO;
using System.Xml;

using Soldebex.GT.Actions;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandPrepareAction : GtCommand
    {
        /// <summary>
        /// ActId is required; AddParams stays null when there is no tab.
        /// </summary>
        private class CmdParams
        {
            public long ActId;
            public string AddParams;
        }

        /// <summary>
        /// "42" gives ActId 42 and AddParams null. "42\tx\ty" splits at the first tab only, giving
        /// ActId 42 and AddParams "x\ty". A non-numeric id returns null.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams prms = new CmdParams();
            int nPos = AParams.IndexOf('\t');

            if (nPos < 0)
            {
                if (!long.TryParse(AParams, out prms.ActId))
                    return null;
            }
            else
            {
                if (!long.TryParse(AParams.Remove(nPos), out prms.ActId))
                    return null;
                prms.AddParams = AParams.Substring(nPos + 1);
            }

            return prms;
        }

        public override string Execute(string AParams)
        {
            CmdParams prms = ParseParams(RemoveSession(AParams));
            if (prms == null)
                throw new EGtInvalidParams();

            {
                // This connection is used only for the licence check and is closed before the
                // action is loaded, which opens its own connections from the configuration.
                DB db = GetCalConnection();
                try
                {
                    db.BeginTransaction();
                    var licence = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                    licence.CheckStrictLimitModelelQstXlsforAct(db, prms.ActId);
                }
                finally
                {
                    db.Disconnect();
                }
            }

            using (GTAction action = GTActionFactory.GetAction(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, prms.ActId))
            {
                // Non-executable actions may still be prepared, but only by automation sessions.
                if (action.NonExec && !Session.IsAutomation())
                    throw new EGtActionNonExecutable();

                // The session has to be set before Prepare, which runs on behalf of this user.
                action.Session = Session;

                // Only actions tied to a model are supported, because the rights check needs the
                // model id and the action's rights bit.
                if (action is GTActionWithModel)
                    CheckRights((action as GTActionWithModel).Model.Id, action.ActionBit());
                else
                    throw new System.NotSupportedException();


                MemoryStream stm;
                string sConfigXml;
                using (XmlWriter writer = XmlUtils.GetNewWriter(out stm, false))
                {
                    writer.WriteStartElement("root");
                    // LoadedConfig is parsed as XML bytes. MoveToContent skips the declaration, so
                    // only the config element is copied into root.
                    using (XmlReader reader = XmlReader.Create(new MemoryStream(action.LoadedConfig)))
                    {
                        reader.MoveToContent();
                        writer.WriteNode(reader, false);
                    }
                    XmlUtils.WriteStringToXml(writer, "Name", action.Name);
                    writer.WriteFullEndElement();
                    writer.Close();
                    sConfigXml = StringUtils.StreamToString(stm);
                }

                string sPreparedParams = action.Prepare(prms.AddParams);

                // When Prepare returns XML, it is merged with the config under a shared root;
                // otherwise only the action id is returned.
                if (!string.IsNullOrEmpty(sPreparedParams))
                    return BuildResponse("OK", action.Id.ToString(), XmlUtils.Merge("root", sConfigXml, true, sPreparedParams, true));
                else
                    return BuildResponse("OK", action.Id.ToString());
            }
        }

    }
}
