/*
 * Loads the program's environment configuration from an XML file, holds it, and writes it back. It
 * covers database connections, directories, authentication, publication links, mail, performance
 * limits, the online service, the TCP server, logging and password policy. Each section is a
 * nested class with a Load that reads an XElement and a Save that writes to an XmlWriter. The
 * GTEnvConfig(string) constructor reads the root element and passes each child element to its
 * section, clamping or defaulting several values along the way. SaveToXml writes every section
 * back under an Env root. When the root lacks the SecretEncryption attribute, the constructor
 * re-encodes the stored secrets and rewrites the file at once, and the attribute that SaveToXml
 * writes stops this from happening again.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text;
using Soldebex.GT.Database;
using static Soldebex.GT.Database.DB;
using Soldebex.GT.Processes;


namespace Soldebex.GT {
	/// <summary>
	/// An instance is built either empty or from a file path. The section objects are created once
	/// in field initializers and exposed through read-only properties, so callers change them in
	/// place rather than replacing them.
	/// </summary>
	public class GTEnvConfig {

		/// <summary>
		/// Settings for the logon method, covering both the LDAP branch and the OIDC/OAuth branch.
		/// Load and Save use the same element names in the same order, and the search scope is
		/// mapped through LdapSearchScopeType so the stored integer is 0 or 1.
		/// </summary>
		public class CAuthentication {
			public enum AuthType {
				NONE,
				LDAP,
				OAUTH
			}
			/// <summary>
			/// Stored integer codes for the LDAP search scope, kept apart from SearchScope so the
			/// file holds 0 for OneLevel and 1 for Subtree, whatever the library enum's numeric
			/// values are.
			/// </summary>
			public enum LdapSearchScopeType {
				OneLevel,
				Subtree
			}
			public AuthType Type;
			public string LdapUrl = "";
			public string LdapUserDN = "";
			public string LdapUsernameAttribute = "";
			public string LdapAdminDN = "";
			public string LdapAdminPwd = "";
			public int LdapPort;
			public bool LdapSsl;
			public SearchScope LdapSearchScope = SearchScope.OneLevel;
			public string OidcAuthorizationUrl = "";
			public string OidcAccessTokenUrl = "";
			public string OidcScope = "";
			public string OidcClientIdentifier = "";
			public string OidcProfileUrl = "";
			public string OidcPortalName = "";
			public string OidcClientSecret = "";
			public bool AllowGTLogon;

			public void Load(XElement AElt) {
				// A missing AuthType element yields 0, which casts to NONE; an integer outside the
				// enum is cast without a check.
				Type = (AuthType)XmlUtils.ReadXmlEltInt32(AElt,XML_AUTHTYPE, 0);
				LdapUrl = XmlUtils.ReadXmlEltStr(AElt,XML_LDAPSERVER,true);
				LdapUserDN = XmlUtils.ReadXmlEltStr(AElt,XML_LDAPUSERDN,true);
				LdapUsernameAttribute = XmlUtils.ReadXmlEltStr(AElt,XML_LDAPUSERNAMEATTRIBUTE,true);
				LdapAdminDN = XmlUtils.ReadXmlEltStr(AElt,XML_LDAPADMINDN,true);
				LdapAdminPwd = XmlUtils.ReadXmlEltStr(AElt,XML_LDAPADMINPWD,true);
				LdapPort = XmlUtils.ReadXmlEltInt32(AElt, XML_LDAPPORT, 0);
				LdapSsl = XmlUtils.ReadXmlEltBool(AElt, XML_LDAPSSL);
				// Code 1 selects Subtree; 0, a missing element read as 0, and any other number all
				// select OneLevel.
				switch ((LdapSearchScopeType)XmlUtils.ReadXmlEltInt32(AElt, XML_LDAPSEARCHSCOPE, 0)) {
					case LdapSearchScopeType.OneLevel:
						LdapSearchScope = SearchScope.OneLevel;
						break;
					case LdapSearchScopeType.Subtree:
						LdapSearchScope = SearchScope.Subtree;
						break;
					default:
						LdapSearchScope = SearchScope.OneLevel;
						break;
				}
				OidcAuthorizationUrl = XmlUtils.ReadXmlEltStr(AElt, XML_OAUTHAUTHORIZATIONURL, true);
				OidcAccessTokenUrl = XmlUtils.ReadXmlEltStr(AElt, XML_OAUTHACCESSTOKENURL, true);
				OidcScope = XmlUtils.ReadXmlEltStr(AElt, XML_OAUTHSCOPE, true);
				OidcClientIdentifier = XmlUtils.ReadXmlEltStr(AElt, XML_OAUTHCLIENTIDENTIFIER, true);
				OidcProfileUrl = XmlUtils.ReadXmlEltStr(AElt, XML_OAUTHPROFILEURL, true);
				OidcPortalName = XmlUtils.ReadXmlEltStr(AElt, XML_OIDCPORTALNAME, true);
				OidcClientSecret = XmlUtils.ReadXmlEltStr(AElt, XML_OIDCCLIENTSECRET, true);
				AllowGTLogon = XmlUtils.ReadXmlEltBool(AElt,XML_ALLOWGTLOGON);
			}

			public void Save(XmlWriter AWriter) {
				XmlUtils.WriteIntToXml(AWriter, XML_AUTHTYPE, (int)Type);
				XmlUtils.WriteStringToXml(AWriter, XML_LDAPSERVER, LdapUrl);
				XmlUtils.WriteStringToXml(AWriter, XML_LDAPUSERDN, LdapUserDN);
				XmlUtils.WriteStringToXml(AWriter, XML_LDAPUSERNAMEATTRIBUTE, LdapUsernameAttribute);
				XmlUtils.WriteStringToXml(AWriter, XML_LDAPADMINDN, LdapAdminDN);
				XmlUtils.WriteStringToXml(AWriter, XML_LDAPADMINPWD, LdapAdminPwd);
				XmlUtils.WriteIntToXml(AWriter, XML_LDAPPORT, LdapPort);
				XmlUtils.WriteBoolToXml(AWriter, XML_LDAPSSL, LdapSsl);
				// Only Subtree is written as 1; Base or any other scope assigned in code is
				// written as 0 and reloads as OneLevel.
				switch (LdapSearchScope) {
					case SearchScope.OneLevel:
						XmlUtils.WriteIntToXml(AWriter, XML_LDAPSEARCHSCOPE, (int)LdapSearchScopeType.OneLevel);
						break;
					case SearchScope.Subtree:
						XmlUtils.WriteIntToXml(AWriter, XML_LDAPSEARCHSCOPE, (int)LdapSearchScopeType.Subtree);
						break;
					default:
						XmlUtils.WriteIntToXml(AWriter, XML_LDAPSEARCHSCOPE, (int)LdapSearchScopeType.OneLevel);
						break;
				}
				XmlUtils.WriteStringToXml(AWriter, XML_OAUTHAUTHORIZATIONURL, OidcAuthorizationUrl);
				XmlUtils.WriteStringToXml(AWriter, XML_OAUTHACCESSTOKENURL, OidcAccessTokenUrl);
				XmlUtils.WriteStringToXml(AWriter, XML_OAUTHSCOPE, OidcScope);
				XmlUtils.WriteStringToXml(AWriter, XML_OAUTHCLIENTIDENTIFIER, OidcClientIdentifier);
				XmlUtils.WriteStringToXml(AWriter, XML_OAUTHPROFILEURL, OidcProfileUrl);
				XmlUtils.WriteStringToXml(AWriter, XML_OIDCPORTALNAME, OidcPortalName);
				XmlUtils.WriteStringToXml(AWriter, XML_OIDCCLIENTSECRET, OidcClientSecret);
				XmlUtils.WriteBoolToXml(AWriter, XML_ALLOWGTLOGON, AllowGTLogon);
			}
		}

		#region Constantes
    /// <summary>
    /// Element and attribute names shared by the section Load and Save methods, the constructor and
    /// SaveToXml; renaming one changes the file format for both reading and writing.
    /// </summary>
    const string XML_ENV = "Env";
    const string XML_DATABASES = "Databases";
    const string XML_DIRECTORIES = "Directories";
    const string XML_PUBLISHS = "Publishs";
    const string XML_MAILS = "Mails";
    const string XML_CLIDB = "CliDB";
    const string XML_CALDB = "CalDB";
    const string XML_TYPENAME = "TypeName";
    const string XML_CONNECTIONSTRING = "ConnectionString";
    const string XML_PASSWORD = "Password";
    const string XML_INTEGRATEDSEC = "IntegratedSecurity";
    const string XML_SCHEMA = "SqlSchema";
    const string XML_TMPDIR = "TmpDir";
    const string XML_LOGDIR = "LogDir";
    const string XML_EXEDIR = "ExeDir";
    const string XML_DEFRESTIDIR = "DefRestitDir";
    const string XML_PUBLISHURL = "URLPublish";
		const string XML_NEWWEBMODE = "NewWebMode";
		const string XML_SENDER = "Sender";
    const string XML_POLLER = "Poller";
    const string XML_CONSOADDRESS = "ConsoAddr";
    const string XML_TCPSERVER = "TcpServer";
    const string XML_PORT = "Port";
    const string XML_INTERFACE = "Interface";
    const string XML_SSLPROTOCOL = "SSLProtocol";
    const string XML_CERTFILE = "CertFile";
    const string XML_CERTPWD = "CertPwd";
    const string XML_SSLVERIFY = "SSLVerify";
		const string XML_ALLOWGTLOGON = "AllowGTLogon";
    const string XML_LOGLEVEL = "LogLevel";
    const string XML_EVENTLOGLEVEL = "EventLogLevel";
    const string XML_POLLININTERVAL = "PollingInterval";
		const string XML_LOGSMAXFILES = "LogsMaxFiles";
		const string XML_LOGSMAXSIZEKO = "LogsMaxSizeKo";
		const string XML_IMAGEMAXSIZEKO = "ImageMaxSizeKo";
		const string XML_ADDCONNECTIONSTRING = "AddConnectionString";
    const string XML_DOSIGNMAILS = "DoSignMails";
    const string XML_MAXPOLLINGLOGDAYS = "MaxPollingLogDays";
    const string XML_TCPREADTIMEOUT = "TcpReadTimeout";
    const string XML_TCPWRITETIMEOUT = "TcpWriteTimeout";
    const string XML_USELOCALTIMEFORSYSVARS = "UseLocalTimeForSysVars";
		const string XML_AUTHENTICATION = "Authentication";
		const string XML_AUTHTYPE = "AuthType";
		const string XML_LDAPSERVER = "LdapUrl";
		const string XML_LDAPUSERDN = "LdapUserDN";
		const string XML_LDAPUSERNAMEATTRIBUTE = "LdapUsernameAttribute";
		const string XML_LDAPADMINDN = "LdapAdminDN";
		const string XML_LDAPADMINPWD = "LdapAdminPwd";
		const string XML_LDAPPORT = "LdapPort";
		const string XML_LDAPSSL = "LdapSsl";
		const string XML_LDAPSEARCHSCOPE = "LdapSearchScope";
		const string XML_OAUTHAUTHORIZATIONURL = "OAuthAuthorizationUrl";
		const string XML_OAUTHACCESSTOKENURL = "OAuthAccessTokenUrl";
		const string XML_OAUTHSCOPE = "OAuthScope";
		const string XML_OAUTHCLIENTIDENTIFIER = "OAuthClientIdentifier";
		const string XML_OAUTHPROFILEURL = "OAuthProfileUrl";
		const string XML_PERFORMANCES = "Performances";
		const string XML_ISPUBLICATIONTHREADLIMITED = "IsPublicationThreadLimited";
		const string XML_ISINTEGRATIONTHREADLIMITED = "IsIntegrationThreadLimited";
		const string XML_PUBLICATIONTHREADLIMIT = "PublicationThreadLimit";
		const string XML_INTEGRATIONTHREADLIMIT = "IntegrationThreadLimit";
		const string XML_OIDCPORTALNAME = "OidcPortalName";
		const string XML_OIDCCLIENTSECRET = "OidcClientSecret";
    const string XML_SECRETENCRYPTION = "SecretEncryption";
    const string XML_GTONLINE = "GtOnline";
    const string XML_GTONLINEURL = "GtOnlineUrl";
    const string XML_ORGANIZATIONID = "OrganizationId";
    const string XML_INTERNALPERMANENTACCESSTOKEN = "InternalPermanentAccessToken";

		/// <summary>
		/// These defaults serve both as initial field values and as replacements when the file
		/// holds a zero or negative value.
		/// </summary>
		public const int DEF_LOGSMAXFILES = 32;
		public const int DEF_LOGSMAXSIZEKO = 1024;
		public const int DEF_IMAGEMAXSIZEKO = 1024;

    public const int MINIMAL_POLLING_INT = 30; // Interval de polling minimal
    public const int DEF_MAX_POLLING_LOG_DAYS = 60; // Nombre par défaut
    public const int MIN_MAX_POLLING_LOG_DAYS = 15; // Nombre min reglementaire de jour de log possible
    public const int DEF_TCP_READTIMEOUT = 10; // Valeur par défaut (en secondes)
    public const int DEF_TCP_WRITETIMEOUT = 30; // Valeur par défaut (en secondes)
    public const int DEF_FAILED_ATTEMPS = 5; // Nombre tentatives avant supension temporaire
		#endregion

		#region AuthenticationEnv

    /// <summary>
    /// The constructor and SaveToXml both work on these same section instances, which are never
    /// reassigned.
    /// </summary>
    private readonly CAuthentication m_Authentication = new CAuthentication();
    private readonly CDirectories m_Directories = new CDirectories();
    private readonly CPublishs m_Publishs = new CPublishs();
    private readonly CMails m_Mails = new CMails();
    private readonly CDatabases m_Databases = new CDatabases();

    public CAuthentication Auth
    { get { return m_Authentication; } }
    #endregion

		/// <summary>
		/// Three directory paths read as plain strings; nothing here checks that they exist.
		/// </summary>
		public class CDirectories {
			public string TmpDir;
			public string LogDir;
			public string DefRestitDir;

			public void Load(XElement AElt) {
				TmpDir = XmlUtils.ReadXmlEltStr(AElt, XML_TMPDIR, true);
				LogDir = XmlUtils.ReadXmlEltStr(AElt, XML_LOGDIR, true);
				DefRestitDir = XmlUtils.ReadXmlEltStr(AElt, XML_DEFRESTIDIR, true);
			}

			public void Save(XmlWriter AWriter) {
				XmlUtils.WriteStringToXml(AWriter, XML_TMPDIR, TmpDir);
				XmlUtils.WriteStringToXml(AWriter, XML_LOGDIR, LogDir);
				XmlUtils.WriteStringToXml(AWriter, XML_DEFRESTIDIR, DefRestitDir);
			}
		}
    public CDirectories Dirs
    { get { return m_Directories; } }

		/// <summary>
		/// Holds the publication base URL and the web mode flag, and builds randomized public links
		/// from that URL.
		/// </summary>
		public class CPublishs {

			private bool m_NewWebMode = false;
      private string m_PublishURL;

      public void Load(XElement AElt)
      {
        m_PublishURL = XmlUtils.ReadXmlEltStr(AElt, XML_PUBLISHURL, true);
        m_NewWebMode = XmlUtils.ReadXmlEltBool(AElt, XML_NEWWEBMODE, false);
      }

			public void Save(XmlWriter AWriter) {
				XmlUtils.WriteStringToXml(AWriter, XML_PUBLISHURL, m_PublishURL);
				XmlUtils.WriteBoolToXml(AWriter, XML_NEWWEBMODE, m_NewWebMode);
			}

      /// <summary>
      /// Upper bound for the random filler numbers, so NextRandom(MAX_D) + 1 ranges from 1 to
      /// 1048576.
      /// </summary>
      private const int MAX_D = 1048576;
      /// <summary>
      /// One generator is shared by all instances and threads, which is why NextRandom locks on it
      /// before reading bytes.
      /// </summary>
      private static readonly RandomNumberGenerator m_Rnd = RandomNumberGenerator.Create();
      /// <summary>
      /// Takes four random bytes as an unsigned integer and reduces it modulo AMax, giving 0 to
      /// AMax - 1. AMax must be positive: 0 divides by zero, and a negative value converts to a
      /// very large unsigned number.
      /// </summary>
      private static int NextRandom(int AMax)
      {
        byte[] buffer = new byte[4];
        lock (m_Rnd) { m_Rnd.GetBytes(buffer); }
        return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)AMax);
      }
      /// <summary>
      /// Joins three random numbers interleaved with the repository GUID and the two ids using '+',
      /// for example 17+G+903+42+5+7, then encodes that text as ASCII and Base64. Each call gives a
      /// different token for the same ids.
      /// </summary>
      public string GetPublishQstUrl(string ARepoGUID, long ACId, long AQId)
      {
        string S = String.Format("{0}+{1}+{2}+{3}+{4}+{5}", NextRandom(MAX_D) + 1, ARepoGUID, NextRandom(MAX_D) + 1, ACId, NextRandom(MAX_D) + 1, AQId);
        // Encoding.ASCII turns any non-ASCII character in ARepoGUID into '?' before the Base64
        // step.
        byte[] bytes = Encoding.ASCII.GetBytes(S);
        string Base64String = Convert.ToBase64String(bytes);

        //check this for for MIME-safe variant: https://en.wikipedia.org/wiki/Base64#URL_applications
        Base64String = Base64String.Replace('+', '-');
        // After both replacements the token holds no '+' or '/', so it fits in one URL path
        // segment; '=' padding is left in place.
        Base64String = Base64String.Replace('/', '_');

        // The base URL goes through StringUtils.RemoveLastChar with '/' before "pubdiff" and the
        // token are joined to it with slashes.
        return String.Format("{0}/{1}/{2}", StringUtils.RemoveLastChar(m_PublishURL, '/'), "pubdiff", Base64String);
      }
      public string PublishURL
      {
        get { return m_PublishURL; }
        set { m_PublishURL = value; }
      }
			public bool NewWebMode {
				get { return m_NewWebMode; }
				set { m_NewWebMode = value; }
			}
		}
    public CPublishs Publishs
    { get { return m_Publishs; } }

		/// <summary>
		/// Optional limit on publication threads; -1 is the limit value held whenever the flag is
		/// off.
		/// </summary>
		public class CPerformances 
		{
			public bool IsPublicationThreadLimited = false;
			public int  PublicationThreadLimit     = -1;

			public void Load(XElement AElt)
			{
				IsPublicationThreadLimited = XmlUtils.ReadXmlEltBool(AElt, XML_ISPUBLICATIONTHREADLIMITED, false);
				// Reset first, so a disabled flag always leaves -1, even if the element holds a
				// number or an earlier Load set one.
				PublicationThreadLimit     = -1;
				if (IsPublicationThreadLimited)
				{
					PublicationThreadLimit = XmlUtils.ReadXmlEltInt32(AElt, XML_PUBLICATIONTHREADLIMIT, -1);
				}
			}

			public void Save(XmlWriter AWriter)
			{
				XmlUtils.WriteBoolToXml(AWriter, XML_ISPUBLICATIONTHREADLIMITED, IsPublicationThreadLimited);
				// The limit is written even when the flag is off, but Load ignores it in that
				// case.
				XmlUtils.WriteIntToXml(AWriter, XML_PUBLICATIONTHREADLIMIT, PublicationThreadLimit);
			}
		}
		readonly private CPerformances m_Performances = new CPerformances();
		public CPerformances Performances { get { return m_Performances; } }

    /// <summary>
    /// Values for the online service; only the access token is passed through RC4 on the way in and
    /// on the way out.
    /// </summary>
    public class CGtOnline
    {
      public string gtOnlineUrl = null;
      public string organizationId = null;
      public string internalPermanentAccessToken = null;

      public void Load(XElement AElt)
      {
        gtOnlineUrl = XmlUtils.ReadXmlEltStr(AElt, XML_GTONLINEURL, true);
        organizationId = XmlUtils.ReadXmlEltStr(AElt, XML_ORGANIZATIONID, true);
        // The field holds the result of RC4.DecryptString, and Save applies RC4.CryptString before
        // writing, so this value's stored form differs from its in-memory form.
        internalPermanentAccessToken = RC4.DecryptString(XmlUtils.ReadXmlEltStr(AElt, XML_INTERNALPERMANENTACCESSTOKEN, true));
      }

      public void Save(XmlWriter AWriter)
      {
        XmlUtils.WriteStringToXml(AWriter, XML_GTONLINEURL, gtOnlineUrl);
        XmlUtils.WriteStringToXml(AWriter, XML_ORGANIZATIONID, organizationId);
        XmlUtils.WriteStringToXml(AWriter, XML_INTERNALPERMANENTACCESSTOKEN, RC4.CryptString(internalPermanentAccessToken));
      }
    }
    readonly private CGtOnline m_GtOnline = new CGtOnline();
    public CGtOnline GtOnline { get { return m_GtOnline; } }

    #region Parametres BDD
    /// <summary>
    /// Two database parameter sets built with different constructor arguments; the GTEnvConfig
    /// constructor loads each one from its own element under Databases.
    /// </summary>
    public class CDatabases {
      public readonly DBParams cliDBParams = new DBParams(true);
      public readonly DBParams calDBParams = new DBParams();
    }

    /// <summary>
    /// Copies one database element into AParams. IntegratedSecurity is false when its element is
    /// missing or empty; otherwise ConvertUtils.StrToBoolean converts the text.
    /// </summary>
    private void LoadDBParams(XElement AElt, DBParams AParams) {
      AParams.TypeName = XmlUtils.ReadXmlEltStr(AElt, XML_TYPENAME, true);
      AParams.ConnectionString = XmlUtils.ReadXmlEltStr(AElt, XML_CONNECTIONSTRING, true);
      AParams.AddConnectionString = XmlUtils.ReadXmlEltStr(AElt, XML_ADDCONNECTIONSTRING, true);
      AParams.Password = XmlUtils.ReadXmlEltStr(AElt, XML_PASSWORD, true);
      AParams.Schema = XmlUtils.ReadXmlEltStr(AElt, XML_SCHEMA, true);				// [PG] Champs non obligatoire
      string S = XmlUtils.ReadXmlEltStr(AElt, XML_INTEGRATEDSEC);
      if (string.IsNullOrEmpty(S))
      { AParams.IntegratedSecurity = false; }
      else
      { AParams.IntegratedSecurity = ConvertUtils.StrToBoolean(S); }
    }

    /// <summary>
    /// Writes AParams under an element named ANode. IntegratedSecurity is written only when true,
    /// and LoadDBParams reads an absent element as false, so both states survive a save and reload.
    /// </summary>
    private void SaveDBParams(XmlWriter AWriter, string ANode, DBParams AParams) {
      AWriter.WriteStartElement(ANode);
      XmlUtils.WriteStringToXml(AWriter, XML_TYPENAME, AParams.TypeName);
      XmlUtils.WriteStringToXml(AWriter, XML_CONNECTIONSTRING, AParams.ConnectionString);
      XmlUtils.WriteStringToXml(AWriter, XML_ADDCONNECTIONSTRING, AParams.AddConnectionString);
      XmlUtils.WriteStringToXml(AWriter, XML_PASSWORD, AParams.Password);
      // Schema is optional and goes through the writer variant that skips null values.
      XmlUtils.WriteStringToXmlExceptNullValue(AWriter, XML_SCHEMA, AParams.Schema);
      if (AParams.IntegratedSecurity)
      { XmlUtils.WriteBoolToXml(AWriter, XML_INTEGRATEDSEC, AParams.IntegratedSecurity); }
      AWriter.WriteFullEndElement();
    }
    #endregion
    /// <summary>
    /// Mail poller and sender plus polling settings; when a sender is configured, it must be a
    /// GTMailSMTP.
    /// </summary>
    public class CMails {
      public GTMail Poller;
      public GTMail Sender;
      public string ConsoAddress;	// Adresse email de console pour envoyer les rétours de commandes
			public int PollingInterval = MINIMAL_POLLING_INT; // Interval de polling
      public int MaxPollingLogDays = DEF_MAX_POLLING_LOG_DAYS; // Nombre de jour maximum de logs

			/// <summary>
			/// A null element clears the console address and both mailers, but leaves
			/// PollingInterval and MaxPollingLogDays at their previous values.
			/// </summary>
			public void Load(XElement AElt) {
				ConsoAddress = "";
				Poller = Sender = null;
				if (AElt == null) { return; }
        Poller = GTMailFactory.GetFromXml(AElt.Element(XML_POLLER));
        Sender = GTMailFactory.GetFromXml(AElt.Element(XML_SENDER));
        // Any other sender type throws here, which aborts the whole GTEnvConfig constructor.
        if (Sender != null && !(Sender is GTMailSMTP))
        { throw new Exception(String.Format("Unsupported mail sender: {0}", Sender.ClassName())); }
        ConsoAddress = XmlUtils.ReadXmlEltStr(AElt, XML_CONSOADDRESS);
				PollingInterval = XmlUtils.ReadXmlEltInt32(AElt, XML_POLLININTERVAL);
				// Values at or below the minimum are raised to it: 10 or 30 become 30, while 45
				// stays 45.
				if (PollingInterval <= MINIMAL_POLLING_INT)
				{
					PollingInterval = MINIMAL_POLLING_INT;
				}
				MaxPollingLogDays = XmlUtils.ReadXmlEltInt32(AElt, XML_MAXPOLLINGLOGDAYS, DEF_MAX_POLLING_LOG_DAYS);              
				// For example, 7 becomes 15, while a missing element yields the default 60.
				if (MaxPollingLogDays < MIN_MAX_POLLING_LOG_DAYS) { MaxPollingLogDays = MIN_MAX_POLLING_LOG_DAYS; }
      }

      /// <summary>
      /// The Poller and Sender elements are always written, and are left empty when the matching
      /// mailer is null.
      /// </summary>
      public void Save(XmlWriter AWriter) {
        AWriter.WriteStartElement(XML_POLLER);
        if (Poller != null) { Poller.ToXml(AWriter); }
        AWriter.WriteFullEndElement();

        AWriter.WriteStartElement(XML_SENDER);
        if (Sender != null) { Sender.ToXml(AWriter); }
        AWriter.WriteFullEndElement();

				XmlUtils.WriteIntToXml(AWriter, XML_POLLININTERVAL, PollingInterval);
        XmlUtils.WriteStringToXml(AWriter, XML_CONSOADDRESS, ConsoAddress);
				XmlUtils.WriteIntToXml(AWriter, XML_MAXPOLLINGLOGDAYS, MaxPollingLogDays);
			}
		}
    public CMails Mails
    { get { return m_Mails; } }

    // accès direct = cliDBParams
    public DBParams cliDBParams
    { get { return m_Databases.cliDBParams; } }

    // accès direct = calDBParams
    public DBParams calDBParams
    { get { return m_Databases.calDBParams; } }

    #region additional services
    private readonly PasswordChecker m_PwdChecker = new PasswordChecker();

		private int m_ServerPort;
		public int ServerPort {
			get { return m_ServerPort; } 
			set { m_ServerPort = value; }
		}
		private string m_ServerInterface;
		public string ServerInterface {
			get { return m_ServerInterface; }
			set { m_ServerInterface = value; }
		}
		private SslProtocols m_SslProtocol;
		/// <summary>
		/// The setter stores Ssl2 and Ssl3 as Tls; any other value, including None or a newer TLS
		/// version, is kept as given.
		/// </summary>
		public SslProtocols SslProtocol {
			get { return m_SslProtocol; } 
			set {
				if (value == SslProtocols.Ssl2 || value == SslProtocols.Ssl3) {
					m_SslProtocol = SslProtocols.Tls;
				} else {
					m_SslProtocol = value;
				}
			}
		}
		private string m_CertFile;
		public string CertFile {
			get { return m_CertFile; } 
			set { m_CertFile = value; }
		}
		private string m_CertPwd;
		public string CertPwd {
			get { return m_CertPwd; } 
			set { m_CertPwd = value; }
		}
		private bool m_SslVerify;
		public bool SslVerify {
			get { return m_SslVerify; }
			set { m_SslVerify = value; }
		}

		public PasswordPolicy PasswordPolicy {
			get { return m_PasswordPolicy; }
		}
		readonly PasswordPolicy m_PasswordPolicy = new PasswordPolicy();

    private bool m_DoSignMails;	// Active la signature des mail suivant les certificats et la clé associée
    public bool DoSignMails
    {
      get { return m_DoSignMails; }
      set { m_DoSignMails = value; }
    }

    // si pas de fuseau lorsque l'on demande une valeur date, utilise le date/heure système dans le fuseau local
    private bool m_UseLocalTimeForSysVars;
    public bool UseLocalTimeForSysVars
    {
      get { return m_UseLocalTimeForSysVars; }
      set { m_UseLocalTimeForSysVars = value; }
    }

    private Logs.LogLevel m_LogLevel = Logs.LogLevel.Error | Logs.LogLevel.Warning;
    public Logs.LogLevel LogLevel {
      get { return m_LogLevel; }
      set { m_LogLevel = value; }
		}
    private Logs.LogLevel m_EventLogLevel = Logs.LogLevel.Error | Logs.LogLevel.Warning;
    public Logs.LogLevel EventLogLevel
    {
      get { return m_EventLogLevel; }
      set { m_EventLogLevel = value; }
		}

		private int m_LogsMaxFiles = DEF_LOGSMAXFILES; // Nombre de fichiers de logs avant rotation
		public int LogsMaxFiles {
			get { return m_LogsMaxFiles; }
			set { m_LogsMaxFiles = value; }
		}

		private int m_LogsMaxSizeKo = DEF_LOGSMAXSIZEKO;  // Taille maximale d'un fichier de log
		public int LogsMaxSizeKo {
			get { return m_LogsMaxSizeKo; }
			set { m_LogsMaxSizeKo = value; }
		}

		private int m_ImageMaxSizeKo = DEF_IMAGEMAXSIZEKO;  // Taille maximale d'une image
		public int ImageMaxSizeKo {
			get { return m_ImageMaxSizeKo; }
			set { m_ImageMaxSizeKo = value; }
		}

    /// <summary>
    /// The constructor writes this field directly, so a zero or negative value from the file is
    /// kept; only the property setter replaces such values with the default.
    /// </summary>
    int m_TcpReadTimeout = GTEnvConfig.DEF_TCP_READTIMEOUT;	// "Temps de timeout de lecture des Socket"
    public int TcpReadTimeout {
      get { return m_TcpReadTimeout; }
      set {
        if (value <= 0)
        { m_TcpReadTimeout = GTEnvConfig.DEF_TCP_READTIMEOUT; }
        else
        { m_TcpReadTimeout = value; }
      }
    }
    /// <summary>
    /// Same as the read timeout: only the setter, not the constructor, replaces non-positive values
    /// with 30.
    /// </summary>
    int m_TcpWriteTimeout = GTEnvConfig.DEF_TCP_WRITETIMEOUT;	// "Temps de timeout d'écriture des Socket"
    public int TcpWriteTimeout {
      get { return m_TcpWriteTimeout; }
      set {
        if (value <= 0)
        { m_TcpWriteTimeout = GTEnvConfig.DEF_TCP_WRITETIMEOUT; }
        else
        { m_TcpWriteTimeout = value; }
      }
    }
    #endregion

    public GTEnvConfig() {
    }

    /// <summary>
    /// Reads AConfFile and fills each section from its child element. A missing Databases or
    /// Directories element makes the constructor throw, while Authentication, Publishs,
    /// Performances and GtOnline are optional and keep their defaults.
    /// </summary>
    public GTEnvConfig(string AConfFile) : this() {
      bool bConvert = false;
      using (XmlReader xRead = XmlReader.Create(AConfFile)) {
				XElement envElt = XElement.Load(xRead);
				// Files written by SaveToXml carry this attribute on the root; without it, the
				// secrets are passed through EncryptionHelper.ChangeEncryptionMethod at the end of
				// the constructor.
				bConvert = envElt.Attribute(XML_SECRETENCRYPTION) == null;
				XElement eltDB = envElt.Element(XML_DATABASES).Elements(XML_CLIDB).FirstOrDefault();
				if (eltDB != null) {
          LoadDBParams(eltDB, m_Databases.cliDBParams);
        }
        // This flag is set whether or not a CliDB element exists; calDBParams gets false below.
        m_Databases.cliDBParams.DDLCaseSensitive = true; // Pour oracle

        eltDB = envElt.Element(XML_DATABASES).Elements(XML_CALDB).FirstOrDefault();
        if (eltDB != null) {
          LoadDBParams(eltDB, m_Databases.calDBParams);
        }
				m_Databases.calDBParams.DDLCaseSensitive = false; // Pour oracle

        // First() throws when no Directories element exists.
        m_Directories.Load(envElt.Elements(XML_DIRECTORIES).First());

				XElement eltLdap = envElt.Element(XML_AUTHENTICATION);
				if (eltLdap != null) { m_Authentication.Load(eltLdap); }
				// Publishs is optional here, and SaveToXml likewise leaves it out when PublishURL
				// is empty.
				if (envElt.Elements(XML_PUBLISHS).Count()!=0) {
					m_Publishs.Load(envElt.Elements(XML_PUBLISHS).First());
				}

        XElement eltMail = envElt.Element(XML_MAILS);
        m_Mails.Load(eltMail);
				// These two flags are stored inside the Mails element, but they belong to
				// GTEnvConfig, not to CMails.
				m_DoSignMails = XmlUtils.ReadXmlEltBool(eltMail, XML_DOSIGNMAILS);
				m_UseLocalTimeForSysVars = XmlUtils.ReadXmlEltBool(eltMail, XML_USELOCALTIMEFORSYSVARS);

				eltLdap = envElt.Element(XML_PERFORMANCES);
				if (eltLdap != null) { m_Performances.Load(eltLdap); }

        eltLdap = envElt.Element(XML_GTONLINE);
        if (eltLdap != null) { m_GtOnline.Load(eltLdap); }

        XElement eltTCP = envElt.Element(XML_TCPSERVER);
        m_ServerPort = XmlUtils.ReadXmlAttrInt32(eltTCP, XML_PORT);
				m_ServerInterface = XmlUtils.ReadXmlAttrStr(eltTCP, XML_INTERFACE);
				// Only the exact lowercase texts ssl2, ssl3 and tls enable Tls; any other text or
				// a missing element leaves None.
				m_SslProtocol = SslProtocols.None;
				String s = XmlUtils.ReadXmlEltStr(eltTCP, XML_SSLPROTOCOL, true);
				if (s == "ssl2" || s == "ssl3" || s == "tls") {
					m_SslProtocol = SslProtocols.Tls;
				}
        m_TcpReadTimeout = XmlUtils.ReadXmlEltInt32(eltTCP, XML_TCPREADTIMEOUT, GTEnvConfig.DEF_TCP_READTIMEOUT);
        m_TcpWriteTimeout = XmlUtils.ReadXmlEltInt32(eltTCP, XML_TCPWRITETIMEOUT, GTEnvConfig.DEF_TCP_WRITETIMEOUT);
        m_CertFile = XmlUtils.ReadXmlEltStr(eltTCP, XML_CERTFILE, true);
        m_CertPwd = XmlUtils.ReadXmlEltStr(eltTCP, XML_CERTPWD, true);
        m_SslVerify = XmlUtils.ReadXmlEltBool(eltTCP,XML_SSLVERIFY);

				// Must run after CertFile is read above. Signing stays on only when the
				// certificate file exists, and File.Exists returns false for a null or empty path,
				// so an unset CertFile also turns signing off.
				m_DoSignMails = m_DoSignMails && File.Exists(CertFile);
        try {
          // Any exception while reading or parsing the level falls back to Error | Warning.
          m_LogLevel = Logs.FromString(XmlUtils.ReadXmlEltStr(envElt, XML_LOGLEVEL));
        } catch {
          m_LogLevel = Logs.LogLevel.Error | Logs.LogLevel.Warning;
        }

        try {
          m_EventLogLevel = Logs.FromString(XmlUtils.ReadXmlEltStr(envElt, XML_EVENTLOGLEVEL));
        } catch {
          // Earlier versions can have LogLevel
          m_EventLogLevel = m_LogLevel;
        }

        // The field's current value (32) is the fallback for a missing element, and a zero or
        // negative value is also reset to 32.
        m_LogsMaxFiles = XmlUtils.ReadXmlEltInt32(envElt, XML_LOGSMAXFILES, m_LogsMaxFiles);
				if (m_LogsMaxFiles <= 0) { m_LogsMaxFiles = GTEnvConfig.DEF_LOGSMAXFILES; }

				// Same pattern as LogsMaxFiles: a missing element keeps 1024, and a zero or
				// negative value is reset to 1024.
				m_LogsMaxSizeKo = XmlUtils.ReadXmlEltInt32(envElt, XML_LOGSMAXSIZEKO, m_LogsMaxSizeKo);
				if (m_LogsMaxSizeKo <= 0) { m_LogsMaxSizeKo = GTEnvConfig.DEF_LOGSMAXSIZEKO; }

				m_ImageMaxSizeKo = XmlUtils.ReadXmlEltInt32(envElt, XML_IMAGEMAXSIZEKO, m_ImageMaxSizeKo);
				if (m_ImageMaxSizeKo <= 0) { m_ImageMaxSizeKo = GTEnvConfig.DEF_IMAGEMAXSIZEKO; }

        // Checker de mot de passe
        m_PasswordPolicy.EnableForgot = XmlUtils.ReadXmlEltBool(envElt, "EnableForgotPassword");
        XElement itemElt = envElt.Element("PwdChecker");
        if (itemElt!=null)
        {
          m_PasswordPolicy.EnableConstraints = XmlUtils.ReadXmlEltBool(itemElt, "PwdUsed");
          m_PasswordPolicy.PasswordChecker.LoadFromXml(itemElt);
          // The admin checker receives a copy of the same settings through Assign, so both
          // checkers start out identical.
          m_PasswordPolicy.AdminPasswordChecker.Assign(m_PasswordPolicy.PasswordChecker);
        }
				// PwdPolicy is read after PwdChecker, so its LoadFromXml runs on a policy that
				// already holds the checker settings.
				itemElt = envElt.Element("PwdPolicy");
				if (itemElt!=null) { m_PasswordPolicy.LoadFromXml(itemElt); }
      }
			// Runs after the using block has disposed the reader, so the file is no longer open
			// when SaveToXml rewrites it. The rewritten file carries SecretEncryption and is not
			// converted again on the next load.
			if (bConvert) {
				// Converted here: both database passwords, the LDAP admin password, the mailer
				// passwords (when a mailer exists) and the certificate password. The OIDC client
				// secret and the online token are left unchanged.
				m_Databases.calDBParams.Password = EncryptionHelper.ChangeEncryptionMethod(m_Databases.calDBParams.Password);
				m_Databases.cliDBParams.Password = EncryptionHelper.ChangeEncryptionMethod(m_Databases.cliDBParams.Password);
				m_Authentication.LdapAdminPwd = EncryptionHelper.ChangeEncryptionMethod(m_Authentication.LdapAdminPwd);
        if (m_Mails.Sender!=null)
          m_Mails.Sender.Password = EncryptionHelper.ChangeEncryptionMethod(m_Mails.Sender.Password);
        if (m_Mails.Poller != null)
          m_Mails.Poller.Password = EncryptionHelper.ChangeEncryptionMethod(m_Mails.Poller.Password);
        m_CertPwd = EncryptionHelper.ChangeEncryptionMethod(m_CertPwd);
			  SaveToXml(AConfFile);
			}
    }

    /// <summary>
    /// Overwrites AConfFile with the whole configuration under one Env root, in a fixed order: log
    /// settings, TcpServer, Databases, Authentication, Directories, optional Publishs, Mails,
    /// password policy, Performances and GtOnline.
    /// </summary>
    public void SaveToXml(string AConfFile) {
      using (XmlWriter xWrite = XmlUtils.GetNewWriter(AConfFile, false)) {
				xWrite.WriteStartElement(XML_ENV);
				xWrite.WriteAttributeString(XML_SECRETENCRYPTION, "system");

        // An empty SecretEncryption element is written as well; the constructor checks only the
        // root attribute.
        XmlUtils.WriteStringToXml(xWrite, XML_SECRETENCRYPTION, "");
				XmlUtils.WriteStringToXml(xWrite, XML_LOGLEVEL, Logs.GetLevelStr(LogLevel, false));
        XmlUtils.WriteStringToXml(xWrite, XML_EVENTLOGLEVEL, Logs.GetLevelStr(EventLogLevel, false));

				XmlUtils.WriteStringToXml(xWrite, XML_LOGSMAXFILES, m_LogsMaxFiles.ToString());
				XmlUtils.WriteStringToXml(xWrite, XML_LOGSMAXSIZEKO, m_LogsMaxSizeKo.ToString());
				XmlUtils.WriteStringToXml(xWrite, XML_IMAGEMAXSIZEKO, m_ImageMaxSizeKo.ToString());

        // TCP_SERVER
        xWrite.WriteStartElement(XML_TCPSERVER);
        // Port and Interface are attributes of TcpServer, matching the ReadXmlAttr calls in the
        // constructor; an empty interface is left out.
        xWrite.WriteAttributeString(XML_PORT, ServerPort.ToString());
				if (!string.IsNullOrEmpty(ServerInterface)) {
					xWrite.WriteAttributeString(XML_INTERFACE, ServerInterface);
				}
				// Only Ssl2, Ssl3 and Tls produce "tls"; None and every other protocol value write
				// nothing and reload as None.
				switch (SslProtocol) { // SSLProtocol
					case SslProtocols.Ssl2:
					case SslProtocols.Ssl3:
					case SslProtocols.Tls:
						XmlUtils.WriteStringToXml(xWrite, XML_SSLPROTOCOL, "tls");
						break;
				}
        XmlUtils.WriteIntToXml(xWrite, XML_TCPREADTIMEOUT, m_TcpReadTimeout);
        XmlUtils.WriteIntToXml(xWrite, XML_TCPWRITETIMEOUT, m_TcpWriteTimeout);
				if (!string.IsNullOrEmpty(CertFile)) {
					XmlUtils.WriteStringToXml(xWrite, XML_CERTFILE, CertFile);
				}
				if (!string.IsNullOrEmpty(CertPwd)) {
					XmlUtils.WriteStringToXml(xWrite, XML_CERTPWD, CertPwd);
				}
				if (SslVerify) {
					XmlUtils.WriteBoolToXml(xWrite, XML_SSLVERIFY, SslVerify);
				}
        xWrite.WriteFullEndElement();

        // Databases
        xWrite.WriteStartElement(XML_DATABASES);
        // CalDB is written before CliDB, but the constructor looks each one up by name, so the
        // order does not matter on reload.
        SaveDBParams(xWrite, XML_CALDB, m_Databases.calDBParams);
        SaveDBParams(xWrite, XML_CLIDB, m_Databases.cliDBParams);
        xWrite.WriteFullEndElement();

				// LDAP server
				xWrite.WriteStartElement(XML_AUTHENTICATION);
				m_Authentication.Save(xWrite);
				xWrite.WriteFullEndElement();

        // Directories
        xWrite.WriteStartElement(XML_DIRECTORIES);
        m_Directories.Save(xWrite);
        xWrite.WriteFullEndElement();
			
				if (!string.IsNullOrEmpty(m_Publishs.PublishURL)) {
					xWrite.WriteStartElement(XML_PUBLISHS);
					m_Publishs.Save(xWrite);
					xWrite.WriteFullEndElement();
				}

        // Mails
        xWrite.WriteStartElement(XML_MAILS);
        XmlUtils.WriteBoolToXml(xWrite, XML_DOSIGNMAILS, m_DoSignMails);
				XmlUtils.WriteBoolToXml(xWrite, XML_USELOCALTIMEFORSYSVARS, m_UseLocalTimeForSysVars);
				m_Mails.Save(xWrite);
        xWrite.WriteFullEndElement();

        m_PasswordPolicy.ToXml(xWrite);

				// Performances
				xWrite.WriteStartElement(XML_PERFORMANCES);
				m_Performances.Save(xWrite);
				xWrite.WriteFullEndElement();

        xWrite.WriteStartElement(XML_GTONLINE);
        m_GtOnline.Save(xWrite);
        xWrite.WriteFullEndElement();

        // Closes the Env root opened at the start of the method.
        xWrite.WriteEndElement();
      }
    }
  }
}
