/*
 * Fetches questionnaire answers from a mailbox and a posted-answers directory, stores each new
 * answer in the database and queues acknowledgement, refusal and orphan mails. Poll, run on a
 * thread by StartThread or directly by Start, first sends pending mail files, then re-integrates
 * batches left in Interrupted and Failed directories, then the posted-answers directory, then the
 * mails fetched by the external CalGetMail process; SoftPoll handles only the posted directory.
 * DoIntegrate loads one batch, builds in-memory maps of every campaign's known answers on first
 * use, and IntegrateAnswers inserts each answer in its own transaction and files it into those
 * maps. DoBuildMails then walks the campaigns that received answers and turns the maps into mail
 * items, which are saved as XML files and sent by DoSendMails. The maps, the received-campaign
 * set, the orphan list and the collected answer and notification ids are instance state that each
 * run resets and that these steps share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.UI;
using Soldebex.GT;
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;
using static Soldebex.GT.Logs;
using Soldebex.GT.Processes;
using Soldebex.GT.QstX;
using Soldebex.GT.SMTP;
using Ionic.Zip;

namespace Soldebex.GT.Polling
{
    /// <summary>
    /// One instance is reused across runs: Poll and SoftPoll reset the per-run maps and lists at
    /// their start, while m_MaxAnswerers, m_PollId and m_Stopped are set by the Start methods
    /// before a run begins.
    /// </summary>
    internal sealed class Polling
    {
        /// <summary>
        /// ANSWER_REPORT followed by m_RepoGUID is the subject filter given to the mail fetcher, so
        /// only answer mails for this repository are fetched; GetAnswer tests a subject for the
        /// DECYPHERED_ANSWER_REPORT prefix.
        /// </summary>
        public const string ANSWER_REPORT           = "Gathering Tools Answer Environment ";
        public const string DECYPHERED_ANSWER_REPORT=
            "Decyphered Gathering Tools Answer Environment "
        ;
        /// <summary>
        /// REPORT marks where ExtractCampAndQstId starts reading ids in a subject; FAILED and
        /// STOPPED are the name prefixes DoProcessPrecedents matches when it lists directories left
        /// by earlier runs.
        /// </summary>
        private   const string REPORT               = "Report ";
        private   const string FAILED               = "Failed";
        private   const string STOPPED              = "Interrupted";

        /// <summary>
        /// Each path is appended to GTEnvironment.Instance.EnvDir. The Failed, Interrupted and
        /// Answers bases are passed to IOUtils.GetNextDirName, so every batch moved aside gets its
        /// own numbered directory next to earlier ones.
        /// </summary>
        private   const string POLLING_DIR_CURRENT  = @"\Polling\Current";
        private   const string POLLING_DIR_FAILED_BASE    = @"\Polling\Failed";
        private   const string POLLING_DIR_INVALIDS_BASE  = @"\Polling\Invalids";
        private   const string POLLING_DIR_STOPPED_BASE   = @"\Polling\Interrupted";
        private   const string POLLING_DIR_ANSWERS        = @"\Polling\Answers";

        /// <summary>
        /// IOUtils.GetNextFileName derives a new file from this name for each run's mails, and
        /// DoSendMails picks up every file in the polling directory that matches
        /// SENDMAIL_BASE_FILENAME followed by anything and ".xml".
        /// </summary>
        private   const string MAILS_PENDING_FILE_NAME = @"\Polling\PendingIntegrationMails.xml";

        /// <summary>
        /// DoCalGetMail writes the fetcher configuration under this name in the polling directory
        /// and reads the fetcher's output from the same path with a ".log" extension.
        /// </summary>
        private   const string POLLING_FILENAME     = "Polling.xml";
        private   const string SENDMAIL_BASE_FILENAME = "PendingIntegrationMails";

        /// <summary>
        /// The first subject and body go to the person who sent an orphan answer; the admin pair
        /// takes the environment name in place of {0} and goes to all admin users with a valid
        /// mail.
        /// </summary>
        private   const string ORPHAN_SUBJECT_CORRES = "Votre réponse n'a pas été pris en compte";
        private   const string ORPHAN_BODYTEXT_CORRES = "Vous avez transmis une réponse qui n'a pas pu être prise en compte car la campagne correspondante a été supprimée.";
        private   const string ORPHAN_SUBJECT_ADMIN = "Le serveur GT de l'instance {0} a reçu une réponse orpheline";
        private   const string ORPHAN_BODYTEXT_ADMIN = "Le serveur GT de l'instance {0} a reçu une réponse orpheline car la campagne correspondante a été supprimée.";

        private   const int STATUS_INTMSG_FAILED = 0;
        private   const int STATUS_INTMSG_SENT = 1;

        public delegate void OnTerminateEvent();
        /// <summary>
        /// Stored as an int in POL_STATUS: StartThread and Start write Running when the row is
        /// created, and WriteLogToDB writes the final value at the end of Poll.
        /// </summary>
        public enum PollerStatus
        {
            Ok      = 0,
            Stopped = 1,
            Failed  = 2,
            Warning = 3,
            Running = 4
        }

        private   const                      int    DISPOSE_WAIT_TIME_MIN = 5;

        /// <summary>
        /// m_Thread is set by StartThread and cleared by ThreadProc and StopThread; m_Stopped is
        /// the stop flag that Poll, DoIntegrate, BuildDictionary and IntegrateAnswers check between
        /// steps and loop passes, so a stop takes effect only at those points.
        /// </summary>
        private   Thread                     m_Thread;
        private   bool                       m_Stopped;

        private   OnTerminateEvent           m_OnTerminate;

        /// <summary>
        /// Per campaign, the known questionnaire rows grouped by the validation values of their
        /// axes. Each list holds stored rows, answered or not, plus the answers integrated in this
        /// run; DoBuildMails uses a group to tell a first answer from a next one.
        /// </summary>
        private   Dictionary<CampSent, Dictionary<object[], List<PollingAnswerData>>>
                                             m_Dictionary;
        /// <summary>
        /// Per campaign, rows grouped by exact send time DateEnvoiUTC. A new answer is only
        /// compared byte by byte with stored answers sharing its send time; unanswered rows keep
        /// the default DateTime.MinValue and gather under that key.
        /// </summary>
        private   Dictionary<CampSent, Dictionary<DateTime, List<PollingAnswerData>>>
                                             m_DuplicatesDictionary;
        /// <summary>
        /// Built only when m_MaxAnswerers is zero or more, otherwise null. Per campaign, the
        /// effective addresses that have answered, compared without regard to case, used to enforce
        /// the answerer cap.
        /// </summary>
        private   Dictionary<CampSent, HashSet<string>>
                                             m_AnswererDictionary;

        /// <summary>
        /// Filled by BuildDictionary with one Modele per model used by any campaign; DoBuildMails
        /// reads its PollSend* flags to decide which messages to load.
        /// </summary>
        private   Dictionary<long, Modele>   m_Models;

        /// <summary>
        /// Campaigns that got at least one non-orphan answer in this run, refused ones included.
        /// Because a HashSet keeps the first equal instance added, the CampSent kept is the one
        /// IntegrateAnswers filled, with its Status from that lookup.
        /// </summary>
        private   HashSet<CampSent>          m_CampReceived;

        /// <summary>
        /// Answers with any OrphanStatus flag set, collected by IntegrateAnswers;
        /// BuildOrphanAnswerMail sends one mail per entry.
        /// </summary>
        private   List<PollingAnswerData>    m_OrphanAnswers;
        /// <summary>
        /// Key of this run's row in the poller table; -1 until StartThread takes one from the
        /// sequence or Start receives one.
        /// </summary>
        private long m_PollId = -1;

        /// <summary>
        /// Read from the database at the start of each run; answers whose RepoName differs are
        /// rejected in GetAnswer.
        /// </summary>
        private   string                     m_RepoGUID;

        /// <summary>
        /// Answerer cap read from the licence in each Start method; -1 means BuildDictionary
        /// creates no answerer map, so no cap is applied.
        /// </summary>
        private   int                        m_MaxAnswerers = -1;
        /// <summary>
        /// Ids of inserted answers and notifications, collected over a run, handed to
        /// MigrationRequest.MigrateNewReply in the final block of Poll or SoftPoll and then
        /// cleared.
        /// </summary>
        private   List<long> m_AnswerIds = new List<long>();
        private   List<long> m_NotificationIds = new List<long>();
        public class SmallPublication
        {
            public long ModelId;
            public DateTime DateArrete;
        }

        /// <summary>
        /// Where a batch directory came from. It decides where leftovers go: Current and Posted
        /// batches are moved to Interrupted on a stop, and a batch already at Failed level is not
        /// moved again.
        /// </summary>
        private enum DoIntegrateLevel
        {
            Current = 0,
            Interrupted,
            Failed,
            Posted
        }

        /// <summary>
        /// Flags are combined with |=, so a missing campaign and a missing questionnaire can both
        /// be recorded; NoModel is only looked for when neither is set.
        /// </summary>
        [Flags]
        private enum OrphanStatus
        {
            None    = 0,
            NoModel = 1,
            NoCamp  = 2,
            NoQst   = 4
        }

        /// <summary>
        /// Equality and hashing use CSntId alone, so a CampSent built from a mail subject, with
        /// nothing but its id filled, finds the map entries keyed by the instances BuildDictionary
        /// created.
        /// </summary>
        private class CampSent
        {
            public long         CSntId;
            public long         MdlId;
            public long         PjtId;
            public DateTime     DateArrete = DateTime.MinValue;
            public DateTime     DateExec   = DateTime.MinValue;
            public CampaignStatus Status;
            public string       ModelName;
            public string       ModelBlobName;
            public byte[]       P12;
            public string       P12Pwd;
            public SecurityFlags SecFlags;
            public bool         UseAddrValidation;

            public override bool Equals(object obj)
            {
                // The is test is already false for null, so null and any other type return false.
                if (!(obj is CampSent && obj != null))
                    return false;

                return this.CSntId == ((CampSent)obj).CSntId;
            }

            public override int GetHashCode()
            {
                return this.CSntId.GetHashCode();
            }

            public override string ToString()
            {
                // Formats the model name and the date part of DateArrete as yyyy-MM-dd inside
                // quotes; used in log lines.
                return string.Format("campaign \"{0}:{1:yyyy-MM-dd}\"", ModelName, DateArrete);
            }
        }

        /// <summary>
        /// One questionnaire row: either loaded by BuildDictionary (New false, AId 0 when
        /// unanswered) or received in this run (New true). The Sent* values are those recorded when
        /// the questionnaire was sent, the others those taken from the answer.
        /// </summary>
        private class PollingAnswerData : IAnswer
        {
            public List<SysVar> SysVars;

            public long         QId { get; set; }
            public long         AId { get; set; }
            public DateTime     DateEnvoiUTC;
            public DateTime     DateReceivedUTC;
            /// <summary>
            /// Orphan and Refused are set while IntegrateAnswers looks up the campaign and
            /// questionnaire; New tells DoBuildMails which rows still need mails.
            /// </summary>
            public OrphanStatus Orphan;
            public AnswerRefused Refused;
            public bool         New;
            public AxesValues   SentKVValues { get; set; }
            public AxesValues   KVValues { get; set; }
            public AxesValues   SentRootExKVValues { get; set; }
            public AxesValues   RootExKVValues { get; set; }
            /// <summary>
            /// Set once in the constructor; IntegrateAnswers keeps filling the same CampSent object
            /// after the data is created, so the fields it reads later come from those lookups.
            /// </summary>
            public readonly CampSent CSnt;
            public string       SentAddress { get; set; }
            public string       EffectiveAddress { get; set; }
            public bool         Draft;
            public string       AttachedFileName;

            public string Comment { get; set; }


            public PollingAnswerData(CampSent ACampSent)
            {
                CSnt = ACampSent;
            }
        }

        public Polling(OnTerminateEvent AOnTerminate)
        {
            m_OnTerminate = AOnTerminate;
        }

        internal long pollId()
        {
            return m_PollId;
        }

        #region POLLING ROUTINE
        /// <summary>
        /// Loads root axis values on demand: returns at once when SentRootExKVValues is already
        /// set, as it is for answers received in this run. With an answer id it reads the sent and
        /// the answered values through a join; without one it reads only the sent values, and a
        /// missing row raises EGtException.
        /// </summary>
        private void SetRootExKVValues(DB ADB, PollingAnswerData AData)
        {
            if (AData.SentRootExKVValues != null)
                return;

            string sSql;
            if (AData.AId > 0)
                sSql = string.Format(
                    "SELECT Q.QSNT_ROOTEKV_AXES_VALUES, A.QANS_ROOTEKV_AXES_VALUES " + 
                    "FROM {0} A INNER JOIN {1} Q ON Q.QSNT_ID = A.QSNT_ID " +
                    "WHERE A.QANS_ID = {2}",
                    ADB.GTTableName(GTDBConsts.GTTable.Answer),
                    ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                    AData.AId)
                ;
            else
                sSql = string.Format(
                    "SELECT Q.QSNT_ROOTEKV_AXES_VALUES " +
                    "FROM {0} Q " +
                    "WHERE Q.QSNT_ID = {1}",
                    ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                    AData.QId)
                ;
            using (DBCommand dbQst = ADB.CreateCommand(sSql))
            using (DbDataReader r = dbQst.ExecuteReader())
            {
                if (!r.Read())
                {
                    if (AData.AId > 0)
                        throw new EGtException("Cannot find answer {0}", AData.AId);
                    else
                        throw new EGtException("Cannot find qst sent {0}", AData.QId);

                }

                byte[] sentBlob = (byte[])r.GetValue(0);
                AData.SentRootExKVValues = AxesValues.GetNewFromXml(sentBlob);
                // Only an answered row has a second column; for an unanswered one RootExKVValues
                // is left as it was.
                if (AData.AId > 0)
                {
                    byte[] blob = (byte[])r.GetValue(1);
                    AData.RootExKVValues = AxesValues.GetNewFromXml(blob);
                }
            }
        }

        /// <summary>
        /// Builds the per-run maps in two reads. The first creates empty maps for every sent
        /// campaign and collects the distinct model ids, then each model is loaded; the second
        /// reads every sent questionnaire with its answer and files each row. A set m_Stopped ends
        /// the method early, leaving the maps partly filled.
        /// </summary>
        private void BuildDictionary(DB ADB)
        {
            m_Dictionary = new Dictionary<CampSent, Dictionary<object[], List<PollingAnswerData>>>();
            m_DuplicatesDictionary = new Dictionary<CampSent, Dictionary<DateTime, List<PollingAnswerData>>>();
            if (m_MaxAnswerers >= 0)
            {
                m_AnswererDictionary = new Dictionary<CampSent, HashSet<string>>();
            }
            else
            {
                m_AnswererDictionary = null;
            }

            HashSet<long> models = new HashSet<long>();

            // DISTINCT with CSNT_ID in the select list still yields one row per campaign when ids
            // are unique; a repeated id would make Dictionary.Add throw.
            string sSql =
                    string.Format(
                        "SELECT DISTINCT C.CSNT_ID, C.MDL_ID, C.CSNT_DATEARRETE " +
                        "FROM {0} C",
                        ADB.GTTableName(GTDBConsts.GTTable.CampagneSent))
                ;

            using (var dbLaunch = ADB.CreateCommand(sSql))
            using (DbDataReader r = dbLaunch.ExecuteReader())
            {
                while (r.Read() && !m_Stopped)
                {
                    CampSent camp = new CampSent();
                    camp.CSntId = Convert.ToInt64(r.GetValue(0));
                    camp.MdlId = Convert.ToInt64(r.GetValue(1));
                    if (!models.Contains(camp.MdlId))
                        models.Add(camp.MdlId);
                    // Only the date part is kept, matching the yyyy-MM-dd form used in logs and in
                    // SysVarDateArrete.
                    camp.DateArrete = r.GetDateTime(2).Date;
                    Dictionary<object[], List<PollingAnswerData>> kvMap =
                        new Dictionary<object[], List<PollingAnswerData>>(
                            ComparerUtils.ObjectArrayComparer);
                    m_Dictionary.Add(camp, kvMap);
                    Dictionary<DateTime, List<PollingAnswerData>> dupMap =
                        new Dictionary<DateTime, List<PollingAnswerData>>();
                    m_DuplicatesDictionary.Add(camp, dupMap);
                    if (m_AnswererDictionary != null)
                    {
                        HashSet<string> set = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                        m_AnswererDictionary.Add(camp, set);
                    }
                }
            }
            if (m_Stopped)
                return;

            m_Models = new Dictionary<long, Modele>();
            foreach (long id in models)
            {
                Modele m = new Modele();
                m.FromDB(ADB, id, false, true, false);
                m_Models.Add(id, m);
                if (m_Stopped)
                    return;
            }

            // The right outer join returns every sent questionnaire, with null answer columns when
            // unanswered. The WHERE keeps unanswered rows and answers whose refusal status is 0,
            // so refused answers are never loaded; a questionnaire whose only answers are refused
            // yields no row at all.
            sSql =
                 string.Format(
                    "SELECT M.MDL_NAME, M.MDL_BLOBNAME, M.MDL_ID, C.CSNT_ID, C.CSNT_DATEARRETE, Q.QSNT_ID, Q.QSNT_KV_AXES_VALUES, A.QANS_ID, A.QANS_KV_AXES_VALUES, A.QANS_SENT, A.QANS_RECIEVED , C.CSNT_EXEC, A.QANS_EFFECTIVE_ADDRESS, C.MDL_USE_ADDRVALIDATION, Q.QSNT_EMAIL, A.QANS_REPCOMMENT, M.PJT_ID " +
                    "FROM {0} A RIGHT OUTER JOIN {1} Q ON Q.QSNT_ID = A.QSNT_ID INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID INNER JOIN {3} M ON C.MDL_ID = M.MDL_ID " +
                    "WHERE (A.QANS_REFUSSTATUS IS NULL) OR (A.QANS_REFUSSTATUS = 0)",
                    ADB.GTTableName(GTDBConsts.GTTable.Answer),
                    ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                    ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                    ADB.GTTableName(GTDBConsts.GTTable.Modele))
            ;

            using (var dbLaunch = ADB.CreateCommand(sSql))
            using (DbDataReader r = dbLaunch.ExecuteReader())
            {
                while (r.Read() && !m_Stopped)
                {
                    CampSent camp = new CampSent();
                    camp.ModelName = r.GetString(0);
                    camp.ModelBlobName = r.GetString(1);
                    camp.MdlId = Convert.ToInt64(r.GetValue(2));
                    camp.CSntId = Convert.ToInt64(r.GetValue(3));
                    camp.DateArrete = r.GetDateTime(4).Date;
                    camp.DateExec = r.GetDateTime(11).AsZulu();
                    camp.UseAddrValidation = Convert.ToInt32(r.GetValue(13)) != 0;
                    camp.PjtId = Convert.ToInt64(r.GetValue(16));
                    Dictionary<object[], List<PollingAnswerData>> kvMap;
                    // Every campaign met here should have been added by the first read; a miss
                    // raises EGtException and aborts the whole build.
                    if (!m_Dictionary.TryGetValue(camp, out kvMap))
                    {
                        throw new EGtException("Error build main dictionary.");
                    }

                    Dictionary<DateTime, List<PollingAnswerData>> dupMap;
                    if (!m_DuplicatesDictionary.TryGetValue(camp, out dupMap))
                    {
                        throw new EGtException("Error build duplicates dictionary.");
                    }

                    HashSet<string> set = null;
                    if (m_AnswererDictionary != null && !m_AnswererDictionary.TryGetValue(camp, out set))
                    {
                        throw new EGtException("Error build answerers dictionary.");
                    }

                    PollingAnswerData data = new PollingAnswerData(camp);
                    data.SysVars = new List<SysVar>();
                    data.SysVars.Add(new SysVarModelName(camp.ModelName));
                    data.SysVars.Add(new SysVarModelFile(camp.ModelBlobName));
                    data.SysVars.Add(new SysVarDateArrete(camp.DateArrete));
                    data.SysVars.Add(new SysVarDateLaunch(camp.DateExec));
                    // The sent values are read for every row; an answered row additionally reads
                    // the answer columns, which are null otherwise.
                    data.QId = Convert.ToInt64(r.GetValue(5));
                    data.SentKVValues = AxesValues.GetNewFromXml((byte[])r.GetValue(6));
                    data.SentKVValues.SortByColumnNames();
                    data.SentAddress = Convert.ToString(r.GetValue(14));
                    data.SysVars.Add(new SysVarUrlInstanceAnswer(camp.PjtId, camp.MdlId, camp.DateArrete, data.QId));
                    object o = r.GetValue(7);
                    object[] kvValues;
                    // The group key uses the answered validation values when there is an answer
                    // and the sent ones otherwise, so an answer sits with the rows carrying the
                    // same values.
                    if (!Convert.IsDBNull(o))
                    {
                        data.AId = Convert.ToInt64(o);
                        data.KVValues = AxesValues.GetNewFromXml((byte[])r.GetValue(8));
                        data.KVValues.SortByColumnNames();
                        data.DateEnvoiUTC = r.GetDateTime(9).AsZulu();
                        data.DateReceivedUTC = r.GetDateTime(10).AsZulu();
                        data.EffectiveAddress = Convert.ToString(r.GetValue(12));
                        data.Comment = Convert.ToString(r.GetValue(15));
                        data.SysVars.Add(new SysVarDateAnswer(data.DateEnvoiUTC));
                        data.SysVars.Add(new SysVarDateReception(data.DateReceivedUTC));
                        kvValues = data.KVValues.GetValidationValues();
                    }
                    else
                    {
                        kvValues = data.SentKVValues.GetValidationValues();
                    }

                    List<PollingAnswerData> ansList;

                    if (!kvMap.TryGetValue(kvValues, out ansList))
                    {
                        ansList = new List<PollingAnswerData>();
                        ansList.Add(data);
                        kvMap.Add(kvValues, ansList);
                    }
                    else
                    {
                        ansList.Add(data);
                    }

                    // Unanswered rows never set DateEnvoiUTC, so they are filed under
                    // DateTime.MinValue; IsDuplicate later finds no stored blob for them.
                    if (!dupMap.TryGetValue(data.DateEnvoiUTC, out ansList))
                    {
                        ansList = new List<PollingAnswerData>();
                        ansList.Add(data);
                        dupMap.Add(data.DateEnvoiUTC, ansList);
                    }
                    else
                    {
                        ansList.Add(data);
                    }

                    // Seeds the answerer set with addresses from stored answers, so the cap counts
                    // earlier answerers as well as those of this run.
                    if (set != null && !string.IsNullOrEmpty(data.EffectiveAddress))
                    {
                        set.Add(data.EffectiveAddress);
                    }
                }
            }
        }

        string GetContainsSubjectString()
        {
            return (ANSWER_REPORT + m_RepoGUID);
        }

        /// <summary>
        /// Exit codes 400 to 499 from the fetcher count as recoverable: with code 450 DoCalGetMail
        /// returns Warning and the run goes on, with 500 it returns Failed.
        /// </summary>
        bool IsNonStoppingError(int Err)
        {
            return (Err >= 400 && Err < 500);
        }

        /// <summary>
        /// Reads the campaign id between "Report " and the next comma, then skips white space after
        /// the comma and collects digits as the questionnaire id. For "... Report 12, 345 x" the
        /// result is 12 and 345. It returns false when "Report " or the comma is absent, the
        /// campaign part is not a number, or no digit follows the comma.
        /// </summary>
        bool ExtractCampAndQstId(string ASubject, out long ACampId, out long AQId)
        {
            ACampId = AQId = 0;

            int p;
            if ((p = ASubject.IndexOf(REPORT)) < 0)
                return false;
            p += REPORT.Length;
            int p2;
            if ((p2 = ASubject.IndexOf(',', p)) < 0)
                return false;
            // long.TryParse with default styles allows white space around the number, so "Report
            // 12 ,7" still yields 12.
            if (!long.TryParse(ASubject.Substring(p, p2 - p), out ACampId))
                return false;
            string sId = "";
            p = p2 + 1;
            while (p < ASubject.Length && Char.IsWhiteSpace(ASubject[p]))
                p++;
            while (p < ASubject.Length && char.IsDigit(ASubject[p]))
            {
                sId += (ASubject[p]).ToString();
                p++;
            }
            return long.TryParse(sId, out AQId);
        }

        /// <summary>
        /// Loads the answer carried by a mail: the first attachment named answer.xdat or
        /// envdata.signed, case ignored, is loaded and the search stops. A load failure, no such
        /// attachment, a repository mismatch or ids that differ from the subject all log and return
        /// null; blob receives the attachment bytes for storage.
        /// </summary>
        Questionnaire GetAnswer(CalGetMail.Item AItem, CampSent ACamp, long AQId, 
                                string ABaseDir, out byte[] blob, out byte[] aCertif)
        {
            Questionnaire q = null;
            aCertif = null;
            blob = null;
            bool decypheredAnswer = !string.IsNullOrEmpty(AItem.Subject) ? AItem.Subject.StartsWith(DECYPHERED_ANSWER_REPORT) : false;
            for (int i = 0; i < AItem.PJs.Count; i++)
            {
                bool isSigned = false;
                isSigned = string.Compare(AItem.PJs[i].OrigFileName, "envdata.signed", true) == 0;
                if ((string.Compare(AItem.PJs[i].OrigFileName, "answer.xdat", true) == 0) || isSigned)
                {
                    string sErr;
                    string fileName = ABaseDir + "\\" + AItem.PJs[i].FileName;
                    blob = IOUtils.FileToBytes(fileName);
                    // Decode, CheckHash and CheckSignature throw on invalid content, and the
                    // exception leaves GetAnswer; CheckSignature(true) checks only the signatures,
                    // not the certificates.
                    if (isSigned)
                    {
                        SignedCms signedCms = new SignedCms();
                        signedCms.Decode(blob);
                        signedCms.CheckHash();
                        signedCms.CheckSignature(true);
                        blob = signedCms.ContentInfo.Content;
                        // The file is overwritten with the unwrapped content so LoadFromFile reads
                        // the plain answer, and blob holds that content for the insert.
                        IOUtils.SaveBytesToFile(fileName, blob);

                        // The first embedded certificate is exported, without any private key, and
                        // stored with the answer in QANS_CERTIFICATE.
                        if ((signedCms.Certificates.Count > 0) && (!signedCms.Certificates[0].HasPrivateKey))
                        {
                            aCertif = signedCms.Certificates[0].Export(X509ContentType.Cert);
                        }
                    }
                    q = new Questionnaire();
                    if (q.LoadFromFile(fileName, AnswerMode.RootNoAttach, out sErr))
                    {
                        break;
                    }
                    else
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Error, "Cannot load answer: {0}",
                                           sErr);
                        return null;
                    }
                }
            }
            if (q == null)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Cannot find answer in mail {0}",
                                   AItem.Subject);
                return null;
            }
            // Answers produced for another repository are refused here; the mail filter matches
            // the GUID only as part of the subject.
            if (q.QstSentInfo.RepoName != m_RepoGUID)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                   "Inconsistent RepoGUID values: \n\tcurrent\t{0}\n\tanswer\t{1}\n",
                                   m_RepoGUID, q.QstSentInfo.RepoName);
                return null;
            }
            // The ids inside the attachment must match those parsed from the subject, so a subject
            // cannot route an answer to another campaign or questionnaire.
            if (q.QstSentInfo.CId != ACamp.CSntId || q.QstSentInfo.QId != AQId)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                   "Inconsistent CampId and UId values: \n\t{0} {1} from subject\n\t{2} {3} from attachment\n",
                                   ACamp.CSntId, AQId, q.QstSentInfo.CId, q.QstSentInfo.QId);
                return null;
            }
            return q;
        }

        /// <summary>
        /// Builds the answered axis values: each sent axis value is copied and its value replaced
        /// by the root-container answer of the same column name, if any; columns without an answer
        /// keep the sent value. Without root answers the result is plain copies of the sent values.
        /// </summary>
        AxesValues GetAnswerAxesValues(Questionnaire AQst, AxesValues ASentValues)
        {
            Dictionary<string, Answer> dicAnswers = 
                AQst.Answers.GetRootContainerAnswers();
            AxesValues res = new AxesValues();
            if (dicAnswers == null)
            {
                foreach (AxisValue v in ASentValues)
                    res.Add(v.Copy());
                return res;
            }
            foreach (AxisValue v in ASentValues)
            {
                AxisValue av = v.Copy();
                Answer a;
                if (dicAnswers.TryGetValue(v.ColName, out a))
                {
                    av.Value = a.ObjectValue();
                    // A value of another type is converted with the IO culture, for instance the
                    // string "42" for an Int64 column becomes 42. A null answer value is kept as
                    // null without conversion.
                    if (av.Value != null && av.Value.GetType() != av.ColType)
                    {
                        try {
                            av.Value = Convert.ChangeType(av.Value, av.ColType,
                                                          GTEnvironment.Instance.IOCultureInfo);
                        } catch {
                            GTEnvironment.Instance.AddToLog(
                                LogLevel.Warning, "Value '{0}' from axis '{1}' of type '{2}' instead of '{3}'. Type overriden.",
                                av.Value, av.ColName, av.Value.GetType(), av.ColType
                            );
                            // When conversion throws, the raw value is kept and the column type is
                            // changed to match it, so the axis carries a type other than the sent
                            // one.
                            av.ColType = av.Value.GetType();
                        }
                    }
                }
                res.Add(av);
            }
            return res;
        }
        
        /// <summary>
        /// The same settings serve both to run the fetcher, which deletes fetched mails and goes on
        /// after errors, and to load or save the item list of a batch directory.
        /// </summary>
        CalGetMail NewCalGetMail(string AOutDir)
        {
            return new CalGetMail(AOutDir, GTEnvironment.Instance.Config.Mails.Poller)
                       {
                           StopOnError = false,
                           SubjectContains = GetContainsSubjectString(),
                           DeleteMails = true
                       };
        }

        /// <summary>
        /// Renames the whole batch directory to the next free numbered name under ABaseDir. A
        /// failed move is only logged; the target path is returned either way and the batch then
        /// stays where it was.
        /// </summary>
        string MoveCurrentToNext(string ACurrentDir, string ABaseDir)
        {
            string resultPath = IOUtils.GetNextDirName(ABaseDir);
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Copying {0} to {1}", ACurrentDir, resultPath);
            try {
                Directory.Move(ACurrentDir, resultPath);
                return resultPath;
            } catch (Exception x) {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Copy failed with exception {0}", x.Message);
                return resultPath;
            }
        }

        /// <summary>
        /// Orders by length first, then by the first differing byte; 0 only when lengths and every
        /// byte match. For {1,2} and {1,3} the result is -1, for {1,2,0} and {9,9} it is 1.
        /// </summary>
        int CompareBlobs(byte[] b1, byte[] b2)
        {
            if (b1.Length < b2.Length)
                return -1;
            if (b1.Length > b2.Length)
                return 1;
            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] < b2[i])
                    return -1;
                if (b1[i] > b2[i])
                    return 1;
            }
            return 0;
        }

        /// <summary>
        /// Decompresses every entry of the zip stream in order and concatenates the contents into
        /// one array, reading 4096 bytes at a time; comparing these bytes ignores any difference in
        /// how the archives were packed.
        /// </summary>
        byte[] UnZipAll(MemoryStream AStream)
        {
            byte[] buffer = new byte[4096];
            MemoryStream res = new MemoryStream();
            using (ZipInputStream zStream = new ZipInputStream(AStream))
            {
                ZipEntry entry = zStream.GetNextEntry();
                while (entry != null)
                {
                    int readCount;
                    while ((readCount = zStream.Read(buffer, 0, 4096)) > 0)
                    {
                        res.Write(buffer, 0, readCount);
                    }
                    entry = zStream.GetNextEntry();
                }

            }
            return res.ToArray();
        }

        class DuplicateInfo
        {
            public PollingAnswerData data;
            public byte[] blob;
        }

        /// <summary>
        /// Returns true when a stored answer with the same send time holds the same decompressed
        /// content as the new blob. Each candidate's QANS_BLOB is read inside the current
        /// transaction; candidates with no stored row, such as unanswered ones with AId 0, are
        /// skipped. An empty list returns false without any query.
        /// </summary>
        bool IsDuplicate(DB ADB, PollingAnswerData AData, byte[] ADataBlob, List<PollingAnswerData> ADupList)
        {
            if (ADupList.Count < 1)
                return false;
            string pAnsId = ADB.SQLMakeParam("QANS_ID");
            List<DuplicateInfo> dupData = new List<DuplicateInfo>();
            using (DBCommand answerCmd =
                ADB.CreateCommand("SELECT QANS_BLOB FROM {0} WHERE QANS_ID = {1}",
                                 ADB.GTTableName(GTDBConsts.GTTable.Answer), pAnsId))
            {
                // The command runs in the item's open transaction, like the other reads in
                // IntegrateAnswers.
                answerCmd.Transaction = ADB.CurrentTransaction;
                DbParameter prm = answerCmd.AddParameter(pAnsId);
                foreach (PollingAnswerData data in ADupList)
                {
                    prm.Value = data.AId;
                    using (DbDataReader r = answerCmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            DuplicateInfo info = new DuplicateInfo();
                            info.data = data;
                            info.blob = UnZipAll(new MemoryStream((byte[])r.GetValue(0)));
                            dupData.Add(info);
                        }
                    }
                }
            }
            // Answers integrated earlier in this run are also candidates, since their rows were
            // committed before this item started.
            byte[] bufferNew = UnZipAll(new MemoryStream(ADataBlob));
            foreach (DuplicateInfo dup in dupData)
            {
                if (CompareBlobs(dup.blob, bufferNew) == 0)
                {
                    string entString = "";
                    if (AData.KVValues != null)
                        entString = string.Format("entity {0} ",
                                                  AData.KVValues.GetEntityString());
                    GTEnvironment.Instance.AddToLog(
                        LogLevel.Warning,
                        "Duplicate answer for campaign {0}:{1:yyyy-MM-dd} {2}discarded",
                        AData.CSnt.ModelName, AData.DateEnvoiUTC, entString);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Integrates one batch of fetched items. Each item gets its own transaction: look up
        /// campaign, questionnaire and model, load the answer, apply the answerer cap and duplicate
        /// check, insert, file the answer in the maps and commit; notifications, immediate mails
        /// and single-answer triggers follow the commit. Items removed from AReceived are done;
        /// those left are reported as invalid by DoIntegrate.
        /// </summary>
        void IntegrateAnswers(List<CalGetMail.Item> AReceived, DB ADB, string ABaseDir)
        {
            DBCommand qstCmd = null;
            DBCommand modelCmd = null;
            DBCommand campCmd = null;
            try
            {
                string pQId = ADB.SQLMakeParam("QSNT_ID");
                qstCmd = ADB.CreateCommand(
                    string.Format("SELECT QSNT_KV_AXES_VALUES, QSNT_ROOTEKV_AXES_VALUES, QSNT_REFUSREPONSE, QSNT_ATTACHFILENAME FROM {0} WHERE QSNT_ID = {1}",
                                 ADB.GTTableName(GTDBConsts.GTTable.QstSent), pQId), false);
                DbParameter pQstId = qstCmd.AddParameter(pQId);

                campCmd =
                    ADB.CreateCommand(
                        string.Format("SELECT CSNT_DATEARRETE, CSNT_STATUS, CSNT_SECURITY_FLAGS, CSNT_P12, CSNT_P12_PWD, CSNT_EXEC, MDL_USE_ADDRVALIDATION FROM {0} WHERE CSNT_ID = {1}",
                                     ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), ADB.SQLMakeParam("CSNT_ID")),
                        false);
                DbParameter pCampId = campCmd.AddParameter(ADB.SQLMakeParam("CSNT_ID"));

                modelCmd = ADB.CreateCommand(
                    string.Format("SELECT M.MDL_ID, M.MDL_NAME, M.MDL_BLOBNAME, M.PJT_ID FROM {0} M INNER JOIN {1} C ON M.MDL_ID = C.MDL_ID WHERE C.CSNT_ID = {2}",
                                 ADB.GTTableName(GTDBConsts.GTTable.Modele),
                                 ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                 ADB.SQLMakeParam("CSNT_ID")), false);
                DbParameter pModelId = modelCmd.AddParameter(ADB.SQLMakeParam("CSNT_ID"));

                Dictionary<TriggerManager.SmallCampaign, Dictionary<long, AxesValues>> triggers = new Dictionary<TriggerManager.SmallCampaign, Dictionary<long, AxesValues>>();

                // Walking backwards keeps RemoveAt(i) from shifting the items not yet visited.
                for (int i = AReceived.Count - 1; i >= 0; i--)
                {
                    if (m_Stopped)
                        break;
                    long qstId = 0;
                    CalGetMail.Item item = AReceived[i];
                    CampSent camp = new CampSent();
                    PollingAnswerData data = new PollingAnswerData(camp);
                    data.New = true;


                    // A subject without usable ids is skipped before any transaction starts, so
                    // the item stays in AReceived.
                    if (!ExtractCampAndQstId(item.Subject, out camp.CSntId, out qstId))
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Warning, "Invalid mail subject: {0}",
                                           item.Subject);
                        continue;
                    }

                    data.QId = qstId;

                    // The three commands were created outside any transaction, so each item's
                    // transaction is attached to them before they run.
                    ADB.BeginTransaction();
                    qstCmd.Transaction = ADB.CurrentTransaction;
                    modelCmd.Transaction = ADB.CurrentTransaction;
                    campCmd.Transaction = ADB.CurrentTransaction;

                    // The reception time is taken when processing starts, in UTC; the send time
                    // comes from the answer itself.
                    data.DateReceivedUTC = DateTime.UtcNow;



                    pCampId.Value = camp.CSntId;
                    // No campaign row makes the answer an orphan; a closed campaign does not stop
                    // the insert but marks the answer refused.
                    using (DbDataReader r = campCmd.ExecuteReader())
                    {
                        if (!r.Read())
                        {
                            GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                               "Orphan answer: no campaign sent {0}.",
                                               camp.CSntId);
                            data.Orphan |= OrphanStatus.NoCamp;
                        }
                        else
                        {
                            camp.DateArrete = r.GetDateTime(0).Date;
                            camp.Status = (CampaignStatus)Convert.ToInt32(r.GetValue(1));
                            if (camp.Status == CampaignStatus.Closed)
                                data.Refused = AnswerRefused.CampClosed;
                            camp.SecFlags = (SecurityFlags)Convert.ToInt32(r.GetValue(2));
                            object o = r.GetValue(3);
                            if (!Convert.IsDBNull(o))
                                camp.P12 = (byte[])o;
                            camp.P12Pwd = Convert.ToString(r.GetValue(4));
                            camp.DateExec = r.GetDateTime(5).AsZulu();
                            camp.UseAddrValidation = Convert.ToInt32(r.GetValue(6)) != 0;
                        }
                    }
                    // Stays null when no questionnaire row is found, which later leaves the axis
                    // values unset and the answer columns null.
                    data.SentKVValues = null;

                    pQstId.Value = data.QId;
                    using (DbDataReader r = qstCmd.ExecuteReader())
                    {
                        if (!r.Read())
                        {
                            // An answer already flagged NoCamp is not logged a second time for the
                            // missing questionnaire.
                            if (data.Orphan == OrphanStatus.None)
                            {
                                GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                                   "Orphan answer: no qst sent {0}", data.QId);
                            }
                            data.Orphan |= OrphanStatus.NoQst;
                        }
                        else
                        {
                            data.SentKVValues = AxesValues.GetNewFromXml((byte[])r.GetValue(0));
                            data.SentRootExKVValues = AxesValues.GetNewFromXml((byte[])r.GetValue(1));
                            // A closed questionnaire overrides a CampClosed mark set just before,
                            // so such an answer is reported as QstClosed.
                            if (Convert.ToInt32(r.GetValue(2)) != 0)
                                data.Refused = AnswerRefused.QstClosed;
                            data.AttachedFileName = r.GetString(3);
                        }
                    }
                    // The model is only looked up when campaign and questionnaire were found, so
                    // NoModel is never combined with the other flags.
                    if (data.Orphan == OrphanStatus.None)
                    {
                        pModelId.Value = camp.CSntId;
                        using (DbDataReader r = modelCmd.ExecuteReader())
                        {
                            if (!r.Read())
                            {
                                GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                                   "Orphan answer: no model for campaign {0}.",
                                                   camp.CSntId);
                                data.Orphan |= OrphanStatus.NoModel;
                            }
                            else
                            {
                                camp.MdlId = Convert.ToInt64(r.GetValue(0));
                                camp.ModelName = Convert.ToString(r.GetValue(1));
                                camp.ModelBlobName = Convert.ToString(r.GetValue(2));
                                camp.PjtId = Convert.ToInt64(r.GetValue(3));
                            }
                        }
                    }

                    byte[] answerBlob = null;
                    byte[] answerCertif = null;
                    Questionnaire q = GetAnswer(item, camp, data.QId, ABaseDir, out answerBlob, out answerCertif);
                    if (q != null)
                    {
                        data.SentAddress = q.QstSentInfo.SentAddress;
                        data.DateEnvoiUTC = q.AnswerInfo.TimeStampGMT;
                        data.EffectiveAddress = q.AnswerInfo.EffectiveAddress;
                        data.Draft = q.AnswerInfo.Draft;
                        data.Comment = q.AnswerInfo.AnswerComment;
                        byte[] answerValues = null;
                        byte[] answerRootValues = null;
                        // Axis values need the sent values as a template; for an answer without a
                        // questionnaire row they stay null.
                        if (data.SentKVValues != null)
                        {
                            data.KVValues = GetAnswerAxesValues(q, data.SentKVValues);
                            data.KVValues.SortByColumnNames();
                            data.RootExKVValues = GetAnswerAxesValues(q, data.SentRootExKVValues);
                            answerValues = data.KVValues.SaveToXml("VS").ToArray();
                            answerRootValues = data.RootExKVValues.SaveToXml("VS").ToArray();
                        }

                        // The cap only counts distinct effective addresses. With a cap of 3 and
                        // {a, b, c} already in the set, a new answer from b is accepted and one
                        // from d is rolled back and left in AReceived.
                        if (m_AnswererDictionary != null && !string.IsNullOrEmpty(data.EffectiveAddress))
                        {
                            HashSet<string> set;
                            if (!m_AnswererDictionary.TryGetValue(camp, out set))
                            {
                                throw new EGtException("Cannot get Answerers set");
                            }
                            if (!set.Contains(data.EffectiveAddress))
                            {
                                // Count >= cap also refuses every new address when the cap is 0.
                                if (set.Count >= m_MaxAnswerers)
                                {
                                    string refusedEntString = "";
                                    if (data.KVValues != null)
                                        refusedEntString = string.Format("for entity {0} ",
                                                                  data.KVValues.GetEntityString());

                                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "Answer {0} for {1} from {2} refused: maximum {3} answerers.",
                                        refusedEntString, camp, data.EffectiveAddress, m_MaxAnswerers);
                                    ADB.RollbackTransaction();
                                    continue;

                                }
                                else
                                {
                                    set.Add(data.EffectiveAddress);
                                }
                            }

                        }

                        // Only non-orphans are checked for duplicates: the first answer with a
                        // given send time is recorded, later ones are compared with all answers
                        // recorded under it.
                        if (data.Orphan == OrphanStatus.None)
                        {
                            Dictionary<DateTime, List<PollingAnswerData>> dupMap;
                            if (!m_DuplicatesDictionary.TryGetValue(camp, out dupMap))
                            {
                                throw new EGtException("Duplicates dictionary error...");
                            }

                            List<PollingAnswerData> dupList;
                            if (!dupMap.TryGetValue(data.DateEnvoiUTC, out dupList))
                            {
                                dupList = new List<PollingAnswerData>();
                                dupList.Add(data);
                                dupMap.Add(data.DateEnvoiUTC, dupList);
                            }
                            else
                            {
                                // A duplicate loses its attachment files and its item, and the
                                // rollback discards everything done for it, so it is neither
                                // inserted nor reported as invalid.
                                if (IsDuplicate(ADB, data, answerBlob, dupList))
                                {
                                    for (int p = 0; p < item.PJs.Count; p++)
                                    {
                                        IOUtils.DeleteFile(ABaseDir + "\\" + item.PJs[p].FileName);
                                    }
                                    AReceived.RemoveAt(i);
                                    ADB.RollbackTransaction();
                                    continue;
                                }
                                dupList.Add(data);
                            }
                        }

                        // The new id comes from the answer sequence; it also marks the answer as
                        // stored for IsDuplicate and for the first/next choice in DoBuildMails.
                        data.AId = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Answer);
                        DBCommand cmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.Answer, false,
                                                                new[]
                                                                    {
                                                                        "QANS_ID", "QSNT_ID", "QANS_SENT",
                                                                        "QANS_RECIEVED", "QANS_BLOB",
                                                                        "QANS_KV_AXES_VALUES", "QANS_ROOTEKV_AXES_VALUES",
                                                                        "QANS_REFUSSTATUS",
                                                                        "QANS_EFFECTIVE_ADDRESS",
                                                                        "QANS_REPCOMMENT",
                                                                        "QANS_CERTIFICATE",
                                                                        "QANS_VALIDATIONSTATUS"
                                                                    });
                        try
                        {
                            cmd.Transaction = ADB.CurrentTransaction;
                            cmd.Parameters[0].Value = data.AId;
                            // An answer without a questionnaire row is stored with no QSNT_ID,
                            // keeping the received mail content.
                            if ((data.Orphan & OrphanStatus.NoQst) != 0)
                            {
                                cmd.Parameters[1].Value = null;
                            }
                            else
                            {
                                cmd.Parameters[1].Value = data.QId;
                            }
                            cmd.Parameters[2].Value = data.DateEnvoiUTC;
                            cmd.Parameters[3].Value = data.DateReceivedUTC;
                            cmd.Parameters[4].Value = answerBlob;
                            cmd.Parameters[5].Value = answerValues;
                            cmd.Parameters[6].Value = answerRootValues;
                            cmd.Parameters[7].Value = (int)data.Refused;
                            cmd.Parameters[8].Value = data.EffectiveAddress;
                            // The free-text comment goes through HTMLSanitizer before storage;
                            // data.Comment itself keeps the raw text.
                            cmd.Parameters[9].Value = HTMLSanitizer.Sanitize(data.Comment);
                            cmd.Parameters[10].Value = answerCertif;
                            // A draft answer is stored with validation status Draft, any other
                            // with None.
                            cmd.Parameters[11].Value = data.Draft ? (int)AnswerValidationStatus.Draft : (int)AnswerValidationStatus.None;
                            cmd.ExecuteNonQuery();
                        }
                        finally
                        {
                            cmd.Dispose();
                        }
                        string entString = "";
                        if (data.KVValues != null)
                            entString = string.Format("entity {0} ",
                                                      data.KVValues.GetEntityString());

                        if (data.Orphan != OrphanStatus.None)
                        {
                            GTEnvironment.Instance.AddToLog(LogLevel.Info,
                                               "Orphan answer {0} inserted from {1}: {2}",
                                               data.AId, data.SentAddress,
                                               data.Orphan.ToString());
                        }
                        else if (data.Refused != AnswerRefused.No)
                        {
                            GTEnvironment.Instance.AddToLog(LogLevel.Info,
                                               "Answer {0} from {1} for {2} {3}inserted but refused: {4} closed.",
                                               data.AId, data.SentAddress, camp,
                                               entString, (data.Refused == AnswerRefused.CampClosed ? "campaign" : "questionnaire"));
                        }
                        else
                        {
                            GTEnvironment.Instance.AddToLog(LogLevel.Info,
                                               "Answer {0} from {1} for {2} {3}inserted.",
                                               data.AId, data.SentAddress, camp,
                                               entString);
                        }

                        // The item is done: its attachment files are deleted and it leaves
                        // AReceived.
                        for (int p = 0; p < item.PJs.Count; p++)
                        {
                            IOUtils.DeleteFile(ABaseDir + "\\" + item.PJs[p].FileName);
                        }
                        AReceived.RemoveAt(i);

                        // SysVars are rebuilt from the values just looked up, for the
                        // acknowledgement mails built later by DoBuildMails.
                        data.SysVars = new List<SysVar>();

                        if (data.Orphan == OrphanStatus.None)
                        {
                            data.SysVars.Add(new SysVarModelName(camp.ModelName));
                            data.SysVars.Add(new SysVarModelFile(camp.ModelBlobName));
                            data.SysVars.Add(new SysVarDateAnswer(data.DateEnvoiUTC));
                            data.SysVars.Add(new SysVarDateReception(data.DateReceivedUTC));
                            data.SysVars.Add(new SysVarDateRefus(DateTime.UtcNow));
                            data.SysVars.Add(new SysVarDateArrete(camp.DateArrete));
                            data.SysVars.Add(new SysVarDateLaunch(camp.DateExec));
                            data.SysVars.Add(
                                new SysVarUrlInstanceAnswer(camp.PjtId, camp.MdlId, camp.DateArrete, data.QId));
                            // A non-orphan had its questionnaire row found, so KVValues is set.
                            // The answer joins the group holding stored rows with the same values,
                            // which is how DoBuildMails tells a first answer from a next one.
                            object[] values = data.KVValues.GetValidationValues();

                            Dictionary<object[], List<PollingAnswerData>> kvMap;
                            if (!m_Dictionary.TryGetValue(camp, out kvMap))
                            {
                                throw new EGtException("Dictionary error...");
                            }
                            // Registering the campaign makes DoBuildMails visit it; the set keeps
                            // the first instance added in this run.
                            if (!m_CampReceived.Contains(camp))
                                m_CampReceived.Add(camp);

                            List<PollingAnswerData> ansList;

                            if (!kvMap.TryGetValue(values, out ansList))
                            {
                                ansList = new List<PollingAnswerData>();
                                ansList.Add(data);
                                kvMap.Add(values, ansList);
                            }
                            else
                            {
                                ansList.Add(data);
                            }
                        }
                        else
                        {
                            m_OrphanAnswers.Add(data);
                        }

                        // The answer is committed before notifications and triggers run, so a
                        // failure in them does not remove it.
                        ADB.CommitTransaction();

                        // An answer with no axis values, such as an orphan without a questionnaire
                        // row, gets no notification or trigger; its id is still recorded for
                        // migration.
                        if (data.KVValues == null)
                        {
                            m_AnswerIds.Add(data.AId);
                            continue;
                        }

                        SMTPSender sender = new SMTPSender();
                        long fromUserId = -1;
                        if (!string.IsNullOrEmpty(data.EffectiveAddress))
                        {
                            fromUserId = User.GetUserIdFromEmail(ADB, data.EffectiveAddress);
                        }
                        List<long> notifiedUsers = new List<long>();
                        long itemId = 0;
                        string approverName = User.UserNameFromEmail(ADB, data.EffectiveAddress);

                        // A final answer notifies users who may view the model, except its author.
                        // Validators and managers are notified only when the answer's diffusion
                        // and validation axes fall in their filter for that model, checked against
                        // the validation bit or, for managers, the campaign deletion bit.
                        if (!data.Draft)
                        {
                            AxesValues axesFilter = data.KVValues.GetSortedByUsage(ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
                            foreach (User u in User.GetVisualiseurForModel(ADB, camp.MdlId))
                            {
                                if (u.Id != fromUserId)
                                {
                                    UserPrivilege privi = User.GetUserPrivilegeFromEmail(ADB, u.EMail, camp.MdlId);
                                    if ((privi == UserPrivilege.VALIDATOR) || (privi == UserPrivilege.MANAGER))
                                    {
                                        // Email is sent only to users who want email
                                        // notifications, but every notified user gets a stored
                                        // notification whose id is collected.
                                        int filterBit = GtCommandConsts.BIT_VALIDATION;
                                        if (privi == UserPrivilege.MANAGER) filterBit = GtCommandConsts.BIT_DELETE_CAMPAIGN;

                                        if (!((u.AppearsInFilterForModel(camp.MdlId, filterBit, axesFilter))))
                                        {
                                            continue;
                                        }
                                    }
                                    notifiedUsers.Add(u.Id);
                                    Notification notif = new Notification(NotificationType.NEW_ANSWER, u.Id, fromUserId, camp.CSntId, data.QId);
                                    if (User.WantsEmailNotifications(ADB, u.Id))
                                    {
                                        Soldebex.GT.SMTP.SMTPSender.Item emailItem = notif.CreateEmail(itemId, u.EMail, camp.ModelName, camp.DateArrete, data.AttachedFileName, approverName);
                                        sender.Items.Add(emailItem);
                                        itemId++;
                                    }

                                    m_NotificationIds.Add(notif.InsertDB(ADB));
                                }
                            }
                        }

                        // Repliers in the questionnaire's entity are notified next, skipping the
                        // author and anyone already notified above; for a draft the type is
                        // NEW_DRAFT.
                        foreach (User u in User.GetRepliersInEntity(ADB, data.QId))
                        {
                            if ((u.Id != fromUserId) && (!notifiedUsers.Contains(u.Id)))
                            {
                                Notification notif = new Notification(data.Draft ? NotificationType.NEW_DRAFT : NotificationType.NEW_ANSWER, u.Id, fromUserId, camp.CSntId, data.QId);
                                
                                if (User.WantsEmailNotifications(ADB, u.Id))
                                {
                                    Soldebex.GT.SMTP.SMTPSender.Item emailItem = notif.CreateEmail(itemId, u.EMail, camp.ModelName, camp.DateArrete, data.AttachedFileName, approverName);
                                    sender.Items.Add(emailItem);
                                    itemId++;
                                }

                                m_NotificationIds.Add(notif.InsertDB(ADB));
                            }
                        }                       

                        Dictionary<long, bool> unused;
                        // These notification mails go out at once; the per-item results are not
                        // read, so a failed one is not kept for retry.
                        sender.Send(out unused);
                        GTEnvironment.Instance.AddToLog(LogLevel.Info,"KVValues {0} ", data.KVValues.GetEntityString());
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "SentKVValues {0} ", data.SentKVValues.GetEntityString());
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "RootExKVValues {0} ", data.RootExKVValues.GetEntityString());
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "SentRootExKVValues {0} ", data.SentRootExKVValues.GetEntityString());

                        // Single-answer triggers run per answer with a copy of its values. The
                        // batch triggers receive, per campaign, one value set per questionnaire:
                        // the one from the first answer processed for it in this batch.
                        TriggerManager.ExecuteSingleAnswerTriggers(ADB, data.CSnt.MdlId, data.QId, data.KVValues.Copy(),
                                                             data.CSnt.DateArrete);

                        TriggerManager.SmallCampaign small = new TriggerManager.SmallCampaign();
                        small.CSntId = data.CSnt.CSntId;
                        small.MdlId = data.CSnt.MdlId;
                        small.DateArrete = data.CSnt.DateArrete;

                        if (!triggers.ContainsKey(small))
                        {
                            triggers.Add(small, new Dictionary<long, AxesValues>());
                        }

                        if (!triggers[small].ContainsKey(data.QId))
                        {
                            triggers[small].Add(data.QId, data.KVValues.Copy());
                        }
                        m_AnswerIds.Add(data.AId);
                    }
                }
                // Runs once after the loop, also when the loop ended on a stop request, for all
                // answers committed in this batch.
                TriggerManager.ExecuteAllAnswerTrigger(ADB, triggers);

            }
            catch (Exception x)
            {
                // The exception is logged at Info level with its stack trace and thrown again to
                // DoIntegrate.
                GTEnvironment.Instance.AddToLog(LogLevel.Info, "Exception {0} ", x.Message);
                GTEnvironment.Instance.AddToLog(LogLevel.Info, "Exception {0} ", x.StackTrace);
                throw x;
            }
            finally
            {
                // Discards whatever transaction an exception or a skipped item left open; answers
                // already committed are not affected.
                ADB.RollbackTransaction();
                if (qstCmd != null) qstCmd.Dispose();
                if (modelCmd !=  null) modelCmd.Dispose();
                if (campCmd != null) campCmd.Dispose();
            }
        }

        /// <summary>
        /// Writes the fetcher configuration, runs the external fetcher and copies its log into the
        /// run log. Exit code success deletes the configuration file and gives Ok; a code from 400
        /// to 499 gives Warning, which lets Poll go on integrating; any other code gives Failed.
        /// </summary>
        PollerStatus DoCalGetMail(string AXmlFile, string APollingDir)
        {
            string resultFile = Path.ChangeExtension(AXmlFile, ".log");
            CalGetMail calGetMail = NewCalGetMail(APollingDir);
            calGetMail.SaveToXml(AXmlFile);
            int err = ExternProcess.RunCalGetMail(AXmlFile, resultFile);
            if (File.Exists(resultFile))
            {
                string resText;
                using (TextReader r = new StreamReader(resultFile, System.Text.Encoding.Default, true))
                    resText = r.ReadToEnd();
                string[] lines = resText.Split('\n');
                resText = "";
                int skipped = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    int p;
                    // Everything up to the first ']' is dropped, so a line like "[INFO] Connected"
                    // is logged as " Connected".
                    if ((p = lines[i].IndexOf(']')) >= 0)
                        lines[i] = lines[i].Substring(p + 1);
                    // Counts mails the fetcher skipped; more than
                    // PollingManager.MAX_SKIPPED_MAILS_BEFORE_WARNING adds a warning unless the
                    // mailbox is reached over POP.
                    if (lines[i].TrimStart().IndexOf("Skipped mail n°") >= 0) skipped++;
                    resText += lines[i];
                    resText += Environment.NewLine;
                }
                GTEnvironment.Instance.AddToLog(LogLevel.Info, resText.TrimEnd('\n', '\r'));
                if (skipped > PollingManager.MAX_SKIPPED_MAILS_BEFORE_WARNING && !(GTEnvironment.Instance.Config.Mails.Poller is GTMailPOP))
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning, "{0} non GT mails skipped: clean your mailbox", skipped);
            }

            // StopOnError is false in NewCalGetMail, so the result depends only on whether the
            // code lies in the recoverable range.
            if (err != ExternProcess.RUN_SUCCESS)
            {
                if (calGetMail.StopOnError || !IsNonStoppingError(err))
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "Polling failed: {0}", err);
                    return PollerStatus.Failed;
                }
                else if (!calGetMail.StopOnError)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning, "=> continue despite error {0}", err);
                    return PollerStatus.Warning;
                }
            }
            else
            {
                // The configuration file is kept after a failed run and deleted only on success.
                IOUtils.DeleteFile(AXmlFile);
            }

            return PollerStatus.Ok;
        }

        /// <summary>
        /// Integrates one batch directory and disposes of what is left. It returns false when the
        /// results cannot be loaded or an exception occurs, true otherwise, including when answers
        /// were invalid or a stop was requested.
        /// </summary>
        private bool DoIntegrate(DB ADB, string ADirectory, DoIntegrateLevel ALevel)
        {
            List<CalGetMail.Item> todoItems = null;
            CalGetMail calGetMail = NewCalGetMail(ADirectory);
            try
            {
                todoItems = calGetMail.LoadResults();
                if (todoItems == null)
                {
                    // At Failed level an empty directory without results is deleted quietly and
                    // reported as false.
                    if (ALevel == DoIntegrateLevel.Failed)
                    {
                        try {
                            string[] lastFileList = Directory.GetFiles(ADirectory);
                            if ((lastFileList == null) || (lastFileList.Length == 0))
                            {
                                IOUtils.DeleteDirectory(ADirectory);
                                return false;
                            }
                        } catch {}
                    }
                    GTEnvironment.Instance.AddToLog(LogLevel.Error,
                                       "Level {0}, Cannot find results file, polling aborted",
                                       ALevel.ToString());
                    return false;
                }

                // An empty result list means nothing was fetched; the directory is deleted and the
                // batch counts as done.
                if (todoItems.Count == 0)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "No new answers received.");
                    IOUtils.DeleteDirectory(ADirectory);
                    return true;
                }

                // The maps are built once per run, in their own transaction, and then shared by
                // every batch of that run; Poll and SoftPoll reset them to null.
                if (m_Dictionary == null)
                {
                    PerfCounter c = new PerfCounter();
                    c.Point();

                    ADB.BeginTransaction();
                    BuildDictionary(ADB);
                    ADB.CommitTransaction();

                    c.Point();
                    GTEnvironment.Instance.AddToLog(LogLevel.Timings,
                                       "Retrieving data and building dictionary took {0:0.00} ms.",
                                       c.GetMSec());
                    GTEnvironment.Instance.AddMemoryUsageToLog();
                }
                
                IntegrateAnswers(todoItems, ADB, ADirectory);

                // On a stop the remaining items are saved back to the results file. A Current or
                // Posted batch then moves under Interrupted; an Interrupted or Failed batch stays
                // in place for a later run.
                if (m_Stopped)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                       "Level {0}, polling stopped by request", ALevel.ToString());
                    if (todoItems.Count > 0)
                    {
                        calGetMail.SaveResults(todoItems);
                        if ((ALevel == DoIntegrateLevel.Current) || (ALevel == DoIntegrateLevel.Posted))
                            MoveCurrentToNext(ADirectory, GTEnvironment.Instance.EnvDir + POLLING_DIR_STOPPED_BASE);
                    }
                    else
                        IOUtils.DeleteDirectory(ADirectory);
                }
                else if (todoItems.Count > 0)
                {
                    // Items still in the list could not be integrated. They are saved and the
                    // batch moves under Failed, unless it is already a Failed batch, which stays
                    // where it is.
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                       "Level {0}, {1} answers invalid", ALevel.ToString(),
                                       todoItems.Count);
                    calGetMail.SaveResults(todoItems);
                    if (ALevel != DoIntegrateLevel.Failed)
                        MoveCurrentToNext(ADirectory, GTEnvironment.Instance.EnvDir + POLLING_DIR_FAILED_BASE);
                }
                else
                {
                    IOUtils.DeleteDirectory(ADirectory);
                }

                return true;
            }
            catch (Exception x)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error,
                                   "Level {0}, Polling exception: {1}\r\n{2}", ALevel.ToString(),
                                   x.Message, x.StackTrace);

                // A batch that failed at Failed level is given up: its attachment files and its
                // directory are deleted. Other levels save their items and move under Failed.
                if ((todoItems != null) && (todoItems.Count > 0))
                {
                    if (ALevel != DoIntegrateLevel.Failed)
                    {
                        calGetMail.SaveResults(todoItems);
                    }
                    else
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "Previous failed integration has failed again, start cleaning failed directory");
                        for (int i = 0; i < todoItems.Count(); i++)
                        {
                            CalGetMail.Item item = todoItems[i];
                            for (int y = 0; y < item.PJs.Count; y++)
                            {
                                GTEnvironment.Instance.AddToLog(LogLevel.Info, "Delete attachment file : {0}", item.PJs[y].FileName);
                                IOUtils.DeleteFile(ADirectory + "\\" + item.PJs[y].FileName);
                            }
                        }
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "Delete directory : {0}", ADirectory);
                        IOUtils.DeleteDirectory(ADirectory);
                    }
                }

                if (ALevel != DoIntegrateLevel.Failed)
                {
                    MoveCurrentToNext(ADirectory, GTEnvironment.Instance.EnvDir + POLLING_DIR_FAILED_BASE);
                }
                return false;
            }
        }

        /// <summary>
        /// Re-integrates every directory under the polling directory whose name starts with the
        /// prefix for ALevel; levels other than Interrupted and Failed return at once. The result
        /// of each DoIntegrate is not checked, and a stop request ends the loop.
        /// </summary>
        private void DoProcessPrecedents(DB ADB, DoIntegrateLevel ALevel)
        {
            string    s = "";
            switch (ALevel)
            {
                case DoIntegrateLevel.Interrupted:
                    s = STOPPED;
                    break;
                case DoIntegrateLevel.Failed:
                    s = FAILED;
                    break;
                default:
                    return;
            }
            DirectoryInfo    workDir = new DirectoryInfo(GTEnvironment.Instance.EnvDir + PollingManager.POLLING_DIR);
            DirectoryInfo[]  directories = workDir.GetDirectories(s + "*");
            foreach (DirectoryInfo info in directories)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Info, "Processing {0}", info.FullName);
                DoIntegrate(ADB, info.FullName, ALevel);
                if (m_Stopped) return;
            }
        }

        /// <summary>
        /// Pulls the new answers refused for a closed questionnaire out of the campaign groups,
        /// grouped by questionnaire, and builds one merged mail for each. Removing them keeps the
        /// first/next pass from mailing them too; with no message configured the method returns
        /// before removing anything.
        /// </summary>
        void BuildQstClosedMailForCamp(DB ADB, Message AMsgRefusQstClosed, 
                                       Dictionary<object[], List<PollingAnswerData>> ACampDic,
                                       SMTPSender ASender)
        {
            if (AMsgRefusQstClosed == null)
                return;

            Dictionary<long, List<PollingAnswerData>> qstClosedDic = new Dictionary<long, List<PollingAnswerData>>();
            foreach (List<PollingAnswerData> ansList in ACampDic.Values)
            {
                for (int p = ansList.Count - 1; p >= 0; p--)
                {
                    PollingAnswerData ans = ansList[p];
                    // Only answers received in this run are mailed; stored answers were loaded
                    // without refused rows anyway.
                    if (ans.New && ans.Refused == AnswerRefused.QstClosed)
                    {
                        List<PollingAnswerData> qstClosedList;
                        if (!qstClosedDic.TryGetValue(ans.QId, out qstClosedList))
                        {
                            qstClosedList = new List<PollingAnswerData>();
                            qstClosedDic.Add(ans.QId, qstClosedList);
                        }
                        qstClosedList.Add(ans);
                        ansList.RemoveAt(p);
                    }
                }
            }
            if (qstClosedDic.Count == 0)
                return;
            foreach (KeyValuePair<long,List<PollingAnswerData>> kv in qstClosedDic)
            {
                foreach (PollingAnswerData data in kv.Value)
                {
                    // The privilege is looked up for the first address of SentAddress split on ','
                    // and ';', and is added to SysVars in French and English forms for the message
                    // template.
                    UserPrivilege priv = User.GetUserPrivilegeFromEmail(ADB, data.SentAddress.Split(new char[] {',', ';'}, StringSplitOptions.RemoveEmptyEntries).First(), data.CSnt.MdlId);

                    data.SysVars.Add(new SysVarUserPrivilegeFr(priv));
                    data.SysVars.Add(new SysVarUserPrivilegeEn(priv));

                    SetRootExKVValues(ADB, data);
                    SMTPSender.Item item = AMsgRefusQstClosed.CreateItemMerged(
                        AxesValues.Concat(data.SentKVValues, data.SentRootExKVValues),
                        AxesValues.Concat(data.KVValues, data.RootExKVValues), 
                        data.SysVars)
                    ;
                    item.Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id).ToString();
                    item.Entity = data.SentKVValues.GetEntityString();
                    item.To = AMsgRefusQstClosed.ProcessTo(data.SentAddress, data.EffectiveAddress);
                    ASender.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// For a closed campaign, each group holding new answers gets one refusal mail per new
        /// answer. CC information is gathered from every answer of the group, old and new, and the
        /// items are left in place.
        /// </summary>
        void BuildCampClosedMailForCamp(DB ADB, Message AMsgRefusCampClosed, 
                                        Dictionary<object[], List<PollingAnswerData>> ACampDic,
                                        SMTPSender ASender)
        {
            if (AMsgRefusCampClosed == null)
                return;
            foreach (KeyValuePair<object[], List<PollingAnswerData>> kv in ACampDic)
            {
                List<PollingAnswerData> ansList = kv.Value;
                List<PollingAnswerData> newList = new List<PollingAnswerData>();
                foreach (PollingAnswerData data in ansList)
                {
                    if (data.New)
                        newList.Add(data);
                }
                if (newList.Count == 0)
                    continue;
                // GatherCCInfo takes IAnswer items, so the group is copied into a list of that
                // type.
                List<IAnswer> list = new List<IAnswer>();
                foreach (PollingAnswerData data in ansList)
                {
                    list.Add(data);
                }
                Message.CCInfo ccInfo = new Message.CCInfo();
                FilteredAnswers.GatherCCInfo(list, ccInfo);

                foreach (PollingAnswerData data in newList)
                {
                    UserPrivilege priv = User.GetUserPrivilegeFromEmail(ADB, data.SentAddress.Split(new char[] {',', ';'}, StringSplitOptions.RemoveEmptyEntries).First(), data.CSnt.MdlId);

                    data.SysVars.Add(new SysVarUserPrivilegeFr(priv));
                    data.SysVars.Add(new SysVarUserPrivilegeEn(priv));

                    SetRootExKVValues(ADB, data);
                    SMTPSender.Item item = AMsgRefusCampClosed.CreateItemWithAuto(data.SentAddress, data.EffectiveAddress, ccInfo,
                                                 AxesValues.Concat(data.SentKVValues, data.SentRootExKVValues),
                                                 AxesValues.Concat(data.KVValues, data.RootExKVValues),
                                                 data.SysVars);
                    item.Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id).ToString();
                    item.Entity = data.SentKVValues.GetEntityString();
                    ASender.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Two mails per orphan answer: one to its effective address, or the sent address when that
        /// is empty, and one to all admins with a valid mail, sent only when at least one exists.
        /// </summary>
        void BuildOrphanAnswerMail(DB ADB, SMTPSender ASender)
        {
            if ((m_OrphanAnswers == null) || (m_OrphanAnswers.Count == 0))
                return;

            List<User.LoginWithMail> adminMails = User.GetAdminUsersWithValidMail(ADB);
            foreach (PollingAnswerData data in m_OrphanAnswers)
            {
                SMTPSender.Item correspItem = new SMTPSender.Item();
                correspItem.Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id).ToString();
                correspItem.Entity = "<Orphan answer, message to user>";
                correspItem.Subject = ORPHAN_SUBJECT_CORRES;
                if (!string.IsNullOrEmpty(data.EffectiveAddress))
                {
                    correspItem.To = data.EffectiveAddress;
                }
                else
                {
                    correspItem.To = data.SentAddress;
                }
                correspItem.BodyText = ORPHAN_BODYTEXT_CORRES;
                ASender.Items.Add(correspItem);
                if (adminMails.Count > 0)
                {
                    SMTPSender.Item adminItem = new SMTPSender.Item();
                    adminItem.Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id).ToString();
                    adminItem.Entity = "<Orphan answer, message to admins>";
                    adminItem.Subject = string.Format(ORPHAN_SUBJECT_ADMIN, GTEnvironment.Instance.EnvName);
                    adminItem.To = StringUtils.ListToString(adminMails, ',');
                    adminItem.BodyText = string.Format(ORPHAN_BODYTEXT_ADMIN, GTEnvironment.Instance.EnvName);
                    ASender.Items.Add(adminItem);
                }
            }
        }

        /// <summary>
        /// Builds, without sending, the mails for this run: orphan mails first, then per received
        /// campaign the messages its model enables. A closed campaign gets only closed-campaign
        /// refusals; otherwise closed-questionnaire refusals come first, then a first, next or
        /// draft acknowledgement for each new answer.
        /// </summary>
        private SMTPSender DoBuildMails(DB ADB)
        {
            SMTPSender sender = new SMTPSender();
            BuildOrphanAnswerMail(ADB, sender);
            foreach (CampSent camp in m_CampReceived)
            {
                Modele mdl;
                if (!m_Models.TryGetValue(camp.MdlId, out mdl))
                {
                    throw new EGtException("Models dictionary error...");
                }
                Message msgFirst = null;
                if (mdl.PollSendFirst)
                {
                    msgFirst = Message.GetFirstMessage(ADB, MessageType.AnswerARFirst, camp.MdlId);
                }
                Message msgNext = null;
                if (mdl.PollSendNext)
                {
                    msgNext = Message.GetFirstMessage(ADB, MessageType.AnswerARNext, camp.MdlId);
                }
                Message msgCampClosed = null;
                if (mdl.PollSendRefusCampClosed)
                {
                    msgCampClosed = Message.GetFirstMessage(ADB, MessageType.AnswerRefusedCampClosed, camp.MdlId);
                }
                Message msgQstClosed = null;
                if (mdl.PollSendRefusQstClosed)
                {
                    msgQstClosed = Message.GetFirstMessage(ADB, MessageType.AnswerRefusedQstClosed, camp.MdlId);
                }
                Message msgDraft = null;
                // Draft acknowledgements follow the same model flag as next ones, PollSendNext.
                if (mdl.PollSendNext)
                {
                    msgDraft = Message.GetFirstMessage(ADB, MessageType.AnswerDraft, camp.MdlId);
                }
                // A campaign whose model enables none of the five messages is skipped.
                if ((msgFirst == null) && (msgNext == null) && (msgCampClosed == null) && (msgQstClosed == null) && (msgDraft == null))
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "No messages to send for campaign {0}", camp);
                    continue;
                }
                Dictionary<object[], List<PollingAnswerData>> campDic;
                if (!m_Dictionary.TryGetValue(camp, out campDic))
                {
                    throw new EGtException("Dictionary error...");
                }
                // Answers to a closed campaign get only the closed-campaign refusal, even when
                // first or next messages exist.
                if (camp.Status == CampaignStatus.Closed)
                {
                    BuildCampClosedMailForCamp(ADB, msgCampClosed, campDic, sender);
                    continue;
                }
                else
                {
                    BuildQstClosedMailForCamp(ADB, msgQstClosed, campDic, sender);
                }
                // The refusal step may have removed answers; without a first, next or draft
                // message nothing more is built for this campaign.
                if ((msgFirst == null) && (msgNext == null) && (msgDraft == null))
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "No first/next/draft messages to send for {0}", camp);
                    continue;
                }
                foreach (KeyValuePair<object[], List<PollingAnswerData>> kv in campDic)
                {
                    List<PollingAnswerData> ansList = kv.Value;
                    List<PollingAnswerData> newList = new List<PollingAnswerData>();
                    foreach (PollingAnswerData data in ansList)
                    {
                        if (data.New)
                            newList.Add(data);
                    }
                    if (newList.Count == 0)
                        continue;
                    // True only when the group holds an answer stored before this run (AId > 0 and
                    // not New). For a group made of an unanswered row and two new final answers it
                    // stays false: the earlier answer gets the first message, the later one the
                    // next message.
                    bool hadFirst = true;
                    foreach (PollingAnswerData data in ansList)
                    {
                        hadFirst = (data.AId > 0) && !data.New;
                        if (hadFirst)
                            break;
                    }
                    // Without a next or draft message, a group that already had a first answer
                    // needs no mail.
                    if (hadFirst && msgNext == null && msgDraft == null)
                        continue;

                    // Sorting by send time gives the first message to the earliest new answer.
                    newList.Sort(
                        delegate(PollingAnswerData a1, PollingAnswerData a2)
                        {
                            return DateTime.Compare(a1.DateEnvoiUTC, a2.DateEnvoiUTC);
                        }
                    );
                    Message msgAnswer;
                    foreach (PollingAnswerData data in newList)
                    {
                        // A draft takes the draft message and does not use up the first message,
                        // so the next final answer can still get it.
                        if (data.Draft) msgAnswer = msgDraft;
                        else if (!hadFirst)
                        {
                            msgAnswer = msgFirst;
                            hadFirst = true;
                        }
                        else
                        {
                            msgAnswer = msgNext;
                        }
                            
                        // A null message means the model does not enable that kind, and the answer
                        // gets no mail.
                        if (msgAnswer == null)
                            continue;

                        SetRootExKVValues(ADB, data);
                        // CC information comes from the whole group; for a final answer the
                        // model's viewers are added as answerers and correspondents, and the
                        // entity's repliers always as correspondents.
                        Message.CCInfo ccInfo = new Message.CCInfo();
                        FilteredAnswers.GatherCCInfo(ansList.ToArray(), ccInfo);
                        

                        if (!data.Draft)
                        {
                            foreach (User u in User.GetVisualiseurForModel(ADB, camp.MdlId))
                            {
                                ccInfo.Answerers.Add(u.EMail);
                                ccInfo.Corresps.Add(u.EMail);
                            }
                        }
                        foreach (User u in User.GetRepliersInEntity(ADB, data.QId))
                        {
                            ccInfo.Corresps.Add(u.EMail);
                        }

                        // Same privilege lookup as for refusals, from the first address of
                        // SentAddress.
                        UserPrivilege priv =  User.GetUserPrivilegeFromEmail(ADB, data.SentAddress.Split(new char[] {',', ';'}, StringSplitOptions.RemoveEmptyEntries).First(), data.CSnt.MdlId);

                        data.SysVars.Add(new SysVarUserPrivilegeFr(priv));
                        data.SysVars.Add(new SysVarUserPrivilegeEn(priv));

                        // The mail goes to the effective address, or to the sent address when the
                        // answer carries none.
                        SMTPSender.Item item =
                            msgAnswer.CreateItemWithAuto(
                                string.IsNullOrEmpty(data.EffectiveAddress) ? data.SentAddress : data.EffectiveAddress, data.EffectiveAddress,
                                ccInfo, AxesValues.Concat(data.SentKVValues, data.SentRootExKVValues),
                                AxesValues.Concat(data.KVValues, data.RootExKVValues), data.SysVars)
                            ;
                        item.Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id).ToString();
                        item.Entity = data.KVValues.GetEntityString();
                        sender.Items.Add(item);
                        // The answer's correspondent is resolved by email; only addresses that
                        // resolve to a user id greater than 0 get a stored notification.
                        long correspondantId = User.GetUserIdFromEmail(ADB, data.EffectiveAddress);
                        List<long> notifiedUsers = new List<long>();
                        // This scans only the item just added for this answer. Within one answer,
                        // notifiedUsers keeps each user to one notification, and the answer's own
                        // correspondent is excluded.
                        foreach (Soldebex.GT.SMTP.SMTPSender.Item emailItem in new[] { item })
                        {
                            foreach (string addr in emailItem.To.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                long destinataireId = User.GetUserIdFromEmail(ADB, addr);

                                if ((destinataireId > 0) && !notifiedUsers.Contains(destinataireId) && (destinataireId != correspondantId))
                                {
                                    notifiedUsers.Add(destinataireId);
                                    
                                    Notification notif = new Notification(data.Draft ? NotificationType.NEW_DRAFT :NotificationType.NEW_ANSWER, destinataireId, correspondantId, data.CSnt.CSntId, data.QId);

                                    m_NotificationIds.Add(notif.InsertDB(ADB));
                                }
                            }
                            foreach (string addr in emailItem.CC.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                long destinataireId = User.GetUserIdFromEmail(ADB, addr);

                                if ((destinataireId > 0) && !notifiedUsers.Contains(destinataireId) && (destinataireId != correspondantId))
                                {
                                    notifiedUsers.Add(destinataireId);

                                    Notification notif = new Notification(data.Draft ? NotificationType.NEW_DRAFT : NotificationType.NEW_ANSWER, destinataireId, correspondantId, data.CSnt.CSntId, data.QId);

                                    m_NotificationIds.Add(notif.InsertDB(ADB));
                                }
                            }
                            foreach (string addr in emailItem.To.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                long destinataireId = User.GetUserIdFromEmail(ADB, addr);

                                if ((destinataireId > 0) && !notifiedUsers.Contains(destinataireId) && (destinataireId != correspondantId))
                                {
                                    notifiedUsers.Add(destinataireId);

                                    Notification notif = new Notification(data.Draft ? NotificationType.NEW_DRAFT : NotificationType.NEW_ANSWER, destinataireId, correspondantId, data.CSnt.CSntId, data.QId);

                                    m_NotificationIds.Add(notif.InsertDB(ADB));
                                }
                            }
                        }
                    }
                }
            }
            return sender;
        }

        /// <summary>
        /// Sends every pending mail file in the polling directory. A file whose items all go out is
        /// deleted; otherwise sent items and items with a non-numeric id are removed and the rest
        /// are saved back for the next run. A file with no items is left as it is.
        /// </summary>
        void DoSendMails(DB ADB)
        {
            DirectoryInfo directory = new DirectoryInfo(GTEnvironment.Instance.EnvDir + PollingManager.POLLING_DIR);
            FileInfo[] files = directory.GetFiles(SENDMAIL_BASE_FILENAME + "*.xml");
            if (files.Length == 0)
                return;
            foreach (FileInfo fileInfo in files)
            {
                string filePath = fileInfo.FullName;
                SMTPSender sender = new SMTPSender();
                sender.LoadItemsFromXml(filePath);
                if (sender.Items.Count == 0)
                    continue;
                Dictionary<long, bool> recordMap;
                // Send returns the number of items sent; recordMap tells per numeric item id
                // whether that item went out.
                if (sender.Send(out recordMap) == sender.Items.Count)
                {
                    foreach (Soldebex.GT.SMTP.SMTPSender.Item item in sender.Items)
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "Entity '{2}', mail {0} succesfully sent to {1}",
                                           item.Id, item.To, item.Entity);
                    }
                    IOUtils.DeleteFile(filePath);
                    continue;
                }
                // Walking backwards keeps RemoveAt from shifting items not yet checked.
                for (int p = sender.Items.Count - 1; p >= 0; p--)
                {
                    Soldebex.GT.SMTP.SMTPSender.Item item = sender.Items[p];
                    long id;
                    if (!long.TryParse(item.Id, out id))
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Warning, "Invalid sender entry: Id = {0} deleted.", item.Id);
                        sender.Items.RemoveAt(p);
                        continue;
                    }
                    if (recordMap[id])
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "Entity '{2}', mail {0} succesfully sent to {1}",
                                           item.Id, item.To, item.Entity);
                        sender.Items.RemoveAt(p);
                    }
                    else
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                           "Entity {2}, sending mail {0} to {1} failed, saved for next polling....",
                                           item.Id, item.To, item.Entity);
                    }
                }
                if (sender.Items.Count == 0)
                {
                    IOUtils.DeleteFile(filePath);
                    continue;
                }
                // Only failed items remain, and the file is rewritten with them for the next run.
                sender.SaveItemsToXml(filePath);
            }
        }

        /// <summary>
        /// Deletes poller log rows whose end time is older than ADays before now in UTC; with ADays
        /// 30 every run that ended more than 30 days ago is removed.
        /// </summary>
        void CleanupDBLog(DB ADB, int ADays)
        {
            DateTime oldestDate = DateTime.UtcNow.AddDays(-ADays).AsZulu();
            string sParam = ADB.SQLMakeParam("POL_END");
            using (DBCommand cmd =
                ADB.CreateCommand("DELETE FROM {0} WHERE POL_END < {1}",
                                 ADB.GTTableName(GTDBConsts.GTTable.Poller), sParam))
            {
                cmd.AddParameter(sParam, oldestDate);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates this run's poller row with end time, log text and final status. It does nothing
        /// when the connection check fails or a transaction is still open, and any exception is
        /// swallowed.
        /// </summary>
        void WriteLogToDB(LogStringBuilder ALog, DB ADB, PollerStatus AStatus)
        {
            try
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "In WriteLogToDB log size : {0}", ALog.Builder.Length);
                string error;
                if (!ADB.CheckConnection(out error) || ADB.InTransaction())
                    return;
               GTEnvironment.Instance.AddToLog(LogLevel.Debug, "In WriteLogToDB 2");
                using (DBCommand cmd = ADB.CreateUpdateCommand(
                        GTDBConsts.GTTable.Poller,
                        "POL_ID", m_PollId,
                        new[]
                        {
                            "POL_END",
                            "POL_TEXT",
                            "POL_STATUS"
                        }))
                {
                    cmd.Parameters[0].Value = DateTime.UtcNow;
                    cmd.Parameters[1].Value = ALog.Builder.ToString();
                    cmd.Parameters[2].Value = (int)AStatus;
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Thread body for StartThread: runs Poll under the global mutex, so runs holding it never
        /// overlap, swallows any exception and then clears m_Thread and calls the termination
        /// callback.
        /// </summary>
        void ThreadProc()
        {
            GTEnvironment.SynchMutex.WaitOne();
            try
            {
                Poll();
            }
            catch (Exception)
            {
            }
            finally
            {
                GTEnvironment.SynchMutex.ReleaseMutex();
                m_Thread = null;
                if (m_OnTerminate != null) m_OnTerminate.Invoke();
            }
        }

        /// <summary>
        /// One full run. clearLogger ends any log capture in progress before a new one starts. The
        /// inner finally builds and saves mails even after a failure, a stop or an early return, so
        /// answers already committed still get their messages; the outer finally settles the
        /// status, migrates the collected ids and writes the log row.
        /// </summary>
        void Poll(bool clearLogger = false)
        {
            DB             db = null;

            // Per-run state is reset, so maps built by an earlier run are rebuilt from the
            // database.
            m_Dictionary = null;
            m_DuplicatesDictionary = null;
            m_AnswererDictionary = null;
            m_CampReceived = new HashSet<CampSent>();
            m_OrphanAnswers = new List<PollingAnswerData>();

            PerfCounter    t1 = new PerfCounter();
            PerfCounter    t2 = new PerfCounter();
            t2.Point();
            string GTPollingDir = GTEnvironment.Instance.EnvDir + PollingManager.POLLING_DIR;
            string curDir       = GTEnvironment.Instance.EnvDir + POLLING_DIR_CURRENT;
            string precDir      = GTEnvironment.Instance.EnvDir + POLLING_DIR_FAILED_BASE;
            string postDir      = GTEnvironment.Instance.EnvDir + PollingManager.POSTANSWER_DIR;
            string resXmlFile   = GTPollingDir + "\\" + POLLING_FILENAME;

            PollerStatus pollerStatus = PollerStatus.Ok;
            if (clearLogger)
            {
                GTEnvironment.Instance.CurrentLogStringBuilder();
                GTEnvironment.Instance.EndLogLogging();
            }
            LogStringBuilder logger = GTEnvironment.Instance.StartLogLogging();
            try
            {
                string sError;
                db = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out sError);
                if (db == null)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "Poller cannot connect to GTServer database: {0}", sError);
                    return;
                }

                // Old poller log rows are removed before this run's work starts.
                CleanupDBLog(db, GTEnvironment.Instance.Config.Mails.MaxPollingLogDays);
                m_RepoGUID = db.GetRepoGUID();

                IOUtils.CreateDirectory(GTPollingDir);

                // Mails left by earlier runs are sent before any new answers are integrated.
                DoSendMails(db);

                if (m_Stopped) return;

                try
                {
                    DoProcessPrecedents(db, DoIntegrateLevel.Interrupted);
                    if (m_Stopped) return;
                    DoProcessPrecedents(db, DoIntegrateLevel.Failed);
                    if (m_Stopped) return;

                    t1.Point();
                    GTEnvironment.Instance.AddToLog(LogLevel.Timings,
                                       "Processing precedents took {0:0.00} ms.", t1.GetMSec());
                    // The numbered target is reserved whether or not posted answers exist.
                    string NewPostedAnswerPath = IOUtils.GetNextDirName(GTEnvironment.Instance.EnvDir + POLLING_DIR_ANSWERS);
                    if (Directory.Exists(postDir))
                    {
                        // The lock keeps the posting side from writing into PostedAnswers while
                        // the directory is renamed away. Like SoftPoll, this method moves to a
                        // fresh numbered Answers path.
                        lock (PollingManager.postAnswerLock)
                        {
                            Directory.Move(postDir, NewPostedAnswerPath);
                        }
                        if (!DoIntegrate(db, NewPostedAnswerPath, DoIntegrateLevel.Posted))
                        {
                            pollerStatus = PollerStatus.Failed;
                            return;
                        }
                        if (m_Stopped) return;
                    }

                    // The mailbox is fetched only when a poller mailbox is configured; otherwise
                    // only directories on disk are integrated.
                    if (GTEnvironment.Instance.Config.Mails.Poller != null)
                    {
                        IOUtils.CreateDirectory(curDir, true);
                        pollerStatus = DoCalGetMail(resXmlFile, curDir);
                        // Only Failed ends the run here; Warning goes on to integrate what was
                        // fetched.
                        if (pollerStatus == PollerStatus.Failed)
                            return;
                        t1.Point();
                        if (!DoIntegrate(db, curDir, DoIntegrateLevel.Current))
                        {
                            pollerStatus = PollerStatus.Failed;
                            return;
                        }
                        if (m_Stopped) return;

                        t1.Point();
                        GTEnvironment.Instance.AddToLog(LogLevel.Timings,
                                           "Integrating answers took {0:0.00} ms.", t1.GetMSec());
                    }
                }
                finally
                {
                    // Runs after the integration steps whatever happened there, so mails are built
                    // for every answer already filed in m_CampReceived.
                    t1.Point();
                    SMTPSender sender = DoBuildMails(db);
                    if (sender.Items.Count > 0)
                    {
                        t1.Point();
                        GTEnvironment.Instance.AddToLog(LogLevel.Timings,
                                           "Building integration mails took {0:0.00} ms.",
                                           t1.GetMSec());
                    }
                    GTEnvironment.Instance.AddMemoryUsageToLog();
                    if (sender.Items.Count > 0)
                    {
                        string filePath = IOUtils.GetNextFileName(GTEnvironment.Instance.EnvDir + MAILS_PENDING_FILE_NAME);
                        sender.SaveItemsToXml(filePath);
                    }
                }
                // Sends the file just saved together with any older pending files; an exception
                // from the block above skips this call.
                DoSendMails(db);
            }
            catch (Exception x)
            {
                // The status becomes Failed so the outer finally records it, and the exception
                // goes on to ThreadProc or to Start.
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Polling exception: {0}: {1}\n{2}", 
                    x.GetType().ToString(), x.Message, x.StackTrace);
                pollerStatus = PollerStatus.Failed;
                throw x;
            }
            finally
            {
                // Stopped replaces Ok or Warning when a stop was requested; Failed is kept.
                if (pollerStatus != PollerStatus.Failed)
                {
                    if (m_Stopped)
                        pollerStatus = PollerStatus.Stopped;
                }
                // Ids collected during the run are handed over once and cleared for the next run.
                MigrationRequest.MigrateNewReply(m_AnswerIds.ToArray(), m_NotificationIds.ToArray(), null);
                m_AnswerIds.Clear();
                m_NotificationIds.Clear();
                t2.Point();
                GTEnvironment.Instance.AddToLog(LogLevel.Timings,
                                   "Complete polling took {0:0.00} ms.", t2.GetMSec());
                GTEnvironment.Instance.EndLogLogging();
                // A run that ends Ok but logged a warning is recorded as Warning.
                if ((pollerStatus == PollerStatus.Ok) && logger.HasWarning)
                {
                    pollerStatus = PollerStatus.Warning;
                }
                // Runs even when the connection failed and db is null; WriteLogToDB swallows what
                // follows.
                WriteLogToDB(logger, db, pollerStatus);
                if (db != null)
                    db.Disconnect();
            }
        }

        /// <summary>
        /// A reduced run: integrates only the posted-answers directory, then builds, saves and
        /// sends mails. It does not send pending mails first, does not reprocess Interrupted or
        /// Failed batches, does not fetch the mailbox and writes no poller log row.
        /// </summary>
        void SoftPoll()
        {
            DB db = null;

            m_Dictionary = null;
            m_DuplicatesDictionary = null;
            m_AnswererDictionary = null;
            m_CampReceived = new HashSet<CampSent>();
            m_OrphanAnswers = new List<PollingAnswerData>();

            PerfCounter t1 = new PerfCounter();
            PerfCounter t2 = new PerfCounter();
            t2.Point();
            string GTPollingDir = GTEnvironment.Instance.EnvDir + PollingManager.POLLING_DIR;
            string curDir = GTEnvironment.Instance.EnvDir + POLLING_DIR_CURRENT;
            string postDir = GTEnvironment.Instance.EnvDir + PollingManager.POSTANSWER_DIR;

            PollerStatus pollerStatus = PollerStatus.Ok;
            LogStringBuilder logger = GTEnvironment.Instance.StartLogLogging();
            try
            {
                string sError;
                db = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out sError);
                if (db == null)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "Poller cannot connect to GTServer database: {0}", sError);
                    return;
                }

                CleanupDBLog(db, GTEnvironment.Instance.Config.Mails.MaxPollingLogDays);
                m_RepoGUID = db.GetRepoGUID();

                IOUtils.CreateDirectory(GTPollingDir);

                try
                {
                    // The posted directory is renamed under the lock shared with the posting side,
                    // then integrated as a Posted batch.
                    if (Directory.Exists(postDir))
                    {
                        string newPostedAnswerPath = IOUtils.GetNextDirName(GTEnvironment.Instance.EnvDir + POLLING_DIR_ANSWERS);
                        lock (PollingManager.postAnswerLock)
                        {
                            Directory.Move(postDir, newPostedAnswerPath);
                        }
                        if (!DoIntegrate(db, newPostedAnswerPath, DoIntegrateLevel.Posted))
                        {
                            pollerStatus = PollerStatus.Failed;
                            return;
                        }
                        t1.Point();
                        GTEnvironment.Instance.AddToLog(LogLevel.Timings,
                                           "Integrating answers took {0:0.00} ms.", t1.GetMSec());
                    }

                }
                finally
                {
                    t1.Point();
                    SMTPSender sender = DoBuildMails(db);
                    if (sender.Items.Count > 0)
                    {
                        t1.Point();
                        GTEnvironment.Instance.AddToLog(LogLevel.Timings,
                                           "Building integration mails took {0:0.00} ms.",
                                           t1.GetMSec());
                    }
                    GTEnvironment.Instance.AddMemoryUsageToLog();
                    if (sender.Items.Count > 0)
                    {
                        string filePath = IOUtils.GetNextFileName(GTEnvironment.Instance.EnvDir + MAILS_PENDING_FILE_NAME);
                        sender.SaveItemsToXml(filePath);
                    }
                }
                DoSendMails(db);
            }
            catch (Exception x)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Polling exception: {0}: {1}\n{2}",
                    x.GetType().ToString(), x.Message, x.StackTrace);
                pollerStatus = PollerStatus.Failed;
                throw x;
            }
            finally
            {
                if (pollerStatus != PollerStatus.Failed)
                {
                    if (m_Stopped)
                        pollerStatus = PollerStatus.Stopped;
                }
                MigrationRequest.MigrateNewReply(m_AnswerIds.ToArray(), m_NotificationIds.ToArray(), null);
                m_AnswerIds.Clear();
                m_NotificationIds.Clear();
                t2.Point();
                GTEnvironment.Instance.AddToLog(LogLevel.Timings,
                                   "Complete Soft polling took {0:0.00} ms.", t2.GetMSec());
                GTEnvironment.Instance.EndLogLogging();
                if ((pollerStatus == PollerStatus.Ok) && logger.HasWarning)
                {
                    pollerStatus = PollerStatus.Warning;
                }
                if (db != null)
                    db.Disconnect();
            }
        }

        /// <summary>
        /// Asks the polling thread to stop and waits up to AWaitTimeSecs seconds, for example 300
        /// becomes a 300000 ms Join. A thread still alive after that is aborted. With no live
        /// thread only the flag is set.
        /// </summary>
        private void StopThread(int AWaitTimeSecs)
        {
            if (m_Thread == null || !m_Thread.IsAlive)
            {
                m_Thread = null;
                m_Stopped = true;
                return;
            }
            m_Stopped = true;
            // The flag is set before waiting, so the thread can stop at its next check.
            m_Thread.Join(1000 * AWaitTimeSecs);
            if (this.IsPolling())
            {
                m_Thread.Abort();
                GTEnvironment.Instance.AddToLog(LogLevel.Warning,
                                   "Polling thread killed after {0} secs.", AWaitTimeSecs);
            }
            m_Thread = null;
        }

        #endregion

        /// <summary>
        /// Waits up to 300 seconds for the current run to reach a stop point.
        /// </summary>
        public void Stop()
        {
            StopThread(300);
        }

        /// <summary>
        /// Starts a background run. Returns -1 when one is already running, -2 when the database
        /// cannot be reached, -3 when the licence cannot be read, otherwise the new poll id after
        /// its Running row is inserted.
        /// </summary>
        public long StartThread()
        {
            if (IsPolling())
                return -1;
            string sError;
            DB db = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out sError);
            if (db == null)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Poller cannot connect to GTServer database: {0}", sError);
                return -2;
            }
            try
            {
                Licence l = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                m_MaxAnswerers = l.nRep;
            }
            catch (Exception e)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Poller cannot get licence info: {0}", e.Message);
                return -3;
            }
            try
            {
                // The id comes from the poller sequence; the run itself opens its own connection,
                // so this one is closed in the finally.
                m_PollId = db.GetNextSequenceVal(GTDBConsts.GTSequence.Poller);
                using (DBCommand cmd = db.CreateInsertCommand(GTDBConsts.GTTable.Poller,
                        new[] {
                        "POL_ID",
                        "POL_START",
                        "POL_STATUS"}))
                {
                    cmd.Parameters[0].Value = m_PollId;
                    cmd.Parameters[1].Value = DateTime.UtcNow;
                    cmd.Parameters[2].Value = (int)PollerStatus.Running;
                    cmd.ExecuteNonQuery();
                }
                m_Stopped = false;
                m_Thread = new Thread(ThreadProc);
                m_Thread.Name = "PollingThread";
                m_Thread.Start();
                return m_PollId;
            }
            finally
            {
                db.Disconnect();
            }
        }

        public bool IsPolling()
        {
            return (m_Thread != null && m_Thread.IsAlive);
        }

        /// <summary>
        /// Runs a full poll on the calling thread with a poll id supplied by the caller, after
        /// inserting its Running row. Unlike StartThread it does not take the global mutex and
        /// throws on connection or licence errors.
        /// </summary>
        public void Start(long pollId)
        {
            string sError;
            DB db = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out sError);
            if (db == null)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Poller cannot connect to GTServer database: {0}", sError);
                throw new Exception(string.Format("Poller cannot connect to GTServer database: {0}", sError));
            }
            try
            {
                Licence l = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                m_MaxAnswerers = l.nRep;
            }
            catch (Exception e)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Poller cannot get licence info: {0}", e.Message);
                throw e;
            }
            try
            {
                m_PollId = pollId;
                using (DBCommand cmd = db.CreateInsertCommand(GTDBConsts.GTTable.Poller,
                        new[] {
                        "POL_ID",
                        "POL_START",
                        "POL_STATUS"
                        }))
                {
                    cmd.Parameters[0].Value = m_PollId;
                    cmd.Parameters[1].Value = DateTime.UtcNow;
                    cmd.Parameters[2].Value = (int)PollerStatus.Running;
                    cmd.ExecuteNonQuery();
                }
                // The stop flag is cleared so a stop requested earlier does not end this run at
                // once.
                m_Stopped = false;
                Poll(true);
                if (m_OnTerminate != null) m_OnTerminate.Invoke();
            }
            catch (Exception x)
            {
                throw x;
            }
            finally
            {
                db.Disconnect();
            }
        }

        /// <summary>
        /// Runs SoftPoll on the calling thread after reading the answerer cap from the licence; no
        /// poller row is created, and connection or licence errors are thrown to the caller.
        /// </summary>
        public void StartSoftPoll()
        {
            string sError;
            DB db = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out sError);
            if (db == null)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Poller cannot connect to GTServer database: {0}", sError);
                throw new Exception(string.Format("Poller cannot connect to GTServer database: {0}", sError));
            }

            try
            {
                Licence l = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                m_MaxAnswerers = l.nRep;
            }
            catch (Exception e)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Poller cannot get licence info: {0}", e.Message);
                throw e;
            }

            try
            {
                m_Stopped = false;
                SoftPoll();
                if (m_OnTerminate != null) m_OnTerminate.Invoke();
            }
            catch (Exception x)
            {
                throw x;
            }
            finally
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Info, "******************************** End Soft Polling.");
                db.Disconnect();
            }
        }
    }
}
