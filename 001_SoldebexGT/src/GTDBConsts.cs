/*
 * Maps the nested GTTable and GTSequence enums to fixed name strings, and also publishes a
 * domain-name list, an ordering of tables and integer version constants. GetTableName and
 * GetSequenceName each check that the enum value is a declared member, then use its integer value
 * as an index into the private m_Tables or m_Sequences array. Both lookups depend on position: the
 * nth member of each enum must sit in the nth slot of its array. Inserting, removing or reordering
 * a member in one place but not the other returns a wrong name without any error.
 */
using System;
using System.Linq;

namespace Soldebex.GT
{
    /// <summary>
    /// Sealed and made only of static members. The class is not declared static, so the compiler
    /// still supplies a public parameterless constructor, but an instance carries no state of its
    /// own.
    /// </summary>
    public sealed class GTDBConsts
    {
        #region Methods

        /// <summary>
        /// Enum.GetValues lists only declared members, so a cast integer such as (GTTable)99 fails
        /// the Contains test and throws a plain Exception reading "Invalid GTTable 99" instead of
        /// an IndexOutOfRangeException. For a declared member, the int cast selects the slot:
        /// GTTable.Message is 8, and m_Tables[8] is TABLE_MESSAGE, giving "T_MESSAGE_MSG". The
        /// member list is rebuilt and scanned on every call.
        /// </summary>
        public static string GetTableName(GTTable ATable)
        {
            if (Enum.GetValues(typeof(GTTable)).Cast<GTTable>().Contains(ATable))
            {
                return m_Tables[(int)ATable];
            }
            throw new Exception(string.Format("Invalid GTTable {0}", (int)ATable));
        }

        /// <summary>
        /// Uses the same check-then-index scheme over GTSequence and m_Sequences. Example:
        /// GTSequence.ActionStatus is 8, and m_Sequences[8] is SEQUENCE_ACS_ID, giving "S_ACS_ID".
        /// An undeclared value throws, and the message carries its integer.
        /// </summary>
        public static string GetSequenceName(GTSequence ASequence)
        {
            if (Enum.GetValues(typeof(GTSequence)).Cast<GTSequence>().Contains(ASequence))
            {
                return m_Sequences[(int)ASequence];
            }
            throw new Exception(string.Format("Invalid GTSequence {0}", (int)ASequence));
        }

        #endregion
        #region GT model

        /// <summary>
        /// Indexed by (int)GTTable, so its 23 entries follow the GTTable declaration order exactly.
        /// The constants it lists are declared further down, which works because const values are
        /// fixed at compile time. A static readonly field read before its own initializer ran would
        /// still be null at that point.
        /// </summary>
        private static readonly string[] m_Tables = new string[]
                                                    {
                                                        TABLE_ACTION_ACT,
                                                        TABLE_MODELE_MDL,
                                                        TABLE_CAMPAGNE_LANCE_CSNT,
                                                        TABLE_QST_ENVOYE_QSNT,
                                                        TABLE_QST_REPONSE_QANS,
                                                        TABLE_USER,
                                                        TABLE_PASSWORD,
                                                        TABLE_SESSION,
                                                        TABLE_MESSAGE,
                                                        TABLE_DEFAULTMESSAGE,
                                                        TABLE_ACTIONSTATUS,
                                                        TABLE_GROUP,
                                                        TABLE_L_MGU,
                                                        TABLE_L_GMF,
                                                        TABLE_VERSION,
                                                        TABLE_POLLER,
                                                        TABLE_SESSIONLOG,
                                                        TABLE_SCHEDULATION,
                                                        TABLE_SCHEDULATIONLOG,
                                                        TABLE_NOTIFICATION,
                                                        TABLE_PROJECT,
                                                        TABLE_EMAIL,
                                                        TABLE_TRIGGER
                                                    };

        /// <summary>
        /// These constants are declared in a different order from m_Tables (ACTIONSTATUS comes
        /// before MESSAGE here). This has no effect, because only the array order decides lookups.
        /// </summary>
        private const string TABLE_ACTION_ACT = "T_ACTION_ACT";
        private const string TABLE_MODELE_MDL = "T_MODELE_MDL";
        private const string TABLE_CAMPAGNE_LANCE_CSNT = "T_CAMPAGNE_LANCE_CSNT";
        private const string TABLE_QST_ENVOYE_QSNT = "T_QST_ENVOYE_QSNT";
        private const string TABLE_QST_REPONSE_QANS = "T_QST_REPONSE_QANS";
        private const string TABLE_USER = "T_USER_USR";
        private const string TABLE_PASSWORD = "T_PASSWORD_PWD";
        private const string TABLE_SESSION = "T_SESSION_SES";
        private const string TABLE_ACTIONSTATUS = "T_ACTIONSTATUS_ACS";
        private const string TABLE_MESSAGE = "T_MESSAGE_MSG";
        private const string TABLE_DEFAULTMESSAGE = "T_DEFAULTMESSAGE_DMSG";
        private const string TABLE_GROUP = "T_GROUP_GRP";
        private const string TABLE_L_MGU = "T_L_MGU";
        private const string TABLE_L_GMF = "T_L_GMF";
        private const string TABLE_VERSION = "T_VERSION_VER";
        private const string TABLE_POLLER = "T_POLLER_POL";
        private const string TABLE_SESSIONLOG = "T_SESSIONLOG_SEL";
        private const string TABLE_SCHEDULATION = "T_SCHEDULATION_SCH";
        /// <summary>
        /// GetTableName returns these values exactly as written. Values such as
        /// "T_SCHEDULATION_LOG_SCL" or "T_EMAILS_EML" therefore cannot be built from the enum
        /// member name.
        /// </summary>
        private const string TABLE_SCHEDULATIONLOG = "T_SCHEDULATION_LOG_SCL";
        private const string TABLE_NOTIFICATION = "T_NOTIFICATION_NTF";
        private const string TABLE_PROJECT = "T_PROJECT_PJT";
        private const string TABLE_EMAIL = "T_EMAILS_EML";
        private const string TABLE_TRIGGER = "T_TRIGGER_TGG";

        /// <summary>
        /// Indexed by (int)GTSequence, with its 18 entries in one-to-one order with that enum. Of
        /// the 23 GTTable members, 17 have a GTSequence member of the same name. DefaultMessage,
        /// LMGU, LGMF, Version, SessionLog and SchedulationLog have none, while Id exists only in
        /// GTSequence.
        /// </summary>
        private static readonly string[] m_Sequences = new string[]
                                                    {
                                                        SEQUENCE_ACT_ID,
                                                        SEQUENCE_MDL_ID,
                                                        SEQUENCE_CSNT_ID,
                                                        SEQUENCE_QSNT_ID,
                                                        SEQUENCE_QANS_ID,
                                                        SEQUENCE_USER_ID,
                                                        SEQUENCE_PWD_ID,
                                                        SEQUENCE_SES_ID,
                                                        SEQUENCE_ACS_ID,
                                                        SEQUENCE_MSG_ID,
                                                        SEQUENCE_ID_ID,
                                                        SEQUENCE_GRP_ID,
                                                        SEQUENCE_POL_ID,
                                                        SEQUENCE_SCH_ID,
                                                        SEQUENCE_NTF_ID,
                                                        SEQUENCE_PJT_ID,
                                                        SEQUENCE_EML_ID,
                                                        SEQUENCE_TGG_ID
                                                    };

        private const string SEQUENCE_ACT_ID = "S_ACT_ID";
        private const string SEQUENCE_MDL_ID = "S_MDL_ID";
        private const string SEQUENCE_CSNT_ID = "S_CSNT_ID";
        private const string SEQUENCE_QSNT_ID = "S_QSNT_ID";
        private const string SEQUENCE_QANS_ID = "S_QANS_ID";
        private const string SEQUENCE_USER_ID = "S_USR_ID";
        private const string SEQUENCE_PWD_ID = "S_PWD_ID";
        private const string SEQUENCE_SES_ID = "S_SES_ID";
        private const string SEQUENCE_ACS_ID = "S_ACS_ID";
        private const string SEQUENCE_ID_ID = "S_ID_ID";
        private const string SEQUENCE_MSG_ID = "S_MSG_ID";
        private const string SEQUENCE_GRP_ID = "S_GRP_ID";
        private const string SEQUENCE_POL_ID = "S_POL_ID";
        private const string SEQUENCE_SCH_ID = "S_SCH_ID";
        private const string SEQUENCE_NTF_ID = "S_NTF_ID";
        private const string SEQUENCE_PJT_ID = "S_PJT_ID";
        private const string SEQUENCE_EML_ID = "S_EML_ID";
        private const string SEQUENCE_TGG_ID = "S_TGG_ID";

        #endregion
        #region Domains

        /// <summary>
        /// Public list of 13 domain name strings. No enum indexes it, and no method here depends on
        /// its order.
        /// </summary>
        public static readonly string[] GTDomains = new string[]
                                                    {
                                                        DOMAIN_D_A_NAME,
                                                        DOMAIN_D_B_BLOB,
                                                        DOMAIN_D_B_XML,
                                                        DOMAIN_D_N_ID,
                                                        DOMAIN_D_A_TEXT,
                                                        DOMAIN_D_N_TIMESTAMP,
                                                        DOMAIN_D_A_RIGHTS,
                                                        DOMAIN_D_A_CC,
                                                        DOMAIN_D_A_FILENAME,
                                                        DOMAIN_D_A_SUBJECT,
                                                        DOMAIN_D_A_ID,
                                                        DOMAIN_D_A_HASH,
                                                        // Historisation des modèles avec commentaires
                                                        DOMAIN_D_A_DESCRIPTION
                                                    };

        private const string DOMAIN_D_A_NAME = "D_A_NAME";
        private const string DOMAIN_D_B_BLOB = "D_B_BLOB";
        private const string DOMAIN_D_B_XML = "D_B_XML";
        private const string DOMAIN_D_N_ID = "D_N_ID";
        private const string DOMAIN_D_A_TEXT = "D_A_TEXT";
        private const string DOMAIN_D_N_TIMESTAMP = "D_N_TIMESTAMP";
        private const string DOMAIN_D_A_RIGHTS = "D_A_RIGHTS";
        private const string DOMAIN_D_A_CC = "D_A_CC";
        private const string DOMAIN_D_A_FILENAME = "D_A_FILENAME";
        private const string DOMAIN_D_A_SUBJECT = "D_A_SUBJECT";
        private const string DOMAIN_D_A_ID = "D_A_ID";
        private const string DOMAIN_D_A_HASH = "D_A_HASH";
        // Historisation des modèles avec commentaires
        private const string DOMAIN_D_A_DESCRIPTION = "D_A_DESCRIPTION";
        #endregion

        /// <summary>
        /// Members take the implicit values 0 to 22 in declaration order, and those values are the
        /// m_Tables indexes. A new member needs an entry at the same position in m_Tables, and it
        /// appears in GTTablesCreateOrdered only if it is listed there.
        /// </summary>
        public enum GTTable
        {
            Action,
            Modele,
            CampagneSent,
            QstSent,
            Answer,
            User,
            Password,
            Session,
            Message,
            DefaultMessage,
            ActionStatus,
            Group,
            LMGU,
            LGMF,
            Version,
            Poller,
            SessionLog,
            Schedulation,
            SchedulationLog,
            Notification,
            Project,
            Email,
            Trigger
        }

        /// <summary>
        /// Implicit values 0 to 17 index m_Sequences. After Session the order differs from GTTable
        /// (ActionStatus comes before Message, then Id), so GTTable.Message is 8 but
        /// GTSequence.Message is 9. An integer taken from one enum must not be cast to the other.
        /// </summary>
        public enum GTSequence
        {
            Action,
            Modele,
            CampagneSent,
            QstSent,
            Answer,
            User,
            Password,
            Session,
            ActionStatus,
            Message,
            Id,
            Group,
            Poller,
            Schedulation,
            Notification,
            Project,
            Email,
            Trigger
        }

        /// <summary>
        /// Holds each of the 23 GTTable members exactly once, in an order unrelated to their
        /// numbering: User and Version come first, Trigger comes last. A loop over this array
        /// visits tables in this order. It stores enum values, so GetTableName is still needed to
        /// get each name.
        /// </summary>
        public static readonly GTTable[] GTTablesCreateOrdered = new GTTable[]
        {
            GTTable.User,
            GTTable.Version,
            GTTable.DefaultMessage,
            GTTable.Poller,
            GTTable.Project,
            GTTable.Modele,
            GTTable.Message,
            GTTable.Action,
            GTTable.ActionStatus,
            GTTable.CampagneSent,
            GTTable.QstSent,
            GTTable.Answer,
            GTTable.Session,
            GTTable.Password,
            GTTable.Group,
            GTTable.LMGU,
            GTTable.LGMF,
            GTTable.SessionLog,
            GTTable.Schedulation,
            GTTable.SchedulationLog,
            GTTable.Notification,
            GTTable.Email,
            GTTable.Trigger
        };

        #region Versions DB

        /// <summary>
        /// The current value, 31, and three lower bounds, 6, 19 and 30, all below it. As consts
        /// they are compiled into every referencing assembly, so a changed value reaches another
        /// assembly only after that assembly is rebuilt.
        /// </summary>
        public const int I_DB_VERSION = 31;

        public const int I_DB_MIN_UPGRADEMODELS_VERSION = 19;

        public const int I_DB_MIN_UPGRADEGROUPS_VERSION = 30;

        public const int I_MIN_IMPORT_DB_VERSION = 6;

        #endregion
    }
}
