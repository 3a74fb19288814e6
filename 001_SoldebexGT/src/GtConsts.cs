/*
 * Defines shared constants for the GT code, with no methods or state: command status strings, a
 * protocol version, command codes, BIT_ indexes, error codes, program error codes, file extensions
 * and registry locations. Command codes fall into two groups: CMD_SYS_ codes below CMD_START, and
 * ordinary CMD_ codes from CMD_START upward. Error codes sit in blocks, each starting at an
 * ERR_CLASS_ value. Every member is a C# const, so its value is copied into each assembly that
 * references it when that assembly is compiled. A changed number therefore reaches other
 * assemblies only after they are rebuilt, and two builds against different values will disagree.
 */
namespace Soldebex.GT
{
    /// <summary>
    /// Holds the command status strings, the protocol version, the command codes and the BIT_
    /// indexes. The class is sealed and has only constants, so members are read through the type
    /// name, as GtCommandConsts.CMD_VIEW_MODEL.
    /// </summary>
    public sealed class GtCommandConsts
    {
        /// <summary>
        /// Status values are whole strings, and C# == on strings is ordinal and case-sensitive, so
        /// "ok" or "Ok" would not equal S_OK.
        /// </summary>
        public const string S_OK = "OK";
        public const string S_ERROR = "ERR";
        public const string S_ACK = "ACK";          // Command was Acknowledged but don't yet processed
        public const string S_NOTPROCESSED = "NPR"; // Command was not processed

        /// <summary>
        /// Because this is a const, each assembly carries its own copy of the 17 it was compiled
        /// with.
        /// </summary>
        public const int I_PROTOCOL_VERSION = 17;

        /// <summary>
        /// CMD_START equals CMD_LIST_ACTIONS, 1024, the lowest ordinary command. Every CMD_SYS_
        /// value here (1 to 106) lies below it, so on these definitions a code under 1024 is a
        /// system command.
        /// </summary>
        public const int CMD_START = 1024;
        /// <summary>
        /// CMD_END is 65536, two to the sixteenth. The highest command defined here,
        /// CMD_EDIT_USER_PROFILE, is 1155, far below it. Read as an exclusive bound, it would admit
        /// codes 1024 to 65535.
        /// </summary>
        public const int CMD_END = 65536;

        /// <summary>
        /// System commands use two bands: 1 to 20, then 100 to 106 for the CMD_SYS_LOGON_ codes.
        /// Commands are told apart only by number, so a new constant needs a value not already
        /// taken, or two commands would be indistinguishable.
        /// </summary>
        public const int CMD_SYS_LOGOUT = 1;
        public const int CMD_SYS_STATUS = 2;
        public const int CMD_SYS_CLIENTREFRESH = 3;
        public const int CMD_SYS_QSTSYNC = 4;
        public const int CMD_SYS_POLLSTATUS = 5;
        public const int CMD_SYS_GETANSWERVERSION = 6;
        public const int CMD_SYS_GETANSWERSETUP = 7;
        public const int CMD_SYS_POSTANSWER = 8;
        public const int CMD_SYS_REGENERATECOMPXML = 9;
        public const int CMD_SYS_POSTANSWER_2 = 10;
        public const int CMD_SYS_FORCEDELETEHISTO = 11;
        public const int CMD_SYS_SENDVALIDATIONADDRMAIL = 12;
        public const int CMD_SYS_GETMODELIDFROMNAME = 13;
        public const int CMD_SYS_GETACTIONS_FOR_MODELNAME = 14;
        public const int CMD_SYS_GETLASTANSWERDATE = 15;
        public const int CMD_SYS_POLLSTATUS_EX = 16;
        public const int CMD_SYS_FORGOTPASSWORD = 17;
        public const int CMD_SYS_QSTSYNCDESC = 18;
        public const int CMD_SYS_QSTSYNCFULL = 20;
        /// <summary>
        /// The seven logon codes run from 100 to 106, one per variant, so the code number alone
        /// tells the variants apart.
        /// </summary>
        public const int CMD_SYS_LOGON_GTCLIENT = 100;
        public const int CMD_SYS_LOGON_DESIGN = 101;
        public const int CMD_SYS_LOGON_GTWEB = 102;
        public const int CMD_SYS_LOGON_AUTOMATION = 103;
        public const int CMD_SYS_LOGON_QA = 104;
        public const int CMD_SYS_LOGON_OAUTH_GTCLIENT = 105;
        public const int CMD_SYS_LOGON_GTONLINE = 106;

        /// <summary>
        /// The ordinary commands run from 1024 to 1155, but not every value in between has a name
        /// here. For example, CMD_EDIT_GROUPS is 1067 and CMD_DELETE_PUBLICATION is 1069. A range
        /// check between 1024 and 1155 therefore does not by itself show that a code is named in
        /// this class.
        /// </summary>
        public const int CMD_LIST_ACTIONS = 1024;
        public const int CMD_INSERT_MODEL = 1025;
        public const int CMD_EXECUTE_ACTION = 1026;
        public const int CMD_VIEW_ANSWER = 1027;
        public const int CMD_LIST_MODEL = 1028;
        public const int CMD_LIST_ACTIONSEXESTATUS = 1029;
        public const int CMD_VIEW_MODEL = 1030;
        public const int CMD_DELETE_MODEL = 1031;
        public const int CMD_DBANDMODELMETADATA = 1032;
        public const int CMD_INSERT_ACTION = 1033;
        public const int CMD_PREPARE_ACTION = 1034;
        public const int CMD_EDIT_MODELE = 1035;
        public const int CMD_EDIT_ACTION = 1036;
        public const int CMD_VIEW_ACTION = 1037;
        public const int CMD_DELETE_ACTION = 1038;
        public const int CMD_LIST_CAMPENCOURS = 1039;
        public const int CMD_LIST_REPONSES = 1040;
        public const int CMD_VALIDATE_ANSWER = 1041;
        public const int CMD_INVALIDATE_ANSWER = 1042;
        public const int CMD_VIEW_ANSWERSTATUS = 1043;
        public const int CMD_VIEW_QSTENVOYE = 1044;
        public const int CMD_PREPARE_IMPORT = 1045;
        public const int CMD_DOPOLLING = 1046;
        public const int CMD_EDIT_DEFAULTMESSAGES = 1047;
        public const int CMD_GETCOMPARTMENTSQL = 1048;
        public const int CMD_VIEWTABLEDATA = 1049;
        public const int CMD_LIST_DEFAULTMESSAGE = 1050;
        public const int CMD_GETFIRSTACTION = 1051;
        public const int CMD_VIEWACTIONLOG = 1052;
        public const int CMD_GETEXECACTION_STATUS = 1053;
        public const int CMD_DELETE_VALIDATIONS_FOR_CAMP = 1054;
        public const int CMD_DELETE_VALIDATIONS_FOR_ANSWER = 1055;
        public const int CMD_COMMIT_ACTION = 1056;
        public const int CMD_ROLLBACK_ACTION = 1057;
        public const int CMD_PREVIEW_ACTION = 1058;
        public const int CMD_PREVIEWBLOB_ACTION = 1059;
        public const int CMD_LIST_USERS = 1060;
        public const int CMD_VIEW_USERRIGHTS = 1061;
        public const int CMD_INSERT_USER = 1062;
        public const int CMD_DELETE_USER = 1063;
        public const int CMD_EDIT_USER = 1064;
        public const int CMD_EDIT_USERRIGHTS = 1065;
        public const int CMD_LIST_GROUP = 1066;
        public const int CMD_EDIT_GROUPS = 1067;

        public const int CMD_DELETE_PUBLICATION = 1069;
        public const int CMD_ACCEPT_REFUSED = 1070;
        public const int CMD_REOPEN_CAMPAIGN = 1071;
        public const int CMD_EDIT_VALIDATIONCOMMENT = 1072;
        public const int CMD_EXPORT = 1073;
        public const int CMD_IMPORT = 1074;
        public const int CMD_DELETE_HISTO = 1075;
        public const int CMD_DELETE_ANSWER = 1076;
        public const int CMD_LIST_POLLING = 1077;
        public const int CMD_DELETE_POLLING = 1078;
        public const int CMD_VIEW_POLLING = 1079;
        public const int CMD_LIST_SESSION_HISTO = 1080;
        public const int CMD_PURGE_SESSION_HISTO = 1081;
        public const int CMD_CLOSE_QST = 1082;
        public const int CMD_COPY_ACTION = 1089;
        public const int CMD_LIST_MESSAGES = 1092;
        public const int CMD_EDIT_MESSAGE = 1093;
        public const int CMD_VIEW_MESSAGE = 1094;
        public const int CMD_DELETE_MESSAGE = 1095;
        public const int CMD_INSERT_MESSAGE = 1096;
        public const int CMD_VIEWMODEL_NORIGHTS = 1097;
        public const int CMD_EXECUTE_ACTION_BYNAME = 1099;
        public const int CMD_VIEW_MESSAGE_FROMNAMES = 1100;
        public const int CMD_USER_PASSWORDCHANGE = 1101;
        public const int CMD_VIEW_ANSWER_FOR_MODIF = 1102;
        public const int CMD_VIEW_QSTENVOYE_FOR_MODIF = 1103;
        public const int CMD_QSTRESTITACTION_FROM_LANCEMENT = 1104;
        public const int CMD_GETPASSWORDPOLICY = 1105;
        public const int CMD_UNLOCK_USER = 1106;
        public const int CMD_COPY_MODEL_AND_ACTIONS = 1107;
        public const int CMD_LIST_NOTIFICATIONS = 1108;
        public const int CMD_MARK_AS_READ_ALL_NOTIFICATIONS = 1109;
        public const int CMD_MARK_AS_READ_NOTIFICATION = 1110;
        public const int CMD_SEND_ANSWER = 1111;
        public const int CMD_THREAD = 1112;
        public const int CMD_THREAD_FOR_ENT = 1113;
        public const int CMD_THREADITEM = 1114;
        public const int CMD_LIST_PROJECTS = 1115;
        public const int CMD_INSERT_PROJECT = 1116;
        public const int CMD_EDIT_PROJECT = 1117;
        public const int CMD_DELETE_PROJECT = 1118;
        public const int CMD_GETIMAGEPOLICY = 1119;
        public const int CMD_USER_IN_ENTITY = 1121;
        public const int CMD_LIST_MODEL_BY_PROJECT = 1122;
        public const int CMD_LIST_ACTIONS_BY_MODEL = 1123;
        public const int CMD_LIST_PUBLICATIONS_BY_MODEL = 1124;
        public const int CMD_LIST_MY_PROJECTS = 1125;
        public const int CMD_LIST_MY_MODELS_BY_PROJECT = 1126;
        public const int CMD_LIST_MY_PUBLICATIONS_BY_MODEL = 1127;
        public const int CMD_LIST_MY_ANSWERS = 1128;
        public const int CMD_UPLOAD_PICTURE = 1129;
        public const int CMD_LIST_SENT_RESTITUTIONS = 1132;
        public const int CMD_VIEW_SENT_RESTITUTION = 1133;
        public const int CMD_MARK_AS_READ_SENT_RESTITUTION = 1134;
        public const int CMD_DBTABLELIST = 1135;
        public const int CMD_EDIT_ANSWERCOMMENT = 1136;
        public const int CMD_LIST_ACTIONS_EXEC_STATUSES_BY_MODEL = 1137;
        public const int CMD_USER_EMAILCHANGE = 1138;
        public const int CMD_MODEL_CHANGE_PROJECT = 1139;
        public const int CMD_USER_EMAILNOTIFICATIONS_UPDATE = 1140;
        public const int CMD_LIST_USER_IN_ENTITY = 1141;
        public const int CMD_LOGON_GET_INFO = 1142;
        public const int CMD_VIEW_TRIGGER = 1143;
        public const int CMD_DELETE_TRIGGER = 1144;
        public const int CMD_INSERT_TRIGGER = 1145;
        public const int CMD_EDIT_TRIGGER = 1146;
        public const int CMD_ACTIVATE_TRIGGER = 1147;
        public const int CMD_GET_TRIGGER_EDIT_INFO = 1148;
        public const int CMD_GET_LICENCE_INFO = 1149;
        public const int CMD_LIST_TRIGGER_BY_MODEL = 1150;
        public const int CMD_OPEN_QST = 1151;
        public const int CMD_DELETE_NOTIFICATION = 1152;
        public const int CMD_MANY_VALIDATION_STATUS = 1153;
        public const int CMD_GET_USER_INFO = 1154;
        public const int CMD_EDIT_USER_PROFILE = 1155;

        /// <summary>
        /// BIT_ values form their own numbering, in bands: 0 to 9 for lists, 20 to 23 for views, 40
        /// to 49 for action execution, 60 to 72 for validation and campaign operations, and 100.
        /// They are unrelated to the CMD_ codes. BIT_VIEW_MODEL is 21 while CMD_VIEW_MODEL is 1030,
        /// so neither can be derived from the other by arithmetic.
        /// </summary>
        public const int BIT_LIST_ACTIONS = 0;
        public const int BIT_LIST_MODEL = 1;

        public const int BIT_LIST_ACTIONSEXESTATUS = 2;
        public const int BIT_LIST_CAMPENCOURS = 3;
        public const int BIT_LIST_REPONSES = 4;
        public const int BIT_LIST_MESSAGES = 7;
        public const int BIT_LIST_PROJECTS = 9;

        public const int BIT_VIEW_ANSWER = 20;
        public const int BIT_VIEW_MODEL = 21;
        public const int BIT_VIEW_ACTION = 22;
        public const int BIT_VIEW_QSTENVOYE = 23;

        /// <summary>
        /// Ten execute-action indexes, 40 to 49, one for each action kind named in the suffix.
        /// </summary>
        public const int BIT_EXECUTE_ACTION_LCTCAMP = 40;
        public const int BIT_EXECUTE_ACTION_INTEGRATION = 41;
        public const int BIT_EXECUTE_ACTION_SIMPLEXLCAL = 42;
        public const int BIT_EXECUTE_ACTION_RELANCE = 43;
        public const int BIT_EXECUTE_ACTION_CLOSECAMP = 44;
        public const int BIT_EXECUTE_ACTION_EXEC_SQL = 45;
        public const int BIT_EXECUTE_ACTION_RESTITUTION_QST = 46;
        public const int BIT_EXECUTE_ACTION_COMBINED = 47;
        public const int BIT_EXECUTE_ACTION_CREATE_MASS_USER = 48;
        public const int BIT_EXECUTE_ACTION_REMOVE_ANSWER_RIGHTS = 49;

        /// <summary>
        /// This band is not contiguous: 60 to 64 and 70 to 72.
        /// </summary>
        public const int BIT_VALIDATION = 60;
        public const int BIT_ACCEPT_REFUSED = 61;
        public const int BIT_CLOSE_QST = 62;
        public const int BIT_VIEW_ANSWER_FOR_MODIF = 63;
        public const int BIT_VIEW_QSTENVOYE_FOR_MODIF = 64;
        public const int BIT_DELETE_CAMPAIGN = 70;
        public const int BIT_REOPEN_CAMPAIGN = 71;
        public const int BIT_DELETE_HISTO = 72;

        /// <summary>
        /// At 100 this is the highest index, so anything sized to hold every BIT_ index needs at
        /// least 101 positions, 0 to 100.
        /// </summary>
        public const int BIT_MESSAGE_MANAGEMENT = 100;
    }

    /// <summary>
    /// Each ERR_CLASS_ value is the base of a block, and the specific codes follow it at small
    /// offsets, every one below base plus 100. The blocks do not overlap. For example,
    /// ERR_CSV_EMPTYFILE is 1006, base 1000 plus 6, and ERR_CALDATA_INVALIDUSEREMAIL is 3024,
    /// inside the 3000 block.
    /// </summary>
    public sealed class GtErrors
    {
        /// <summary>
        /// At -1 this lies below every block, including the base block at 0, so it cannot collide
        /// with any classed code.
        /// </summary>
        public const int ERR_COMMON_EXCEPTION = -1;

        /// <summary>
        /// The base block holds only 0 and ERR_ACCESSDENIED at 1.
        /// </summary>
        public const int ERR_CLASS_BASE = 0;
        public const int ERR_ACCESSDENIED = 1;

        /// <summary>
        /// The licence block starts at 100, not at a multiple of 1000, so its codes share a
        /// thousands digit of 0 with the base block. Integer division by 1000 maps both 102 and 1
        /// to 0, so it cannot separate these two blocks.
        /// </summary>
        public const int ERR_CLASS_LICENCE = 100;
        public const int ERR_LICENCE_NOLICENCEINSTALLED = 101;
        public const int ERR_LICENCE_LICENCEEXPIRED = 102;
        public const int ERR_LICENCE_INSTANCEWITHOUTLICENCE = 103;

        /// <summary>
        /// CSV codes run from 1001 to 1009.
        /// </summary>
        public const int ERR_CLASS_CSV = 1000;
        public const int ERR_CSV_INVALIDCOLUMNNAME = 1001;
        public const int ERR_CSV_INVALIDCOLUMNINDEX = 1002;
        public const int ERR_CSV_INVALIDROWINDEX = 1003;
        public const int ERR_CSV_DUPLICATECOLUMN = 1004;
        public const int ERR_CSV_CANTOPENFILE = 1005;
        public const int ERR_CSV_EMPTYFILE = 1006;
        public const int ERR_CSV_MORECOLUMNSTHANHEADERS = 1007;
        public const int ERR_CSV_CHECKCOLUMNSHEIGHTS = 1008;
        public const int ERR_CSV_JOINERROR = 1009;

        /// <summary>
        /// The CALDB block has a single specific code, 2001.
        /// </summary>
        public const int ERR_CLASS_CALDB = 2000;
        public const int ERR_CALDB_SQLERROR = 2001;

        /// <summary>
        /// CALDATA is the largest block, from 3001 to 3039 with no gaps.
        /// </summary>
        public const int ERR_CLASS_CALDATA = 3000;
        public const int ERR_CALDATA_NOTFOUND = 3001;
        public const int ERR_CALDATA_DUPLICATENAME = 3002;
        public const int ERR_CALDATA_DEPENDENCIES = 3003;
        public const int ERR_CALDATA_TYPEMISMATCH = 3004;
        public const int ERR_CALDATA_NULLBLOB = 3005;
        public const int ERR_CALDATA_QSTLOAD = 3006;
        public const int ERR_CALDATA_CANTFINDFILE = 3007;
        public const int ERR_CALDATA_CANNOTDELETECURRENTUSER = 3008;
        public const int ERR_CALDATA_CAMPAINNOTFOUND = 3009;
        public const int ERR_CALDATA_CAMPAINALREADYCLOSED = 3010;
        public const int ERR_CALDATA_CAMPAINCLOSED = 3011;
        public const int ERR_CALDATA_CAMPAINNOTCLOSED = 3012;
        public const int ERR_CALDATA_INVALIDIMPORTARCHIVE = 3013;
        public const int ERR_CALDATA_INVALIDIMPORTDBVERSION = 3014;
        public const int ERR_CALDATA_INVALIDIDATA = 3015;
        public const int ERR_CALDATA_INVALIDCHARSINNAME = 3016;
        public const int ERR_CALDATA_EMPTYNAME = 3017;
        public const int ERR_CALDATA_UNKOWNACTIONTYPE = 3018;
        public const int ERR_CALDATA_CANNOTLOADANSWER = 3019;
        public const int ERR_CALDATA_QSTALREADYCLOSED = 3020;
        public const int ERR_CALDATA_CANNOTDELETEUNIQUEMESSAGE = 3021;
        public const int ERR_CALDATA_CANNOTDELETEHISTOPENDINGORINPROGRESS = 3022;
        public const int ERR_CALDATA_OLDPASSWORDMISMATCH = 3023;
        public const int ERR_CALDATA_INVALIDUSEREMAIL = 3024;
        public const int ERR_CALDATA_UNABLETOSENDMAIL = 3025;
        public const int ERR_CALDATA_FORGOTPASSWORDFEATUREDISABLED = 3026;
        public const int ERR_CALDATA_USERALREADYCONNECTED = 3027;
        public const int ERR_CALDATA_MESSAGENULLOVERRIDETO = 3028;
        public const int ERR_CALDATA_MANDATORY_USEEMAILVALIDATION = 3029;
        public const int ERR_CALDATA_SESSION_EXIST = 3030;
        public const int ERR_CALDATA_INVALIDPASSWORD_SYNTAX = 3031;
        public const int ERR_CALDATA_INVALIDPASSWORD_PREVIOUS = 3032;
        public const int ERR_CALDATA_INVALIDPASSWORD_MINLIFETIME = 3033;
        public const int ERR_CALDATA_INVALIDPASSWORD_DICTIONARY = 3034;
        public const int ERR_CALDATA_INVALIDPASSWORD_LOGIN = 3035;
        public const int ERR_CALDATA_DUPLICATEEMAIL = 3036;
        public const int ERR_CALDATA_QSTALREADYOPEN = 3037;
        public const int ERR_CALDATA_LDAP_AUTHENTIFICATION_ERROR = 3038;
        public const int ERR_CALDATA_TOKEN_AUTHENTIFICATION_ERROR_MISSING_FIELD = 3039;

        /// <summary>
        /// CLIDATA codes run from 4001 to 4009, and continue at 4010 and 4011 below.
        /// </summary>
        public const int ERR_CLASS_CLIDATA = 4000;
        public const int ERR_CLIDATA_PERSOERRORS = 4001;
        public const int ERR_CLIDATA_NODATEARRETE = 4002;
        public const int ERR_CLIDATA_INVALIDARRETE = 4003;
        public const int ERR_CLIDATA_CANTFINDTABLE = 4004;
        public const int ERR_CLIDATA_NOFIELDINTABLE = 4005;
        public const int ERR_CLIDATA_CANNOTCONVERT = 4006;
        public const int ERR_CLIDATA_WRONGRELAFFPRIMARYKEY = 4007;
        public const int ERR_CLIDATA_CANNOTCONTAINSCR = 4008;
        public const int ERR_CLIDATA_PIVOTAXESCONTAINSNULL = 4009;

        /// <summary>
        /// These two still lie in the 4000 block, right after 4009.
        /// </summary>
        public const int ERR_CLIDATA_INVALIDEMAIL_FROM_CA = 4010;
        public const int ERR_CLIDATA_INVALIDEMAIL = 4011;

        public const int ERR_CLASS_SERVICE = 5000;
        public const int ERR_SERVICE_ERROR = 5001;

        public const int ERR_CLASS_CLIDB = 6000;
        public const int ERR_CLIDB_SQLERROR = 6001;

        /// <summary>
        /// Action codes run from 7001 to 7009.
        /// </summary>
        public const int ERR_CLASS_ACTION = 7000;
        public const int ERR_ACT_INVALIDCONFIG = 7001;
        public const int ERR_ACT_DIFFERENTKVAXES = 7002;
        public const int ERR_ACT_DIFFERENTUSEADDRVALIDATION = 7003;
        public const int ERR_ACT_CANNOTCONVERT_ROOTAXISVALUE = 7004;
        public const int ERR_ACT_DIFFERENTVISUALIZATION_AXES = 7005;
        public const int ERR_ACT_DUPLICATE_FILENAMES_GENERATED = 7006;
        public const int ERR_ACT_DIFFERENT_SYNC_ACTION = 7007;
        public const int ERR_ACT_NONEXECUTABLE = 7008;

        public const int ERR_ACT_PARTIALY_EXECUTED = 7009;



        /// <summary>
        /// XLS codes run from 8001 to 8012.
        /// </summary>
        public const int ERR_CLASS_XLS = 8000;
        public const int ERR_XLS_EXCEL = 8001;
        public const int ERR_XLS_OPENTOOLONG = 8002;
        public const int ERR_XLS_FORMULATOOLONG = 8003;
        public const int ERR_XLS_WRONGEXCELVERSIONFOR = 8004;
        public const int ERR_XLS_TOOMANYROWSORCOLS = 8005;
        public const int ERR_XLS_DUPLICATESHEETNAME = 8006;
        public const int ERR_XLS_NOPDFAVAILABLE = 8007;
        public const int ERR_XLS_INVALIDDATETIME = 8008;
        public const int ERR_XLS_OPEN_WORKBOOK = 8009;
        public const int ERR_XLS_DATA = 8010;
        public const int ERR_XLS_SAVE_WORKBOOK = 8011;
        public const int ERR_XLS_PDF_EXPORT = 8012;

        /// <summary>
        /// ERR_CLASS_IMAGE_SIZE is 9001, base plus 1. In every other block, that is where the
        /// specific codes sit, not a block base.
        /// </summary>
        public const int ERR_CLASS_IMAGE = 9000;
        public const int ERR_CLASS_IMAGE_SIZE = 9001;

        /// <summary>
        /// The command block runs from 10000 to 10015. Its base is ten times the CSV base, so these
        /// codes have five digits.
        /// </summary>
        public const int ERR_CLASS_CMD = 10000;
        public const int ERR_CMD_UNKNOWN = 10001;
        public const int ERR_CMD_INVALIDPROTOCOLVERSION = 10002;
        public const int ERR_CMD_INVALIDSESSION = 10003;
        public const int ERR_CMD_SESSIONTIMEOUT = 10004;
        public const int ERR_CMD_INVALIDPARAMS = 10005;
        public const int ERR_CMD_CALDBDOWN = 10006;
        public const int ERR_CMD_CLIDBDOWN = 10007;
        public const int ERR_CMD_INSUFFICIENTRIGHTS = 10008;
        public const int ERR_CMD_NOTALLITEMSRIGHTS = 10009;
        public const int ERR_CMD_INVALIDDBVERSION = 10010;
        public const int ERR_CMD_INVALIDREPOGUID = 10011;
        public const int ERR_CMD_POLLINGREQUESTREJECTED = 10012;
        public const int ERR_CMD_INSUFFICIENTMODELELIC = 10013;
        public const int ERR_CMD_INSUFFICIENTUSERSLIC = 10014;
        public const int ERR_CMD_AUTOMATION_LICENSE_REQUIRED = 10015;

        /// <summary>
        /// The process block is the highest, from 20000 to 20004. No block is named between 10015
        /// and 20000.
        /// </summary>
        public const int ERR_CLASS_PROCESS = 20000;
        public const int ERR_PROC_TIMEOUT = 20001;
        public const int ERR_PROC_EXECEXCEPTION = 20002;
        public const int ERR_PROC_KILLEXCEPTION = 20003;
        public const int ERR_PROC_CANTFINDEXE = 20004;
    }

    /// <summary>
    /// These codes are numbered separately from GtErrors. 101 means INST_MUTEXDENIED here but
    /// ERR_LICENCE_NOLICENCEINSTALLED there, so a number alone does not show which set it came
    /// from.
    /// </summary>
    public sealed class GtProgramErrors
    {
        /// <summary>
        /// OK is 0 and every other value here is nonzero, from 1 to 200.
        /// </summary>
        public const int OK = 0;
        public const int CMD_LINE_ERR_USAGE = 1;

        /// <summary>
        /// Values are grouped by tens: 10 to 12 here, 21 to 23 and 30 below.
        /// </summary>
        public const int SVC_CANNOT_OPEN_SCMANAGER = 10;
        public const int SVC_CREATESERVICE_FAILED = 11;
        public const int SVC_DELETESERVICE_FAILED = 12;

        public const int SVC_CANNOTCREATEEVENTLOG = 21;
        public const int SVC_CANNOTDELETEEVENTLOG = 22;
        public const int SVC_EVENTLOGSETUP = 23;

        public const int SVC_LSAWRAPPERADDPRIVILEGESFAILED = 30;

        /// <summary>
        /// Values 100 and 101 form their own group, and 200 follows.
        /// </summary>
        public const int INST_CANNOTLOADCONFIG = 100;
        public const int INST_MUTEXDENIED = 101;

        public const int INVALID_LICENCE_KEY = 200;
    }

    /// <summary>
    /// Each string is lower case with a leading dot, the same form Path.GetExtension returns. That
    /// method keeps the file name's case, though, so "Report.XLSX" yields ".XLSX", which equals
    /// XLSX only under a case-insensitive comparison.
    /// </summary>
    public sealed class Extension
    {
        /// <summary>
        /// ".qst" is a prefix of ".qstx", so a StartsWith or Contains test for OLDQST also matches
        /// QSTX. Only an exact comparison tells them apart.
        /// </summary>
        public const string QSTX = ".qstx";
        public const string OLDQST = ".qst";
        public const string PDF = ".pdf";
        /// <summary>
        /// ".xls" is likewise a prefix of both ".xlsx" and ".xlsm", so the same exact comparison is
        /// needed for the Excel extensions.
        /// </summary>
        public const string XLS = ".xls";
        public const string XLSX = ".xlsx";
        public const string XLSM = ".xlsm";
        public const string ZIP = ".zip";
    }


    /// <summary>
    /// Registry locations relative to a hive root. The product keys sit under BaseSoldebexReg, so
    /// the first two of the three paths share its prefix.
    /// </summary>
    public sealed class GtRegConsts
    {
        /// <summary>
        /// Each "\\" in these regular string literals is one backslash, so the stored value is
        /// SOFTWARE\Soldebex, with the backslash that separates registry key names.
        /// </summary>
        public const string BaseSoldebexReg = "SOFTWARE\\Soldebex";
        public const string BaseBraroRaReg = "SOFTWARE\\Soldebex\\BraroRa";
        public const string BaseGTServerReg = "SOFTWARE\\Soldebex\\GTServer";
        /// <summary>
        /// These three strings hold no separator, unlike the paths above, so each is a single name
        /// rather than a path.
        /// </summary>
        public const string License_Key = "LicRight";
        public const string Instance_Reg = "Instances";
        public const string Instance_Key = "Inst";
        /// <summary>
        /// NbInstMax, 64, is the only int member of this class; all the others are strings.
        /// </summary>
        public const int NbInstMax = 64;
    }
}
