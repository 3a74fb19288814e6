/*
 * Defines string constants that give fixed names, mostly PascalCase words plus a few one- to
 * three-letter codes. They are grouped by region into topics such as answers, rights, sessions,
 * scheduling, triggers and password settings. A second class holds integer and character-set
 * constants for password rules. Nothing here runs: two pieces of code agree on a name only by
 * referring to the same constant. Each const value is copied into every compiled caller, and
 * constants that share a value, such as XML_INDEX and XML_IDX (both "Idx"), are indistinguishable
 * at run time.
 */
using System;
using System.Collections.Generic;

namespace Soldebex.GT
{
    /// <summary>
    /// Mixes the keywords string and String, which both mean System.String; the String spelling is
    /// why the file needs using System. Regions only fold the editor view, and all constants share
    /// one class scope. A new constant name must be unique across the whole class, even though the
    /// region titles Message, Rights, Launch and Processes each appear twice.
    /// </summary>
    public sealed class XmlConsts
    {
        // root
        public const string XML_ROOT = "root";

        // shared
        public const String XML_ID = "Id";
        public const String XML_NAME = "Name";
        public const String XML_DESCRIPTION = "Description";
        public const String XML_UID = "UId";
        public const String XML_LOGIN = "Login";
        public const String XML_CYPHEREDPWD = "CypheredPwd";
        public const String XML_CYPHEREDINIT = "CypheredInit";
        public const String XML_IDENTIFIER = "Identifier";
        public const String XML_PRIVILEGE = "Privilege";
        public const String XML_ACTION = "Action";
        public const String XML_ADDITIONAL = "Additional";
        public const String XML_SYNCACTID = "SyncActId";
        public const String XML_PARAMS = "Params";
        public const String XML_MESSAGES = "Messages";
        public const String XML_MESSAGE = "Message";
        public const String XML_PJS = "PJs";
        public const string XML_STOPONERROR = "StopOnError";
        public const string XML_ALWAYSRECONNECT = "AlwaysReconnect";
        public const String XML_SUBJECT = "Subject";
        public const String XML_TO = "To";
        public const String XML_CC = "CC";
        public const String XML_BCC = "BCC";
        public const String XML_REPLYTO = "ReplyTo";
        public const String XML_BODYTEXT = "BodyText";
        public const String XML_ORIGINALBODY = "OriginalBody";
        public const String XML_TO_OVERRIDE = "ToOverride";
        public const String XML_AUTO = "Auto";
        public const String XML_PJ = "PJ";
        public const String XML_DISPLAYNAME = "DisplayName";
        public const String XML_TIMESTAMPUTC = "TimeStampUTC";
        public const String XML_FROM = "From";
        public const String XML_DELETEMAILS = "DeleteMails";
        public const String XML_SUBJECTCONTAINS = "SubjectContains";
        public const String XML_OUTPUTDIR = "OutputDir";
        public const String XML_FILENAME = "FileName";
        public const String XML_DEFAULTMESSAGES = "DefaultMessages";
        public const String XML_TYPE = "Type";
        public const String XML_MSGFOLLOWUP = "MsgFollowUp";
        /// <summary>
        /// Plural and singular pairs such as XML_MODELS/XML_MODEL, XML_GROUPS/XML_GROUP and
        /// XML_ITEMS/XML_ITEM differ only by a trailing "s". A test that checks only a prefix would
        /// match both members of a pair.
        /// </summary>
        public const String XML_MODELS = "Models";
        public const String XML_MODEL = "Model";
        public const String XML_GROUPS = "Groups";
        public const String XML_GROUP = "Group";
        public const String XML_USERRIGHTS = "UserRights";
        public const string XML_RIGHTS = "Rights";
        public const String XML_MID = "MId";
        public const String XML_GID = "GId";

        // Filtre externe
        public const string XML_AXEFILTERIDENT = "AxeFilterIdentifiant";
        public const string XML_TABLENAME = "TableName";
        public const string XML_AXESFILTRANTS = "AxesFiltrants";
        public const string XML_FILTERS = "Filters";
        public const string XML_ITEMFILTER = "ItemFilter";

        // answer
        public const String XML_ANSWER = "Answer";
        public const String XML_DATA = "Data";
        public const String XML_DATAS = "Datas";
        public const String XML_BLOBNAME = "BlobName";
        /// <summary>
        /// From here to XML_NULL the values are short codes, not words. Compared as exact strings,
        /// XML_VALUE ("V") and XML_VALUE_FULL ("Value") are different names, as are XML_DATATYPE
        /// ("T") and XML_TYPE ("Type").
        /// </summary>
        public const String XML_OTHERVALUES = "OVS";
        public const String XML_VALUES = "VS";
        public const String XML_VALUE = "V";
        public const String XML_DATATYPE = "T";
        public const String XML_COLNAME = "C";
        public const String XML_USAGE = "U";
        public const String XML_NULL = "N";

        // Metadata
        public const String XML_AXES = "Axes";
        public const String XML_AXIS = "Axis";
        public const String XML_METADATA = "MetaData";
        public const String XML_CLIENT_DATABASE = "ClientDatabase";
        public const String XML_MODE = "Mode";
        public const String XML_VALIDATIONSTATUS = "ValidationStatus";
        public const String XML_USEVALIDATIONAXES = "UseValidationAxes";
        public const String XML_CALAMECOLUMNS = "SoldebexColumns";
        public const String XML_CALAMECOLUMN = "SoldebexColumn";
        public const string XML_LIST = "List";
        public const String XML_IDLIST = "IdList";
        public const String XML_ITEM = "Item";
        public const String XML_ITEMS = "Items";


        // data ref
        public const String XML_EXPORTPARAMS = "ExportParams";
        public const String XML_INTEGRATION = "Integration";

        // cross xml tag
        public const String XML_TYPE_LOWER = "type";
        public const String XML_IDX_LOWER = "idx";
        public const string XML_EEF = "eef";
        public const string XML_EEF_STRING = "eefString";

        //remove
        public const string XML_PURGEDATA = "PurgeData";
        public const string XML_EXEC_PARAMS = "ExecParams";

        // tools / kernel
        public const String XML_DATEARRETE = "DateArrete";
        public const String XML_TABLE = "Table";
        public const String XML_COLUMN = "Column";
        public const string XML_PREVIEW = "Preview";
        public const string XML_KERNEL = "Kernel";
        public const string XML_KERNELCOLS = "KernelCols";
        public const string XML_COLUMNS = "Columns";
        /// <summary>
        /// Shares the value "Idx" with XML_IDX in the Qst region, so either constant writes and
        /// matches the same name. Changing the value of only one of them would split them.
        /// </summary>
        public const string XML_INDEX = "Idx";
        // Fusion des sorties
        public const string XML_TABLES = "Tables";
        public const string XML_SHEETNAME = "SheetName";
        public const string XML_GENERATEDFILESPATH = "FullGeneratedFilesPath";
        public const string XML_DOSENDMAILS = "DoSendMails";
        public const string XML_DOWRITEFILES = "DoWriteFiles";
        public const string XML_DOZIPFILES = "DoZipFiles";
        public const string XML_DOZIPCOPIEDFILES = "DoZipCopiedFiles";

        /// <summary>
        /// Format de sortie (csv, xlsx)
        /// </summary>
        public const string XML_FORMAT = "Format";

        /// <summary>
        /// Id du fichier envoyé ou reçu dans le mail
        /// </summary>
        // Attachment dynamique
        public const string XML_FILEID = "FileId";

        /// <summary>
        /// Nom du fichier envoyé ou reçu dans le mail
        /// </summary>
        public const string XML_ATTACHNAME = "AttachName";
        #region Diffusion
        /// <summary>
        /// "EMail" differs in case and by a final "s" from XML_EMAILS ("Emails") in the Projects
        /// region. Exact matching keeps the two apart.
        /// </summary>
        public const String XML_EMAIL = "EMail";
        #endregion
        #region Rights

        public const String XML_ISGEST = "IsGest";
        public const String XML_RIGHTSCOUNT = "RightsCount";

        public const String XML_LOCKED = "Locked";
        public const String XML_AFFECTATIONRULETABLE = "AffectationRuleTable";
        public const String XML_AXELINKCA = "AxeLinkAddrBook";
        public const String XML_DIFFUSIONAXIS = "DiffusionAxis";
        public const String XML_ADDRESSBOOK = "AddressBook";
        public const String XML_AXEEMAIL = "AxeEMail";
        public const String XML_ADDITIONALVALAXES = "AddValidationAxes";
        public const String XML_ADDITIONALVISUAXES = "AddVisualizationAxes";
        public const string XML_TAGGEDQSTNAME = "TaggedQstName";
        public const String XML_COMPARTMENTS = "Compartments";
        public const String XML_COMPARTMENT = "Compartment";
        public const String XML_MO = "MO";
        public const String XML_PB = "PB";
        public const String XML_TR = "TR";
        public const String XML_SORTING = "Sorting";
        public const String XML_SORT = "Sort";
        public const String XML_DIRECTION = "Direction";
        public const String XML_TODELETE = "ToDelete";
        public const String XML_TOADDORUPDATE = "ToAddOrUpdate";
        #endregion

        #region Action

        public const String XML_MODELNAME = "ModelName";
        public const String XML_AID = "AId";
        public const String XML_CREATIMESTAMP = "CreateTimeStamp";
        public const String XML_LOGINCREATE = "CreateLogin";
        public const String XML_UPDAPTETIMESTAMP = "UpdateTimeStamp";
        public const String XML_LOGINUPDATE = "UpdateLogin";

        #endregion

        #region Status

        /// <summary>
        /// Every *TimeStamp value in the class is distinct: the four here, CreateTimeStamp and
        /// UpdateTimeStamp in the Action region, and the Exec, Excel and File variants further
        /// down. Each one has to be referenced by its own constant.
        /// </summary>
        public const String XML_ACSID = "ACSId";
        public const String XML_STATUS = "Status";
        public const String XML_QUEUEDTIMESTAMP = "QueuedTimeStamp";
        public const String XML_STARTTIMESTAMP = "StartTimeStamp";
        public const String XML_PREPAREDTIMESTAMP = "PreparedTimeStamp";
        public const String XML_ENDTIMESTAMP = "EndTimeStamp";
        public const String XML_ERRORTEXT = "ErrorText";
        public const String XML_ERRORCODE = "ErrorCode";

        #endregion

        #region Launch

        /// <summary>
        /// Values mix English and French stems (NbReponse and NbEnAttente beside NbValid and
        /// NbInvalid). Only the exact spelling of each value matters when names are matched.
        /// </summary>
        public const String XML_CID = "CId";
        public const String XML_DATEEXEC = "DateExec";
        public const String XML_NBQSTSENT = "NbQstSent";
        public const String XML_NBQSTREPONSE = "NbQstReponse";
        public const String XML_NBREPONSE = "NbReponse";
        public const String XML_NBREPONSEREFUSE = "NbReponseRefuse";
        public const String XML_NBVALID = "NbValid";
        public const String XML_NBINVALID = "NbInvalid";
        public const String XML_NBENATTENTE = "NbEnAttente";

        #endregion
        #region Qst

        public const String XML_MODELID = "ModelId";
        public const String XML_DATEEXECUTION = "DateExecution";
        public const String XML_IDX = "Idx";
        public const String XML_LINES = "Lines";
        public const String XML_LINE = "L";
        public const String XML_VALUE_FULL = "Value";

        #endregion

        #region Answer

        public const String XML_SOLDEBEX = "Soldebex";
        public const String XML_QID = "QId";
        public const String XML_DATERECEP = "DateReception";
        public const String XML_VALIDATIONCOMMENT = "ValidationComment";
        public const String XML_VALIDATIONTIME = "ValidationTime";
        public const String XML_VALIDATOR = "Validator";
        public const String XML_REFUSSTATUS = "RefusStatus";
        public const String XML_QSTCLOSED = "QstClosed";
        #endregion

        #region Sessions
        public const String XML_HASVALIDATIONRIGHT = "HasValidationRight";
        public const String XML_HASQVIEWRIGHT = "HasQViewRight";
        /// <summary>
        /// HasAViewRightForModif and HasQViewRightForModif begin with this value and with
        /// XML_HASQVIEWRIGHT's value respectively. Only whole-string comparison tells each short
        /// name from its longer variant.
        /// </summary>
        public const String XML_HASAVIEWRIGHT = "HasAViewRight";
        // Fiche questionnaire
        public const String XML_HASAVIEWRIGHT_FORMODIF = "HasAViewRightForModif";
        public const String XML_HASQVIEWRIGHT_FORMODIF = "HasQViewRightForModif";
        public const String XML_HASACCEPTREFUSEDRIGHT = "HasAcceptRefusedRight";
        public const String XML_HASRELANCERIGHT = "HasRelanceRight";
        public const String XML_HASCLOSEQSTRIGHT = "HasCloseQstRight";
        public const String XML_HASDELETERIGHT = "HasDeleteRight";
        public const String XML_HASVIEWQSTENVOYERIGHT = "HasViewQstEnvoyeRight";
        public const String XML_COMMENT = "Comment";
        public const String XML_CLOSEDTIME = "ClosedTime";
        #endregion

        #region Message

        public const String XML_ATTACHQST = "AttachQst";
        public const String XML_ATTACHHISTO = "AttachHisto";
        public const String XML_DOSENDMESSAGE = "DoSendMessage";
        public const String XML_INDIVIDUAL = "Individual";

        #endregion

        #region Menu Actions
        public const String XML_ACTIONITEM = "ActionItem";
        // Unification des actions et des modeles
        public const String XML_MODELACTIONS = "ModelActions";

        #endregion

        #region Export
        // Unification des actions et des modeles
        public const String XML_EXPORT = "Export";
        #endregion

        #region DBVersion

        /// <summary>
        /// Holds only the name "DBVersion"; the numeric database versions live in GTDBConsts, and
        /// this class does not refer to them.
        /// </summary>
        public const String XML_DBVERSION = "DBVersion";
        public const String XML_CONFIG = "Config";
        #endregion
        #region ActionStatus

        public const String XML_DATEENVOIQST = "DateEnvoiQst";
        public const String XML_DATEENVOI = "DateEnvoi";

        #endregion

        #region UpdateMethod
        public const String XML_SQL = "SQL";
        public const String XML_INTERTABLENAME = "IntermediateTableName";
        public const String XML_INTERVIEWNAME = "IntermediateViewName";
        public const String XML_KEYTABLENAME = "KeyTableName";
        public const String XML_TEXT = "Text";
        #endregion

        #region Report

        public const String XML_POPDATPATH = "PopDatPath";
        public const String XML_SECURITYFLAGS = "SecurityFlags";
        public const String XML_MODELPATH = "ModelPath";
        public const String XML_FILEPATH = "FilePath";
        public const String XML_CERTAVAILABLE = "CertAvailable";
        public const String XML_DOSIGN = "DoSign";
        public const String XML_DOCRYPTANSWER = "DoCryptAnswer";
        public const String XML_P12_PWD = "P12Pwd";
        public const String XML_P12 = "P12";
        public const String XML_PUBLICATIONFLAGS = "PublicationFlags";

        #endregion
        #region Params
        public const string XML_PJPARAMS = "PjParams";
        public const string XML_ROOTPATH = "RootPath";
        public const string XML_PURGEPATH = "PurgePath";
        public const string XML_ADDDATEARRETETOPATH = "AddDateArreteToPath";
        public const string XML_ADDACTIONNAMETOPATH = "AddActionNameToPath";
        public const string XML_PERSOERRORSASERRORS = "PersoErrorAsErrors";
        public const string XML_POLLSENDFIRST = "PollSendFirst";
        public const string XML_POLLSENDNEXT = "PollSendNext";
        public const string XML_POLLSENDREFUSCAMPCLOSED = "PollSendRefusCampClosed";
        public const string XML_POLLSENDREFUSQSTCLOSED = "PollSendRefusQstClosed";
        #endregion
        #region Message

        public const String XML_MSGID = "MsgId";
        #endregion
        #region Header

        public const String XML_HEADER = "Header";
        #endregion
        #region Diff

        public const String XML_NEWVALUE = "NewValue";
        #endregion
        #region Log

        public const String XML_HASWARNING = "HasWarning";
        public const String XML_ON = "On";
        public const String XML_OUT = "Out";
        public const String XML_IP = "IP";
        /// <summary>
        /// Abbreviated values: the stored strings are "HName" and "ALO", not the constant names.
        /// Anything scanning raw text must look for these values.
        /// </summary>
        public const String XML_HOSTNAME = "HName";
        public const String XML_AUTOLOGOUT = "ALO";
        #endregion

        #region Chordiant

        public const string XML_CLIENTCODE = "ClientCode";
        #endregion

        #region Schedule

        public const String XML_STARTTIME = "StartTime";
        public const String XML_LASTALARM = "LastAlarm";
        public const String XML_OCCURENCESTART = "OccurenceStart";
        public const String XML_OCCURENCESTOP = "OccurenceStop";
        public const String XML_FREQUENCY = "Frequency";
        #endregion

        #region Snapshot

        public const String XML_ACTIONTYPE = "ActType";
        public const String XML_HASANSWERS = "HasAnswers";
        public const String XML_AUTOSELECT = "AutoSelect";
        public const String XML_AUTOSELECT_NOANSWERS = "AutoSelectNoAnswers";
        public const String XML_AUTOSELECT_PENDING = "AutoSelectPending";
        public const String XML_AUTOSELECT_INVALIDATED = "AutoSelectInvalidated";
        public const String XML_ENTITY = "Entity";
        public const String XML_ENTITIES = "Entities";
        #endregion

        #region Project
        public const string XML_NBLAUNCH = "NbLaunch";
        public const string XML_HASPUBLISHURL = "HasPublishURL";
        public const string XML_HASPUBLISHSETUP = "HasPublishSetup";
        /// <summary>
        /// The value "RepoID" does not follow the constant name. As with "EffAddr" further down,
        /// the value, not the name, is what any comparison sees.
        /// </summary>
        public const String XML_REPOGUID = "RepoID";
        #endregion

        #region BlobVersion
        public const String XML_MODELTYPE = "ModelType";
        public const String XML_TOUPDATE = "ToUpdate";
        #endregion

        #region Diffusion_Gest
        /// <summary>
        /// "LCST" begins with "LCS", so a prefix or contains test on the shorter value also matches
        /// the longer one.
        /// </summary>
        public const String XML_LCS = "LCS";
        public const String XML_LCST = "LCST";
        #endregion

        #region Repositories
        public const String XML_HASXLSTOPDF = "HasXLStoPDF";
        #endregion

        #region NewRef
        public const String XML_EXT = "Ext";
        public const String XML_USEADDRVALIDATION = "UseAddrValidation";
        public const string XML_AUTHEMAILREDIRECTING = "AuthEMailRedirecting";
        public const string XML_EFFECTIVEADDRESS = "EffAddr";
        public const string XML_REPCERTIFICATE = "Rep_Certif";
        #endregion
        #region OldRef

        public const String XML_ANSWER_FILE = "AnswerFile";
        #endregion
        #region TestMode

        public const String XML_E = "E";
        public const String XML_GLOBALREDIRADDR = "GlobalRedirAddr";

        #endregion
        #region Processes

        public const string XML_CANNOTHAVETABLE = "CannotHaveTable";
        #endregion
        #region Launch

        public const string XML_DIAGMODE = "DiagMode";
        #endregion

        #region Session
        public const string XML_PROJECTS = "Projects";
        public const string XML_PROJECT = "Project";
        #endregion
        #region Authent

        public const string XML_AUTHENTMODE = "AuthentMode";
        #endregion
        #region Processes

        public const string XML_EXPORTQSTSENTWITHOUTANSWER = "ExportQstSentWithoutAnswer";
        #endregion
        #region Export-Import
        // Unification des actions et des modeles
        public const string XML_NADMIN = "nAdmin";
        /// <summary>
        /// Together with XML_NADMIN just above, these are eight values sharing a lowercase "n"
        /// prefix. The remaining letters mix cases ("nGest" but "nQST" and "nXLS"), so matching
        /// must respect case.
        /// </summary>
        public const string XML_NDEV = "nDev";
        public const string XML_NGEST = "nGest";
        public const string XML_NVAL = "nVal";
        public const string XML_NAUTO = "nAuto";
        public const string XML_NREP = "nRep";
        public const string XML_NQST = "nQST";
        public const string XML_NXLS = "nXLS";
        #endregion

        // Import différentiel
        public const String XML_DIFFERENTIAL = "Differential";

        #region Auto
        public const String XML_NONEXEC = "NonExec";
        #endregion

        #region Authent tokens
        public const string XML_FIRSTNAME = "Firstname";
        public const string XML_LASTNAME = "Lastname";
        public const string XML_PHOTO = "Photo";
        #endregion

        #region ConnectionProperties
        public const string XML_SQL_COMMAND_TIMEOUT = "CommandTimeout";
        #endregion
        #region UserPasswordConfig

        /// <summary>
        /// "PwdChecker" and "PwdCheckerAdmin" are separate values, and the second begins with the
        /// first. The keys that follow, up to "MustChangePwd", are each distinct.
        /// </summary>
        public const string XML_PWD_CHECKER_CONFIG = "PwdChecker";
        public const string XML_PWD_CHECKER_ADMIN_CONFIG = "PwdCheckerAdmin";
        public const string XML_PWD_USED = "PwdUsed";
        /// <summary>
        /// The PwdLenMin, PwdLenMax and Pwd*Count keys share naming with GtPasswordCheckerConsts
        /// below. Nothing in this file links a key to one of those numbers.
        /// </summary>
        public const string XML_PWD_LENGTH_MIN = "PwdLenMin";
        public const string XML_PWD_LENGTH_MAX = "PwdLenMax";
        public const string XML_PWD_MINUS_COUNT = "PwdMinusCount";
        public const string XML_PWD_MAJUS_COUNT = "PwdMajusCount";
        public const string XML_PWD_NUM_COUNT = "PwdNumCount";
        public const string XML_PWD_SYMBOL_COUNT = "PwdSymbolCount";
        public const string XML_PWD_CHARS = "PwdChars";
        public const string XML_PWD_SYMBOLS = "PwdSymbols";
        public const string XML_PWD_POLICY = "PwdPolicy";
        public const string XML_ENABLEFORGOTPASWORD = "EnableForgotPassword";
        public const string XML_ENABLELOCKFAILEDATTEMPTS = "EnableLockFailedAttempts";
        public const string XML_LOCKFAILEDATTEMPTSCOUNT = "LockFailedAttemptsCount";
        public const string XML_ENABLELIFETIME = "EnableLifeTime";
        public const string XML_LIFETIMEMINDAYS = "LifeTimeMinDays";
        public const string XML_LIFETIMEMAXDAYS = "LifeTimeMaxDays";
        public const string XML_USEDICTIONARY = "UseDictionary";
        public const string XML_DICTIONARYFILEPATH = "DictionaryFilePath";
        public const string XML_ENABLEPREVIOUSPASSWORDSCHECKS = "EnablePreviousPasswordsChecks";
        public const string XML_PREVIOUSPASSWORDSCHECKSCOUNT = "PreviousPasswordsChecksCount";
        public const string XML_CHECKVSLOGIN = "CheckVSLogin";
        public const string XML_MUSTCHANGEPWD = "MustChangePwd";
        #endregion

        #region Mail

        public const string XML_READ = "Read";
        public const string XML_USERFROM = "UserIdFrom";
        public const string XML_IMAGEINDEX = "ImageIndex";
        #endregion

        #region Clipboard

        public const string XML_PROJECTID = "ProjectId";
        public const string XML_PROJECTNAME = "ProjectName";
        public const string XML_NBQSTREAD = "NbQstRead";
        public const string XML_RESTITUTION = "Restitution";
        public const string XML_NBPUBLICATIONS = "NbPublications";
        public const string XML_NBTEMPLATES = "NbTemplates";
        public const string XML_NBACTIONS = "NbActions";
        #endregion

        #region Rights

        public const string XML_MANAGERRIGHTS = "HasManagerRights";
        #endregion

        #region Projects
        public const string XML_EMAILS = "Emails";
        public const string XML_DEFAULT = "Default";
        #endregion

        #region EMail

        /// <summary>
        /// Form a timestamp-plus-login pair, like CreateTimeStamp/CreateLogin and
        /// UpdateTimeStamp/UpdateLogin in the Action region.
        /// </summary>
        public const string XML_EXECTIMESTAMP = "ExecTimeStamp";
        public const string XML_EXECLOGIN = "ExecLogin";
        #endregion

        #region Notification

        public const string XML_EMAILNOTIFICATIONS = "EmailNotifications";
        public const string XML_USERCREATION = "UserCreation";
        public const string XML_USERREMOVEANSWERRIGHT = "UserRemoveAnswerRight";
        public const string XML_DATELASTLOGIN = "DateLastLogin";
        public const string XML_NBLOGINS = "NbLogins";
        #endregion

        #region Backup
        public const string XML_INTEGRATED = "Integrated";
        #endregion

        #region Filters
        public const string XML_TID = "TId";
        #endregion

        #region Test QstSent
        public const string XML_ACTIVATED = "Activated";
        #endregion

        #region Trigger
        public const string XML_SOURCE = "Source";
        public const string XML_TRIGGERED_ACTIONS = "TriggeredActions";
        public const string XML_MODELMESSAGES = "ModelMessages";
        public const string XML_MODELTRIGGERS = "ModelTriggers";
        public const string XML_TRIGGER = "Trigger";
        public const string XML_CLOSE = "Close";
        public const string XML_PAST_AND_FUTURE = "PastAndFuture";
        #endregion

        #region RelaunchBatch
        public const string XML_EXCEL = "Excel";
        #endregion

        #region ExcelNames
        public const string XML_EXCELNAME = "ExcelName";
        public const string XML_EXCELTIMESTAMP = "ExcelTimeStamp";
        public const string XML_FILETIMESTAMP = "FileTimeStamp";
        #endregion

        #region HTLMREport
        public const string XML_VISIBLE = "Visible";
        #endregion

        #region Relaunch
        public const string XML_LASTRELAUNCHDATE = "LastRelaunchDate";
        #endregion

        #region Silverlight
        public const string XML_USER_FROM_LOGIN = "UserFromLogin";
        public const string XML_USER_FROM_PHOTO = "UserFromPhoto";
        public const string XML_VALIDATOR_PHOTO = "ValidatorPhoto";
        public const string XML_HAS_ACCOUNT = "HasAccount";
        #endregion

        #region Users
        public const string XML_USERS = "Users";
        #endregion
    }

    /// <summary>
    /// Holds length bounds of 8 and 16, and a minimum of 1 for each of four character kinds. The
    /// four Min*Count values sum to 4, below MinimumLength 8, so at the shortest allowed length 4
    /// characters are left unconstrained by the minimums.
    /// </summary>
    public sealed class GtPasswordCheckerConsts
    {
        public const Int32 MinimumLength = 8;
        public const Int32 MaximumLength = 16;
        public const Int32 MinMinusCount = 1;
        public const Int32 MinMajusCount = 1;
        public const Int32 MinNumCount = 1;
        public const Int32 MinSymbolCount = 1;
        /// <summary>
        /// Holds only the 26 ASCII letters a to z, so a character test against this string counts
        /// no accented or other non-ASCII letter.
        /// </summary>
        public const String MinusChars = "abcdefghijklmnopqrstuvwxyz";
        /// <summary>
        /// Holds 22 punctuation characters. Space, comma, slash, backslash, both quote marks,
        /// less-than, greater-than, pipe, tilde and backtick are absent, so a character test
        /// against this string does not count them.
        /// </summary>
        public const String Symbols = "!@#$%^&*()_-+=[{]};:.?";
    }
}
