/*
 * Duplicates a model with its user/group links, actions and triggers, in one CalDB transaction and
 * for developer-level users. Execute loads the model, gives it a free "Name (n)" name and inserts
 * it. It then calls CopyMGU, CopyActions and CopyTriggers, in that order, because CopyTriggers
 * reads the old-to-new id and name Mapping returned by CopyActions. Action sync ids and trigger
 * configurations are rewritten to point at the copied actions. CliDB is used only to decode
 * trigger configurations, and the reply is OK with the new model id.
 */
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Classe de gestion de la commande CopyModelAndActions.
    /// </summary>
    internal class GtCommandCopyModelAndActions : GtCommand
    {
        /// <summary>
        /// One source action row plus the id and name it gets in the copy. SyncId and NewSyncId
        /// stay -1 when the row has no sync action.
        /// </summary>
        class ActionData
        {
            public string Name;
            public object Config;
            public int Type;
            public long Id;
            public string Description;
            public int NonExec;
            public long NewId;
            public int Visible;
            public string NewName;
            public long SyncId = -1;
            public long NewSyncId = -1;
        }
        /// <summary>
        /// One user/group link of the source model.
        /// </summary>
        struct Pair
        {
            public long usrId;
            public long grpId;
        }
        /// <summary>
        /// All source rows are read into a list and the reader is closed before the inserts into
        /// the same table begin. One parameterized insert command is reused for each pair with only
        /// the values changed. A model with no links inserts nothing.
        /// </summary>
        private void CopyMGU(Database.DB ADB, long srcId, long destId)
        {
            // Insertion des MGU
            List<Pair> MGU = new List<Pair>();
            using (Database.DBCommand Cmd = ADB.CreateCommand(
                string.Format("SELECT USR_ID, GRP_ID FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.LMGU), srcId)))
            {
                using (DbDataReader MGUReader = Cmd.ExecuteReader())
                {
                    while (MGUReader.Read())
                    {
                        Pair p;
                        p.usrId = MGUReader.GetInt64(0);
                        p.grpId = MGUReader.GetInt64(1);
                        MGU.Add(p);
                    }
                }
            }
            string P1 = ADB.SQLMakeParam("USR_ID");
            string P2 = ADB.SQLMakeParam("GRP_ID");
            using (Database.DBCommand Cmd = ADB.CreateCommand(
                string.Format("INSERT INTO {0}(USR_ID, GRP_ID, MDL_ID) VALUES ({1}, {2}, {3})", ADB.GTTableName(GTDBConsts.GTTable.LMGU), P1, P2, destId)))
            {
                Cmd.AddParameter(P1);
                Cmd.AddParameter(P2);
                foreach (Pair p in MGU)
                {
                    Cmd.Parameters[0].Value = p.usrId;
                    Cmd.Parameters[1].Value = p.grpId;
                    Cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Old action id to new id, and old action name to new name. CopyActions fills it and
        /// CopyTriggers reads it.
        /// </summary>
        class Mapping
        {
            public Dictionary<long, long> ids = new Dictionary<long, long>();
            public Dictionary<string, string> names = new Dictionary<string, string>();
        }
        /// <summary>
        /// Reads the source model's actions, allocates every new id, resolves sync ids against
        /// those new ids, picks new names, and only then inserts the rows.
        /// </summary>
        private Mapping CopyActions(Database.DB ADB, long srcId, long destId)
        {
            List<ActionData> LActions = new List<ActionData>();
            Mapping act_mapping = new Mapping();
            HashSet<string> HSet = new HashSet<string>();
            using (Database.DBCommand Cmd = ADB.CreateCommand(
                string.Format("SELECT ACT_NAME, ACT_CONFIG, ACT_TYPE, ACT_ID, ACT_SYNC_ID, ACT_DESCRIPTION, ACT_NONEXEC, " +
                    "ACT_VISIBLE FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), srcId)))
            {
                using (DbDataReader Iterator = Cmd.ExecuteReader())
                {
                    while (Iterator.Read())
                    {
                        ActionData data = new ActionData();
                        data.Name = Iterator.GetString(0);
                        // A null config stays null and is written back as DBNull.
                        data.Config = Iterator.IsDBNull(1) ? null : Iterator.GetValue(1);
                        data.Type = Iterator.GetInt32(2);
                        data.Id = Iterator.GetInt64(3);
                        // A DBNull sync id leaves SyncId at -1.
                        object SyncId = Iterator.GetValue(4);
                        if (!Convert.IsDBNull(SyncId))
                            data.SyncId = Convert.ToInt64(SyncId);
                        data.Description = Convert.ToString(Iterator.GetValue(5));
                        data.NonExec = Iterator.GetInt32(6);
                        data.Visible = Iterator.GetInt32(7);
                        LActions.Add(data);
                        // HSet holds only the names of this model's actions, plus names generated
                        // below, so new names are unique within that set and not checked against
                        // other models.
                        HSet.Add(data.Name);
                    }
                }
            }
            // Attribution des ids des nouvelles actions
            foreach (ActionData Data in LActions)
            {
                // Every new id is allocated before any sync id is resolved, because a sync id may
                // point to an action read later in the list.
                Data.NewId = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Action);
                act_mapping.ids.Add(Data.Id, Data.NewId);
            }
            // Résolution des ids d'actions de synchronisation (ids de la nouvelle base mdl)
            foreach (ActionData Data in LActions)
                if (Data.SyncId > 0)
                {
                    long MapNewSyncId;
                    // A sync action outside the source model has no mapping and aborts the whole
                    // copy. Example: action 10 synced with 12, where 12 was mapped to 501, gets
                    // NewSyncId 501.
                    if (!act_mapping.ids.TryGetValue(Data.SyncId, out MapNewSyncId))
                        throw new ECalDBException("Cannot find synchonization action id = {0}", Data.SyncId);
                    Data.NewSyncId = MapNewSyncId;
                }
            // Attribution des nouveaux noms des actions
            foreach (ActionData Data in LActions)
            {
                // Example: with "A" and "A (1)" in the model, "A" becomes "A (2)" and "A (1)"
                // becomes "A (1) (1)". Each chosen name is added to HSet, so later actions cannot
                // take it.
                int Index = 0;
                do
                {
                    Index++;
                    Data.NewName = string.Format("{0} ({1})", Data.Name, Index);
                }
                while (HSet.Contains(Data.NewName));
                HSet.Add(Data.NewName);
                // Dictionary.Add throws if two actions of the source model share a name.
                act_mapping.names.Add(Data.Name, Data.NewName);
            }
            // Écriture dans la nouvelle base modèle
            using (Database.DBCommand Cmd2 = ADB.CreateInsertCommand(GTDBConsts.GTTable.Action, new string[] { "ACT_NAME", "MDL_ID", "ACT_CONFIG", "ACT_TYPE", "ACT_ID", "ACT_CREATE_TIME", "USR_ID_CREATE", "ACT_UPDATE_TIME", "USR_ID_UPDATE", "ACT_SYNC_ID", "ACT_DESCRIPTION", "ACT_NONEXEC", "ACT_VISIBLE"}))
            {
                foreach (ActionData Data in LActions)
                {
                    // Creation and update times get the same value for each row.
                    DateTime Now = DateTime.UtcNow;
                    Cmd2.Parameters[0].Value = Data.NewName;
                    Cmd2.Parameters[1].Value = destId;
                    Cmd2.Parameters[2].Value = Data.Config != null ? (byte[])Data.Config : Convert.DBNull;
                    Cmd2.Parameters[3].Value = Data.Type;
                    Cmd2.Parameters[4].Value = Data.NewId;
                    Cmd2.Parameters[5].Value = Now;
                    Cmd2.Parameters[6].Value = Session.User.Id;
                    Cmd2.Parameters[7].Value = Now;
                    Cmd2.Parameters[8].Value = Session.User.Id;
                    // A sync id is written only when one was mapped; otherwise the column gets
                    // DBNull.
                    if (Data.NewSyncId > 0)
                        Cmd2.Parameters[9].Value = Data.NewSyncId;
                    else
                        Cmd2.Parameters[9].Value = Convert.DBNull;
                    Cmd2.Parameters[10].Value = Data.Description;
                    Cmd2.Parameters[11].Value = Data.NonExec;
                    Cmd2.Parameters[12].Value = Data.Visible;
                    Cmd2.ExecuteNonQuery();
                }
            }
            return act_mapping;
        }
        /// <summary>
        /// One source trigger row with its rewritten config and the id and name it gets in the
        /// copy.
        /// </summary>
        class TriggerData
        {
            public string Name;
            public string Description;
            public long Id;
            public object Config;
            public int Type;
            public string NewName;
            public long NewId;
        }
        /// <summary>
        /// Reads the source model's triggers and rewrites each configuration so that its action
        /// references point at the copied actions. New ids and names are then assigned, and the
        /// copies are inserted under destId.
        /// </summary>
        private void CopyTriggers(Database.DB ADB, DB cliDB, long srcId, long destId, Mapping act_mapping)
        {
            List<TriggerData> LTriggers = new List<TriggerData>();
            Dictionary<long, long> map_TGGId = new Dictionary<long, long>();
            HashSet<string> HSet = new HashSet<string>();
            using (Database.DBCommand Cmd = ADB.CreateCommand(
                string.Format("SELECT TGG_NAME, TGG_ID, TGG_DESCRIPTION, TGG_TYPE, TGG_CONFIG FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Trigger), srcId)))
            {
                using (DbDataReader Iterator = Cmd.ExecuteReader())
                {
                    while (Iterator.Read())
                    {
                        TriggerData data = new TriggerData();
                        data.Name = Iterator.GetString(0);
                        data.Id = Iterator.GetInt64(1);
                        data.Description = Convert.ToString(Iterator.GetValue(2));
                        data.Type = Iterator.GetInt32(3);
                        data.Config = Iterator.IsDBNull(4) ? null : Iterator.GetValue(4);
                        if (data.Config != null)
                        {
                            // The stored bytes are decoded into a TriggerConfig, with cliDB passed
                            // to Trigger.GetConfig.
                            TriggerConfig TriggerConfig = Trigger.GetConfig(cliDB, (byte[])data.Config);
    
                            // A positive source action id must be in the mapping or the copy
                            // fails; zero or negative becomes 0. Example: 12 mapped to 501 gives
                            // 501, and -1 gives 0.
                            long MapNewSourceActionId = 0;
                            if (TriggerConfig.SourceActionId > 0)
                                if (!act_mapping.ids.TryGetValue(TriggerConfig.SourceActionId, out MapNewSourceActionId))
                                    throw new ECalDBException("Cannot find source action id = {0}", TriggerConfig.SourceActionId);
                            TriggerConfig.SourceActionId = MapNewSourceActionId;

                            // A null source action name stays null and an empty one stays empty. A
                            // non-empty name must be found in the names mapping, otherwise the
                            // copy fails.
                            if (TriggerConfig.SourceActionName != null)
                            {
                                string MapNewSourceActionName = "";
                                if (TriggerConfig.SourceActionName.Length > 0)
                                    if (!act_mapping.names.TryGetValue(TriggerConfig.SourceActionName, out MapNewSourceActionName))
                                        throw new ECalDBException("Cannot find source action name = {0}", TriggerConfig.SourceActionName);
                                TriggerConfig.SourceActionName = MapNewSourceActionName;
                            }

                            // Entries whose action id has no mapping are left unchanged without
                            // error. An entry's name is replaced only when its id was mapped and
                            // its name was found.
                            foreach (SequenceEntry Entry in TriggerConfig.Entries)
                            {
                                long MapNewActionId;
                                if (act_mapping.ids.TryGetValue(Entry.Entry.ActionId, out MapNewActionId))
                                {
                                    Entry.Entry.ActionId = MapNewActionId;
                                    string MapNewActionName;
                                    if (Entry.ActionName.Length > 0)
                                        if (act_mapping.names.TryGetValue(Entry.ActionName, out MapNewActionName))
                                            Entry.ActionName = MapNewActionName;
                                }
                            }

                            MemoryStream MS;
                            // The rewritten config is serialized back under a "root" element and
                            // stored as UTF-8 bytes, replacing the bytes read from the row.
                            using (XmlWriter Writer = XmlUtils.GetNewWriter(out MS, false))
                            {
                                Writer.WriteStartElement("root");
                                TriggerConfig.ToXml(Writer, null);
                                Writer.Close();
                            }
                            data.Config = Encoding.UTF8.GetBytes(StringUtils.StreamToString(MS));
                        }
                        LTriggers.Add(data);
                        HSet.Add(data.Name);
                    }
                }
            }
            // Ids and names are assigned in one pass. Names follow the same "Name (n)" rule as
            // actions and are unique among this model's trigger names and the names already
            // generated.
            foreach (TriggerData Data in LTriggers)
            {
                Data.NewId = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Trigger);
                map_TGGId.Add(Data.Id, Data.NewId);

                // Attribution des nouveaux noms des triggers
                int Index = 0;
                do
                {
                    Index++;
                    Data.NewName = string.Format("{0} ({1})", Data.Name, Index);
                }
                while (HSet.Contains(Data.NewName));
                HSet.Add(Data.NewName);
            }
            using (Database.DBCommand Cmd2 = ADB.CreateInsertCommand(GTDBConsts.GTTable.Trigger, new string[] { "TGG_ID", "TGG_NAME", "TGG_DESCRIPTION",
                            "MDL_ID", "TGG_TYPE", "TGG_ACTIVATED", "TGG_CONFIG", "TGG_CREATE_TIME", "USR_ID_CREATE", "TGG_UPDATE_TIME", "USR_ID_UPDATE" }))
            {
                foreach (TriggerData Data in LTriggers)
                {
                    Cmd2.Parameters[0].Value = Data.NewId;
                    Cmd2.Parameters[1].Value = Data.NewName;
                    Cmd2.Parameters[2].Value = Data.Description;
                    Cmd2.Parameters[3].Value = destId;
                    Cmd2.Parameters[4].Value = Data.Type;
                    // Copies are inserted deactivated; the source activation state is not read.
                    Cmd2.Parameters[5].Value = false;
                    Cmd2.Parameters[6].Value = Data.Config != null ? (byte[])Data.Config : Convert.DBNull;
                    Cmd2.Parameters[7].Value = DateTime.UtcNow;
                    Cmd2.Parameters[8].Value = Session.User.Id;
                    Cmd2.Parameters[9].Value = DateTime.UtcNow;
                    Cmd2.Parameters[10].Value = Session.User.Id;
                    Cmd2.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Same naming rule as for actions, applied to the names of all other models. Example: with
        /// "M (1)" taken, source "M" becomes "M (2)".
        /// </summary>
        private string GetNewModelName(DB ADB, long mdlId, string srcName)
        {
            HashSet<string> HSet = new HashSet<string>();
            using (DBCommand Cmd = ADB.CreateCommand("SELECT MDL_NAME FROM {0} WHERE MDL_ID <> {1}", ADB.GTTableName(GTDBConsts.GTTable.Modele), mdlId))
            {
                using (var Iterator = Cmd.ExecuteReader())
                {
                    while (Iterator.Read())
                    {
                        string Name = Convert.ToString(Iterator.GetValue(0));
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
                NewName = string.Format("{0} ({1})", srcName, Index);
            }
            while (HSet.Contains(NewName));
            return NewName;
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            // After success the client refreshes the models, actions and messages views.
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Models, GtClientDisplayRefreshTab.Actions, GtClientDisplayRefreshTab.Messages };
        }

        public override string Execute(string AParams)
        {
            if (Session.User.Privilege < UserPrivilege.DEVELOPER)
                throw new EGtCommandInsufficientRights();
            long ModeleId;
            if (!long.TryParse(RemoveSession(AParams), out ModeleId))
                throw new EGtInvalidParams();
            DB CalDB = GetCalConnection();
            DB CliDB = GetCliConnection();
            try
            {
                CalDB.BeginTransaction();
                // Chargement du modèle pour insertion
                Modele Model = new Modele();
                Model.FromDB(CalDB, ModeleId, true, true, true);
                Model.Name = GetNewModelName(CalDB, ModeleId, Model.Name);
                // The returned id becomes destId for every copy made below.
                long NewModeleId = Model.InsertDB(CalDB, Session.User, false);
                CopyMGU(CalDB, ModeleId, NewModeleId);
                Mapping act_mapping = CopyActions(CalDB, ModeleId, NewModeleId);
                // Must follow CopyActions, whose Mapping it consumes.
                CopyTriggers(CalDB, CliDB, ModeleId, NewModeleId, act_mapping);
                CalDB.CommitTransaction();
                return BuildResponse("OK", NewModeleId.ToString());
            }
            finally
            {
                // Both connections are disconnected whether or not the commit was reached.
                CalDB.Disconnect();
                CliDB.Disconnect();
            }
        }
    }
}
