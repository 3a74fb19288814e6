/*
 * Maps integer action type codes to GTAction subclasses and builds action instances from rows in
 * the calibration database. A row is found either by action id in the Action table or by status id
 * in the ActionStatus table, and each read returns the configuration blob with the other columns
 * passed back through out parameters. GetAction and GetActionFromAcsId open their own connection
 * from calParams, read the row, pick the class from the map, create it by reflection with the two
 * parameter sets and an id, copy the metadata onto it, optionally load its configuration, then
 * disconnect. Each public method calls Init first, so the map is filled before any lookup.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Soldebex.GT.Database;

namespace Soldebex.GT.Actions
{
    internal static class GTActionFactory
    {
        /// <summary>
        /// Type code to action class; each class is built by reflection with three constructor
        /// arguments: calParams, cliParams and an id.
        /// </summary>
        private static readonly Dictionary<Int32, Type> m_ActionClasses = new Dictionary<int, Type>();
        /// <summary>
        /// Set only after all twelve Adds succeed, so a later Init returns at once and never adds a
        /// duplicate key.
        /// </summary>
        private static Boolean m_Initialized = false;

        private static void Init()
        {
            if (m_Initialized) return;

            m_ActionClasses.Add(GTAction.ACT_LAUNCH_CAMP, typeof(GTActionLancementCampagne));
            m_ActionClasses.Add(GTAction.ACT_INTEGR_CAMP, typeof(GTActionIntegrationCampagne));
            m_ActionClasses.Add(GTAction.ACT_XLCAL_SIMPLE, typeof(GTActionXlCalSimple));
            m_ActionClasses.Add(GTAction.ACT_RELANCE_CAMP, typeof(GTActionRelance));
            m_ActionClasses.Add(GTAction.ACT_CLOSE_CAMP, typeof(GTActionCloseCampaign));
            m_ActionClasses.Add(GTAction.ACT_EXEC_SQL, typeof(GTActionExecSQL));
            m_ActionClasses.Add(GTAction.ACT_RESTITUTION_QST, typeof(GTActionRestitutionQst));
            m_ActionClasses.Add(GTAction.ACT_LAUNCH_RST, typeof(GTActionLancementRestitution));
            m_ActionClasses.Add(GTAction.ACT_COMBINED, typeof(GTActionCombined));
            m_ActionClasses.Add(GTAction.ACT_CREATE_USER, typeof(GTActionCreateMassUser));
            m_ActionClasses.Add(GTAction.ACT_REMOVE_ANS_RIGHTS, typeof(GTActionRemoveAnswerRights));
            m_ActionClasses.Add(GTAction.ACT_OPEN_CLOSE_QST, typeof(GTActionOpenCloseQst));

            m_Initialized = true;
        }


        public static byte[] GetActionParams(DB ADB, Int64 AId, out Int32 AType, out String AName, out String ADescription, out Int64 AMdlId, out Int64 AActSyncId, out Boolean ANonExec, out Boolean AVisible)
        {
            Init();

            AType = -1;
            AName = "";
            ADescription = "";
            AMdlId = -1;
            // Stays 0 when ACT_SYNC_ID is NULL; the other out values are all overwritten once a
            // row is read.
            AActSyncId = 0;
            ANonExec = false;
            AVisible = true;

            // The id is formatted into the SQL text as a number, and the table name comes from the
            // database object.
            String fSql = String.Format("SELECT A.ACT_TYPE, A.MDL_ID, A.ACT_NAME, A.ACT_CONFIG, A.ACT_SYNC_ID, A.ACT_DESCRIPTION, A.ACT_NONEXEC, A.ACT_VISIBLE FROM {0} A WHERE A.ACT_ID = {1}",
                    ADB.GTTableName(GTDBConsts.GTTable.Action), AId);

            using (DBCommand fCmd = ADB.CreateCommand(fSql))
            using (DbDataReader fReader = fCmd.ExecuteReader())
            {
                // A missing row and a NULL ACT_CONFIG both throw, so a returned array always comes
                // from a non-null column.
                if (!fReader.Read()) throw new EGtCalDataNotFound("Cannot find action {0}", AId);
                AType = Convert.ToInt32(fReader.GetValue(0));
                AMdlId = Convert.ToInt64(fReader.GetValue(1));
                AName = fReader.GetString(2);
                Object fBlob = fReader.GetValue(3);
                if (Convert.IsDBNull(fBlob)) throw new EGtCalDataNullBlob("Invalid ACT_CONFIG for Id = {0}", AId);
                Object fActSyncId = fReader.GetValue(4);
                if (!Convert.IsDBNull(fActSyncId)) AActSyncId = Convert.ToInt64(fActSyncId);
                // Convert.ToString turns a NULL description into an empty string.
                ADescription = Convert.ToString(fReader.GetValue(5));
                // The two flags test differently: a stored 2 gives ANonExec true, but AVisible
                // false, because only exactly 1 counts as visible.
                ANonExec = Convert.ToInt32(fReader.GetValue(6)) != 0;
                AVisible = Convert.ToInt32(fReader.GetValue(7)) == 1;
                return (Byte[])fBlob;
            }
        }

        /// <summary>
        /// Same pattern as GetActionParams, but keyed by status id and reading fewer columns.
        /// </summary>
        public static byte[] GetActionParamsForAcs(DB ADB, Int64 AAcsId, out Int32 AType, out String AName, out Int64 AMdlId, out Int64 AActId)
        {
            Init();

            AType = -1;
            AName = "";
            AMdlId = -1;
            AActId = -1;

            String fSql = String.Format("SELECT C.ACT_ID, C.ACT_TYPE, C.MDL_ID, C.ACT_NAME, C.ACT_CONFIG FROM {0} C WHERE C.ACS_ID = {1}",
                    ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), AAcsId);

            using (DBCommand fCmd = ADB.CreateCommand(fSql))
            using (DbDataReader fReader = fCmd.ExecuteReader())
            {
                if (!fReader.Read()) throw new EGtCalDataNotFound("Cannot find action from ACS_ID = {0}", AAcsId);
                Object fVal = fReader.GetValue(0);
                // ACT_ID may be NULL in the status row; AActId then stays -1.
                if (!Convert.IsDBNull(fVal)) AActId = Convert.ToInt64(fVal);
                AType = Convert.ToInt32(fReader.GetValue(1));
                AMdlId = Convert.ToInt64(fReader.GetValue(2));
            
                AName = fReader.GetString(3);
                Object fBlob = fReader.GetValue(4);
                // When ACT_ID was NULL, the message shows -1.
                if (Convert.IsDBNull(fBlob)) throw new EGtCalDataNullBlob("Invalid ACT_CONFIG for Id = {0}", AActId);
                return (Byte[])fBlob;
            }
        }


        /// <summary>
        /// Builds a blank action of the given type with id -1, without reading the database or
        /// loading any configuration.
        /// </summary>
        public static GTAction GetNewAction(DB.DBParams calParams, DB.DBParams cliParams, Int32 AType)
        {
            Init();

            try
            {
                Type fActionType;
                if (!m_ActionClasses.TryGetValue(AType, out fActionType))
                    throw new EGtCalDataUnkownActionType(AType);

                return (GTAction)Activator.CreateInstance(fActionType, new Object[] { calParams, cliParams, -1 });
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // The unknown-type exception is not a TargetInvocationException and passes
                // straight through; constructor failures are unwrapped so callers see the real
                // exception, whose stack trace restarts here.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Loads the configuration and discards the model id.
        /// </summary>
        public static GTAction GetAction(DB.DBParams calParams, DB.DBParams cliParams, Int64 AID)
        {
            Int64 fMdlId;
            return GetAction(calParams, cliParams, AID, true, out fMdlId);
        }

        public static GTAction GetAction(DB.DBParams calParams, DB.DBParams cliParams, Int64 AID, Boolean ALoadConfig, out Int64 AMdlId)
        {
            Init();

            String fErrMess;
            // A fresh connection per call; the finally below disconnects it on both return and
            // exception.
            DB fCalDB = DB.CreateAndConnectDB(calParams, true, out fErrMess);
            if (fCalDB == null) throw new EGtCalDBConnection(fErrMess);

            try
            {
                Int32 fActionType; String fActName, fActDesc; Int64 fActSyncId; Boolean fActNonExec, fActVisible;
                Byte[] fParams = GetActionParams(fCalDB, AID, out fActionType, out fActName, out fActDesc, out AMdlId, out fActSyncId, out fActNonExec, out fActVisible);

                Type fActionClass;
                if (!m_ActionClasses.TryGetValue(fActionType, out fActionClass))
                    throw new EGtCalDataUnkownActionType(fActionType);
                
                try
                {
                    GTAction fAction = (GTAction)Activator.CreateInstance(fActionClass, new Object[] { calParams, cliParams, AID });
                    // The raw blob is kept on the action even when ALoadConfig is false.
                    fAction.LoadedConfig = fParams;
                    fAction.SyncId = fActSyncId;
                    fAction.NonExec = fActNonExec;
                    fAction.Visible = fActVisible;
                    if (ALoadConfig)
                    {
                        fAction.LoadConfig(fActName, AMdlId, fParams);
                        // Set in the same branch as LoadConfig, so without config loading dbCli
                        // keeps its existing timeout.
                        fAction.dbCli.CommandTimeout = fAction.SQLTimeout;
                    }
                    return fAction;
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
            finally
            {
                fCalDB.Disconnect();
            }
        }

        /// <summary>
        /// Loads the configuration by default.
        /// </summary>
        public static GTAction GetActionFromAcsId(DB.DBParams calParams, DB.DBParams cliParams, Int64 AAcsId)
        {
            return GetActionFromAcsId(calParams, cliParams, AAcsId, true);
        }

        public static GTAction GetActionFromAcsId(DB.DBParams calParams, DB.DBParams cliParams, Int64 AAcsId, Boolean ALoadConfig)
        {
            Init();

            String fErrMess;
            DB fCalDB = DB.CreateAndConnectDB(calParams, true, out fErrMess);
            if (fCalDB == null) throw new EGtCalDBConnection(fErrMess);

            try
            {
                Int32 fActionType; String fActName; Int64 fMdlId, fActId;
                Byte[] fParams = GetActionParamsForAcs(fCalDB, AAcsId, out fActionType, out fActName, out fMdlId, out fActId);

                Type fActionClass;
                if (!m_ActionClasses.TryGetValue(fActionType, out fActionClass))
                    throw new EGtCalDataUnkownActionType(fActionType);

                try
                {
                    // fActId may be -1 here; unlike GetAction, SyncId, NonExec and Visible are
                    // left unset because the status query does not read them.
                    GTAction fAction = (GTAction)Activator.CreateInstance(fActionClass, new Object[] { calParams, cliParams, fActId });
                    fAction.LoadedConfig = fParams;
                    if (ALoadConfig)
                    {
                        fAction.LoadConfig(fActName, fMdlId, fParams);
                        fAction.dbCli.CommandTimeout = fAction.SQLTimeout;
                    }
                    return fAction;
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
            finally
            {
                // Runs after the action is returned or after any exception, including a missing
                // row or an unknown type.
                fCalDB.Disconnect();
            }
        }
    }
}
