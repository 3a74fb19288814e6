/*
 * Holds the protocol constants as compile-time values: four short status strings and integer
 * command codes. The codes fall in two groups, small system commands named CMD_SYS_ and
 * application commands from CMD_START upward. Because they are const, their values are compiled
 * into every place that uses them, so a change only takes effect where that code is rebuilt.
 */
namespace Soldebex.Automation
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Protocol status strings and command codes.
    /// </summary>
    internal sealed class GtCommandConsts
    //------------------------------------------------------------------------------
    {
        public const string S_OK = "OK";
        public const string S_ERROR = "ERR";
        public const string S_ACK = "ACK";
        public const string S_NOTPROCESSED = "NPR";
        public const int I_PROTOCOL_VERSION = 17;
        /// <summary>
        /// CMD_START has the same value, 1024, as CMD_LIST_ACTIONS, the first application command;
        /// the system codes below it run from 1 to 16, plus CMD_SYS_LOGON_AUTOMATION at 103.
        /// </summary>
        public const int CMD_START = 1024;
        public const int CMD_SYS_LOGOUT = 1;
        public const int CMD_SYS_STATUS = 2;
        public const int CMD_SYS_CLIENTREFRESH = 3;
        public const int CMD_SYS_QSTSYNC = 4;
        /// <summary>
        /// CMD_SYS_POLLSTATUS (5) and CMD_SYS_POLLSTATUS_EX (16) are separate codes, and the
        /// extended one does not sit next to it in the numbering.
        /// </summary>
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
        /// <summary>
        /// At 103 this is the only system code above 16 and below CMD_START.
        /// </summary>
        public const int CMD_SYS_LOGON_AUTOMATION = 103;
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
        /// <summary>
        /// CMD_DOPOLLING is 1046, inside the run of codes from 1024 to 1067 that has no gaps.
        /// </summary>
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
        /// <summary>
        /// The numbering skips 1068 here, and later skips 1083 to 1088, 1090, 1091, 1098, 1104 to
        /// 1114 and 1116 to 1141, so a code's position in this list does not give its value.
        /// </summary>
        public const int CMD_DELETE_CAMPAIGN = 1069;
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
        /// <summary>
        /// CMD_EXECUTE_ACTION_BYNAME (1099) and CMD_EXECUTE_ACTION (1026) are separate codes, as
        /// are CMD_VIEW_MESSAGE (1094) and CMD_VIEW_MESSAGE_FROMNAMES (1100).
        /// </summary>
        public const int CMD_EXECUTE_ACTION_BYNAME = 1099;
        public const int CMD_VIEW_MESSAGE_FROMNAMES = 1100;
        public const int CMD_USER_PASSWORDCHANGE = 1101;
        public const int CMD_VIEW_ANSWER_FOR_MODIF = 1102;
        public const int CMD_VIEW_QSTENVOYE_FOR_MODIF = 1103;
        public const int CMD_LIST_PROJECTS = 1115;
        /// <summary>
        /// CMD_LOGON_GET_INFO, at 1142, is the highest code here and lies in the application range,
        /// apart from the system logon code 103.
        /// </summary>
        public const int CMD_LOGON_GET_INFO = 1142;
    }
}
