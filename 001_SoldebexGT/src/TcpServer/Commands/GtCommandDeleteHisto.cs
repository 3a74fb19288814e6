/*
 * Deletes action-status history rows together with their temporary directories. Execute reads ids
 * from Item elements and, in one transaction, loads each matching row, refusing the whole request
 * if any row is pending or in progress. It then deletes the rows, commits, and only afterwards
 * removes the directories from disk. CleanupInLimbo runs the same delete-then-remove sequence over
 * every row still pending or in progress, with no rights check. Both paths share DoDeleteRecords
 * and DoDeleteTmpLocation through a list of AcsItem.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Xml.Linq;


using Soldebex.GT.TcpServer;
using Soldebex.GT.Database;
using Soldebex.GT.Actions;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandDeleteHisto : GtCommand
    {
        /// <summary>
        /// One row to delete, holding its id and the temporary directory stored with it, which may
        /// be null or empty.
        /// </summary>
        class AcsItem
        {
            public long AcsId;
            public string TmpLocation;
        }

        /// <summary>
        /// Item text that is not a 64-bit number is skipped without error, so Item elements holding
        /// 7, x and 7 give [7, 7]; duplicates are kept.
        /// </summary>
        List<long> GetIdListFromXml(string AXmlStr)
        {
            var vList = new List<long>();
            foreach (var vEltItem in StringToXml(AXmlStr).Elements("Item"))
            {
                long vVal;
                if (long.TryParse(vEltItem.Value, out vVal))
                {
                    vList.Add(vVal);
                }
            }
            return vList;
        }


        List<AcsItem> GetItemsListAndCheckRights(DB ADB, List<long> AList)
        {
            // Récupérer les infos en attente ou démarré et contrôler les rights si admin

            var vItemsList = new List<AcsItem>();

            // One parameterised command is prepared once and rerun for each id, with only the
            // parameter value changing.
            string vAcsIdParam = ADB.SQLMakeParam("ACS_ID");
            HashSet<long> vMdlSet = new HashSet<long>();
            using (var vCmd = ADB.CreateCommand(string.Format("SELECT MDL_ID, ACS_TMPLOCATION, ACS_STATUS FROM {0} WHERE ACS_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), vAcsIdParam)))
            {
                var vParamAcsId = vCmd.AddParameter(vAcsIdParam);
                foreach (var vAcsId in AList)
                {
                    vParamAcsId.Value = vAcsId;
                    using (var vRdr = vCmd.ExecuteReader())
                    {
                        // An id with no matching row is dropped without error and is not deleted.
                        if (vRdr.Read())
                        {
                            long vMdlId = Convert.ToInt64(vRdr.GetValue(0));

                            if(!vMdlSet.Contains(vMdlId))
                            {
                                vMdlSet.Add(vMdlId);
                            }

                            var vItm = new AcsItem();
                            vItm.AcsId = vAcsId;

                            // A database null converts to an empty string here, which
                            // DoDeleteTmpLocation later skips.
                            vItm.TmpLocation = Convert.ToString(vRdr.GetValue(1));

                            // Check action status !!!
                            if (!Convert.IsDBNull(vRdr.GetValue(2)))
                            {
                                GTAction.Status vAcsStatus = (GTAction.Status)Convert.ToInt32(vRdr.GetValue(2));
                                switch (vAcsStatus)
                                {
                                    case GTAction.Status.Pending:
                                    case GTAction.Status.InProgress:
                                        throw new EGtCalDataCannotDeleteHistoPendingOrInProgress("Cannot delete acs = {0}: action pending or inprogress", vAcsId);
                                }
                            }

                            // All ok
                            vItemsList.Add(vItm);
                        }
                    }
                }
            }

            // Model rights are checked once for each distinct model, and only for users whose
            // privilege is MANAGER or above. The set collapses ids that share a model into a
            // single check.
            if (Session.User.Privilege >= UserPrivilege.MANAGER)
            {
                // Check Rights
                foreach (long vMdlId in vMdlSet)
                {
                    CheckRights(vMdlId, GetCommandBit());
                }
            }

            return vItemsList;
        }

        /// <summary>
        /// Runs one parameterised DELETE for each item; an empty list executes nothing.
        /// </summary>
        static void DoDeleteRecords(DB ADB, List<AcsItem> AList)
        {
            string vAcsIdParam = ADB.SQLMakeParam("ACS_ID");
            using (var vCmd = ADB.CreateCommand(string.Format("DELETE FROM {0} WHERE ACS_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), vAcsIdParam)))
            {
                var vParamAcsId = vCmd.AddParameter(vAcsIdParam);
                foreach (var vItem in AList)
                {
                    vParamAcsId.Value = vItem.AcsId;
                    vCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Called after the commit, so a directory is removed only once its row is gone. Entries
        /// with a null or empty location are skipped.
        /// </summary>
        static void DoDeleteTmpLocation(List<AcsItem> AList)
        {
            foreach (AcsItem vAci in AList)
            {
                if (!string.IsNullOrEmpty(vAci.TmpLocation))
                {
                    // Delete from disk
                    IOUtils.DeleteDirectory(vAci.TmpLocation);
                }
            }
        }

        /// <summary>
        /// Opens its own transaction on the given connection and collects every row still Pending
        /// or InProgress. It deletes those rows and commits, then deletes their directories. A log
        /// line is written only when at least one row was found.
        /// </summary>
        public static void CleanupInLimbo(DB ADB)
        {
            var vList = new List<AcsItem>();

            ADB.BeginTransaction();
            using (var vCmd = ADB.CreateCommand(string.Format("SELECT ACS_ID, ACS_TMPLOCATION FROM {0} WHERE ACS_STATUS = {1} OR ACS_STATUS = {2}",
                                               ADB.GTTableName(GTDBConsts.GTTable.ActionStatus),
                                               (int)Actions.GTAction.Status.Pending,
                                               (int)Actions.GTAction.Status.InProgress)))
            {
                using (var vRdr = vCmd.ExecuteReader())
                {
                    while (vRdr.Read())
                    {
                        var vItm = new AcsItem();
                        vItm.AcsId = vRdr.GetInt64(0);
                        // The location column may be null; the item then keeps a null TmpLocation,
                        // which is skipped at delete time.
                        if (!vRdr.IsDBNull(1))
                        {
                            vItm.TmpLocation = vRdr.GetString(1);
                        }
                        vList.Add(vItm);
                    }
                }
            }

            DoDeleteRecords(ADB, vList);
            ADB.CommitTransaction();

            DoDeleteTmpLocation(vList);

            if (vList.Count > 0)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Info, "{0} history lines in limbo deleted.", vList.Count);
            }
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Historique };
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_DELETE_HISTO;
        }

        public override string Execute(string AParams)
        {
            DB vCalDB = GetCalConnection();
            try
            {
                List<long> vLongList = GetIdListFromXml(RemoveSession(AParams));
                // The ids are parsed before the transaction starts, so malformed XML fails without
                // opening one.
                vCalDB.BeginTransaction();
                var vItemList = GetItemsListAndCheckRights(vCalDB, vLongList);

                DoDeleteRecords(vCalDB, vItemList);
                vCalDB.CommitTransaction();

                DoDeleteTmpLocation(vItemList);

                return "OK";
            }
            finally
            {
                vCalDB.Disconnect();
            }
        }
    }
}
