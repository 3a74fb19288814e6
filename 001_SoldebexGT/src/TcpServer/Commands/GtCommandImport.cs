/*
 * Imports an archive of default messages, projects, models, model actions and triggers into the
 * calendar database inside one transaction. Execute decodes a tab-separated request into the
 * archive bytes, an optional password decrypted with an ECDH-derived secret, and the ids of
 * existing models the caller allows to be overwritten; it stores those ids in m_SelectedForUpdate
 * and then calls DoProcessData. ProcessData imports default messages, then models. DoImportModels
 * checks licence limits, inserts or updates each model and its actions while recording
 * archive-to-local action ids, then rewrites combined action configs, and finally inserts or
 * updates triggers after re-resolving the action names in their configs to local ids.
 */
namespace Soldebex.GT.TcpServer.Commands
{
    using Soldebex.GT.Actions;
    using Soldebex.GT.Database;
    using static Soldebex.GT.Logs;
    using Soldebex.GT.SMTP;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    internal class GtCommandImport : GtCommandImportBase
    {

        /// <summary>
        /// Id and name of a trigger already stored for a model, used to match archive triggers by
        /// name.
        /// </summary>
        private class CurrentSmallTrigger
        {
            public long Id;
            public string Name;

            /// <summary>
            /// Returns the model's stored triggers keyed by name; Dictionary.Add throws on a
            /// repeated key, so two stored triggers sharing a name in one model make this fail.
            /// </summary>
            public static Dictionary<string, CurrentSmallTrigger> GetTriggerList(DB ADB, long AModelId)
            {
                Dictionary<string, CurrentSmallTrigger> lRes = new Dictionary<string, CurrentSmallTrigger>();
                using (DBCommand lCmd = ADB.CreateCommand(
                     "SELECT TGG_ID, TGG_NAME FROM {0} WHERE MDL_ID = {1}",
                     ADB.GTTableName(GTDBConsts.GTTable.Trigger), AModelId
                    ))
                {
                    using (System.Data.Common.DbDataReader lReader = lCmd.ExecuteReader())
                    {
                        while (lReader.Read())
                        {
                            CurrentSmallTrigger lSmallAct = new CurrentSmallTrigger();
                            lSmallAct.Id = Convert.ToInt64(lReader.GetValue(0));
                            lSmallAct.Name = Convert.ToString(lReader.GetValue(1));
                            lRes.Add(lSmallAct.Name, lSmallAct);
                        }
                    }
                }
                return lRes;
            }

        }


        /// <summary>
        /// Id, name, description and type of a stored action, used to match archive actions by name
        /// and to compare their types.
        /// </summary>
        private class CurrentSmallAction
        {
            public long Id;
            public string Name;
            public string Description;
            public int Type;

            /// <summary>
            /// Returns the model's stored actions keyed by name; with AOnlyCloseOrFollow the query
            /// keeps only close-campaign and follow-up types. As with triggers, a repeated name
            /// throws on Add.
            /// </summary>
            public static Dictionary<string, CurrentSmallAction> GetActionList(DB ADB, long AModelId, bool AOnlyCloseOrFollow)
            {
                Dictionary<string, CurrentSmallAction> lRes = new Dictionary<string, CurrentSmallAction>();
                string lCondByType = "";
                if (AOnlyCloseOrFollow)
                {
                    lCondByType = string.Format(" AND ((ACT_TYPE = {0}) OR (ACT_TYPE = {1}))", GTAction.ACT_CLOSE_CAMP, GTAction.ACT_RELANCE_CAMP);
                }
                using (DBCommand lCmd = ADB.CreateCommand(
                     "SELECT ACT_ID, ACT_NAME, ACT_TYPE, ACT_DESCRIPTION FROM {0} WHERE MDL_ID = {1} {2}",
                     ADB.GTTableName(GTDBConsts.GTTable.Action), AModelId, lCondByType
                    ))
                {

                    using (System.Data.Common.DbDataReader lReader = lCmd.ExecuteReader())
                    {
                        while (lReader.Read())
                        {
                            CurrentSmallAction lSmallAct = new CurrentSmallAction();
                            lSmallAct.Id = Convert.ToInt64(lReader.GetValue(0));
                            lSmallAct.Name = Convert.ToString(lReader.GetValue(1));
                            lSmallAct.Type = Convert.ToInt32(lReader.GetValue(2));
                            lSmallAct.Description = Convert.ToString(lReader.GetValue(3));
                            lRes.Add(lSmallAct.Name, lSmallAct);
                        }
                    }
                }

                return lRes;
            }

        }

        /// <summary>
        /// Decoded request: the archive bytes, the archive password if one was sent, and the ids of
        /// existing models chosen for overwrite.
        /// </summary>
        private class CmdParams
        {
            public byte[] Data;
            public string Password;
            public HashSet<long> SelectedForUpdate = new HashSet<long>();
            /// <summary>
            /// Expects exactly two tab-separated fields, a Base64 UTF-8 ECDH public key and an XML
            /// document; any other field count returns null, which Execute turns into
            /// EGtInvalidParams.
            /// </summary>
            public static CmdParams FromParams(string AParams)
            {
                CmdParams lRes = new CmdParams();
                string[] lSplited = AParams.Split('\t');
                if (lSplited.Length != 2)
                {
                    return null;
                }
                // The shared secret derived from the peer's key is used here only to decrypt the
                // password.
                byte[] lSecret = EncryptionHelper.ECDHDeriveSecret(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lSplited[0])));
                XmlReader lReader = XmlReader.Create(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(lSplited[1])));
                XElement lXmlDatas = XElement.Load(lReader);
                // The archive itself travels Base64-encoded in the Data element.
                lRes.Data = Convert.FromBase64String(XmlUtils.ReadXmlEltStr(lXmlDatas,"Data"));
                lRes.SelectedForUpdate = new HashSet<long>();
                // ToUpdate is optional; each MId child holds an existing model id, and stored
                // models not listed are skipped entirely by DoImportModels.
                XElement lToUpdateElts = lXmlDatas.Element("ToUpdate");
                if (lToUpdateElts != null)
                {
                    foreach (XElement lModelIdElt in lToUpdateElts.Elements("MId"))
                    {
                        lRes.SelectedForUpdate.Add(Convert.ToInt64(lModelIdElt.Value));
                    }
                }
                string lCryptPassword = XmlUtils.ReadXmlEltStr(lXmlDatas, "CypheredPwd", true);
                string lCryptInit = XmlUtils.ReadXmlEltStr(lXmlDatas, "CypheredInit", true);
                // Password stays null unless both the ciphertext and the init value are present
                // and non-empty.
                if (!string.IsNullOrEmpty(lCryptPassword) && !string.IsNullOrEmpty(lCryptInit))
                {
                    lRes.Password = AES.decypher(lCryptPassword, lSecret, lCryptInit);
                }
                return lRes;
            }
        }

        /// <summary>
        /// Filled by Execute before processing; DoImportModels skips every already-stored model
        /// whose id is not in this set.
        /// </summary>
        private HashSet<long> m_SelectedForUpdate = new HashSet<long>();

        /// <summary>
        /// Writes each message of the DefaultMessages element through UpdateDB; when the element is
        /// absent the whole archive is rejected as invalid.
        /// </summary>
        private void DoImportDefaultMessages(DB ADB, XElement ADatas)
        {
            XElement lXmlDefMessages = ADatas.Element("DefaultMessages");
            if (lXmlDefMessages == null)
            {
                throw new EGtCalDataInvalidImportArchive();
            }

            foreach (DefaultMessage lDfMsg in DefaultMessage.ListFromXml(lXmlDefMessages, "Message"))
            {
                lDfMsg.UpdateDB(ADB);
            }
        }

        /// <summary>
        /// Links action AId to ASyncId by writing ACT_SYNC_ID; both ids are local, already mapped
        /// from archive ids by the caller.
        /// </summary>
        private void UpdateSyncId(DB ADB, long AId, long ASyncId)
        {
            using (DBCommand lUpdCmd = ADB.CreateCommand(string.Format(
                "UPDATE {0} SET ACT_SYNC_ID = {1} WHERE ACT_ID = {2}",
                ADB.GTTableName(GTDBConsts.GTTable.Action), ASyncId, AId
                )))
            {
                lUpdCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rewrites tgg.Config in place so the action names and user it holds resolve to local ids;
        /// callers must run it before building the Trigger from tgg.Config.
        /// </summary>
        private void UpdateTriggerConfigActions(DB ADB, GtCommandExport.TriggerData tgg)
        {
            using (MemoryStream lLocalStream = new MemoryStream(tgg.Config))
            {
                using (XmlReader lReader = XmlReader.Create(lLocalStream))
                {
                    XElement lXmlDoc = XElement.Load(lReader);
                    TriggerConfig lCurrentConfig = new TriggerConfig();
                    // The client connection is needed only by FromXml and is closed in finally
                    // even when parsing throws.
                    DB lCliDB = GetCliConnection();
                    try { lCurrentConfig.FromXml(lXmlDoc, lCliDB); } finally { lCliDB.Disconnect(); }

                    // The source action is looked up by name across the whole action table, not
                    // only this model; the first row read wins, and with no match SourceActionId
                    // keeps the value FromXml set.
                    if (!string.IsNullOrEmpty(lCurrentConfig.SourceActionName))
                    {
                        string lSourceNameParam = ADB.SQLMakeParam("ACT_NAME");
                        using (DBCommand lSourceCmd = ADB.CreateCommand(string.Format(
                            "SELECT A.ACT_ID FROM {0} A WHERE A.ACT_NAME = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), lSourceNameParam
                            )))
                        {
                            lSourceCmd.AddParameter(lSourceNameParam, lCurrentConfig.SourceActionName);
                            using (System.Data.Common.DbDataReader lReader2 = lSourceCmd.ExecuteReader())
                            {
                                if (lReader2.Read())
                                {
                                    lCurrentConfig.SourceActionId = Convert.ToInt64(lReader2.GetValue(0));
                                }
                            }
                        }
                    }

                    // Entries whose action name has no match are dropped rather than kept with an
                    // archive id; for example three entries with one unknown name leave two.
                    List<SequenceEntry> lNewEntries = new List<SequenceEntry>();
                    foreach (SequenceEntry lEntry in lCurrentConfig.Entries)
                    {
                        string lDestNameParam = ADB.SQLMakeParam("ACT_NAME");
                        using (DBCommand lDestCmd = ADB.CreateCommand(string.Format(
                            "SELECT A.ACT_ID FROM {0} A WHERE A.ACT_NAME = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), lDestNameParam
                            )))
                        {
                            lDestCmd.AddParameter(lDestNameParam, lEntry.ActionName);
                            using (System.Data.Common.DbDataReader lReader2 = lDestCmd.ExecuteReader())
                            {
                                if (lReader2.Read())
                                {
                                    lEntry.Entry.ActionId = Convert.ToInt64(lReader2.GetValue(0));
                                    lNewEntries.Add(lEntry);
                                }
                            }
                        }
                    }
                    lCurrentConfig.Entries = lNewEntries;

                    // The query returns the configured user and every admin. Each row read
                    // overwrites TriggeredActionsUserId, and the loop stops early only on the
                    // configured user's own row with ADMIN privilege. So if user 7 is an admin and
                    // its row is reached, 7 is kept; if 7 is absent or not an admin, the id ends
                    // as the last row read; with no rows it stays unchanged.
                    long lActionUserId = lCurrentConfig.TriggeredActionsUserId;
                    using (DBCommand lCheckUserCmd = ADB.CreateCommand(string.Format(
                        "SELECT U.USR_ID, U.USR_PRIVILEGE FROM {0} U WHERE U.USR_ID = {1} OR U.USR_PRIVILEGE = {2}",
                        ADB.GTTableName(GTDBConsts.GTTable.User), lActionUserId, (int) UserPrivilege.ADMIN
                        )))
                    {
                        using (System.Data.Common.DbDataReader lReader2 = lCheckUserCmd.ExecuteReader())
                        {
                            while (lReader2.Read())
                            {
                                long lLocalId = Convert.ToInt64(lReader2.GetValue(0));
                                lCurrentConfig.TriggeredActionsUserId = lLocalId;
                                if (lActionUserId == lLocalId)
                                {
                                    int lRight = Convert.ToInt32(lReader2.GetValue(1));
                                    if (lRight == (int) UserPrivilege.ADMIN)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // Serializes the adjusted config under a root element and replaces tgg.Config
                    // with the bytes.
                    MemoryStream lOutStream;
                    using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lOutStream, false))
                    {
                        lWriter.WriteStartElement("root");
                        lCurrentConfig.ToXml(lWriter, ADB);
                        lWriter.WriteEndElement();
                        lWriter.Close();
                    }
                    tgg.Config = lOutStream.ToArray();
                }
            }
        }

        /// <summary>
        /// For a newly inserted model, every trigger is inserted with id 0 after its config is
        /// resolved.
        /// </summary>
        private void ProcessInsertTriggers(DB ADB, Modele AModel, List<GtCommandExport.TriggerData> ATriggers)
        {
            foreach (GtCommandExport.TriggerData tgg in ATriggers)
            {
                UpdateTriggerConfigActions(ADB, tgg);
                using (Trigger lTrigger = TriggerFactory.CreateTrigger((TriggerType)tgg.Type, 0, tgg.Name, tgg.Description, AModel.Id, tgg.Config, tgg.Activated))
                lTrigger.InsertDB(ADB, Session.User.Id);
            }
        }

        /// <summary>
        /// For an existing model, triggers are matched by name: matches are updated under their
        /// stored id, the rest are inserted with id 0. All updates run before any insert.
        /// </summary>
        private void ProcessUpdateTriggers(DB ADB, Modele AModel, List<GtCommandExport.TriggerData> ATriggers)
        {
            Dictionary<string, CurrentSmallTrigger> lDic = CurrentSmallTrigger.GetTriggerList(ADB, AModel.Id);

            List<GtCommandExport.TriggerData> lToUpd = new List<GtCommandExport.TriggerData>();
            List<GtCommandExport.TriggerData> lToIns = new List<GtCommandExport.TriggerData>();

            foreach (GtCommandExport.TriggerData tgg in ATriggers)
            {
                if (lDic.ContainsKey(tgg.Name))
                {
                    lToUpd.Add(tgg);
                }
                else
                {
                    lToIns.Add(tgg);
                }
            }

            foreach (GtCommandExport.TriggerData tgg in lToUpd)
            {
                UpdateTriggerConfigActions(ADB, tgg);
                CurrentSmallTrigger lTrig = lDic[tgg.Name];

                using (Trigger lTrigger = TriggerFactory.CreateTrigger((TriggerType)tgg.Type, lTrig.Id, tgg.Name, tgg.Description, AModel.Id, tgg.Config, tgg.Activated))
                lTrigger.UpdateDB(ADB, Session.User.Id);
            }

            foreach (GtCommandExport.TriggerData tgg in lToIns)
            {
                UpdateTriggerConfigActions(ADB, tgg);
                using (Trigger lTrigger = TriggerFactory.CreateTrigger((TriggerType)tgg.Type, 0, tgg.Name, tgg.Description, AModel.Id, tgg.Config, tgg.Activated))
                lTrigger.InsertDB(ADB, Session.User.Id);
            }
        }

        /// <summary>
        /// Rebuilds the stored config of combined action ActionId: each Action-type entry is
        /// pointed at the local action found by its name, while other entry types and names with no
        /// match keep the id from the archive config. The result is written to ACT_CONFIG.
        /// </summary>
        private void UpdateCombined(DB ADB, long ActionId, byte[] AConfig)
        {
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Updating combined action: {0}", ActionId);
            DB lCliDB = GetCliConnection();
            // The client connection serves only LoadConfig; the rest works on the loaded state and
            // ADB.
            GTActionCombined lAct = new GTActionCombined(ADB, lCliDB, ActionId);
            try { lAct.LoadConfig(ActionId, AConfig); } finally { lCliDB.Disconnect(); }

            MemoryStream lOutStream;
            // Output layout is Action holding DateArrete, then List with one Item per sequence
            // entry.
            using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lOutStream, false))
            {
                lWriter.WriteStartElement("Action");
                lWriter.WriteStartElement("DateArrete");
                lAct.SourceDateArrete.ToXml(lWriter);
                lWriter.WriteEndElement();
                lWriter.WriteStartElement("List");
                foreach (SequenceEntry lEntry in lAct.SequenceEntries)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Updating combined action item: {0}", lEntry.Entry.ActionId);
                    if (lEntry.Entry.Type == EntryType.Action)
                    {
                        string lActNameParam = ADB.SQLMakeParam("ACT_NAME");
                        using (DBCommand lActCmd = ADB.CreateCommand(string.Format(
                            "SELECT A.ACT_ID FROM {0} A WHERE A.ACT_NAME = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), lActNameParam
                            )))
                        {
                            lActCmd.AddParameter(lActNameParam, lEntry.ActionName);
                            using (System.Data.Common.DbDataReader lReader = lActCmd.ExecuteReader())
                            {
                                if (lReader.Read())
                                {
                                    lEntry.Entry.ActionId = Convert.ToInt64(lReader.GetValue(0));
                                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "New action item: {0}", lEntry.Entry.ActionId);
                                }
                            }
                        }
                    }
                    lWriter.WriteStartElement("Item");
                    lEntry.ToXml(lWriter);
                    lWriter.WriteEndElement();
                }
                lWriter.WriteEndElement();
                lWriter.WriteEndElement();
                lWriter.Close();
            }

            // The update command is built for the single ACT_CONFIG column, so parameter 0
            // receives the config bytes.
            using (DBCommand lUpdCmd = ADB.CreateUpdateCommand(ADB.GTTableName(GTDBConsts.GTTable.Action, false), "ACT_ID", ActionId,
                "ACT_CONFIG"
                ))
            {
                lUpdCmd.Parameters[0].Value = lOutStream.ToArray();
                lUpdCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a new model's actions and maps each archive id to its new id in OldToNewDic.
        /// Close-campaign and follow-up actions are inserted only for QST models; for other models
        /// they are skipped and get no mapping.
        /// </summary>
        private void ProcessInsertActions(DB ADB, Modele AModel, List<GtCommandExport.ActionData> AActions, ref bool AHasFollowUp, ref bool AHasCloseCamp, Dictionary<long, long> OldToNewDic)
        {
            foreach (GtCommandExport.ActionData act in AActions)
            {
                if (AModel.Type == Modele.MODELE_QST || ((act.Type != GTAction.ACT_CLOSE_CAMP) && (act.Type != GTAction.ACT_RELANCE_CAMP)))
                {
                    if (AModel.Type == Modele.MODELE_QST)
                    {
                        // These flags tell DoImportModels whether the default follow-up and
                        // close-campaign actions still need adding.
                        AHasFollowUp = AHasFollowUp || (act.Type == GTAction.ACT_RELANCE_CAMP);
                        AHasCloseCamp = AHasCloseCamp || (act.Type == GTAction.ACT_CLOSE_CAMP);
                    }

                    long lNewId = GTAction.InsertDB(ADB, Session.User,
                        act.Name, act.Description, AModel.Id, act.Type, act.Config, 0, act.NonExec, act.Visible
                        );
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "New action id: {0}", lNewId);
                    // OldToNewDic is shared across models, so Add throws if the same archive id
                    // was already mapped.
                    OldToNewDic.Add(act.Id, lNewId);
                }
            }
            // Sync links are set in a second pass so a target listed after its source already has
            // a new id; every SyncId must map to an inserted action or the lookup throws
            // KeyNotFoundException.
            foreach (GtCommandExport.ActionData act in AActions)
            {
                if (act.SyncId > 0)
                {
                    UpdateSyncId(ADB, OldToNewDic[act.Id], OldToNewDic[act.SyncId]);
                }
            }
        }

        /// <summary>
        /// Merges archive actions into an existing model by name: matching names are updated in
        /// place and must keep their type, new names are inserted, and for QST models new
        /// close-campaign or follow-up actions instead overwrite the stored ones of the same type.
        /// </summary>
        private void ProcessUpdateActions(DB ADB, Modele AModel, List<GtCommandExport.ActionData> AActions, ref bool AHasFollowUp, ref bool AHasCloseCamp, Dictionary<long, long> OldToNewDic)
        {
            Dictionary<string, CurrentSmallAction> lCurrentDic = CurrentSmallAction.GetActionList(ADB, AModel.Id, false);

            List<GtCommandExport.ActionData> lToUpd = new List<GtCommandExport.ActionData>();
            List<GtCommandExport.ActionData> lToIns = new List<GtCommandExport.ActionData>();

            foreach (GtCommandExport.ActionData act in AActions)
            {
                if (lCurrentDic.ContainsKey(act.Name))
                {
                    // Matched close and follow-up actions count as present, so no defaults are
                    // added for them.
                    if (act.Type == GTAction.ACT_CLOSE_CAMP)
                    {
                        AHasCloseCamp = true;
                    }
                    if (act.Type == GTAction.ACT_RELANCE_CAMP)
                    {
                        AHasFollowUp = true;
                    }
                    lToUpd.Add(act);
                }
                else
                {
                    lToIns.Add(act);
                }
            }
            List<GtCommandExport.ActionData> lClosedOrFollow = new List<GtCommandExport.ActionData>();
            // Walks backwards so RemoveAt does not shift items still to be visited; the actions
            // moved out here are never added to OldToNewDic.
            if (AModel.Type == Modele.MODELE_QST)
            {
                for (int i = lToIns.Count - 1; i >= 0; i--)
                {
                    GtCommandExport.ActionData lAct = lToIns[i];
                    if (lAct.Type == GTAction.ACT_CLOSE_CAMP || lAct.Type == GTAction.ACT_RELANCE_CAMP)
                    {
                        lClosedOrFollow.Add(lAct);
                        lToIns.RemoveAt(i);
                    }
                }
            }

            List<GtCommandExport.ActionData> lUpdateSync = new List<GtCommandExport.ActionData>();
            foreach (GtCommandExport.ActionData act in lToUpd)
            {
                CurrentSmallAction lCurAct = lCurrentDic[act.Name];
                // A type change is refused; the exception leaves the import transaction
                // uncommitted.
                if (lCurAct.Type != act.Type)
                {
                    throw new EGtCalDataTypeMismatch("Cannot update action '{0}' of type {1} with model of type {2}", lCurAct.Name, lCurAct.Type, act.Type);
                }
                GTAction.UpdateDB(ADB, Session.User,
                    act.Name, act.Description, lCurAct.Id, act.Config, 0, act.NonExec, act.Visible
                    );
                OldToNewDic.Add(act.Id, lCurAct.Id);
                if (act.SyncId > 0)
                {
                    lUpdateSync.Add(act);
                }
            }
            foreach (GtCommandExport.ActionData act in lToIns)
            {
                long lNewId = GTAction.InsertDB(ADB, Session.User,
                    act.Name, act.Description, AModel.Id, act.Type, act.Config, 0, act.NonExec, act.Visible
                    );
                OldToNewDic.Add(act.Id, lNewId);
                if (act.SyncId > 0)
                {
                    lUpdateSync.Add(act);
                }
            }
            // Sync links are written after all updates and inserts so both ends already have local
            // ids in OldToNewDic.
            foreach (GtCommandExport.ActionData act in lUpdateSync)
            {
                if (act.SyncId > 0)
                {
                    UpdateSyncId(ADB, OldToNewDic[act.Id], OldToNewDic[act.SyncId]);
                }
            }

            if (AModel.Type != Modele.MODELE_QST)
            {
                return;
            }
            if (lClosedOrFollow.Count == 0)
            {
                return;
            }
            //if there are some to insert left, we have to update close camp and/or follow up actions

            Dictionary<string, CurrentSmallAction> lCurrentClosedOrFollow = CurrentSmallAction.GetActionList(ADB, AModel.Id, true);
            // Each stored close or follow-up action is overwritten by the first held-back archive
            // action of the same type, passing -1 as the sync argument; the loop stops once both
            // kinds are present.
            foreach (CurrentSmallAction lCurAct in lCurrentClosedOrFollow.Values)
            {
                GtCommandExport.ActionData lCloseOrFollow = null;
                foreach (GtCommandExport.ActionData act in lClosedOrFollow)
                {
                    if (lCurAct.Type == act.Type)
                    {
                        lCloseOrFollow = act;
                        break;
                    }
                }

                if (lCloseOrFollow != null)
                {
                    GTAction.UpdateDB(ADB, Session.User,
                        lCloseOrFollow.Name, lCloseOrFollow.Description, lCurAct.Id, lCloseOrFollow.Config, -1, lCloseOrFollow.NonExec,
                        lCloseOrFollow.Visible
                        );
                    AHasFollowUp = AHasFollowUp || lCloseOrFollow.Type == GTAction.ACT_RELANCE_CAMP;
                    AHasCloseCamp = AHasCloseCamp || lCloseOrFollow.Type == GTAction.ACT_CLOSE_CAMP;
                }
                if (AHasCloseCamp && AHasFollowUp)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Imports the Models element (required) and, if present, Projects. The licence check runs
        /// before any write, projects before models, per-model actions during the model loop, and
        /// combined actions and triggers only after every model is done.
        /// </summary>
        private void DoImportModels(DB ADB, XElement ADatas, bool AModelActions, bool AMessages, bool ATriggers)
        {
            XElement lXmlProjects = ADatas.Element("Projects");
            bool lProjectsExists = true;
            if (lXmlProjects == null)
            {
                lProjectsExists = false;
            }

            XElement lXmlModels = ADatas.Element("Models");
            if (lXmlModels == null)
            {
                throw new EGtCalDataInvalidImportArchive();
            }

            // Counts stored QST and XL models, then adds archive models whose names are not
            // stored. A negative licence limit means no limit: with nQst 5, 4 stored and 2 new, 6
            // > 5 throws.
            List<SmallModel> lCurModels = SmallModel.GetModelList(ADB);

            Licence lLice = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
            int lNewQstCount = 0, lNewXlsCount = 0;
            foreach (SmallModel lSmallModel in lCurModels)
            {
                if (lSmallModel.Typ == Modele.MODELE_QST)
                {
                    lNewQstCount++;
                }
                if (lSmallModel.Typ == Modele.MODELE_XL)
                {
                    lNewXlsCount++;
                }
            }
            foreach (XElement lModuleElt in lXmlModels.Elements("Model"))
            {
                string lName = XmlUtils.ReadXmlEltStr(lModuleElt, "Name");
                SmallModel lFounded = lCurModels.Find(delegate (SmallModel small)
                {
                    return small.Name == lName;
                }
                    );
                if (lFounded == null)
                {
                    SmallModel lSmallModel = Modele.GetSmallFromXml(lModuleElt, -1, "IMPORT_GT");
                    if (lSmallModel.Typ == Modele.MODELE_QST)
                    {
                        lNewQstCount++;
                    }
                    if (lSmallModel.Typ == Modele.MODELE_XL)
                    {
                        lNewXlsCount++;
                    }
                }
            }
            if ((lLice.nQst >= 0 && lNewQstCount > lLice.nQst) || (lLice.nXls >= 0 && lNewXlsCount > lLice.nXls))
            {
                throw new EGtCommandInsufficientModeleLic();
            }

            // One map for all models, so combined actions can resolve archive ids from any model.
            Dictionary<long, long> lOldActionToNew = new Dictionary<long, long>();
            Dictionary<Modele, List<GtCommandExport.ActionData>> lActions = new Dictionary<Modele, List<GtCommandExport.ActionData>>();

            Dictionary<Modele, List<GtCommandExport.TriggerData>> lToInsModelTriggers = new Dictionary<Modele, List<GtCommandExport.TriggerData>>();
            Dictionary<Modele, List<GtCommandExport.TriggerData>> lToUpdModelTriggers = new Dictionary<Modele, List<GtCommandExport.TriggerData>>();

            // Projects are created first so Project.CreateOrGet below can find them by name.
            if (lProjectsExists)
            {
                foreach (XElement lProjectElt in lXmlProjects.Elements("Project"))
                {
                    Project lProject = Project.FromXml(lProjectElt, -1);
                    Project.CreateFromProject(ADB, lProject);
                }
            }

            foreach (XElement lModuleElt in lXmlModels.Elements("Model"))
            {
                string lName = XmlUtils.ReadXmlEltStr(lModuleElt, "Name");
                // Models without a ProjectName land in the "IMPORT_GT" project.
                string lNomFamille = XmlUtils.ReadXmlEltStr(lModuleElt, "ProjectName", "IMPORT_GT");
                SmallModel lFounded = lCurModels.Find(delegate (SmallModel small)
                {
                    return small.Name == lName;
                });
                Modele lModel;
                if (lFounded == null)
                {
                    lModel = Modele.FromXml(lModuleElt, -1, AMessages);
                    Project lProject = Project.CreateOrGet(ADB, lNomFamille, "Import");
                    lModel.ProjectId = lProject.Id;

                    lModel.InsertDB(ADB, Session.User, !AModelActions);
                }
                else
                {
                    // A stored model not chosen by the caller is skipped along with its actions
                    // and triggers.
                    if (!m_SelectedForUpdate.Contains(lFounded.MId))
                    {
                        continue;
                    }
                    lModel = Modele.FromXml(lModuleElt, lFounded.MId, AMessages);
                    lModel.ProjectId = lFounded.ProjectId;
                    if (lModel.Type != lFounded.Typ)
                    {
                        throw new EGtCalDataTypeMismatch("Cannot update model '{0}' of type {1} with model of type {2}", lName, lFounded.Typ, lModel.Type);
                    }
                    // Message ids from the archive are replaced by -1, the same value used below
                    // for objects read as new.
                    for (int i = 0; i < lModel.Messages.Count; i++)
                    {
                        lModel.Messages[i].Id = -1;
                    }

                    lModel.UpdateDB(ADB, Session.User, AMessages);
                }
                if (AModelActions)
                {
                    XElement lXmlModelActions = lModuleElt.Element("ModelActions");
                    if (lXmlModelActions != null)
                    {
                        List<GtCommandExport.ActionData> lModActions = GtCommandExport.ActionData.LoadFromXml(lXmlModelActions);
                        bool lHasFollowUp = false, lHasCloseCamp = false;
                        lActions.Add(lModel, lModActions);
                        if (lFounded == null)
                        {
                            ProcessInsertActions(ADB, lModel, lModActions, ref lHasFollowUp, ref lHasCloseCamp, lOldActionToNew);
                        }
                        else
                        {
                            ProcessUpdateActions(ADB, lModel, lModActions, ref lHasFollowUp, ref lHasCloseCamp, lOldActionToNew);
                        }

                        // QST models get a default follow-up and close-campaign action when
                        // neither the import nor a stored match supplied one.
                        if (lModel.Type == Modele.MODELE_QST)
                        {
                            if (!lHasFollowUp)
                            {
                                lModel.InsertDefautFollowUpAction(ADB, Session.User);
                            }
                            if (!lHasCloseCamp)
                            {
                                lModel.InsertDefaultCloseCampAction(ADB, Session.User);
                            }
                        }
                    }
                }
                // Triggers are only collected here; they are processed after every model's actions
                // exist, since their configs name actions.
                if (ATriggers)
                {
                    XElement lXmlModelTriggers = lModuleElt.Element("ModelTriggers");
                    if (lXmlModelTriggers != null)
                    {
                        List<GtCommandExport.TriggerData> lModTriggers = GtCommandExport.TriggerData.LoadFromXml(lXmlModelTriggers);
                        if (lFounded == null)
                        {
                            lToInsModelTriggers.Add(lModel, lModTriggers);
                        }
                        else
                        {
                            lToUpdModelTriggers.Add(lModel, lModTriggers);
                        }
                    }
                }
            }

            // Combined actions are rewritten only now, when every model's actions are stored;
            // lOldActionToNew[act.Id] throws if the combined action got no mapping.
            foreach (KeyValuePair<Modele, List<GtCommandExport.ActionData>> lPair in lActions)
            {
                foreach (GtCommandExport.ActionData act in lPair.Value)
                {
                    if (act.Type == GTAction.ACT_COMBINED)
                    {
                        UpdateCombined(ADB, lOldActionToNew[act.Id], act.Config);
                    }
                }
            }

            // Triggers of new models are inserted before those of existing models are merged.
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "ToInsertModelTriggers : {0}", lToInsModelTriggers.Count);
            foreach (var tmlToIns in lToInsModelTriggers)
            {
                ProcessInsertTriggers(ADB, tmlToIns.Key, tmlToIns.Value);
            }

            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "ToUpdateModelTriggers : {0}", lToUpdModelTriggers.Count);
            foreach (var tmlToUpd in lToUpdModelTriggers)
            {
                ProcessUpdateTriggers(ADB, tmlToUpd.Key, tmlToUpd.Value);
            }
        }

        /// <summary>
        /// Default messages go first, then models; AActions and ATriggers have effect only when
        /// AModels is set.
        /// </summary>
        protected override void ProcessData(DB ADB, XElement AData, bool AModels, bool AActions, bool ADefaultMessage, bool AMessages, bool ATriggers)
        {
            GTEnvironment.Instance.AddToLog(LogLevel.Info, string.Format("Process Models : {0}", AModels));
            GTEnvironment.Instance.AddToLog(LogLevel.Info, string.Format("Process Actions : {0}", AActions));
            GTEnvironment.Instance.AddToLog(LogLevel.Info, string.Format("Process Messages : {0}", AMessages));
            GTEnvironment.Instance.AddToLog(LogLevel.Info, string.Format("Process Triggers : {0}", ATriggers));

            if (ADefaultMessage)
            {
                DoImportDefaultMessages(ADB, AData);
            }

            if (AModels)
            {
                DoImportModels(ADB, AData, AActions, AMessages, ATriggers);
            }
        }

        /// <summary>
        /// Tabs the client redraws after an import.
        /// </summary>
        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] {
                GtClientDisplayRefreshTab.Actions,
                GtClientDisplayRefreshTab.Models,
                GtClientDisplayRefreshTab.Messages
            };
        }

        /// <summary>
        /// Requires DEVELOPER privilege or higher, by enum order.
        /// </summary>
        public override string Execute(string AParams)
        {
            if (Session.User.Privilege < UserPrivilege.DEVELOPER)
            {
                throw new EGtCommandInsufficientRights();
            }
            CmdParams lCmd = CmdParams.FromParams(RemoveSession(AParams));
            if (lCmd == null)
            {
                throw new EGtInvalidParams();
            }

            DB lDB = GetCalConnection();
            try
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Info, "IMPORT");
                // Must be set before DoProcessData, because DoImportModels reads it.
                m_SelectedForUpdate = lCmd.SelectedForUpdate;
                // Oracle uses the default isolation level; other databases use ReadUncommitted.
                if (lDB is DBOracle)
                {
                    lDB.BeginTransaction();
                }
                else
                {
                    lDB.BeginTransaction(IsolationLevel.ReadUncommitted);
                }
                DoProcessData(lDB, lCmd.Data, lCmd.Password);
                // Commit is reached only when processing did not throw; the connection is closed
                // in finally either way.
                lDB.CommitTransaction();

                return "OK";
            }
            finally
            {
                lDB.Disconnect();
            }
        }
    }
}
