/*
 * Maps the numeric command ids received by the TCP server to command classes, creates a new
 * command object for each request, and runs it on the calling thread or on a tracked background
 * thread. The id table is filled once, under a lock, the first time GetCommand is called.
 * ExecuteCommand makes commands derived from GtCommandAsynchronous wait for a shared environment
 * mutex, returns "NPR" after cancelling when the server is stopping, and turns any exception into
 * an "ERR" response. Background threads add themselves to a shared list and remove themselves when
 * they finish, so StopASynch can join the ones still running during shutdown.
 */
using Soldebex.GT.TcpServer.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Soldebex.GT.TcpServer
{
    /// <summary>
    /// All state is static, so every connection thread that dispatches commands shares the same
    /// table, initialization flag and thread list.
    /// </summary>
    static class GtCommandManager
    {
        /// <summary>
        /// Command id to command class, written only inside Initialize and only read afterwards.
        /// The ids are not added in numeric order, and Dictionary.Add throws ArgumentException on a
        /// duplicate key. Registering a new command under an id that is already used would make
        /// Initialize throw on every call, because the flag is never set.
        /// </summary>
        static private Dictionary<int, Type> m_Commands = new Dictionary<int, Type>();
        /// <summary>
        /// Set to true only after the last entry is added, so a partly filled table is never marked
        /// as ready.
        /// </summary>
        static private bool m_Initialized = false;
        /// <summary>
        /// Guards only the one-time filling of m_Commands.
        /// </summary>
        static private Object thisLock = new Object();
        /// <summary>
        /// Threads started by ExecuteCommandASynch that have not finished yet. Every access locks
        /// the list object itself, except the quick Count check in StopASynch.
        /// </summary>
        static List<Thread> m_AsyncThreads = new List<Thread>();

        /// <summary>
        /// Takes the lock on every call, not only the first, and then checks the flag. This means a
        /// GetCommand that arrives while the table is being filled waits for it to finish instead
        /// of seeing a partial table.
        /// </summary>
        static private void Initialize()
        {
            lock (thisLock)
            {
                if (m_Initialized == false)
                {
                    m_Commands.Add(100, typeof(GtCommandLogonGTClient));
                    m_Commands.Add(101, typeof(GtCommandLogonDesign));
                    m_Commands.Add(102, typeof(GtCommandLogonGTWeb));
                    m_Commands.Add(103, typeof(GtCommandLogonAutomation));
                    m_Commands.Add(105, typeof(GtCommandLogonOAuthGTClient));
                    m_Commands.Add(106, typeof(GtCommandLogonGTOnline));
                    m_Commands.Add(1, typeof(GtCommandLogout));
                    m_Commands.Add(2, typeof(GtCommandStatus));
                    m_Commands.Add(3, typeof(GtCommandClientRefresh));
                    m_Commands.Add(1024, typeof(GtCommandListActions));
                    m_Commands.Add(1025, typeof(GtCommandInsertModel));
                    m_Commands.Add(1026, typeof(GtCommandExecuteAction));
                    m_Commands.Add(1027, typeof(GtCommandViewAnswer));
                    m_Commands.Add(1028, typeof(GtCommandListModel));
                    m_Commands.Add(1029, typeof(GtCommandListActionsExecStatus));
                    m_Commands.Add(1030, typeof(GtCommandViewModel));
                    m_Commands.Add(1031, typeof(GtCommandDeleteModel));
                    m_Commands.Add(1032, typeof(GtCommandGetDBAndModelMetadata));
                    m_Commands.Add(1033, typeof(GtCommandInsertAction));
                    m_Commands.Add(1034, typeof(GtCommandPrepareAction));
                    m_Commands.Add(1035, typeof(GtCommandEditModel));
                    m_Commands.Add(1036, typeof(GtCommandEditAction));
                    m_Commands.Add(1037, typeof(GtCommandViewAction));
                    m_Commands.Add(1038, typeof(GtCommandDeleteAction));
                    m_Commands.Add(1039, typeof(GtCommandListCampEnCours));
                    m_Commands.Add(1040, typeof(GtCommandListAnswers));
                    m_Commands.Add(1041, typeof(GtCommandAnswerValidationStatusValidate));
                    m_Commands.Add(1042, typeof(GtCommandAnswerValidationStatusInvalidate));
                    m_Commands.Add(1153, typeof(GtCommandManyAnswerValidationStatus));
                    m_Commands.Add(1043, typeof(GtCommandViewAnswerStatus));
                    m_Commands.Add(1044, typeof(GtCommandViewQstEnvoye));
                    m_Commands.Add(1046, typeof(GtCommandDoPolling));
                    m_Commands.Add(1050, typeof(GtCommandListDefaultMessage));
                    m_Commands.Add(1051, typeof(GtCommandGetFirstAction));
                    m_Commands.Add(1053, typeof(GtCommandGetExeActionStatus));
                    m_Commands.Add(1054, typeof(GtCommandDeleteValidationsForCamp));
                    m_Commands.Add(1055, typeof(GtCommandDeleteValidationsForAnswer));
                    m_Commands.Add(1056, typeof(GtCommandCommitAction));
                    m_Commands.Add(1057, typeof(GtCommandRollbackAction));
                    m_Commands.Add(1058, typeof(GtCommandPreviewAction));
                    m_Commands.Add(1059, typeof(GtCommandPreviewBlobAction));
                    m_Commands.Add(1060, typeof(GtCommandListUser));
                    m_Commands.Add(1061, typeof(GtCommandViewUserRights));
                    m_Commands.Add(1062, typeof(GtCommandInsertUser));
                    m_Commands.Add(1063, typeof(GtCommandDeleteUser));
                    m_Commands.Add(1064, typeof(GtCommandEditUser));
                    m_Commands.Add(1065, typeof(GtCommandEditUserRights));
                    m_Commands.Add(1066, typeof(GtCommandListGroup));
                    m_Commands.Add(1067, typeof(GtCommandEditGroups));
                    m_Commands.Add(1069, typeof(GtCommandDeletePublication));
                    m_Commands.Add(1070, typeof(GtCommandAcceptRefused));
                    m_Commands.Add(1071, typeof(GtCommandReopenCampaign));
                    m_Commands.Add(1072, typeof(GtCommandEditValidationComment));
                    m_Commands.Add(1073, typeof(GtCommandExport));
                    m_Commands.Add(1074, typeof(GtCommandImport));
                    m_Commands.Add(1075, typeof(GtCommandDeleteHisto));
                    m_Commands.Add(4, typeof(GtCommandQstSync));
                    m_Commands.Add(1076, typeof(GtCommandDeleteAnswer));
                    m_Commands.Add(5, typeof(GtCommandPollStatus));
                    m_Commands.Add(1077, typeof(GtCommandListPolling));
                    m_Commands.Add(1078, typeof(GtCommandDeletePolling));
                    m_Commands.Add(1079, typeof(GtCommandViewPolling));
                    m_Commands.Add(6, typeof(GtCommandGetAnswerVersion));
                    m_Commands.Add(7, typeof(GtCommandGetAnswerSetup));
                    m_Commands.Add(8, typeof(GtCommandPostAnswer));
                    m_Commands.Add(1047, typeof(GtCommandEditDefaultMessages));
                    m_Commands.Add(1048, typeof(GtCommandGetCompartmentSQL));
                    m_Commands.Add(1049, typeof(GtCommandViewTableData));
                    m_Commands.Add(1052, typeof(GtCommandViewActionLog));
                    m_Commands.Add(1080, typeof(GtCommandListSessionHisto));
                    m_Commands.Add(1081, typeof(GtCommandPurgeSessionHisto));
                    m_Commands.Add(9, typeof(GtCommandRegenerateCompXml));
                    m_Commands.Add(1082, typeof(GtCommandCloseQst));
                    m_Commands.Add(10, typeof(GtCommandPostAnswer2));
                    m_Commands.Add(1089, typeof(GtCommandCopyAction));
                    m_Commands.Add(1092, typeof(GtCommandListMessages));
                    m_Commands.Add(1093, typeof(GtCommandEditMessage));
                    m_Commands.Add(1094, typeof(GtCommandViewMessage));
                    m_Commands.Add(1095, typeof(GtCommandDeleteMessage));
                    m_Commands.Add(1096, typeof(GtCommandInsertMessage));
                    m_Commands.Add(1097, typeof(GtCommandViewModelNoRights));
                    m_Commands.Add(1045, typeof(GtCommandPrepareImport));
                    m_Commands.Add(11, typeof(GtCommandForceDeleteHisto));
                    m_Commands.Add(12, typeof(GtCommandSendValidationAddrMail));
                    m_Commands.Add(1099, typeof(GtCommandExecuteActionByName));
                    m_Commands.Add(13, typeof(GtCommandGetModelIdFromName));
                    m_Commands.Add(14, typeof(GtCommandGetActionsForModelName));
                    m_Commands.Add(1100, typeof(GtCommandViewMessageFromNames));
                    m_Commands.Add(15, typeof(GtCommandGetLastAnswerDate));
                    m_Commands.Add(1101, typeof(GtCommandUserPasswordChange));
                    m_Commands.Add(1102, typeof(GtCommandViewAnswerForModif));
                    m_Commands.Add(16, typeof(GtCommandPollStatusEx));
                    m_Commands.Add(1103, typeof(GtCommandViewQstEnvoyeForModif));
                    m_Commands.Add(17, typeof(GtCommandForgotPassword));
                    m_Commands.Add(1104, typeof(GtCommandQstRestitActionFromLancement));
                    m_Commands.Add(18, typeof(GtCommandQstSyncDesc));
                    m_Commands.Add(20, typeof(GtCommandQstSyncFull));
                    m_Commands.Add(1105, typeof(GtCommandGetPasswordPolicy));
                    m_Commands.Add(1106, typeof(GtCommandUnlockUser));
                    m_Commands.Add(1107, typeof(GtCommandCopyModelAndActions));
                    m_Commands.Add(1108, typeof(GtCommandListNotifications));
                    m_Commands.Add(1109, typeof(GtCommandMarkAsReadAllNotifications));
                    m_Commands.Add(1110, typeof(GtCommandMarkAsReadNotification));
                    m_Commands.Add(1115, typeof(GtCommandListProjects));
                    m_Commands.Add(1116, typeof(GtCommandInsertProject));
                    m_Commands.Add(1117, typeof(GtCommandEditProject));
                    m_Commands.Add(1118, typeof(GtCommandDeleteProject));
                    m_Commands.Add(1121, typeof(GtCommandUserIsInEntity));
                    m_Commands.Add(1122, typeof(GtCommandListModelByProject));
                    m_Commands.Add(1123, typeof(GtCommandListActionsByModel));
                    m_Commands.Add(1124, typeof(GtCommandListPublicationsByModel));
                    m_Commands.Add(1125,  typeof(GtCommandListMyProjects));
                    m_Commands.Add(1126, typeof(GtCommandListMyModelByProject));
                    m_Commands.Add(1127, typeof(GtCommandListMyPublicationsByModel));
                    m_Commands.Add(1128, typeof(GtCommandListMyAnswers));
                    m_Commands.Add(1129, typeof(GtCommandUploadPicture));
                    m_Commands.Add(1132, typeof(GtCommandListSentRestitutions));
                    m_Commands.Add(1133, typeof(GtCommandViewSentRestitution));
                    m_Commands.Add(1134, typeof(GtCommandMarkAsReadSentRestitution));
                    m_Commands.Add(1135,  typeof(GtCommandGetDBTableList));
                    m_Commands.Add(1136, typeof(GtCommandEditAnswerComment));
                    m_Commands.Add(1137, typeof(GtCommandListActionsExecStatusByModel));
                    m_Commands.Add(1138, typeof(GtCommandUserEmailChange));
                    m_Commands.Add(1139, typeof(GtCommandModelChangeProject));
                    m_Commands.Add(1141, typeof(GtCommandListUserinEntity));
                    m_Commands.Add(1140, typeof(GtCommandUserEmailNotificationsUpdate)); 
                    m_Commands.Add(1142,  typeof(GtCommandLogonGetInfo));
                    m_Commands.Add(1150,  typeof(GtCommandListTriggerByModel));
                    m_Commands.Add(1143, typeof(GtCommandViewTrigger));
                    m_Commands.Add(1144, typeof(GtCommandDeleteTrigger));
                    m_Commands.Add(1145, typeof(GtCommandInsertTrigger));
                    m_Commands.Add(1146, typeof(GtCommandEditTrigger));
                    m_Commands.Add(1147, typeof(GtCommandActivateTrigger));
                    m_Commands.Add(1148,  typeof(GtCommandGetTriggerEditInfo));
                    m_Commands.Add(1149, typeof(GtCommandGetLicenceInfo));
                    m_Commands.Add(1151, typeof(GtCommandOpneQst));
                    m_Commands.Add(1152,  typeof(GtCommandDeleteNotification));
                    m_Commands.Add(1154, typeof(GtCommandGetUserInfo));
                    m_Commands.Add(1155, typeof(GtCommandEditUserProfile));
                    // Reached only if every Add above succeeded.
                    m_Initialized = true;
                }
            }
        }


        /// <summary>
        /// Returns a new instance for each request, so command objects never carry state from one
        /// request to the next. An unknown id returns null, and ExecuteCommand then raises
        /// EGtCommandUkn for it. For example, 1024 yields a new GtCommandListActions, while 19
        /// yields null because 18 and 20 are registered but 19 is not.
        /// </summary>
        static public GtCommand GetCommand(int ACmdId)
        {
            Type lCmdType;

            Initialize();

            // The table is not modified after Initialize returns, so this lookup runs outside
            // thisLock.
            if (m_Commands.TryGetValue(ACmdId, out lCmdType))
            {
                // Activator.CreateInstance needs a public parameterless constructor on each
                // registered type. Without one, it throws MissingMethodException here.
                return (GtCommand)Activator.CreateInstance(lCmdType);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the command on a new thread and returns at once. The caller never sees the response
        /// string that ExecuteCommand builds. A null command makes ExecuteCommand throw
        /// EGtCommandUkn on the new thread, not in the caller.
        /// </summary>
        static public void ExecuteCommandASynch(GtCommand ACmd, string AParams)
        {
            ParameterizedThreadStart lParameterizedThreadStart = new ParameterizedThreadStart(
                (_parameter) =>
                {
                    // The thread removes itself from m_AsyncThreads only after ExecuteCommand
                    // returns, so StopASynch can still find and join a thread whose command is
                    // running.
                    ExecuteCommand(ACmd, AParams);
                    lock (m_AsyncThreads)
                    {
                        // The Thread object arrives as the start parameter because lThread is
                        // passed to Start below. This lets the lambda refer to its own thread
                        // without capturing a variable that is assigned only after the lambda is
                        // built.
                        m_AsyncThreads.Remove(((Thread)_parameter));
                    }
                }
            );

            Thread lThread = new Thread(lParameterizedThreadStart);
            // The thread is added to the list before Start. Otherwise a very short command could
            // try to remove itself before it had been added, and the list would keep an entry for
            // a thread that has already ended.
            lock (m_AsyncThreads)
            {
                m_AsyncThreads.Add(lThread);
            }
            lThread.Start(lThread);

        }

        /// <summary>
        /// Runs one command synchronously and always returns a response string, unless the command
        /// is null. A null command throws EGtCommandUkn before anything else happens, with no
        /// logging and no display refresh.
        /// </summary>
        static public string ExecuteCommand(GtCommand ACmd, string AParams)
        {
            string      lResult;

            if (ACmd == null)
            {
                throw new EGtCommandUkn();
            }
            else
            {
                // GtCommandAsynchronous commands wait here until GTEnvironment.SynchMutex is free,
                // so only one of them passes through this method at a time. WaitOne sits outside
                // the try block, so if it throws, the finally block never tries to release a mutex
                // this thread does not own.
                if (ACmd is GtCommandAsynchronous)
                {
                    GTEnvironment.SynchMutex.WaitOne();
                }

                try
                {
                    // Don't Execute commands if the TCP Server is in process of stopping
                    if (GTEnvironment.Instance.TcpServer.Stopped)
                    {
                        // The command gets to react to the cancellation, and the client receives
                        // "NPR" instead of a normal result. An exception raised by
                        // ExecuteCancelPending is caught below like any other.
                        ACmd.ExecuteCancelPending(AParams);
                        lResult = "NPR";
                    }
                    else
                    {
                        lResult = ACmd.Execute(AParams);
                    }
                }
                catch (Exception lEx)
                {
                    // The error is logged first, then converted into a response. EGtException
                    // supplies its own ErrCode. Any other exception uses -1, so an
                    // InvalidOperationException with the message "x" gives BuildResponse("ERR",
                    // ["-1", "x"]).
                    ACmd.WriteExceptionErrorToLog(lEx);
                    if (lEx is EGtException)
                        lResult = GtCommand.BuildResponse("ERR", new string[] { ((EGtException)lEx).ErrCode().ToString(), lEx.Message });
                    else
                        lResult = GtCommand.BuildResponse("ERR", new string[] { ((-1).ToString()), lEx.Message });
                }
                finally
                {
                    // The release is in finally so that a failing asynchronous command still frees
                    // the mutex. Without it, every later asynchronous command would block forever
                    // in WaitOne. A Mutex must be released by the thread that acquired it, which
                    // holds here because both calls are in the same method call.
                    if (ACmd is GtCommandAsynchronous)
                    {
                        GTEnvironment.SynchMutex.ReleaseMutex();
                    }
                    // Runs after every command, whether it succeeded, failed or was cancelled, and
                    // after the mutex has been released.
                    GtTcpServer.SetDiplayRefreshFromCmd(ACmd);
                }

                return lResult;
            }
        }

        /// <summary>
        /// Blocks until the background threads started by ExecuteCommandASynch have finished. The
        /// Count check is only a quick exit when the list is empty and is read without the lock.
        /// </summary>
        static public void StopASynch()
        {
            if(m_AsyncThreads.Count > 0)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Waiting for Async Threads...");
                Thread[] lThreads;
                lock (m_AsyncThreads)
                {
                    // The list is copied under the lock, and the joins happen outside it. A
                    // finishing thread needs this lock to remove itself, so joining while holding
                    // it would make the two threads wait on each other.
                    lThreads = m_AsyncThreads.ToArray();
                }
                for (int i = 0; i < lThreads.Length; i++)
                {
                    // Join has no timeout, so shutdown waits as long as the slowest running
                    // command takes.
                    lThreads[i].Join();
                }
                lock (m_AsyncThreads)
                {
                    // Empties the list, including any entries added after the copy was taken,
                    // which were not joined.
                    m_AsyncThreads.Clear();
                }
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Async Threads done.");
            }
        }
    }
}
