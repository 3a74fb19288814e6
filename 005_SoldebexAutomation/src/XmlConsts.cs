/*
 * Defines the element and attribute names used in the XML exchanged with the server, as string
 * constants so that reading and writing code share one spelling of each name. XML names are
 * case-sensitive, so each value must match the expected text exactly, including case. Several
 * values appear under more than one constant, and several constants share a word with a different
 * case. A constant should therefore be picked by its name rather than by its text. A name can
 * serve both as an element and as an attribute, as the Message class shows.
 */
namespace Soldebex.Automation
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// XML tag and attribute names exchanged with the server.
    /// </summary>
    internal sealed class XmlConsts
    //------------------------------------------------------------------------------
    {
        /// <summary>
        /// XML_ROOT is plain lower-case "root"; Campaign.ListFromStringXml does not check it and
        /// takes any root element.
        /// </summary>
        public const string XML_ROOT = "root";
        /// <summary>
        /// XML_ID is "Id" with one capital, distinct from XML_IDX and XML_IDX_LOWER and from
        /// compound ids such as XML_MID, XML_GID, XML_CID, XML_QID and XML_AID.
        /// </summary>
        public const string XML_ID = "Id";
        /// <summary>
        /// Message.FromXml reads XML_NAME and XML_TYPE as attributes of the message element, and
        /// ToXml writes them the same way, next to XML_ID.
        /// </summary>
        public const string XML_NAME = "Name";
        public const string XML_UID = "UId";
        public const string XML_LOGIN = "Login";
        public const string XML_CYPHEREDPWD = "CypheredPwd";
        public const string XML_CYPHEREDINIT = "CypheredInit";
        public const string XML_IDENTIFIER = "Identifier";
        public const string XML_PRIVILEGE = "Privilege";
        public const string XML_MUSTCHANGEPWD = "MustChangePwd";
        public const string XML_ACTION = "Action";
        public const string XML_PARAMS = "Params";
        public const string XML_MESSAGES = "Messages";
        /// <summary>
        /// XML_MESSAGE is the element Message.ToXml opens and closes; XML_MESSAGES is a separate
        /// name that differs only by the final s.
        /// </summary>
        public const string XML_MESSAGE = "Message";
        public const string XML_PJS = "PJs";
        public const string XML_STOPONERROR = "StopOnError";
        public const string XML_ALWAYSRECONNECT = "AlwaysReconnect";
        public const string XML_SUBJECT = "Subject";
        /// <summary>
        /// XML_TO, XML_CC and XML_BCC are reused: CC and BCC name child elements of a message,
        /// while To, CC and BCC also name the attributes of its Auto element.
        /// </summary>
        public const string XML_TO = "To";
        public const string XML_CC = "CC";
        public const string XML_BCC = "BCC";
        public const string XML_REPLYTO = "ReplyTo";
        /// <summary>
        /// The constant XML_TO_OVERRIDE holds "ToOverride", with the words in the other order.
        /// </summary>
        public const string XML_TO_OVERRIDE = "ToOverride";
        public const string XML_BODYTEXT = "BodyText";
        /// <summary>
        /// XML_AUTO names the message child that carries the three automatic-recipient settings as
        /// attributes; Message.FromXml treats it as optional, and ToXml always writes it.
        /// </summary>
        public const string XML_AUTO = "Auto";
        public const string XML_PJ = "PJ";
        public const string XML_DISPLAYNAME = "DisplayName";
        public const string XML_TIMESTAMPUTC = "TimeStampUTC";
        public const string XML_FROM = "From";
        public const string XML_DELETEMAILS = "DeleteMails";
        public const string XML_SUBJECTCONTAINS = "SubjectContains";
        public const string XML_OUTPUTDIR = "OutputDir";
        public const string XML_FILENAME = "FileName";
        public const string XML_DEFAULTMESSAGES = "DefaultMessages";
        /// <summary>
        /// XML_TYPE and XML_TYPE_LOWER differ only in case, so they name different XML items; the
        /// same holds for XML_IDX and XML_IDX_LOWER.
        /// </summary>
        public const string XML_TYPE = "Type";
        public const string XML_MSGFOLLOWUP = "MsgFollowUp";
        public const string XML_MODELS = "Models";
        public const string XML_MODEL = "Model";
        public const string XML_GROUPS = "Groups";
        public const string XML_GROUP = "Group";
        public const string XML_USERRIGHTS = "UserRights";
        public const string XML_RIGHTS = "Rights";
        public const string XML_MID = "MId";
        public const string XML_GID = "GId";
        public const string XML_AXEFILTERIDENT = "AxeFilterIdentifiant";
        public const string XML_TABLENAME = "TableName";
        public const string XML_AXESFILTRANTS = "AxesFiltrants";
        public const string XML_FILTERS = "Filters";
        public const string XML_ITEMFILTER = "ItemFilter";
        public const string XML_ANSWER = "Answer";
        public const string XML_DATA = "Data";
        public const string XML_DATAS = "Datas";
        public const string XML_BLOBNAME = "BlobName";
        /// <summary>
        /// From here a run of values are one to three letters long; they are kept exactly as
        /// written, and changing any of them changes the XML text wherever the constant is
        /// referenced.
        /// </summary>
        public const string XML_OTHERVALUES = "OVS";
        public const string XML_VALUES = "VS";
        public const string XML_VALUE = "V";
        public const string XML_DATATYPE = "T";
        public const string XML_COLNAME = "C";
        public const string XML_USAGE = "U";
        public const string XML_NULL = "N";
        public const string XML_AXES = "Axes";
        public const string XML_AXIS = "Axis";
        public const string XML_METADATA = "MetaData";
        public const string XML_CLIENT_DATABASE = "ClientDatabase";
        public const string XML_MODE = "Mode";
        public const string XML_VALIDATIONSTATUS = "ValidationStatus";
        public const string XML_USEVALIDATIONAXES = "UseValidationAxes";
        /// <summary>
        /// The constant names XML_CALAMECOLUMNS and XML_CALAMECOLUMN do not spell out their values,
        /// so search by the value text, not by the constant name, when tracing these tags in XML.
        /// </summary>
        public const string XML_CALAMECOLUMNS = "SoldebexColumns";
        public const string XML_CALAMECOLUMN = "SoldebexColumn";
        public const string XML_LIST = "List";
        public const string XML_IDLIST = "IdList";
        public const string XML_ITEM = "Item";
        public const string XML_ITEMS = "Items";
        public const string XML_EXPORTPARAMS = "ExportParams";
        public const string XML_INTEGRATION = "Integration";
        public const string XML_TYPE_LOWER = "type";
        public const string XML_IDX_LOWER = "idx";
        /// <summary>
        /// XML_EFF holds "eef", another value that does not match its constant name.
        /// </summary>
        public const string XML_EFF = "eef";
        public const string XML_PURGEDATA = "PurgeData";
        public const string XML_EXEC_PARAMS = "ExecParams";
        /// <summary>
        /// Campaign.FromXml reads this element as a string and converts it with
        /// ConvertUtils.FromDateArreteFmt rather than DateTime.Parse.
        /// </summary>
        public const string XML_DATEARRETE = "DateArrete";
        public const string XML_TABLE = "Table";
        public const string XML_COLUMN = "Column";
        public const string XML_PREVIEW = "Preview";
        public const string XML_KERNEL = "Kernel";
        public const string XML_KERNELCOLS = "KernelCols";
        public const string XML_COLUMNS = "Columns";
        /// <summary>
        /// XML_INDEX and XML_IDX, declared further down, both hold "Idx", so either constant yields
        /// the same tag.
        /// </summary>
        public const string XML_INDEX = "Idx";
        public const string XML_TABLES = "Tables";
        public const string XML_SHEETNAME = "SheetName";
        public const string XML_GENERATEDFILESPATH = "FullGeneratedFilesPath";
        public const string XML_DOSENDMAILS = "DoSendMails";
        public const string XML_DOWRITEFILES = "DoWriteFiles";
        public const string XML_DOZIPFILES = "DoZipFiles";
        public const string XML_DOZIPCOPIEDFILES = "DoZipCopiedFiles";
        public const string XML_FORMAT = "Format";
        public const string XML_FILEID = "FileId";
        public const string XML_ATTACHNAME = "AttachName";
        public const string XML_EMAIL = "EMail";
        public const string XML_AFFECTATIONRULETABLE = "AffectationRuleTable";
        public const string XML_AXELINKCA = "AxeLinkAddrBook";
        public const string XML_DIFFUSIONAXIS = "DiffusionAxis";
        public const string XML_ADDRESSBOOK = "AddressBook";
        public const string XML_AXEEMAIL = "AxeEMail";
        public const string XML_ADDITIONALVALAXES = "AddValidationAxes";
        public const string XML_TAGGEDQSTNAME = "TaggedQstName";
        public const string XML_COMPARTMENTS = "Compartments";
        public const string XML_COMPARTMENT = "Compartment";
        public const string XML_MO = "MO";
        public const string XML_PB = "PB";
        public const string XML_TR = "TR";
        public const string XML_SORTING = "Sorting";
        public const string XML_SORT = "Sort";
        public const string XML_DIRECTION = "Direction";
        public const string XML_TODELETE = "ToDelete";
        public const string XML_TOADDORUPDATE = "ToAddOrUpdate";
        /// <summary>
        /// Campaign.FromXml reads XML_MODELNAME, XML_MODELID and XML_AID, the last two through the
        /// 64-bit reader.
        /// </summary>
        public const string XML_MODELNAME = "ModelName";
        public const string XML_AID = "AId";
        public const string XML_CREATIMESTAMP = "CreateTimeStamp";
        public const string XML_LOGINCREATE = "CreateLogin";
        public const string XML_UPDAPTETIMESTAMP = "UpdateTimeStamp";
        public const string XML_LOGINUPDATE = "UpdateLogin";
        public const string XML_ACSID = "ACSId";
        /// <summary>
        /// XML_STATUS is read by Campaign.FromXml as a 32-bit integer and cast to
        /// Campaign.CampStatus; the close time element is read only when that cast gives Closed.
        /// </summary>
        public const string XML_STATUS = "Status";
        public const string XML_QUEUEDTIMESTAMP = "QueuedTimeStamp";
        public const string XML_STARTTIMESTAMP = "StartTimeStamp";
        public const string XML_PREPAREDTIMESTAMP = "PreparedTimeStamp";
        public const string XML_ENDTIMESTAMP = "EndTimeStamp";
        public const string XML_ERRORTEXT = "ErrorText";
        public const string XML_ERRORCODE = "ErrorCode";
        public const string XML_CID = "CId";
        /// <summary>
        /// XML_DATEEXEC ("DateExec") and XML_DATEEXECUTION ("DateExecution") are separate tags;
        /// Campaign reads its execution date from XML_DATEEXECUTION.
        /// </summary>
        public const string XML_DATEEXEC = "DateExec";
        /// <summary>
        /// The seven counters XML_NBQSTSENT through XML_NBENATTENTE, together with XML_NBLAUNCH
        /// declared much later, are each read by Campaign.FromXml as 32-bit integers.
        /// </summary>
        public const string XML_NBQSTSENT = "NbQstSent";
        public const string XML_NBQSTREPONSE = "NbQstReponse";
        public const string XML_NBREPONSE = "NbReponse";
        public const string XML_NBREPONSEREFUSE = "NbReponseRefuse";
        public const string XML_NBVALID = "NbValid";
        public const string XML_NBINVALID = "NbInvalid";
        public const string XML_NBENATTENTE = "NbEnAttente";
        /// <summary>
        /// XML_MODELID ("ModelId") is a different tag from XML_MID ("MId") declared above; Campaign
        /// reads XML_MODELID.
        /// </summary>
        public const string XML_MODELID = "ModelId";
        public const string XML_PROJECTID = "ProjectId";
        public const string XML_DATEEXECUTION = "DateExecution";
        /// <summary>
        /// Second constant with the value "Idx"; see XML_INDEX.
        /// </summary>
        public const string XML_IDX = "Idx";
        public const string XML_LINES = "Lines";
        public const string XML_LINE = "L";
        /// <summary>
        /// XML_VALUE_FULL holds "Value", while XML_VALUE holds "V"; the two are different tags.
        /// </summary>
        public const string XML_VALUE_FULL = "Value";
        public const string XML_SOLDEBEX = "Soldebex";
        public const string XML_QID = "QId";
        public const string XML_DATERECEP = "DateReception";
        public const string XML_VALIDATIONCOMMENT = "ValidationComment";
        public const string XML_VALIDATIONTIME = "ValidationTime";
        public const string XML_VALIDATOR = "Validator";
        public const string XML_REFUSSTATUS = "RefusStatus";
        public const string XML_QSTCLOSED = "QstClosed";
        public const string XML_HASVALIDATIONRIGHT = "HasValidationRight";
        public const string XML_HASQVIEWRIGHT = "HasQViewRight";
        public const string XML_HASAVIEWRIGHT = "HasAViewRight";
        public const string XML_HASAVIEWRIGHT_FORMODIF = "HasAViewRightForModif";
        public const string XML_HASACCEPTREFUSEDRIGHT = "HasAcceptRefusedRight";
        public const string XML_HASRELANCERIGHT = "HasRelanceRight";
        public const string XML_HASCLOSEQSTRIGHT = "HasCloseQstRight";
        public const string XML_COMMENT = "Comment";
        /// <summary>
        /// Campaign.FromXml reads XML_CLOSEDTIME with DateTime.Parse only for closed campaigns, so
        /// its absence from an open campaign's element causes no error there.
        /// </summary>
        public const string XML_CLOSEDTIME = "ClosedTime";
        public const string XML_ATTACHQST = "AttachQst";
        public const string XML_ATTACHHISTO = "AttachHisto";
        public const string XML_DOSENDMESSAGE = "DoSendMessage";
        public const string XML_INDIVIDUAL = "Individual";
        public const string XML_ACTIONITEM = "ActionItem";
        public const string XML_MODELACTIONS = "ModelActions";
        public const string XML_EXPORT = "Export";
        public const string XML_DBVERSION = "DBVersion";
        public const string XML_CONFIG = "Config";
        public const string XML_DATEENVOIQST = "DateEnvoiQst";
        /// <summary>
        /// XML_DATEENVOIQST and XML_DATEENVOI differ only by the QST suffix and are distinct tags.
        /// </summary>
        public const string XML_DATEENVOI = "DateEnvoi";
        public const string XML_SQL = "SQL";
        public const string XML_INTERTABLENAME = "IntermediateTableName";
        public const string XML_INTERVIEWNAME = "IntermediateViewName";
        public const string XML_KEYTABLENAME = "KeyTableName";
        public const string XML_TEXT = "Text";
        public const string XML_POPDATPATH = "PopDatPath";
        public const string XML_SECURITYFLAGS = "SecurityFlags";
        public const string XML_MODELPATH = "ModelPath";
        public const string XML_FILEPATH = "FilePath";
        public const string XML_CERTAVAILABLE = "CertAvailable";
        public const string XML_DOSIGN = "DoSign";
        public const string XML_DOCRYPTANSWER = "DoCryptAnswer";
        public const string XML_P12_PWD = "P12Pwd";
        public const string XML_P12 = "P12";
        public const string XML_PUBLICATIONFLAGS = "PublicationFlags";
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
        public const string XML_MSGID = "MsgId";
        public const string XML_HEADER = "Header";
        public const string XML_NEWVALUE = "NewValue";
        public const string XML_HASWARNING = "HasWarning";
        public const string XML_ON = "On";
        public const string XML_OUT = "Out";
        public const string XML_IP = "IP";
        public const string XML_HOSTNAME = "HName";
        /// <summary>
        /// XML_AUTOLOGOUT holds "ALO" and XML_HOSTNAME holds "HName", so these values do not follow
        /// their constant names and should be referenced through the constants.
        /// </summary>
        public const string XML_AUTOLOGOUT = "ALO";
        public const string XML_STARTTIME = "StartTime";
        public const string XML_LASTALARM = "LastAlarm";
        public const string XML_OCCURENCESTART = "OccurenceStart";
        public const string XML_OCCURENCESTOP = "OccurenceStop";
        public const string XML_FREQUENCY = "Frequency";
        public const string XML_ACTIONTYPE = "ActType";
        public const string XML_HASANSWERS = "HasAnswers";
        public const string XML_AUTOSELECT = "AutoSelect";
        public const string XML_AUTOSELECT_NOANSWERS = "AutoSelectNoAnswers";
        public const string XML_AUTOSELECT_PENDING = "AutoSelectPending";
        public const string XML_AUTOSELECT_INVALIDATED = "AutoSelectInvalidated";
        public const string XML_ENTITY = "Entity";
        public const string XML_ENTITIES = "Entities";
        /// <summary>
        /// XML_NBLAUNCH sits apart from the other counter names but is read the same way, as a
        /// 32-bit integer, by Campaign.FromXml.
        /// </summary>
        public const string XML_NBLAUNCH = "NbLaunch";
        public const string XML_HASPUBLISHURL = "HasPublishURL";
        public const string XML_HASPUBLISHSETUP = "HasPublishSetup";
        public const string XML_REPOGUID = "RepoID";
        public const string XML_MODELTYPE = "ModelType";
        public const string XML_TOUPDATE = "ToUpdate";
        public const string XML_LCS = "LCS";
        public const string XML_LCST = "LCST";
        public const string XML_HASXLSTOPDF = "HasXLStoPDF";
        public const string XML_EXT = "Ext";
        public const string XML_USEADDRVALIDATION = "UseAddrValidation";
        public const string XML_AUTHEMAILREDIRECTING = "AuthEMailRedirecting";
        public const string XML_EFFECTIVEADDRESS = "EffAddr";
        /// <summary>
        /// XML_E is a single capital letter, like the short values earlier, and differs from
        /// XML_EMAIL and XML_EFFECTIVEADDRESS.
        /// </summary>
        public const string XML_E = "E";
        public const string XML_GLOBALREDIRADDR = "GlobalRedirAddr";
        public const string XML_CANNOTHAVETABLE = "CannotHaveTable";
        public const string XML_DIAGMODE = "DiagMode";
        public const string XML_REPCERTIFICATE = "Rep_Certif";
        public const string XML_LOCKED = "Locked";
        public const string XML_ISGEST = "IsGest";
        public const string XML_DESCRIPTION = "Description";
        /// <summary>
        /// New names can be added at the end; as with the rest, a value reused by another constant
        /// produces the same tag text, as XML_INDEX and XML_IDX already do.
        /// </summary>
        public const string XML_RESTITUTION = "Restitution";
    }
}
