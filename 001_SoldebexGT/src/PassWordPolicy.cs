/*
 * Holds the password rules applied to user accounts and decides, check by check, whether a
 * candidate password or an existing one is acceptable. Each rule group has its own enable flag,
 * and each check is skipped when its flag is off, so callers can run every check without testing
 * the flags themselves. The database checks read the password history and user tables through the
 * given DB. Syntax checks go to one of two PasswordChecker instances, chosen by privilege.
 * Settings travel through ToXml and LoadFromXml under a PwdPolicy element, and Assign copies them
 * between instances.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT
{
    public class PasswordPolicy
    {
        /// <summary>
        /// Defaults used on a fresh instance and by LoadFromXml when an element is missing;
        /// DEF_MINIMAL_LIFETIME_DAYS is also the lower bound accepted by MinimalLifeTimeDays.
        /// </summary>
        public const int DEF_FAILED_ATTEMPS = 5;
        public const int DEF_MINIMAL_LIFETIME_DAYS = 0;
        public const int DEF_MAXIMAL_LIFETIME_DAYS = 30;
        public const int DEF_PREVIOUS_PASSWORD_CHECKS = 5;

        /// <summary>
        /// Bounds used by the property setters, which ignore values outside them; LoadFromXml
        /// instead raises a too small LockFailedAttemptsCount up to MIN_FAILED_ATTEMPTS.
        /// </summary>
        public const int MIN_FAILED_ATTEMPTS = 3;
        public const int MAX_MINIMAL_LIFETIME_DAYS = 1000;
        public const int MIN_MAXIMAL_LIFETIME_DAYS = 1;
        public const int MAX_MAXIMAL_LIFETIME_DAYS = 2000;
        public const int MIN_PREVIOUS_PASSWORD_CHECKS = 1;
        public const int MAX_PREVIOUS_PASSWORD_CHECKS = 100;

        private bool m_EnableForgot;

        private bool m_EnableLockFailedAttempts;
        private int m_LockFailedAttemptsCount = DEF_FAILED_ATTEMPS;

        private bool m_EnableLifetime;
        private int m_MinimalLifeTimeDays;
        private int m_MaximumLifeTimeDays = DEF_MAXIMAL_LIFETIME_DAYS;

        private bool m_EnableConstraints;

        /// <summary>
        /// Both checkers are created once and never replaced: Assign copies into them and the
        /// properties hand out these same instances, so configuring them through PasswordChecker or
        /// AdminPasswordChecker changes this policy directly.
        /// </summary>
        private readonly PasswordChecker m_PasswordChecker = new PasswordChecker();
        private readonly PasswordChecker m_AdminPasswordChecker = new PasswordChecker();

        private bool m_EnableDictionary;
        private string m_DictionaryFilePath;
        /// <summary>
        /// Filled from the dictionary file on each CheckDictionaryConstraints call; Assign does not
        /// copy it.
        /// </summary>
        private string[] m_Dictionary;
        private bool m_EnablePreviousPasswordsChecks;
        private int m_PreviousPasswordsChecksCount = DEF_PREVIOUS_PASSWORD_CHECKS;

        private bool m_EnableCheckLogin;

        public PasswordPolicy()
        {

        }

        /// <summary>
        /// Copies each setting from another policy field by field; the checkers are copied through
        /// their own Assign, so references already held to this instance's checkers keep working.
        /// </summary>
        public void Assign(PasswordPolicy policy)
        {
            m_EnableForgot = policy.m_EnableForgot;

            m_EnableLockFailedAttempts = policy.m_EnableLockFailedAttempts;
            m_LockFailedAttemptsCount = policy.m_LockFailedAttemptsCount;

            m_EnableLifetime = policy.m_EnableLifetime;
            m_MinimalLifeTimeDays = policy.m_MinimalLifeTimeDays;
            m_MaximumLifeTimeDays = policy.m_MaximumLifeTimeDays;

            m_EnableConstraints = policy.m_EnableConstraints;
            m_PasswordChecker.Assign(policy.m_PasswordChecker);
            m_AdminPasswordChecker.Assign(policy.m_AdminPasswordChecker);

            m_EnableDictionary = policy.m_EnableDictionary;
            m_DictionaryFilePath = policy.m_DictionaryFilePath;

            m_EnablePreviousPasswordsChecks = policy.m_EnablePreviousPasswordsChecks;
            m_PreviousPasswordsChecksCount = policy.m_PreviousPasswordsChecksCount;

            m_EnableCheckLogin = policy.m_EnableCheckLogin;
        }

        /// <summary>
        /// The expiry is creation plus MaximalLifeTimeDays, compared with UtcNow, so creation is
        /// expected in UTC; created at noon on day 1 with a maximum of 30, the password is expired
        /// only after noon on day 31. With lifetime disabled, expiration is DateTime.MinValue and
        /// the result is false.
        /// </summary>
        public bool CheckExpired(DateTime creation, out DateTime expiration)
        {
            expiration = DateTime.MinValue;
            if (m_EnableLifetime)
            {
                expiration = creation.AddDays(m_MaximumLifeTimeDays);
                return (DateTime.UtcNow > expiration);
            }
            return false;
        }

        /// <summary>
        /// Tells whether the minimal lifetime allows a new password yet. Only the newest row of the
        /// user's history is examined, because the loop returns on its first pass; a user with no
        /// history may always change.
        /// </summary>
        public bool CanChange(Database.DB ADB, long UserId)
        {
            if (!m_EnableLifetime)
            {
                return true;
            }

            if (m_MinimalLifeTimeDays == 0)
            {
                return true;
            }

            string cmd = string.Format("SELECT PWD_CREATION_TIME FROM {0} WHERE USR_ID = {1} ORDER BY PWD_CREATION_TIME DESC",
                ADB.GTTableName(GTDBConsts.GTTable.Password), UserId);

            using (Database.DBCommand dbCommand = ADB.CreateCommand(cmd))
            {
                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DateTime creationTime = ConvertUtils.AsZulu(reader.GetDateTime(0));
                        TimeSpan span = DateTime.UtcNow - creationTime;
                        // Whole days only and strictly greater: with a minimum of 1, a password 36
                        // hours old gives Days = 1, so the change is refused until 48 hours have
                        // passed.
                        if (span.Days > m_MinimalLifeTimeDays)
                        {
                            return true;
                        }
                        else
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects a password containing any non-blank dictionary line as a substring, compared
        /// case-insensitively after trimming; the line " Summer " rejects "mySUMMER99". The file is
        /// read from disk on each call, so edits apply without reloading the policy, and a missing
        /// file raises the File.ReadAllLines exception. A disabled dictionary or an empty path
        /// accepts anything except an empty password, which throws.
        /// </summary>
        public bool CheckDictionaryConstraints(string pwd)
        {
            if (string.IsNullOrEmpty(pwd))
            {
                throw new EGtException("Empty password");
            }

            // dans le cas ou utilisation du dictionnaire, la vérification est toujours faire pour l'utilisateur et l'administrateur
            // pas de différenciation avec la vérification supplémentaire pour l'administrateur
            if (m_EnableDictionary && !string.IsNullOrEmpty(m_DictionaryFilePath))
            {
                string check = pwd.ToLowerInvariant();

                m_Dictionary = File.ReadAllLines(m_DictionaryFilePath);
                foreach (string word in m_Dictionary)
                {
                    string trimmed = word.Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(trimmed) && check.Contains(trimmed))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the admin checker for UserPrivilege.ADMIN and the general checker for any other
        /// privilege; an empty password throws even when constraints are disabled.
        /// </summary>
        public bool CheckSyntaxConstraints(string pwd, UserPrivilege priv)
        {
            if (string.IsNullOrEmpty(pwd))
            {
                throw new EGtException("Empty password");
            }

            if (!m_EnableConstraints)
            {
                return true;
            }

            if (priv == UserPrivilege.ADMIN)
            {
                return m_AdminPasswordChecker.CheckPwd(pwd);
            }
            else
            {
                return m_PasswordChecker.CheckPwd(pwd);
            }
        }

        /// <summary>
        /// Rejects a password that hashes to one of the user's recent previous passwords. It asks
        /// for PreviousPasswordsChecksCount + 1 rows, newest first, and discards the newest stored
        /// entry; with the default of 5 it reads 6 rows and compares the 5 older ones.
        /// </summary>
        public bool CheckVsPreviousPasswords(Database.DB ADB, long UserId, string pwd)
        {
            if (string.IsNullOrEmpty(pwd))
            {
                throw new EGtException("Empty password");
            }

            if (!m_EnablePreviousPasswordsChecks)
            {
                return true;
            }

            string cmd = string.Format("SELECT PWD_HASH, PWD_SALT FROM {0} WHERE USR_ID = {1} ORDER BY PWD_CREATION_TIME DESC",
                ADB.GTTableName(GTDBConsts.GTTable.Password), UserId);

            using (Database.DBCommand dbCommand = ADB.CreateCommand(ADB.SQLTransformToFirstRows(cmd, m_PreviousPasswordsChecksCount + 1)))
            {
                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    bool skipFirst = true;
                    while (reader.Read())
                    {
                        if (skipFirst)
                        {
                            skipFirst = false;
                            continue;
                        }

                        string hash = reader.GetString(0);
                        string salt = reader.GetString(1);

                        // Each old entry is rehashed with its own stored salt, which is why the
                        // salt is read with the hash; the comparison ignores letter case.
                        string newHash = User.GetSHA(pwd, salt);

                        if (string.Compare(hash, newHash, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Rejects a password containing the user's login, case-insensitively; a login "abc"
        /// rejects "xABC1". Only the first row decides, and an unknown user id passes.
        /// </summary>
        public bool CheckVSLogin(Database.DB ADB, long UserId, string pwd)
        {
            if (string.IsNullOrEmpty(pwd))
            {
                throw new EGtException("Empty password");
            }

            if (!m_EnableCheckLogin)
            {
                return true;
            }

            string cmd = string.Format("SELECT USR_LOGIN FROM {0} WHERE USR_ID = {1}",
                ADB.GTTableName(GTDBConsts.GTTable.User), UserId);

            using (Database.DBCommand dbCommand = ADB.CreateCommand(cmd))
            {
                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string login = reader.GetString(0);
                        if (pwd.ToLowerInvariant().Contains(login.ToLowerInvariant()))
                        {
                            return false;
                        }
                        return true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the same instance CheckSyntaxConstraints applies for that privilege, so callers
        /// can show or edit its rules.
        /// </summary>
        public PasswordChecker PasswordCheckerForPrivilege(UserPrivilege priv)
        {
            if (priv == UserPrivilege.ADMIN)
            {
                return m_AdminPasswordChecker;
            }
            return m_PasswordChecker;
        }

        #region XML
        /// <summary>
        /// Writes one PwdPolicy element whose child names must stay in step with LoadFromXml,
        /// including PwdUsed, which carries the constraints flag.
        /// </summary>
        public void ToXml(XmlWriter AWriter)
        {
            AWriter.WriteStartElement("PwdPolicy");

            XmlUtils.WriteBoolToXml(AWriter, "EnableForgotPassword", m_EnableForgot);

            XmlUtils.WriteBoolToXml(AWriter, "EnableLockFailedAttempts", m_EnableLockFailedAttempts);
            XmlUtils.WriteIntToXml(AWriter, "LockFailedAttemptsCount", m_LockFailedAttemptsCount);

            XmlUtils.WriteBoolToXml(AWriter, "EnableLifeTime", m_EnableLifetime);
            XmlUtils.WriteIntToXml(AWriter, "LifeTimeMinDays", m_MinimalLifeTimeDays);
            XmlUtils.WriteIntToXml(AWriter, "LifeTimeMaxDays", m_MaximumLifeTimeDays);

            XmlUtils.WriteBoolToXml(AWriter, "PwdUsed", m_EnableConstraints);
            m_PasswordChecker.ToXml(AWriter, "PwdChecker");
            m_AdminPasswordChecker.ToXml(AWriter, "PwdCheckerAdmin");

            XmlUtils.WriteBoolToXml(AWriter, "UseDictionary", m_EnableDictionary);
            XmlUtils.WriteStringToXml(AWriter, "DictionaryFilePath", m_DictionaryFilePath);

            XmlUtils.WriteBoolToXml(AWriter, "EnablePreviousPasswordsChecks", m_EnablePreviousPasswordsChecks);
            XmlUtils.WriteIntToXml(AWriter, "PreviousPasswordsChecksCount", m_PreviousPasswordsChecksCount);

            XmlUtils.WriteBoolToXml(AWriter, "CheckVSLogin", m_EnableCheckLogin);

            AWriter.WriteEndElement();
        }

        /// <summary>
        /// Chargement d'un objet de depuis le XML serveur
        /// si manquant setting avec valeurs par défaut
        /// </summary>
        public void LoadFromXml(XElement ANode)
        {
            // A null node leaves every setting as it was, defaults included.
            if (ANode == null)
            {
                return;
            }

            m_EnableForgot = XmlUtils.ReadXmlEltBool(ANode, "EnableForgotPassword", false);

            m_EnableLockFailedAttempts = XmlUtils.ReadXmlEltBool(ANode, "EnableLockFailedAttempts");
            m_LockFailedAttemptsCount = XmlUtils.ReadXmlEltInt32(ANode, "LockFailedAttemptsCount", DEF_FAILED_ATTEMPS);
            // Unlike the setter, which would ignore a value below the minimum, this raises it: a
            // stored 1 becomes 3.
            if (m_LockFailedAttemptsCount < MIN_FAILED_ATTEMPTS)
            {
                m_LockFailedAttemptsCount = MIN_FAILED_ATTEMPTS;
            }

            m_EnableLifetime = XmlUtils.ReadXmlEltBool(ANode, "EnableLifeTime");
            // These go through the properties, so an out-of-range value is dropped and the
            // previous one kept; LifeTimeMinDays 1500 leaves the minimum unchanged.
            MinimalLifeTimeDays = XmlUtils.ReadXmlEltInt32(ANode, "LifeTimeMinDays", DEF_MINIMAL_LIFETIME_DAYS);
            MaximalLifeTimeDays = XmlUtils.ReadXmlEltInt32(ANode, "LifeTimeMaxDays", DEF_MAXIMAL_LIFETIME_DAYS);
            // When the maximum ends below the minimum, only the minimum is reset: min 40 with max
            // 30 yields min 0, max 30.
            if (MaximalLifeTimeDays < MinimalLifeTimeDays)
            {
                MinimalLifeTimeDays = DEF_MINIMAL_LIFETIME_DAYS;
            }

            m_EnableConstraints = XmlUtils.ReadXmlEltBool(ANode, "PwdUsed", false);
            // A missing checker element passes null to PasswordChecker.LoadFromXml.
            m_PasswordChecker.LoadFromXml(ANode.Element("PwdChecker"));
            m_AdminPasswordChecker.LoadFromXml(ANode.Element("PwdCheckerAdmin"));

            m_EnableDictionary = XmlUtils.ReadXmlEltBool(ANode, "UseDictionary");
            m_DictionaryFilePath = XmlUtils.ReadXmlEltStr(ANode, "DictionaryFilePath");

            m_EnablePreviousPasswordsChecks = XmlUtils.ReadXmlEltBool(ANode, "EnablePreviousPasswordsChecks");
            PreviousPasswordsChecksCount = XmlUtils.ReadXmlEltInt32(ANode, "PreviousPasswordsChecksCount", DEF_PREVIOUS_PASSWORD_CHECKS);

            m_EnableCheckLogin = XmlUtils.ReadXmlEltBool(ANode, "CheckVSLogin", false);
        }

        #endregion //XML

        #region Accesseurs
        public bool EnableConstraints
        {
            get { return m_EnableConstraints; }
            set { m_EnableConstraints = value; }
        }

        public PasswordChecker PasswordChecker
        {
            get { return m_PasswordChecker; }
        }

        public PasswordChecker AdminPasswordChecker
        {
            get { return m_AdminPasswordChecker; }
        }

        public bool EnableForgot
        {
            get { return m_EnableForgot; }
            set { m_EnableForgot = value; }
        }

        public bool EnableLockFailedAttempts
        {
            get { return m_EnableLockFailedAttempts; }
            set { m_EnableLockFailedAttempts = value; }
        }

        /// <summary>
        /// Values below MIN_FAILED_ATTEMPTS are ignored; there is no upper bound.
        /// </summary>
        public int LockFailedAttemptsCount
        {
            get
            {
                return m_LockFailedAttemptsCount;
            }

            set
            {
                if (value >= MIN_FAILED_ATTEMPTS)
                {
                    m_LockFailedAttemptsCount = value;
                }
            }
        }

        public bool EnableLifeTime
        {
            get { return m_EnableLifetime; }
            set { m_EnableLifetime = value; }
        }

        /// <summary>
        /// Accepts 0 to 1000 days and ignores anything else; unlike LoadFromXml, it does not
        /// compare the value with the maximum.
        /// </summary>
        public int MinimalLifeTimeDays
        {
            get
            {
                return m_MinimalLifeTimeDays;
            }

            set
            {
                if (value >= DEF_MINIMAL_LIFETIME_DAYS && value <= MAX_MINIMAL_LIFETIME_DAYS)
                {
                    m_MinimalLifeTimeDays = value;
                }
            }
        }

        /// <summary>
        /// Accepts 1 to 2000 days; other values leave the field unchanged.
        /// </summary>
        public int MaximalLifeTimeDays
        {
            get
            {
                return m_MaximumLifeTimeDays;
            }

            set
            {
                if (value >= MIN_MAXIMAL_LIFETIME_DAYS && value <= MAX_MAXIMAL_LIFETIME_DAYS)
                {
                    m_MaximumLifeTimeDays = value;
                }
            }
        }
        public bool EnableDictionary
        {
            get { return m_EnableDictionary; }
            set { m_EnableDictionary = value; }
        }
        public string DictionaryFilePath
        {
            get { return m_DictionaryFilePath; }
            set { m_DictionaryFilePath = value; }
        }

        public bool EnablePreviousPasswordsChecks
        {
            get { return m_EnablePreviousPasswordsChecks; }
            set { m_EnablePreviousPasswordsChecks = value; }
        }

        /// <summary>
        /// Accepts 1 to 100, other values being ignored; this count plus one is how many history
        /// rows CheckVsPreviousPasswords reads.
        /// </summary>
        public int PreviousPasswordsChecksCount
        {
            get
            {
                return m_PreviousPasswordsChecksCount;
            }

            set
            {
                if (value >= MIN_PREVIOUS_PASSWORD_CHECKS && value <= MAX_PREVIOUS_PASSWORD_CHECKS)
                {
                    m_PreviousPasswordsChecksCount = value;
                }
            }
        }

        public bool EnableCheckVsLogin
        {
            get { return m_EnableCheckLogin; }
            set { m_EnableCheckLogin = value; }
        }

        #endregion //Accesseurs
    }
}
