using System;
using System.IO;
using System.Linq;
using Soldebex.GT.Database;

using static Soldebex.GT.Logs;


namespace Soldebex.GT
{
  #region BaseClasses - Abstract
  public abstract class GTObject
  {
    /// <summary>
    /// Key used by DefaultDeleteDB; set by the constructor or the internal Id setter.
    /// </summary>
    protected long m_Id;

    public abstract GTDBConsts.GTTable Table();
    public abstract GTDBConsts.GTSequence Sequence();


    public GTObject() { }
    public GTObject(long AId) { m_Id = AId; }

    /// <summary>
    /// Only reads the next value of the derived class's sequence; it does not assign m_Id.
    /// </summary>
    public long GetNextSequenceVal(DB ADB)
    {
      return ADB.GetNextSequenceVal(Sequence());
    }

    // Default delete (invoked by derived classes)
    public void DefaultDeleteDB(DB ADB)
    {
      DefaultDeleteDB(ADB, Table(), m_Id);
    }
    public static void DefaultDeleteDB(DB ADB, GTDBConsts.GTTable ATable, long AId)
    {
      // The id is a long, so it is formatted as plain digits in the statement.
      using (DBCommand cmd = ADB.CreateCommand(String.Format("DELETE FROM {0} WHERE {1} = {2}", ADB.GTTableName(ATable), DB.DDLGetIdField(ATable), AId)))
        cmd.ExecuteNonQuery();
    }

    public long Id { get { return m_Id; } internal set { m_Id = value; } } // setter is internal
  }

  public abstract class GTNamedObject : GTObject
  {
    /// <summary>
    /// Written only by the Name setter, so any non-null value here has passed CheckValidName; null
    /// until first set.
    /// </summary>
    string m_Name;

    public GTNamedObject() { }

    // Check name
    public static void CheckValidName(string AName)
    {
      // Empty
      if (string.IsNullOrEmpty(AName))
        throw new EGtCalDataEmptyName("Name cannot be empty");

      // Invalid chars: unable to export to CSV US format otherwise
      char[] invalidNames = Path.GetInvalidFileNameChars();
      // Path.GetInvalidFileNameChars depends on the platform, so a name accepted on one system can
      // be rejected on another.
      foreach (char c in AName)
      {
        if (invalidNames.Contains(c) || Char.IsControl(c) || c == ';')
          throw new EGtCalDataInvalidCharsInName("Invalid name '{0}': names cannot contain control chars, invalid filename chars or ';'", AName);
      }
    }

    // Check for name duplicates (for insert)
    public static void CheckDuplicateName(DB ADB, GTDBConsts.GTTable ATable, string AName)
    {
      // Validation runs before any database access, so a bad name throws its own exception without
      // a query.
      CheckValidName(AName);

      string keyName = DB.DDLGetNameField(ATable);
      string param = ADB.SQLMakeParam(keyName);
      using (DBCommand cmd = ADB.CreateCommand(String.Format("SELECT COUNT(*) FROM {0} WHERE {1} = {2}", ADB.GTTableName(ATable), keyName, param)))
      {
        cmd.AddParameter(param, AName);
        object val = cmd.ExecuteScalar();
        // DBNull or a count of zero means the name is free; how names compare (e.g. case) depends
        // on the database collation.
        if (!Convert.IsDBNull(val) && (Convert.ToInt64(val) != 0))
          throw new EGtCalDataDuplicateName(ATable, AName);
      }
    }
    
    public void CheckDuplicateName(DB ADB, string AName)
    {
      CheckDuplicateName(ADB, this.Table(), AName);
    }

    // Check for name duplicates (for update), ignoring the object with the given id
    public static void CheckDuplicateNameForUpdate(DB ADB, GTDBConsts.GTTable ATable, long AId, string AName)
    {
      CheckValidName(AName);

      string keyName = DB.DDLGetNameField(ATable);
      string keyId = DB.DDLGetIdField(ATable);
      string param = ADB.SQLMakeParam(keyName);
      // Excluding the row with AId lets an object keep its current name on update.
      using (DBCommand cmd = ADB.CreateCommand(String.Format("SELECT COUNT(*) FROM {0} WHERE ({1} = {2}) AND ({3} <> {4})", ADB.GTTableName(ATable), keyName, param, keyId, AId)))
      {
        cmd.AddParameter(param, AName);
        object val = cmd.ExecuteScalar();
        if (!Convert.IsDBNull(val) && (Convert.ToInt64(val) != 0))
          throw new EGtCalDataDuplicateName(ATable, AName);
      }
    }
    
    // this.update  : check other object name is not equal to my new name
    public void CheckDuplicateNameForUpdate(DB ADB, string AName)
    {
      // Uses this object's id, so m_Id must be set before the call.
      CheckDuplicateNameForUpdate(ADB, this.Table(), m_Id, AName);
    }

    // ACCESSORS
    public string Name 
    { 
      get { return m_Name; } 
      set 
      {
        // Name verification
        CheckValidName(value);
        // CheckValidName throws before the assignment, so a rejected value leaves the previous
        // name in place.
        m_Name = value; 
      }
    }

  }
  #endregion

  public abstract class SysVar
  {
    /// <summary>
    /// Names returned by the subclasses' GetName and turned into tags by GetTag.
    /// </summary>
    public const string SYSVAR_MODELNAME = "MODEL_NAME";
    public const string SYSVAR_MODELFILE = "MODEL_FILE";
    public const string SYSVAR_DATELAUNCH = "DATE_LAUNCH";
    public const string SYSVAR_DATEANSWER = "DATE_ANSWER";
    public const string SYSVAR_DATERECEPTION = "DATE_RECEPTION"; // date of answerer signature
    public const string SYSVAR_DATEREFUS = "DATE_REFUSED"; // date of refusal when qualification : STATUS_ANSWER_QUALIFIED_REFUSED_ANSWER
    public const string SYSVAR_DATEARRETE = "Date_Arrete";
    public const string SYSVAR_ANSWERSTATUS = "ANSWER_STATUS";
    public const string SYSVAR_URLPUBLICATION = "PUBLISH_URL";
    public const string SYSVAR_VALIDATIONCOMMENT = "VALID_COMMENT";
    public const string SYSVAR_VALIDATIONVALIDATOR = "VALID_VALIDATOR";
    public const string SYSVAR_VALIDATIONTIME = "VALID_TIME";
    public const string SYSVAR_URL_INSTANCE_PARAMS = "URL_INSTANCE_PARAMS";
    public const string SYSVAR_URL_INSTANCE_ANSWER = "URL_INSTANCE_ANSWER";
    // GUI tips only
    public const string SYSVAR_USER_LOGIN = "USER_LOGIN";
    public const string SYSVAR_USER_PASSWORD = "USER_PASSWORD";
    public const string SYSVAR_USER_PRIVILEGE_FR = "USER_PRIVILEGE_FR";
    public const string SYSVAR_USER_PRIVILEGE_EN = "USER_PRIVILEGE_EN";  

    public object Value;

    // Constructor
    public SysVar(object AValue) { Value = AValue; }

    public abstract string GetName();


    public override string ToString()
    {
      // Null and DBNull both render as an empty string.
      if (Value == null || Convert.IsDBNull(Value))
        return "";

      // Dates: UTC dates may be displayed as local dates
      if (Value is DateTime)
      {
        DateTime val = (DateTime)Value;

        // A missing config counts as "do not display local time".
        bool displayAsLocalTime = GTEnvironment.Instance.Config!=null && GTEnvironment.Instance.Config.UseLocalTimeForSysVars;

        // When converting shown date, UTC date is converted to local date in ToString coupled with displayAsLocalTime
        if (val == default(DateTime))
          return "";
        // default(DateTime) already returned an empty string above; a UTC value is either
        // converted to local time with its offset, e.g. "... (UTC+02:00)", or shown as UTC with an
        // explicit suffix.
        if (val.Kind == DateTimeKind.Utc)
        {
          if (displayAsLocalTime)
          {
            // On affiche la date en temps local avec la zone
            val = val.ToLocalTime();
            return string.Format("{0} ({1})", val.ToString(), "UTC" + val.ToString("%K"));
          }
          else
          {
            // On affiche le temps UTC explicitement afin de ne pas créer de confusion
            return val.ToString() + " (UTC)";
          }
        }
        else
        {
          // Local and Unspecified dates print as is, with no zone marker.
          return val.ToString();
        }
      }
      return Value.ToString();
    }

    // returns tag for tags in replace method
    public string GetTag()
    {
      // The tag is derived only from GetName, so each subclass yields one fixed tag.
      return TagUtils.Tag(GetName());
    }
  }

  // SPECIALIZED CLASSES FOR EACH SYSTEM VARIABLE (TYPING)
  class SysVarModelName : SysVar
  {
    public override string GetName() { return SYSVAR_MODELNAME; }
    public SysVarModelName(object AValue) : base(AValue) { ; }
  }

  class SysVarModelFile : SysVar
  {
    public override string GetName() { return SYSVAR_MODELFILE; }
    public SysVarModelFile(object AValue) : base(AValue) { ; }
  }

  class SysVarDateLaunch : SysVar
  {
    public override string GetName() { return SYSVAR_DATELAUNCH; }
    public SysVarDateLaunch(object AValue) : base(AValue) { ; }
  }

  class SysVarDateAnswer : SysVar
  {
    public override string GetName() { return SYSVAR_DATEANSWER; }
    public SysVarDateAnswer(object AValue) : base(AValue) { ; }
  }

  class SysVarDateReception : SysVar
  {
    public override string GetName() { return SYSVAR_DATERECEPTION; }
    public SysVarDateReception(object AValue) : base(AValue) { ; }
  }

  class SysVarDateRefus : SysVar
  {
    public override string GetName() { return SYSVAR_DATEREFUS; }
    public SysVarDateRefus(object AValue) : base(AValue) { ; }
  }

  class SysVarDateArrete : SysVar
  {
    public override string GetName() { return SYSVAR_DATEARRETE; }
    public SysVarDateArrete(object AValue) : base(AValue) { ; }
    public override string ToString()
    {
      // Non-date values fall back to the base rendering; dates show only the short date, with no
      // time or UTC handling.
      if (Value == null || !(Value is DateTime))
        return base.ToString();

      return ((DateTime)Value).ToShortDateString();
    }
  }

  class SysVarAnswerStatus : SysVar
  {
    public override string GetName() { return SYSVAR_ANSWERSTATUS; }
    public SysVarAnswerStatus(object AValue) : base(AValue) { ; }
  }

  class SysVarUrlPublish : SysVar
  {
    public override string GetName() { return SYSVAR_URLPUBLICATION; }
    public SysVarUrlPublish(object AValue) : base(AValue) { ; }
  }

  class SysVarValidationComment : SysVar
  {
    public override string GetName() { return SYSVAR_VALIDATIONCOMMENT; }
    public SysVarValidationComment(object AValue) : base(AValue) { ; }
  }

  class SysVarValidationValidator : SysVar
  {
    public override string GetName() { return SYSVAR_VALIDATIONVALIDATOR; }
    public SysVarValidationValidator(object AValue) : base(AValue) { ; }
  }

  class SysVarValidationTime : SysVar
  {
    public override string GetName() { return SYSVAR_VALIDATIONTIME; }
    public SysVarValidationTime(object AValue) : base(AValue) { ; }
  }

  public class SysVarUrlInstanceParams : SysVar
  {
    GTEnvConfig m_config;
    string m_envName;

    public override string GetName() { return SYSVAR_URL_INSTANCE_PARAMS; }

    public SysVarUrlInstanceParams(GTEnvConfig config = null , string envName = null)
      : base(null)
    {
      // Missing arguments fall back to the environment's config and name, resolved once at
      // construction.
      m_config = config;
      m_envName = envName;
      if (m_config == null)
        m_config = GTEnvironment.Instance.Config;
      if (m_envName == null)
        m_envName = GTEnvironment.Instance.EnvName;
    }

    public override string ToString()
    {
      string url = "gt://";
      url += "params/";
      url += m_envName + "/";
      if (m_config.Publishs.PublishURL != null && m_config.Publishs.PublishURL != "")
      {
        url += "http/"; // DO NOT USE HTTP?/HTTPS? in URL, the client config IS SELECTED by the server from the http/https prefix given in the URL 
        url += Uri.EscapeDataString(m_config.Publishs.PublishURL) + "/";
      }
      else
      {
        url += "tcp/";
        url += m_config.ServerInterface + "/";
        url += m_config.ServerPort.ToString() + "/";
        url += (m_config.SslVerify ? "1" : "0") + "/";

      }
      // The same string serves as both href and visible text.
      url = "<a href='" + url + "'>" + url + "</a>";
      return url;
    }
  }

  class SysVarUrlInstanceAnswer : SysVar
  {
    long m_projectId;
    long m_modelId;
    DateTime m_dateArrete;
    long m_QId;

    public override string GetName() { return SYSVAR_URL_INSTANCE_ANSWER; }

    public SysVarUrlInstanceAnswer(long projectId
      , long modelId
      , DateTime dateArrete
      , long QId)
      : base(null)
    {
      m_projectId = projectId;
      m_modelId = modelId;
      m_dateArrete = dateArrete;
      m_QId = QId;
    }

    public override string ToString()
    {
      string url = "gt://";
      url += GTEnvironment.Instance.EnvName + "/";
      url += m_projectId.ToString() + "/";
      url += m_modelId.ToString()+ "/";
      url += m_dateArrete.ToString("ddMMyyyy") + "/";
      url += m_QId.ToString()+ "/";
      url = "<a href='" + url + "'>" + url + "</a>";
      return url;
    }
  }


  public class SysVarUserLogin : SysVar
  {
    public override string GetName() { return SYSVAR_USER_LOGIN; }

    public SysVarUserLogin(string value)
      : base(value)
    {      
    }
  }

  public class SysVarUserPassword : SysVar
  {
    public override string GetName() { return SYSVAR_USER_PASSWORD; }

    public SysVarUserPassword(string value)
      : base(value)
    {
    }
  }

  public class SysVarUserPrivilegeFr : SysVar
  {
    public override string GetName() { return SYSVAR_USER_PRIVILEGE_FR; }

    public SysVarUserPrivilegeFr(UserPrivilege value)
      : base(value)
    {
    }

    public override string ToString()
    {
      // Value is public and typed object, so anything other than a UserPrivilege, including null,
      // falls back to the replier label.
      if (Value == null || !(Value is UserPrivilege))
        return "Répondant";

      switch ((UserPrivilege)Value)
      {
        case UserPrivilege.ADMIN:
          return "Admin";
        case UserPrivilege.DEVELOPER:
          return "Développeur";
        case UserPrivilege.MANAGER:
          return "Gestionnaire";
        case UserPrivilege.VALIDATOR:
          return "Valideur";
        case UserPrivilege.REPLIER:
        // REPLIER and any unlisted privilege share the default label.
        default:
          return "Répondant";
      }
    }
  }

  public class SysVarUserPrivilegeEn : SysVar
  {
    public override string GetName() { return SYSVAR_USER_PRIVILEGE_EN; }

    public SysVarUserPrivilegeEn(UserPrivilege value)
      : base(value)
    {
    }

    public override string ToString()
    {
      // English counterpart of the French labels, with the same fallback for a null or
      // non-privilege value.
      if (Value == null || !(Value is UserPrivilege))
        return "Replier";

      switch ((UserPrivilege)Value)
      {
        case UserPrivilege.ADMIN:
          return "Admin";
        case UserPrivilege.DEVELOPER:
          return "Developer";
        case UserPrivilege.MANAGER:
          return "Manager";
        case UserPrivilege.VALIDATOR:
          return "Validator";
        case UserPrivilege.REPLIER:
        // Same default as the French version: REPLIER and any unlisted privilege map to "Replier".
        default:
          return "Replier";
      }
    }
  }
}
