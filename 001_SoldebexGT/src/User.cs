/*
 * Models a user of a GT database and stores it. Init fills two per-model maps from the group, link
 * and model tables: the groups the user belongs to and the OR of their rights. The rights methods,
 * filter lookups and role queries all read those maps. Static lookups build users from single rows
 * or from the GetSQLListUser listing, and several helpers match users to sent questionnaires by
 * model, cut-off date and decoded axes values. InsertDB, UpdateDB and DeleteDB write the user row
 * and its model/group links, each running its duplicate or session checks first. Passwords go
 * through InsertNewPassword, which checks policy and writes a salted, iterated SHA-512 hash to a
 * separate password table.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Data.Common;
using Soldebex.GT.Database;
using Soldebex.GT.SMTP;
using System.Security.Cryptography;

namespace Soldebex.GT
{
  /// <summary>
  /// Describes a user of a GT database
  /// </summary>
  public class User : GTObject
  {
    /// <summary>
    /// Login name. It is matched exactly against USR_LOGIN by the duplicate checks, and UpdateDB
    /// compares it with the stored value to tell whether validator columns must be renamed.
    /// </summary>
    private string m_Login;
    private UserPrivilege m_Privilege;
    private string m_Identifier;
    private string m_EMail;
    private string m_Firstname;
    private string m_Lastname;
    private byte[] m_Photo;
    /// <summary>
    /// Clear-text password, or null when none was supplied or decrypted. InsertDB and UpdateDB hand
    /// a non-empty value to InsertNewPassword, which stores only a salted hash.
    /// </summary>
    private string m_Password;
    /// <summary>
    /// Written to USR_MUSTCHANGE_PWD, and also lets InsertNewPassword skip the minimum-lifetime
    /// policy check.
    /// </summary>
    private bool m_MustChangePwd;
    /// <summary>
    /// Written to USR_LOCKED by UpdateDB as 1 or 0; UpdateLogonInfo sets that column directly
    /// without this field.
    /// </summary>
    private bool m_Locked;
    /// <summary>
    /// Model id to the groups linking this user to that model, filled by Init. One group can appear
    /// under several models.
    /// </summary>
    private Dictionary<long, List<Group>> m_ModeleGroups = new Dictionary<long, List<Group>>();
    /// <summary>
    /// Model id to the OR of the rights of every group in m_ModeleGroups for that model. Init keeps
    /// this map in step with m_ModeleGroups.
    /// </summary>
    private Dictionary<long, Rights> m_ModeleTotalRights = new Dictionary<long, Rights>();
    /// <summary>
    /// Group id written to GRP_ID of the user row. InsertDB computes it from the privilege before
    /// inserting.
    /// </summary>
    private long m_grpId;
    /// <summary>
    /// Number of random bytes in each password salt generated by InsertNewPassword.
    /// </summary>
    private const int SALT_BYTES_LEN = 64;
    /// <summary>
    /// Number of extra SHA-512 rounds GetSHA runs after the first salted hash.
    /// </summary>
    private const int SPIN_COUNT = 2048;

    #region Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    internal User()
    {
    }

    /// <summary>
    /// New user constructor
    /// </summary>
    /// <param name="AUId"></param>
    /// <param name="ALogin"></param>
    /// <param name="APassword"></param>
    /// <param name="APrivilege"></param>
    /// <param name="AIdentifier"></param>
    /// <param name="AEMail"></param>
    /// <param name="AMustChangePwd"></param>
    public User(
      long AUId,
      string ALogin,
      string APassword,
      UserPrivilege APrivilege,
      string AIdentifier,
      string AEMail,
      bool AMustChangePwd,
      string AFirstName = "",
      string ALastName = "")
    {
      // Only Init loads the rights maps, so a user built with this constructor has no groups and
      // no rights; GetTotalRightsForModel returns null for it until Init runs.
      m_Id = AUId;
      m_Login = ALogin;
      m_Privilege = APrivilege;
      m_Identifier = AIdentifier;
      // The email is trimmed here. A null AEMail throws, so callers must pass at least an empty
      // string.
      m_EMail = AEMail.Trim();
      m_ModeleTotalRights.Clear();
      m_ModeleGroups.Clear();
      m_Password = APassword;
      m_MustChangePwd = AMustChangePwd;
      m_Firstname = AFirstName;
      m_Lastname = ALastName;
    }

    /// <summary>
    /// New user constructor, rights are loaded from the database
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="AUId"></param>
    /// <param name="ALogin"></param>
    /// <param name="APassword"></param>
    /// <param name="APrivilege"></param>
    /// <param name="AIdentifier"></param>
    /// <param name="AEMail"></param>
    /// <param name="AMustChangePwd"></param>
    public User(
      DB ADB,
      long AUId,
      string ALogin,
      string APassword,
      UserPrivilege APrivilege,
      string AIdentifier,
      string AEMail,
      bool AMustChangePwd,
      string AFirstName = "",
      string ALastName = "")
      : this(AUId, ALogin, APassword, APrivilege, AIdentifier, AEMail, AMustChangePwd, AFirstName, ALastName)
    {
      // Runs after the chained constructor has set m_Id and m_Privilege, because Init filters on
      // the user id and returns early for developer-level privileges.
      Init(ADB);
    }
    #endregion

    /// <summary>
    /// Initialize user's rights
    /// </summary>
    /// <param name="ADB"></param>
    public void Init(DB ADB)
    {
      // No rights for devs, groups are for model management
      if (m_Privilege >= UserPrivilege.DEVELOPER)
        return;

      // DISTINCT removes identical rows, but one group linked to two models still yields two rows,
      // one per MDL_ID. Each row adds that group to that model's list. The user id is formatted
      // straight into the SQL text.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT DISTINCT G.GRP_ID, G.GRP_NAME, G.GRP_RIGHTS, G.GRP_PRIVILEGE, M.MDL_ID FROM {0} G INNER JOIN {1} L ON L.GRP_ID = G.GRP_ID INNER JOIN {2} M ON M.MDL_ID = L.MDL_ID WHERE L.USR_ID = {3}",
        ADB.GTTableName(GTDBConsts.GTTable.Group),
        ADB.GTTableName(GTDBConsts.GTTable.LMGU),
        ADB.GTTableName(GTDBConsts.GTTable.Modele),
        m_Id)))
      using (DbDataReader Reader = Cmd.ExecuteReader())
      {
        while (Reader.Read())
        {
          // GRP_PRIVILEGE may be NULL. Convert.ToInt32 on DBNull.Value throws, but on a null
          // reference it returns 0, so a missing privilege becomes UserPrivilege value 0.
          object privvalue = Reader.GetValue(3);
          if (Convert.IsDBNull(privvalue))
          {
            privvalue = null;
          }

          Group group = new Group(Convert.ToInt64(Reader.GetValue(0)),
                                  Reader.GetString(1),
                                  Convert.ToString(Reader.GetValue(2)),
                                  (UserPrivilege)Convert.ToInt32(privvalue));


          // Groups and rights are bucketed by model id; both maps use the same key.
          long ModelId = Convert.ToInt64(Reader.GetValue(4));
          List<Group> VGroups;
          // The first group seen for a model creates that model's list; later groups for the same
          // model are appended to it.
          if (!m_ModeleGroups.TryGetValue(ModelId, out VGroups))
          {
            VGroups = new List<Group>();
            VGroups.Add(group);
            m_ModeleGroups.Add(ModelId, VGroups);
          }
          else
          {
            VGroups.Add(group);
          }
          // Example: groups with rights bits {1} and {3} on model 5 leave m_ModeleTotalRights[5]
          // with bits 1 and 3 set, because the second row ORs into the entry the first row
          // created.
          Rights TotalRights;
          if (m_ModeleTotalRights.TryGetValue(ModelId, out TotalRights))
          {
            TotalRights.Or(group.Rights);
          }
          else
          {
            // The first group of a model stores a new Rights object built from the group's rights,
            // so the later Or calls act on that new object and not on group.Rights.
            m_ModeleTotalRights.Add(ModelId, new Rights(group.Rights));
          }
        }
      }
    }

    /// <summary>
    /// Database table of users
    /// </summary>
    /// <returns></returns>
    public override GTDBConsts.GTTable Table()
    {
      return GTDBConsts.GTTable.User;
    }
    /// <summary>
    /// Sequence of user ids
    /// </summary>
    /// <returns></returns>
    public override GTDBConsts.GTSequence Sequence()
    {
      return GTDBConsts.GTSequence.User;
    }

    /// <summary>
    /// Get cumulated rights for model
    /// </summary>
    /// <param name="AId"></param>
    /// <returns></returns>
    public Rights GetTotalRightsForModel(long AId)
    {
      Rights rights;
      // Returns the object held in m_ModeleTotalRights, not a copy, so a caller that modifies it
      // changes this user's totals. Null means the user has no group on that model, or Init was
      // not run.
      if (m_ModeleTotalRights.TryGetValue(AId, out rights))
      {
        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "ModeleTotalRights {0} {1}", AId, rights.ToString());
        return rights;
      }
      else
      {
        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "No rights on model {0}", AId);
        return null;
      }
    }

    /// <summary>
    /// Get groups for model
    /// Returns a copy as List<Group> is a reference (when i.e adding or removing items it corrupts internal state)
    /// </summary>
    /// <param name="AModel"></param>
    /// <returns></returns>
    public List<Group> GetGroupsForModel(long AMdlId)
    {
      List<Group> grpLst;
      if (m_ModeleGroups.TryGetValue(AMdlId, out grpLst))
      {
        // The caller gets a new list, so adding or removing entries, as GetFilterForModelAndBit
        // does, leaves m_ModeleGroups intact. The Group objects inside are the same instances.
        List<Group> listGrp = new List<Group>();
        listGrp.AddRange(grpLst);
        return listGrp;
      }
      else
      {
        return null;
      }
    }


    /// <summary>
    /// Return DuplicatedFilter for Model and Rights bit
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="AMdlId"></param>
    /// <param name="ABit"></param>
    internal ItemFilter GetFilterForModelAndBit(DB ADB, long AMdlId, int ABit)
    {
      // Works on the copy from GetGroupsForModel; the removals below must not shrink the user's
      // own group list.
      List<Group> groups = GetGroupsForModel(AMdlId);
      if (groups == null)
      {
        return null;
      }

      // Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
      // Only groups whose rights have ABit set remain.
      for (int idx = groups.Count - 1; idx >= 0; idx--)
      {
        if (!groups[idx].Rights[ABit])
        {
          groups.RemoveAt(idx);
        }
      }

      // None of the user's groups on this model carries the bit, so no filter applies.
      if (groups.Count == 0)
      {
        return null;
      }

      List<ItemFilter> filters = new List<ItemFilter>(); // collect distincts ...
      // One command with a single GRP_ID parameter is reused for every group; only the parameter
      // value changes between executions.
      string param = ADB.SQLMakeParam("GRP_ID");
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT F.GMF_TABLEFILTER, F.GMF_AXEFILTERIDENTIFIANT, F.GMF_AXESFILTRANTS FROM {0} F WHERE MDL_ID = {1} AND GRP_ID = {2}",
           ADB.GTTableName(GTDBConsts.GTTable.LGMF),
           AMdlId,
           param)))
      {
        DbParameter p = Cmd.AddParameter(param);
        foreach (Group grp in groups)
        {
          p.Value = grp.Id;
          using (DbDataReader Reader = Cmd.ExecuteReader())
          {
            // Only the first filter row of each group is read. A group with no row adds nothing.
            if (Reader.Read())
            {
              string tabname = Convert.ToString(Reader.GetValue(0));
              string entityiden = Convert.ToString(Reader.GetValue(1));
              string axefiltrants = Convert.ToString(Reader.GetValue(2));
              // A row counts only if table, identifier axis and filtering axes are all non-empty;
              // other rows are skipped.
              if (!string.IsNullOrEmpty(tabname) && !string.IsNullOrEmpty(entityiden) && !string.IsNullOrEmpty(axefiltrants))
              {
                ItemFilter fil = new ItemFilter(grp, tabname, entityiden, axefiltrants);
                filters.Add(fil);
              }
            }
          }
        }
      }

      // Null also means no filter when the remaining groups have no complete filter row.
      if (filters.Count == 0)
      {
        return null;
      }

      // The first filter is returned only if ItemFilter.Equal finds every other filter equal to
      // it. Otherwise the method throws and names the first two groups that disagree. Example:
      // groups A and B both have the bit, A has filter F and B has no row, so F is returned.
      ItemFilter reference = filters[0];
      // Controls that all groups give the same filter
      for (int i = 1; i < filters.Count; i++)
      {
        if (!reference.Equal(filters[i]))
        {
          throw new EGtException("Incoherent filtering for model {0} and groups {1} and {2}", AMdlId, reference.Parent.Name, filters[i].Parent.Name);
        }
      }
      return reference;
    }

    /// <summary>
    /// Used to figure out if a given entity must be visible to user for a given model and bit active ...
    /// </summary>
    /// <param name="AMdlId"></param>
    /// <param name="ABit"></param>
    /// <param name="entityAxis"></param>
    internal bool AppearsInFilterForModel(long AMdlId, int ABit, AxesValues entityAxis)
    {
      string err;
      // Two connections are opened: one built from calDBParams holds the group and filter tables,
      // one built from cliDBParams holds the data table named by the filter. If either fails, the
      // returned error text becomes an EGtCliDBConnection.
      DB ADB = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out err);
      if (ADB == null)
      {
        throw new EGtCliDBConnection(err);
      }
      DB DataDB = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.cliDBParams, false, out err);
      if (DataDB == null)
      {
        throw new EGtCliDBConnection(err);
      }
      try
      {
        ADB.BeginTransaction();
        // The filter lookup runs in its own transaction on the first connection, which is
        // committed before anything is read from the data connection.
        ItemFilter fil = GetFilterForModelAndBit(ADB, AMdlId, ABit);
        ADB.CommitTransaction();
        // No filter for this model and bit means the entity is visible.
        if (fil == null)
        {
          return true;
        }
        // axes columns for entityAxis  ...
        fil.AxesFiltrants.Sort();
        string[] columns = entityAxis.GetColumns();
        // The entity must use exactly the filter's axes: the counts must be equal and every entity
        // column must appear in the filter. Example: filter axes {A,B} and entity columns {A,C}
        // pass the count test but fail on C.
        if (fil.AxesFiltrants.Count != columns.Length)
        {
          return false;
        }
        // check if filter contains all axes for entityAxis
        foreach (string st in columns)
        {
          if (!fil.AxesFiltrants.Contains(st))
          {
            return false;
          }
        }
        DataDB.BeginTransaction();
        string identParam = DataDB.SQLMakeParam("IDENT");
        // Counts data rows whose identifier-axis column equals the user's Identifier and whose
        // axis columns equal the entity's values. A count above zero makes the entity visible.
        string query = "SELECT COUNT(*) FROM " + DataDB.DDLTableName(fil.TableName) + " F WHERE " + DataDB.DDLColName("F", fil.AxeIdent, true) + " = " + identParam;
        object[] entityValues = entityAxis.GetValues();
        string[] valueParams = new string[entityValues.Length];
        // Pairs the i-th name from GetColumns with the i-th value from GetValues, one parameter
        // per axis. Example: two values add two conditions, AXE0 on the first column and AXE1 on
        // the second.
        for (int i = 0; i < entityValues.Length; i++)
        {
          valueParams[i] = DataDB.SQLMakeParam("AXE" + i);
          query += " AND " + DataDB.DDLColName("F", columns[i], true) + " = " + valueParams[i];
        }
        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "AppearsInFilterForModel Query = " + query);
        using (DBCommand Cmd = DataDB.CreateCommand(query))
        {
          // A null Identifier is bound as an empty string, which only matches rows whose
          // identifier column holds an empty string.
          Cmd.AddParameter(identParam, Identifier ?? string.Empty);
          for (int i = 0; i < entityValues.Length; i++)
          {
            // Every axis value is bound as text through Convert.ToString, whatever its original
            // type.
            Cmd.AddParameter(valueParams[i], Convert.ToString(entityValues[i]));
          }
          object val = Cmd.ExecuteScalar();
          DataDB.CommitTransaction();

          // COUNT(*) returns a number, so a DBNull here is treated as a connection-level failure.
          if (Convert.IsDBNull(val))
          {
            throw new EGtCliDBConnection("Unexpected NULL on DataBase Query");
          }
          return Convert.ToInt64(val) > 0;
        }
      }
      finally
      {
        // Both connections are disconnected on every exit, including the early returns and
        // exceptions after the try starts.
        ADB.Disconnect();
        DataDB.Disconnect();
      }
    }

    /// <summary>
    /// Check if one of the user's rights has given bit active
    /// </summary>
    /// <param name="ABit"></param>
    /// <returns></returns>
    public bool HasAtLeastOneRight(int ABit)
    {
      // True as soon as any model's combined rights carry the bit. With no loaded models, for
      // instance before Init, the result is false.
      foreach (long modelId in m_ModeleTotalRights.Keys)
      {
        if (m_ModeleTotalRights[modelId][ABit])
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Cumulates all rights found on groups of this user
    /// </summary>
    /// <returns></returns>
    public Rights OrRights()
    {
      // Starts from Rights.Null() and ORs in each model's totals, so a user with no models gets
      // Rights.Null() back. The stored per-model objects are not changed; only Result is.
      Rights Result = Rights.Null();
      foreach (long AModelId in m_ModeleTotalRights.Keys)
      {
        Rights VForModel = m_ModeleTotalRights[AModelId];
        Result.Or(VForModel);
      }
      return Result;
    }

    /// <summary>
    /// Will be used when loading database
    /// </summary>
    /// <param name="ANode"></param>
    /// <param name="secret"></param>
    /// <returns></returns>
    public static User LoadFromXml(XElement ANode, byte[] secret)
    {
      // Requires an initialised environment with a configuration and throws otherwise, before any
      // field is read.
      if (GTEnvironment.Instance == null || GTEnvironment.Instance.Config == null)
      {
        throw new EGtException("No instance");
      }
      User user = new User();
      user.m_Id = XmlUtils.ReadXmlEltInt64(ANode, "UId", 0);
      user.m_Login = XmlUtils.ReadXmlEltStr(ANode, "Login", true);
      string cipheredPassword = XmlUtils.ReadXmlEltStr(ANode, "CypheredPwd", true);
      string init = XmlUtils.ReadXmlEltStr(ANode, "CypheredInit", true);
      // Only when both the cipher text and its init value are present is the password decrypted
      // with the supplied secret; otherwise m_Password stays null and InsertDB cannot store a
      // password unless forceNoPolicy is set.
      if (!string.IsNullOrEmpty(cipheredPassword) && !string.IsNullOrEmpty(init))
      {
        user.m_Password = AES.decypher(cipheredPassword, secret, init);
      }
      user.m_MustChangePwd = XmlUtils.ReadXmlEltBool(ANode, "MustChangePwd", false);
      user.m_Identifier = XmlUtils.ReadXmlEltStr(ANode, "Identifier", true);
      // A missing Privilege element gives 0, cast to UserPrivilege.
      user.m_Privilege = (UserPrivilege)XmlUtils.ReadXmlEltInt32(ANode, "Privilege", 0);
      // Trimmed the same way as in the constructors. The read is done with the same flag as the
      // other optional strings, and Trim would throw if it returned null.
      user.m_EMail = XmlUtils.ReadXmlEltStr(ANode, "EMail", true).Trim();
      user.m_Firstname = XmlUtils.ReadXmlEltStr(ANode, "Firstname", true);
      user.m_Lastname = XmlUtils.ReadXmlEltStr(ANode, "Lastname", true);
      user.m_Locked = XmlUtils.ReadXmlEltBool(ANode, "Locked", false);
      string photostr = XmlUtils.ReadXmlEltStr(ANode, "Photo", true);
      // The photo is stored as Base64 text; invalid Base64 makes FromBase64String throw a
      // FormatException.
      if (!string.IsNullOrEmpty(photostr))
      {
        user.m_Photo = Convert.FromBase64String(photostr);
      }

      // Developer-level users get no model/group links, matching Init, which loads no rights for
      // them.
      if (user.m_Privilege < UserPrivilege.DEVELOPER)
      {
        XElement e = ANode.Element("UserRights");
        if (e != null)
        {
          // Each child of UserRights gives one model name and group name pair, read from its Model
          // and Group attributes. InsertDB resolves these names to ids and writes them as link
          // rows.
          user.m_NewGroupModels = new List<GroupModel>();
          foreach (XElement right in e.Elements())
          {
            GroupModel gm = new GroupModel();
            gm.ModelName = XmlUtils.ReadXmlAttrStr(right, "Model");
            gm.GroupName = XmlUtils.ReadXmlAttrStr(right, "Group");
            user.m_NewGroupModels.Add(gm);
          }
          // An empty UserRights element is stored as null, which InsertDB treats the same as a
          // missing one and inserts no links.
          if (user.m_NewGroupModels.Count == 0)
          {
            user.m_NewGroupModels = null;
          }
        }
      }
      return user;
    }

    /// <summary>
    /// Describes login associated with mail
    /// </summary>
    public class LoginWithMail
    {
      /// <summary>
      /// login
      /// </summary>
      public string Login;
      /// <summary>
      /// mail
      /// </summary>
      public string Mail;
      /// <summary>
      /// Returns only the mail, so lists of these objects display as addresses.
      /// </summary>
      public override string ToString()
      {
        return Mail;
      }
    }

    /// <summary>
    /// Returns login and mail for all administrators
    /// </summary>
    /// <param name="ADB"></param>
    /// <returns></returns>
    public static List<LoginWithMail> GetAdminUsersWithValidMail(DB ADB)
    {
      List<LoginWithMail> adminList = new List<LoginWithMail>();
      // The overload used here formats the SQL itself; the ADMIN value is written into the text as
      // an integer.
      using (DBCommand Cmd = ADB.CreateCommand("SELECT USR_LOGIN, USR_EMAIL FROM {0} WHERE USR_PRIVILEGE = {1}",
                                                ADB.GTTableName(GTDBConsts.GTTable.User), (int)UserPrivilege.ADMIN))
      using (DbDataReader Reader = Cmd.ExecuteReader())
      {
        while (Reader.Read())
        {
          LoginWithMail lwm = new LoginWithMail();
          lwm.Login = Convert.ToString(Reader.GetValue(0));
          lwm.Mail = Convert.ToString(Reader.GetValue(1));
          // Rows whose mail fails SMTPSender.IsValidAddress are dropped, so the list can be
          // shorter than the number of administrators.
          if (SMTPSender.IsValidAddress(lwm.Mail))
          {
            adminList.Add(lwm);
          }
        }
      }
      return adminList;
    }
    /// <summary>
    /// Model and group name pairs read by LoadFromXml and consumed only by InsertDB. Null whenever
    /// there is nothing to link.
    /// </summary>
    private List<GroupModel> m_NewGroupModels = null;

    /// <summary>
    /// Describes a (model name, group name ) couple used when importing users form an archive filer
    /// </summary>
    private class GroupModel
    {
      public string ModelName;
      public string GroupName;
    }

    /// <summary>
    /// Utility to concatenate 2 bytes arrays
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    private static byte[] ConcatArrays(byte[] x, byte[] y)
    {
      // Result holds x followed by y. Example: a 64-byte salt and a 5-byte password give 69 bytes,
      // with y starting at index 64.
      byte[] xy = new byte[x.Length + y.Length];
      x.CopyTo(xy, 0);
      y.CopyTo(xy, x.Length);
      return xy;
    }

    /// <summary>
    /// Computes the passwork hash
    /// </summary>
    /// <param name="APassword"></param>
    /// <param name="ASalt"></param>
    /// <returns></returns>
    internal static string GetSHA(string APassword, string ASalt)
    {
      // Hashing scheme: h = SHA512(salt || password); then for i = 0 … SPIN_COUNT-1, h = SHA512(h
      // || bytes of i); finally the result is SHA512(h) as hex. That is 2050 hashes in total.
      var spinSha = new SHA512CryptoServiceProvider();
      byte[] bytePassword = System.Text.Encoding.UTF8.GetBytes(APassword);
      byte[] byteSalt = StringUtils.HexStringToByteArray(ASalt);

      // The salt arrives as hex and is turned back into bytes, so the stored PWD_SALT string must
      // be passed here unchanged to reproduce a hash.
      byte[] passwordHash = spinSha.ComputeHash(ConcatArrays(byteSalt, bytePassword));

      Int32 iterationCount = 0;
      for (int i = 0; i < SPIN_COUNT; i++)
      {
        // BitConverter writes the Int32 counter as four bytes in the machine's byte order, so each
        // round appends a distinct 4-byte suffix: 0, then 1, and so on.
        byte[] bytes = BitConverter.GetBytes(iterationCount);
        passwordHash = spinSha.ComputeHash(ConcatArrays(passwordHash, bytes));
        iterationCount++;
      }

      // One final hash over the last round's output gives the value stored in PWD_HASH.
      return StringUtils.ByteArrayToHexString(spinSha.ComputeHash(passwordHash));
    }

    /// <summary>
    /// Plain unsalted SHA-1 of the UTF-8 password as hex; InsertNewPassword uses GetSHA, not this.
    /// </summary>
    internal static string GetSHA1(string APassword)
    {
      var shaM = new SHA1CryptoServiceProvider();
      byte[] bytePassword = System.Text.Encoding.UTF8.GetBytes(APassword);
      return StringUtils.ByteArrayToHexString(shaM.ComputeHash(bytePassword));
    }


    /// <summary>
    /// Manages a login change and reporting it in tables which use login as validator
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="ATable"></param>
    /// <param name="AOldLogin"></param>
    /// <param name="ANewLogin"></param>
    private void UpdateValidator(DB ADB, GTDBConsts.GTTable ATable, string AOldLogin, string ANewLogin)
    {
      // Old and new logins are bound as parameters, so only the table name is formatted into the
      // SQL text.
      string ParamNew = ADB.SQLMakeParam("PNEW");
      string ParamOld = ADB.SQLMakeParam("POLD");
      // Renames every QANS_VALIDATOR value equal to the old login to the new login in the given
      // table. UpdateDB calls this when a login changes so that validator references keep pointing
      // at the user.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("UPDATE {0} SET QANS_VALIDATOR = {1} WHERE QANS_VALIDATOR = {2}", ADB.GTTableName(ATable), ParamNew, ParamOld)))
      {
        Cmd.AddParameter(ParamNew, ANewLogin);
        Cmd.AddParameter(ParamOld, AOldLogin);
        Cmd.ExecuteNonQuery();
      }
    }

    public static string GetSQLListUser(DB ADB)
    {
      // The placeholders are not in column order. Ordinals are fixed: 0 id, 1 login, 2 identifier,
      // 3 privilege, 4 email, 5 first name, 6 last name, 7 photo, 8 rights of the user's own
      // group, then IsGest, RightsCount, Locked, MustChangePwd and EmailNotifications. GetUsers
      // reads by these ordinals, so reordering breaks it. The LEFT JOIN keeps users whose GRP_ID
      // has no group; their Rights column is NULL.
      return string.Format("SELECT   U.USR_ID AS \"{0}\" , U.USR_LOGIN AS \"{1}\" , U.USR_IDENTIFIER AS \"{2}\" , U.USR_PRIVILEGE AS \"{3}\" , U.USR_EMAIL AS \"{4}\" , U.USR_FIRSTNAME AS \"{13}\" , U.USR_LASTNAME AS \"{14}\" , U.USR_PHOTO AS \"{15}\" , G.GRP_RIGHTS AS \"{16}\" , (SELECT COUNT(*) FROM {5} L WHERE U.USR_ID = L.USR_ID AND L.GRP_ID IN (SELECT G.GRP_ID FROM {6} G WHERE {7})) AS \"{8}\", (SELECT COUNT(*) FROM {5} LL WHERE U.USR_ID = LL.USR_ID) AS \"{9}\", U.USR_LOCKED AS \"{10}\" , U.USR_MUSTCHANGE_PWD AS \"{11}\" , U.USR_EMAILNOTIFICATIONS AS \"{18}\"  FROM {12} U LEFT JOIN {17} G ON U.GRP_ID = G.GRP_ID",
          "UId",
          "Login",
          "Identifier",
          "Privilege",
          "EMail",
          ADB.GTTableName(GTDBConsts.GTTable.LMGU),
          ADB.GTTableName(GTDBConsts.GTTable.Group),
          ADB.SQLUserIsaGest("G"),
          "IsGest",
          "RightsCount",
          "Locked",
          "MustChangePwd",
          ADB.GTTableName(GTDBConsts.GTTable.User),
          "Firstname",
          "Lastname",
          "Photo",
          "Rights",
          ADB.GTTableName(GTDBConsts.GTTable.Group),
          "EmailNotifications");
    }

    /// <summary>
    /// Builds users with the constructor that does not touch the database, so they carry no
    /// password and no loaded rights; callers such as GetValidatorForModel run Init on each one.
    /// </summary>
    public static List<User> GetUsers(DB ADB, bool includePhoto = false)
    {
      List<User> list = new List<User>();
      using (DBCommand Cmd = ADB.CreateCommand(GetSQLListUser(ADB)))
      using (DbDataReader Reader = Cmd.ExecuteReader())
      {
        while (Reader.Read())
        {
          // Login and email are read with GetString, so a NULL in either column throws. A NULL
          // identifier becomes an empty string.
          User user = new User(
                                Convert.ToInt64(Reader.GetValue(0)),
                                Reader.GetString(1),
                                "",
                                (UserPrivilege)Convert.ToInt32(Reader.GetValue(3)),
                                Reader.IsDBNull(2) ? string.Empty : Reader.GetString(2), // Identifier
                                Reader.GetString(4),
                                false,
                                "",
                                "");
          // The photo blob at ordinal 7 is copied only on request; otherwise m_Photo stays null.
          if (includePhoto)
          {
            object o = Reader.GetValue(7);
            if (o != null && !Convert.IsDBNull(o))
            {
              user.m_Photo = (byte[])o;
            }
            else
            {
              user.m_Photo = null;
            }
          }
          list.Add(user);
        }
      }
      return list;
    }

    /// <summary>
    /// Get user from email ...
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="email"></param>
    /// <returns></returns>
    public static long GetUserIdFromEmail(DB ADB, string email)
    {
      // Null or empty email returns 0 without a query. A query with no match also returns 0.
      if (string.IsNullOrEmpty(email))
        return 0;

      string paramname = ADB.SQLMakeParam("USR_EMAIL");
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT U.USR_ID FROM {0} U WHERE U.USR_EMAIL = {1}", ADB.GTTableName(GTDBConsts.GTTable.User), paramname)))
      {
        Cmd.AddParameter(paramname, email);

        using (DbDataReader Reader = Cmd.ExecuteReader())
        {
          // Only the first matching row is used if several users share the email.
          if (Reader.Read())
          {
            long Result = Convert.ToInt64(Reader.GetValue(0));
            return Result;
          }
        }
      }
      return 0;
    }

    /// <summary>
    /// Get user priv from email ...
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="email"></param>
    /// <returns></returns>
    public static UserPrivilege GetUserPrivilegeFromEmail(DB ADB, string email, long modelId)
    {
      GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "GetUserPrivilegeFromEmail");
      
      string paramname = ADB.SQLMakeParam("USR_EMAIL");
      // Defaults hold when no user has this email: privilege REPLIER and id -1. The Init below
      // then finds no links for -1, so the method returns REPLIER.
      UserPrivilege prvlg = UserPrivilege.REPLIER;
      long userid = -1;
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT U.USR_PRIVILEGE, U.USR_ID FROM {0} U WHERE U.USR_EMAIL = {1}", ADB.GTTableName(GTDBConsts.GTTable.User), paramname)))
      {
        Cmd.AddParameter(paramname, email);

        using (DbDataReader Reader = Cmd.ExecuteReader())
        {
          if (Reader.Read())
          {
            prvlg = (UserPrivilege)Convert.ToInt32(Reader.GetValue(0));
            // Developer-level privileges are returned as stored; per-model rights are not
            // consulted for them.
            if (prvlg >= UserPrivilege.DEVELOPER)
            {
              return prvlg;
            }

            userid = Convert.ToInt64(Reader.GetValue(1));
          }
        }
      }

      //not an admin
      GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "{0} {1}", email, userid);

      GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "NOT DEVELOPER");
      // This constructor calls Init, so the user's rights for every model are loaded from the
      // database; only modelId is then examined.
      User user = new User(ADB, userid, "", "", prvlg, "", email, false, "", "");
      Rights rights;
      if (user.ModeleTotalRights.TryGetValue(modelId, out rights)) //managers or validators
      {
        // The delete-campaign bit is tested first, so a user whose model rights carry both bits is
        // reported as MANAGER, not VALIDATOR.
        if (rights[GtCommandConsts.BIT_DELETE_CAMPAIGN])
        {
          GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "MANAGER");
          return UserPrivilege.MANAGER;
        }
        if (rights[GtCommandConsts.BIT_VALIDATION])
        {
          GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "VALIDATOR");
          return UserPrivilege.VALIDATOR;
        }
      }
      GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "REPLIER");
      return UserPrivilege.REPLIER;
    }

    /// <summary>
    /// User wants email notifications?
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public static bool WantsEmailNotifications(DB ADB, long id)
    {
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT U.USR_EMAILNOTIFICATIONS FROM {0} U WHERE U.USR_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.User), id)))
      using (DbDataReader Reader = Cmd.ExecuteReader())
      {
        if (Reader.Read())
        {
          // Only the first row is read; a user id with no row returns false.
          return Convert.ToBoolean(Reader.GetValue(0));
        }
      }
      return false;
    }

    /// <summary>
    /// Get user from id ...
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public static User FromId(DB ADB, long id)
    {
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT   U.USR_ID, U.USR_LOGIN, U.USR_IDENTIFIER, U.USR_PRIVILEGE, U.USR_EMAIL, U.USR_FIRSTNAME, U.USR_LASTNAME FROM {0} U WHERE U.USR_ID = {1}",
       ADB.GTTableName(GTDBConsts.GTTable.User),
       id)))
      using (DbDataReader Reader = Cmd.ExecuteReader())
      {
        if (Reader.Read())
        {
          // Builds the user field by field through the parameterless constructor: no rights are
          // loaded and m_Password stays null. A NULL identifier leaves m_Identifier null, unlike
          // GetUsers, which uses an empty string.
          User result = new User();
          result.m_Id = Convert.ToInt64(Reader.GetValue(0));
          result.m_Login = Reader.GetString(1);
          if (!Reader.IsDBNull(2))
          {
            result.m_Identifier = Reader.GetString(2);
          }
          result.m_Privilege = (UserPrivilege)Convert.ToInt32(Reader.GetValue(3));
          // Login and email use GetString, so a NULL in those columns throws; first and last names
          // fall back to empty strings.
          result.m_EMail = Reader.GetString(4).Trim();
          result.m_Firstname = Reader.IsDBNull(5) ? string.Empty : Reader.GetString(5); // Firstname
          result.m_Lastname = Reader.IsDBNull(6) ? string.Empty : Reader.GetString(6); // Lastname
          return result;
        }
      }
      // Null means no user row has this id.
      return null;
    }

    /// <summary>
    /// Get user from email ...
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="email"></param>
    /// <returns></returns>
    public static User FromEmail(DB ADB, string email)
    {
      string paramname = ADB.SQLMakeParam("USR_EMAIL");
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT   U.USR_ID, U.USR_LOGIN, U.USR_IDENTIFIER, U.USR_PRIVILEGE, U.USR_EMAIL, U.USR_FIRSTNAME, U.USR_LASTNAME FROM {0} U WHERE U.USR_EMAIL = {1}",
       ADB.GTTableName(GTDBConsts.GTTable.User),
       paramname)))
      {
        Cmd.AddParameter(paramname, email);

        using (DbDataReader Reader = Cmd.ExecuteReader())
        {
          if (Reader.Read())
          {
            User result = new User();
            result.m_Id = Convert.ToInt64(Reader.GetValue(0));
            result.m_Login = Reader.GetString(1);
            if (!Reader.IsDBNull(2))
            {
              result.m_Identifier = Reader.GetString(2);
            }
            result.m_Privilege = (UserPrivilege)Convert.ToInt32(Reader.GetValue(3));
            result.m_EMail = Reader.GetString(4).Trim();
            result.m_Firstname = Reader.IsDBNull(5) ? string.Empty : Reader.GetString(5); // Firstname
            result.m_Lastname = Reader.IsDBNull(6) ? string.Empty : Reader.GetString(6); // Lastname

            return result;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Get user name from email ...
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="email"></param>
    /// <returns></returns>
    public static string UserNameFromEmail(DB ADB, string email)
    {
      // Picks a display name. With no matching user it returns the text before the first '@' of
      // the email. A user with no names gets the same treatment applied to the login. Both names
      // give "first last", and one name alone is returned as it is. Split returns the whole string
      // when there is no '@'.
      User user = FromEmail(ADB, email);
      if (user == null)
      {
        return email.Split('@')[0];
      }
      else if (string.IsNullOrEmpty(user.LastName) && string.IsNullOrEmpty(user.FirstName))
      {
        return user.Login.Split('@')[0];
      }
      else if (!string.IsNullOrEmpty(user.LastName) && !string.IsNullOrEmpty(user.FirstName))
      {
        return user.FirstName + " " + user.LastName;
      }
      else if (string.IsNullOrEmpty(user.FirstName))
      {
        return user.LastName;
      }
      else
      {
        return user.FirstName;
      }
    }

    /// <summary>
    /// Get admin ...
    /// </summary>
    /// <param name="ADB"></param>
    /// <returns></returns>
    public static User GetAdmin(DB ADB)
    {
      // The query has no ORDER BY, so with several administrators the one returned is whichever
      // row the database yields first.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT   U.USR_ID, U.USR_LOGIN, U.USR_IDENTIFIER, U.USR_PRIVILEGE, U.USR_EMAIL, U.USR_FIRSTNAME, U.USR_LASTNAME FROM {0} U WHERE U.USR_PRIVILEGE = {1}",
          ADB.GTTableName(GTDBConsts.GTTable.User), (int)UserPrivilege.ADMIN)))
      using (DbDataReader Reader = Cmd.ExecuteReader())
      {
        if (Reader.Read())
        {
          User result = new User();
          result.m_Id = Convert.ToInt64(Reader.GetValue(0));
          result.m_Login = Reader.GetString(1);
          if (!Reader.IsDBNull(2))
          {
            result.m_Identifier = Reader.GetString(2);
          }
          result.m_Privilege = (UserPrivilege)Convert.ToInt32(Reader.GetValue(3));
          result.m_EMail = Reader.GetString(4).Trim();
          result.m_Firstname = Reader.IsDBNull(5) ? string.Empty : Reader.GetString(5); // Firstname
          result.m_Lastname = Reader.IsDBNull(6) ? string.Empty : Reader.GetString(6); // Lastname

          return result;
        }
      }
      return null;
    }



    /// <summary>
    /// Get validators for a given model
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="ModelId"></param>
    /// <returns></returns>
    public static List<User> GetValidatorForModel(DB ADB, long ModelId)
    {
      // Issues one Init query per user in the database.
      List<User> allUsers = GetUsers(ADB);
      List<User> result = new List<User>();
      foreach (User user in allUsers)
      {
        user.Init(ADB);
        // Developer-level users are always included, because Init loads no rights for them and the
        // bit test would never pass.
        if (user.Privilege >= UserPrivilege.DEVELOPER)
        {
          result.Add(user);
        }
        else
        {
          GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "{0}", user.EMail);
          // Other users need BIT_VALIDATION in the combined rights of their groups on this model;
          // with no group on it, r is null and they are skipped.
          Rights r = user.GetTotalRightsForModel(ModelId);
          if (r != null && r[GtCommandConsts.BIT_VALIDATION])
          {
            result.Add(user);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Get substitutes for a given model (getting a replacement recipient)
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="ModelId"></param>
    /// <returns></returns>
    public static List<User> GetVisualiseurForModel(DB ADB, long ModelId)
    {
      // There is no privilege shortcut here. Init returns early for developer-level users, their
      // rights stay empty and r is null, so they are left out.
      List<User> allUsers = GetUsers(ADB);
      List<User> result = new List<User>();
      foreach (User user in allUsers)
      {
        user.Init(ADB);
        // A user qualifies when the OR of their group rights on this model has BIT_VIEW_ANSWER
        // set.
        Rights r = user.GetTotalRightsForModel(ModelId);
        if (r != null && r[GtCommandConsts.BIT_VIEW_ANSWER])
        {
          result.Add(user);
        }
      }
      return result;
    }

    /// <summary>
    /// Get Repliers for a given campaign
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="CsntId"></param>
    /// <returns></returns>
    public static List<User> GetReplierForCampaign(DB ADB, long CsntId)
    {
      List<User> allUsers = GetUsers(ADB);
      List<User> result = new List<User>();
      foreach (User user in allUsers)
      {
        // One query per user. QSNT_EMAIL must equal the user's email exactly, so a row holding
        // several addresses matches no single user here.
        string ParamEmail = ADB.SQLMakeParam("USR_EMAIL");
        using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT Q.QSNT_ID FROM {0} Q WHERE Q.CSNT_ID = {1} AND Q.QSNT_EMAIL = {2}",
          ADB.GTTableName(GTDBConsts.GTTable.QstSent), CsntId, ParamEmail)))
        {
          Cmd.AddParameter(ParamEmail, user.EMail);
          using (DbDataReader Reader = Cmd.ExecuteReader())
          {
            if (Reader.Read())
            {
              result.Add(user);
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Checks with axes values of qst if email has been used
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="QId"></param>
    /// <param name="email"></param>
    /// <returns></returns>
    public static bool EmailIsInEntity(DB ADB, long QId, string email)
    {
      // Decides whether any questionnaire sent for the same model and cut-off date as QId, with
      // equal axes values, went to an address containing this email.
      long modelId;
      DateTime dateArrete;
      byte[] kvaxes;
      // Reads the reference questionnaire. A missing QId or a NULL axes blob throws
      // EGtInvalidParams.
      using (DbDataReader Reader = ADB.CreateCommand(string.Format("SELECT MDL_ID, CSNT_DATEARRETE, QSNT_KV_AXES_VALUES FROM {0} S, {1} C WHERE S.CSNT_ID = C.CSNT_ID AND QSNT_ID = {2}",
        ADB.GTTableName(GTDBConsts.GTTable.QstSent),
        ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
        QId)).ExecuteReader())
      {
        if (!Reader.Read())
        {
          throw new EGtInvalidParams();
        }
        modelId = Convert.ToInt64(Reader.GetValue(0));
        // Only the date part of the cut-off is kept and bound below as the CSNT_DATEARRETE
        // parameter.
        dateArrete = Reader.GetDateTime(1).Date;
        object o = Reader.GetValue(2);
        if (Convert.IsDBNull(o))
        {
          throw new EGtInvalidParams();
        }
        kvaxes = (byte[])o;
      }

      // The stored blob is decoded with the diffusion and validation axis usages. Sorting by
      // column name makes Equals independent of the order in which axes were stored; every
      // candidate below is decoded and sorted the same way.
      AxesValues kvAxesVals = AxesValues.GetNewFromXml(kvaxes, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
      kvAxesVals.SortByColumnNames();

      string paramDateArrete = ADB.SQLMakeParam("CSNT_DATEARRETE");
      string paramEmail = ADB.SQLMakeParam("QSNT_EMAIL");
      DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT QSNT_KV_AXES_VALUES FROM {0} S, {1} C WHERE S.CSNT_ID = C.CSNT_ID AND MDL_ID = {2} AND CSNT_DATEARRETE = {3} AND QSNT_EMAIL LIKE {4}",
        ADB.GTTableName(GTDBConsts.GTTable.QstSent),
        ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
        modelId,
        paramDateArrete,
        paramEmail));

      Cmd.AddParameter(paramDateArrete, dateArrete);
      // LIKE with % on both sides matches the email as a substring of QSNT_EMAIL, so a row listing
      // several addresses can match.
      Cmd.AddParameter(paramEmail, string.Format("%{0}%", email));

      using (DbDataReader reader = Cmd.ExecuteReader())
      {
        while (reader.Read())
        {
          object o = reader.GetValue(0);
          if (!Convert.IsDBNull(o))
          {
            AxesValues v = AxesValues.GetNewFromXml((byte[])o, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
            v.SortByColumnNames();
            // True on the first row whose axes equal the reference; rows with NULL axes are
            // skipped.
            if (kvAxesVals.Equals(v))
            {
              return true;
            }
          }
        }
      }

      return false;
    }
    /// <summary>
    /// Returns Repliers who have sent answers for the given QId axes
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="QId"></param>
    /// <returns></returns>
    public static List<User> GetRepliersInEntity(DB ADB, long QId)
    {
      long modelId;
      DateTime dateArrete;
      byte[] kvaxes;
      using (DbDataReader Reader = ADB.CreateCommand(string.Format("SELECT MDL_ID, CSNT_DATEARRETE, QSNT_KV_AXES_VALUES FROM {0} S, {1} C WHERE S.CSNT_ID = C.CSNT_ID AND QSNT_ID = {2}",
        ADB.GTTableName(GTDBConsts.GTTable.QstSent),
        ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
        QId)).ExecuteReader())
      {
        if (!Reader.Read())
        {
          throw new EGtInvalidParams();
        }
        modelId = Convert.ToInt64(Reader.GetValue(0));
        dateArrete = Reader.GetDateTime(1).Date;
        object o = Reader.GetValue(2);
        if (Convert.IsDBNull(o))
        {
          throw new EGtInvalidParams();
        }
        kvaxes = (byte[])o;
      }

      AxesValues kvAxesVals = AxesValues.GetNewFromXml(kvaxes, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
      kvAxesVals.SortByColumnNames();

      // Same reference lookup as EmailIsInEntity, then the same search repeated for each user in
      // the database.
      List<User> users = GetUsers(ADB);
      List<User> result = new List<User>();
      foreach (User user in users)
      {
        // The command is rebuilt for every user, with that user's email as the LIKE substring.
        string paramDateArrete = ADB.SQLMakeParam("CSNT_DATEARRETE");
        string paramEmail = ADB.SQLMakeParam("QSNT_EMAIL");
        DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT QSNT_KV_AXES_VALUES FROM {0} S, {1} C WHERE S.CSNT_ID = C.CSNT_ID AND MDL_ID = {2} AND CSNT_DATEARRETE = {3} AND QSNT_EMAIL LIKE {4}",
          ADB.GTTableName(GTDBConsts.GTTable.QstSent),
          ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
          modelId,
          paramDateArrete,
          paramEmail));

        Cmd.AddParameter(paramDateArrete, dateArrete);
        Cmd.AddParameter(paramEmail, string.Format("%{0}%", user.EMail));

        using (DbDataReader reader = Cmd.ExecuteReader())
        {
          while (reader.Read())
          {
            object o = reader.GetValue(0);
            if (!Convert.IsDBNull(o))
            {
              AxesValues v = AxesValues.GetNewFromXml((byte[])o, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
              v.SortByColumnNames();
              if (kvAxesVals.Equals(v))
              {
                result.Add(user);
                // One matching row is enough; the break keeps each user in the result at most
                // once.
                break;
              }
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the emails to which qsts with the same axes as the given QId were sent
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="QId"></param>
    /// <returns></returns>
    public static List<string> GetEmailsInEntity(DB ADB, long QId)
    {
      long modelId;
      DateTime dateArrete;
      byte[] kvaxes;
      using (DbDataReader Reader = ADB.CreateCommand(string.Format("SELECT MDL_ID, CSNT_DATEARRETE, QSNT_KV_AXES_VALUES FROM {0} S, {1} C WHERE S.CSNT_ID = C.CSNT_ID AND QSNT_ID = {2}",
        ADB.GTTableName(GTDBConsts.GTTable.QstSent),
        ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
        QId)).ExecuteReader())
      {
        if (!Reader.Read())
        {
          throw new EGtInvalidParams();
        }
        modelId = Convert.ToInt64(Reader.GetValue(0));
        dateArrete = Reader.GetDateTime(1).Date;
        object o = Reader.GetValue(2);
        if (Convert.IsDBNull(o))
        {
          throw new EGtInvalidParams();
        }
        kvaxes = (byte[])o;
      }

      AxesValues kvAxesVals = AxesValues.GetNewFromXml(kvaxes, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
      kvAxesVals.SortByColumnNames();

      List<string> emailsFoundSent = new List<string>();
      string paramDateArrete = ADB.SQLMakeParam("CSNT_DATEARRETE");
      // Without an email filter, every questionnaire of the same model and cut-off date is read,
      // and its recipients are kept when its axes match the reference.
      DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT QSNT_KV_AXES_VALUES, QSNT_EMAIL FROM {0} S, {1} C WHERE S.CSNT_ID = C.CSNT_ID AND MDL_ID = {2} AND CSNT_DATEARRETE = {3}",
        ADB.GTTableName(GTDBConsts.GTTable.QstSent),
        ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
        modelId,
        paramDateArrete));
      Cmd.AddParameter(paramDateArrete, dateArrete);

      using (DbDataReader reader = Cmd.ExecuteReader())
      {
        while (reader.Read())
        {
          object o = reader.GetValue(0);
          if (!Convert.IsDBNull(o))
          {
            AxesValues v = AxesValues.GetNewFromXml((byte[])o, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
            v.SortByColumnNames();
            if (kvAxesVals.Equals(v))
            {
              //Get emails from current qst sent
              string[] parts = reader.GetString(1).Split(new char[] { ',', ';' });
              // Parts are neither trimmed nor deduplicated. Example: the value "p; q,p" adds "p",
              // " q" and "p".
              emailsFoundSent.AddRange(parts);
            }
          }
        }
      }

      return emailsFoundSent;
    }

    /// <summary>
    /// Checks on login if the user exists
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="ALogin"></param>
    public static void CheckDuplicateLogin(DB ADB, string ALogin)
    {
      // Throws EGtCalDataDuplicateName when any row already has this login; unlike the ForUpdate
      // variant, no id is excluded.
      string ParamLogin = ADB.SQLMakeParam("USR_LOGIN");
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE USR_LOGIN = {1}", ADB.GTTableName(GTDBConsts.GTTable.User), ParamLogin)))
      {
        Cmd.AddParameter(ParamLogin, ALogin);
        object val = Cmd.ExecuteScalar();
        if (!(Convert.IsDBNull(val)))
          if (Convert.ToInt64(val) != 0)
            throw new EGtCalDataDuplicateName(GTDBConsts.GTTable.User, ALogin);
      }
    }

    /// <summary>
    /// login is used only for logon
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="Login"></param>
    /// <param name="Id"></param>
    public static void CheckDuplicateLoginForUpdate(DB ADB, string Login, long Id)
    {
      string ParamLogin = ADB.SQLMakeParam("USR_LOGIN");
      // Excludes the user's own row. InsertDB passes id 0, so there every existing row except one
      // with id 0 counts as a duplicate.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_LOGIN = {1}) AND (USR_ID <> {2})", ADB.GTTableName(GTDBConsts.GTTable.User), ParamLogin, Id)))
      {
        Cmd.AddParameter(ParamLogin, Login);
        object val = Cmd.ExecuteScalar();
        if (!(Convert.IsDBNull(val)))
          if (Convert.ToInt64(val) != 0)
            throw new EGtCalDataDuplicateName(GTDBConsts.GTTable.User, Login);
      }

    }
    /// <summary>
    /// Checks that login is not used by another user
    /// </summary>
    /// <param name="ADB"></param>
    public void CheckDuplicateLoginForUpdate(DB ADB)
    {
      // Uses the login currently held by this object, so it must run after the login has been set
      // and before the row is written.
      CheckDuplicateLoginForUpdate(ADB, this.Login, this.Id);
    }

    /// <summary>
    /// Checks that email already exists for another user
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="Email"></param>
    /// <param name="Id"></param>
    public static void CheckDuplicateEmailForUpdate(DB ADB, string Email, long Id)
    {
      string ParamEmail = ADB.SQLMakeParam("USR_EMAIL");
      // Same rule as the login check but on USR_EMAIL; throws EGtCalDataDuplicateEmail.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_EMAIL = {1}) AND (USR_ID <> {2})", ADB.GTTableName(GTDBConsts.GTTable.User), ParamEmail, Id)))
      {
        Cmd.AddParameter(ParamEmail, Email);
        object val = Cmd.ExecuteScalar();
        if (!(Convert.IsDBNull(val)))
          if (Convert.ToInt64(val) != 0)
            throw new EGtCalDataDuplicateEmail(GTDBConsts.GTTable.User, Email);
      }

    }
    /// <summary>
    /// Checks that email is not used by another user
    /// </summary>
    /// <param name="ADB"></param>
    public void CheckDuplicateEmailForUpdate(DB ADB)
    {
      CheckDuplicateEmailForUpdate(ADB, this.EMail, this.Id);
    }

    /// <summary>
    /// Checks login existance
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="Email"></param>
    public static bool Exists(DB ADB, string Email)
    {
      string ParamEmail = ADB.SQLMakeParam("USR_EMAIL");
      // Exact match on USR_EMAIL; the login is not consulted despite the summary.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_EMAIL = {1})", ADB.GTTableName(GTDBConsts.GTTable.User), ParamEmail)))
      {
        Cmd.AddParameter(ParamEmail, Email);
        object val = Cmd.ExecuteScalar();
        if (!(Convert.IsDBNull(val)))
          if (Convert.ToInt64(val) != 0)
            return true;
      }
      return false;
    }

    /// <summary>
    /// Check for an existing session (and deny deletion of connected users)
    /// </summary>
    /// <param name="ADB"></param>
    public void CheckNoSession(DB ADB)
    {
      CheckNoSession(ADB, this.Id);
    }

    /// <summary>
    /// Check for an existing session (and deny deletion of connected users)
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="AId"></param>
    public static void CheckNoSession(DB ADB, long AId)
    {
      // Any row in the session table for this user id throws EGtCalDataSessionExist; DeleteDB runs
      // this before deleting.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_ID = {1})", ADB.GTTableName(GTDBConsts.GTTable.Session), AId)))
      {
        object val = Cmd.ExecuteScalar();
        if (!(Convert.IsDBNull(val)))
          if (Convert.ToInt64(val) != 0)
            throw new EGtCalDataSessionExist("User logged in.");
      }

    }

    /// <summary>
    /// Has user replies to qsts in the given project
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="Id"></param>
    /// <returns></returns>
    public bool IsReplierInProject(DB ADB, long Id)
    {
      string ParamEmail = ADB.SQLMakeParam("EMAIL");
      // Follows questionnaire to campaign to model to project. The email is matched with LIKE as a
      // substring of QSNT_EMAIL, without the exact list check of IsInAddressList.
      string Query = string.Format(" SELECT COUNT(*) FROM {0} Q, {1} C, {2} M, {3} P WHERE Q.QSNT_EMAIL LIKE {4} AND Q.CSNT_ID = C.CSNT_ID AND C.MDL_ID = M.MDL_ID AND M.PJT_ID = P.PJT_ID AND P.PJT_ID = {5}",
            ADB.GTTableName(GTDBConsts.GTTable.QstSent),
            ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
            ADB.GTTableName(GTDBConsts.GTTable.Modele),
            ADB.GTTableName(GTDBConsts.GTTable.Project),
            ParamEmail,
            Id);
      using (DBCommand Cmd = ADB.CreateCommand(Query))
      {
        Cmd.AddParameter(ParamEmail, String.Format("%{0}%", this.m_EMail));
        using (DbDataReader Reader = Cmd.ExecuteReader())
        {
          if (Reader.Read())
          {
            long stotal = Convert.ToInt64(Reader.GetValue(0));
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "User {0} has {1} qst for project {2}",
              this.m_Login, stotal, Id);
            if (stotal > 0)
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Has user replies to qsts in the given model
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="Id"></param>
    /// <returns></returns>
    public bool IsReplierInModel(DB ADB, long Id)
    {
      string ParamEmail = ADB.SQLMakeParam("EMAIL");
      // Same as IsReplierInProject but stops at the model, with no project join.
      string Query = string.Format(" SELECT COUNT(*) FROM {0} Q, {1} C, {2} M WHERE Q.QSNT_EMAIL LIKE {3} AND Q.CSNT_ID = C.CSNT_ID AND C.MDL_ID = M.MDL_ID AND M.MDL_ID = {4}",
            ADB.GTTableName(GTDBConsts.GTTable.QstSent),
            ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
            ADB.GTTableName(GTDBConsts.GTTable.Modele),
            ParamEmail,
            Id);
      using (DBCommand Cmd = ADB.CreateCommand(Query))
      {
        Cmd.AddParameter(ParamEmail, String.Format("%{0}%", this.m_EMail));
        using (DbDataReader Reader = Cmd.ExecuteReader())
        {
          if (Reader.Read())
          {
            long stotal = Convert.ToInt64(Reader.GetValue(0));
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "User {0} has {1} qst for model {2}",
              this.m_Login, stotal, Id);
            if (stotal > 0)
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// True when AEMail is one of the addresses of a recipient list separated by ',' or ';'
    /// (each trimmed, case ignored); a list merely containing it, as a LIKE finds, is not enough.
    /// </summary>
    internal static bool IsInAddressList(string AAddressList, string AEMail)
    {
      // Example: the list "p, Q" holds "q", because each part is trimmed and compared ignoring
      // case; "pq" would not match, although a LIKE on "q" would.
      return Array.Exists(AAddressList.Split(new char[] { ',', ';' }), part => string.Equals(part.Trim(), AEMail, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds repliers to the matching model
    /// </summary>
    /// <param name="ADB"></param>
    public void AddAsReplierToMatchingSentQstModels(DB ADB)
    {
      GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "User {0} AddAsReplierToMatchingSentQstModels", this.m_EMail);
      // Every link inserted below uses the group that GrpIdFromPrivilege returns for REPLIER.
      long GrpIdReplier = GrpIdFromPrivilege(ADB, UserPrivilege.REPLIER);
      List<long> ModelIds = new List<long>();
      string ParamEmail = ADB.SQLMakeParam("EMAIL");
      // The LIKE is only a first filter. Each row is confirmed with IsInAddressList before its
      // model is kept.
      string Query = string.Format(" SELECT M.MDL_ID, Q.QSNT_EMAIL FROM {0} Q, {1} C, {2} M WHERE Q.QSNT_EMAIL LIKE {3} AND Q.CSNT_ID = C.CSNT_ID AND C.MDL_ID = M.MDL_ID",
            ADB.GTTableName(GTDBConsts.GTTable.QstSent),
            ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
            ADB.GTTableName(GTDBConsts.GTTable.Modele),
            ParamEmail);
      using (DBCommand Cmd = ADB.CreateCommand(Query))
      {
        Cmd.AddParameter(ParamEmail, String.Format("%{0}%", this.m_EMail));
        using (DbDataReader Reader = Cmd.ExecuteReader())
        {
          while (Reader.Read())
          {
            if (!IsInAddressList(Convert.ToString(Reader.GetValue(1)), this.m_EMail))
              continue;
            long modelId = Convert.ToInt64(Reader.GetValue(0));
            // Collects distinct model ids, so several questionnaires of one model give a single
            // link.
            if (!ModelIds.Contains(modelId))
              ModelIds.Add(modelId);
          }
        }
      }
      foreach (long modelId in ModelIds)
      {
        // Inserts one link row (user, model, replier group) for each collected model without first
        // reading LMGU, and keys it on m_Id, so the user must already have its id.
        using (DBCommand Cmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.LMGU,
                                                       new string[] { "USR_ID", "MDL_ID", "GRP_ID" }))
        {
          Cmd.Parameters[0].Value = this.m_Id;
          Cmd.Parameters[1].Value = modelId;
          Cmd.Parameters[2].Value = GrpIdReplier;
          Cmd.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Has user the relative privilege for the model?
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="userId"></param>
    /// <param name="mdlId"></param>
    /// <param name="privilege"></param>
    /// <returns></returns>
    public static bool hasPrivilegeForModel(DB ADB, long userId, long mdlId, UserPrivilege privilege)
    {
      // Resolves the group for the privilege, then counts link rows for that user, model and
      // group. The ids are formatted into the SQL text.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_ID = {1} AND MDL_ID = {2} AND GRP_ID = {3})", ADB.GTTableName(GTDBConsts.GTTable.LMGU), userId, mdlId, GrpIdFromPrivilege(ADB,privilege))))
      {
        object val = Cmd.ExecuteScalar();
        if (!(Convert.IsDBNull(val)))
          if (Convert.ToInt64(val) != 0)
            return true;
      }
      return false;
    }

    /// <summary>
    /// Get Group id from UserPrivilege
    /// </summary>
    /// <param name="priv"></param>
    /// <returns></returns>
    static public long GrpIdFromPrivilege(DB ADB, UserPrivilege priv)
    {
      // MANAGER, DEVELOPER and ADMIN share one group name; VALIDATOR has its own; REPLIER and any
      // other value fall to the default group name.
      switch (priv)
      {
        case UserPrivilege.MANAGER:
        case UserPrivilege.DEVELOPER:
        case UserPrivilege.ADMIN:
          return Group.GetGroupIdForPrivilege(ADB, "Gestionnaire");
        case UserPrivilege.VALIDATOR:
          return Group.GetGroupIdForPrivilege(ADB, "Valideur");
        case UserPrivilege.REPLIER:
        default:
          return Group.GetGroupIdForPrivilege(ADB, "Répondant");
      }
    }

    /// <summary>
    /// Database insertion
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="APolicy"></param>
    /// <param name="forceNoPolicy"></param>
    /// <returns></returns>
    public long InsertDB(DB ADB, PasswordPolicy APolicy, out long passwordId, bool forceNoPolicy = false)
    {
      // The id comes from the user sequence, not from m_Id. The sequence value is taken before the
      // duplicate checks, so a check that throws still consumes one value.
      long newUserId = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.User);
      passwordId = -1;

      // m_grpId is recomputed from the privilege here, replacing any value set beforehand.
      m_grpId = GrpIdFromPrivilege(ADB, m_Privilege);

      // Id 0 is used as the excluded id, since the new row does not exist yet.
      CheckDuplicateEmailForUpdate(ADB, m_EMail, 0);
      CheckDuplicateLoginForUpdate(ADB, m_Login, 0);

      using (DBCommand Cmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.User,
                                                     new string[] { "USR_ID", "USR_LOGIN", "USR_IDENTIFIER", "USR_PRIVILEGE", "USR_EMAIL", "USR_MUSTCHANGE_PWD", "GRP_ID", "USR_FIRSTNAME", "USR_LASTNAME" }))
      {
        Cmd.Parameters[0].Value = newUserId;
        Cmd.Parameters[1].Value = m_Login;
        Cmd.Parameters[2].Value = m_Identifier;
        Cmd.Parameters[3].Value = (int)m_Privilege;
        Cmd.Parameters[4].Value = m_EMail.Trim();
        Cmd.Parameters[5].Value = m_MustChangePwd ? 1 : 0;
        Cmd.Parameters[6].Value = m_grpId;
        Cmd.Parameters[7].Value = m_Firstname;
        Cmd.Parameters[8].Value = m_Lastname;
        Cmd.ExecuteNonQuery();
      }

      // InsertNewPassword rejects an empty password, so callers inserting a user without one must
      // set forceNoPolicy; passwordId then stays -1.
      if (!forceNoPolicy)
        passwordId = InsertNewPassword(ADB, newUserId, m_Privilege, m_MustChangePwd, m_Password, APolicy);

      // Developer-level users and users with no pending pairs end here, so no link rows are
      // written for them.
      if (m_Privilege >= UserPrivilege.DEVELOPER || m_NewGroupModels == null || m_NewGroupModels.Count == 0)
      {
        return newUserId;
      }

      //create new rights
      string modelParam = ADB.SQLMakeParam("MDL_NAME");
      string groupParam = ADB.SQLMakeParam("GRP_NAME");
      DBCommand CmdSelectModelId = null;
      DBCommand CmdSelectGroupId = null;
      DBCommand CmdInsert = null;

      // Sorting by model name, then group name, puts identical pairs next to each other for the
      // check below. Example: pairs (M1,G2), (M1,G1), (M1,G2) sort to (M1,G1), (M1,G2), (M1,G2),
      // and the last two trigger the exception.
      m_NewGroupModels.Sort(delegate (GroupModel L, GroupModel R)
      {
        int result = String.Compare(L.ModelName, R.ModelName);
        if (result == 0)
        {
          result = String.Compare(L.GroupName, R.GroupName);
        }
        return result;
      }
      );

      // Runs before any link row is written, so a duplicate leaves only the user row and the
      // password inserted.
      for (int i = 1; i < m_NewGroupModels.Count; i++)
      {
        if (m_NewGroupModels[i - 1].ModelName == m_NewGroupModels[i].ModelName &&
          m_NewGroupModels[i - 1].GroupName == m_NewGroupModels[i].GroupName)
        {
          throw new EGtException("Duplicate: model = {0}  group = {1}", m_NewGroupModels[i].ModelName, m_NewGroupModels[i].GroupName);
        }
      }

      try
      {
        // Three commands are prepared once and reused for every pair, only their parameter values
        // being reset; the finally block disposes whichever were created.
        CmdSelectModelId = ADB.CreateCommand("SELECT MDL_ID FROM {0} WHERE MDL_NAME = {1}", ADB.GTTableName(GTDBConsts.GTTable.Modele), modelParam);
        CmdSelectModelId.AddParameter(modelParam);
        CmdSelectGroupId = ADB.CreateCommand("SELECT GRP_ID FROM {0} WHERE GRP_NAME = {1}", ADB.GTTableName(GTDBConsts.GTTable.Group), groupParam);
        CmdSelectGroupId.AddParameter(groupParam);
        CmdInsert = ADB.CreateInsertCommand(GTDBConsts.GTTable.LMGU, new string[] { "USR_ID", "MDL_ID", "GRP_ID" });

        // Each pair is checked, resolved and inserted in turn, so an empty name or unknown model
        // or group throws after earlier pairs have already been linked.
        foreach (GroupModel elt in this.m_NewGroupModels)
        {
          if (string.IsNullOrEmpty(elt.ModelName))
          {
            throw new EGtException("Empty model name");
          }
          if (string.IsNullOrEmpty(elt.GroupName))
          {
            throw new EGtException("Empty group name");
          }

          CmdSelectModelId.Parameters[0].Value = elt.ModelName;
          object result = CmdSelectModelId.ExecuteScalar();
          // ExecuteScalar gives null when no row matches. Convert.IsDBNull(null) is false, so
          // null is tested as well.
          if (result == null || Convert.IsDBNull(result))
          {
            // The model name must match MDL_NAME exactly; the group lookup below follows the same
            // rule on GRP_NAME.
            throw new EGtCalDataNotFound("Cannot find model {0}", elt.ModelName);
          }
          long mdlId = Convert.ToInt64(result);


          CmdSelectGroupId.Parameters[0].Value = elt.GroupName;
          result = CmdSelectGroupId.ExecuteScalar();
          if (result == null || Convert.IsDBNull(result))
          {
            throw new EGtCalDataNotFound("Cannot find group {0}", elt.GroupName);
          }
          long grpId = Convert.ToInt64(result);

          // The link row is keyed by the new sequence id (newUserId), not by m_Id. InsertDB therefore
          // works on objects that do not yet have an id.
          CmdInsert.Parameters[0].Value = newUserId;
          CmdInsert.Parameters[1].Value = mdlId;
          CmdInsert.Parameters[2].Value = grpId;
          CmdInsert.ExecuteNonQuery();
        }

        return newUserId;
      }
      finally
      {
        // Each command is disposed only if its creation was reached, because an exception can
        // occur between them.
        if (CmdSelectModelId != null)
        {
          CmdSelectModelId.Dispose();
        }
        if (CmdSelectGroupId != null)
        {
          CmdSelectGroupId.Dispose();
        }
        if (CmdInsert != null)
        {
          CmdInsert.Dispose();
        }
      }
    }

    /// <summary>
    /// Procedure de suppression
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="AId"></param>
    public static void DeleteDB(DB ADB, long AId)
    {
      // A user with a session row cannot be deleted: CheckNoSession throws before the DELETE runs.
      // Only the user row is deleted here; the link table is cleared by DeleteMGUDB.
      CheckNoSession(ADB, AId);
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("DELETE FROM {0} WHERE USR_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.User), AId)))
      {
        Cmd.ExecuteNonQuery();
      }

    }

    /// <summary>
    /// Mise à jour de la base
    /// </summary>
    /// <param name="ADB"></param>
    public void UpdateDB(DB ADB, PasswordPolicy APolicy, out long PasswordId)
    {
      string OldLogin;
      UserPrivilege OldPriv;
      PasswordId = -1;

      // Reads the stored login and privilege so they can be compared with the new values; a
      // missing row throws EGtCalDataNotFound before anything is written.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT USR_LOGIN, USR_PRIVILEGE, USR_MUSTCHANGE_PWD FROM {0} WHERE USR_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.User), Id)))
      using (DbDataReader Reader = Cmd.ExecuteReader())
      {
        if (!Reader.Read())
        {
          throw new EGtCalDataNotFound("Cannot find user id = {0}", Id);
        }
        OldLogin = Convert.ToString(Reader.GetValue(0));
        OldPriv = (UserPrivilege)Convert.ToInt32(Reader.GetValue(1));
      }

      // The email check runs on every update, excluding this user's own row.
      CheckDuplicateEmailForUpdate(ADB);

      // Only a changed login is checked for duplicates and propagated to the Answer table's
      // validator column.
      if (OldLogin != m_Login)
      {
        CheckDuplicateLoginForUpdate(ADB);
        // Check to see if this login is used in validator columns
        UpdateValidator(ADB, GTDBConsts.GTTable.Answer, OldLogin, m_Login);
      }

      // Links are removed only when the privilege goes down and the new one is below MANAGER.
      // Example: MANAGER to VALIDATOR deletes them; an unchanged privilege keeps them.
      if (m_Privilege < UserPrivilege.MANAGER && OldPriv > m_Privilege)
      {
        // Privilege decrease : remove rigts 
        DeleteMGUDB(ADB, Id);
      }

      // Password change
      if (!string.IsNullOrEmpty(m_Password))
        PasswordId = InsertNewPassword(ADB, this.Id, this.Privilege, m_MustChangePwd, m_Password, APolicy);

      // has new photo
      if (m_Photo != null)
      {
        // Branch for a new photo: USR_PHOTO is written with the other columns. When m_Photo is
        // null the other branch leaves the stored photo untouched, so this method cannot clear a
        // photo.
        using (DBCommand Cmd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.User,
                                                       "USR_ID", Id,
                                                       new string[] { 
                                                               "USR_LOGIN", 
                                                               "USR_IDENTIFIER", 
                                                               "USR_PRIVILEGE", 
                                                               "USR_EMAIL", 
                                                               "USR_MUSTCHANGE_PWD",
                                                               "USR_FIRSTNAME",
                                                               "USR_LASTNAME",
                                                               "USR_PHOTO",
                                                               "USR_LOCKED"}))
        {
          Cmd.Parameters[0].Value = Login;
          Cmd.Parameters[1].Value = Identifier;
          Cmd.Parameters[2].Value = (int)Privilege;
          Cmd.Parameters[3].Value = EMail.Trim();
          Cmd.Parameters[4].Value = m_MustChangePwd ? 1 : 0;
          Cmd.Parameters[5].Value = m_Firstname;
          Cmd.Parameters[6].Value = m_Lastname;
          Cmd.Parameters[7].Value = m_Photo;
          Cmd.Parameters[8].Value = m_Locked ? 1 : 0;
          Cmd.ExecuteNonQuery();
        }
      }
      else
      {
        // Same update without USR_PHOTO. Parameter order follows the column array, so both arrays
        // must stay aligned with the index assignments.
        using (DBCommand Cmd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.User,
                                                       "USR_ID", Id,
                                                       new string[] { 
                                                               "USR_LOGIN", 
                                                               "USR_IDENTIFIER", 
                                                               "USR_PRIVILEGE", 
                                                               "USR_EMAIL", 
                                                               "USR_MUSTCHANGE_PWD",
                                                               "USR_FIRSTNAME",
                                                               "USR_LASTNAME",
                                                               "USR_LOCKED"}))
        {
          Cmd.Parameters[0].Value = Login;
          Cmd.Parameters[1].Value = Identifier;
          Cmd.Parameters[2].Value = (int)Privilege;
          Cmd.Parameters[3].Value = EMail;
          Cmd.Parameters[4].Value = m_MustChangePwd ? 1 : 0;
          Cmd.Parameters[5].Value = m_Firstname;
          Cmd.Parameters[6].Value = m_Lastname;
          Cmd.Parameters[7].Value = m_Locked ? 1 : 0;
          Cmd.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Returns classes of users as total counts
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="nAdmin"></param>
    /// <param name="nDev"></param>
    /// <param name="nGest"></param>
    /// <param name="nVal"></param>
    /// <param name="nInactive"></param>
    /// <returns></returns>
    public static int GetUserCounts(DB ADB,
      out int nAdmin,
      out int nDev,
      out int nGest,
      out int nVal,
      out int nInactive)
    {
      int total = 0;
      // Five separate COUNT queries; the per-privilege counts use exact equality on USR_PRIVILEGE.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0}", ADB.GTTableName(GTDBConsts.GTTable.User))))
      {
        total = Convert.ToInt32(Cmd.ExecuteScalar());
      }
      nAdmin = 0;
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_PRIVILEGE = {1})", ADB.GTTableName(GTDBConsts.GTTable.User), (int)UserPrivilege.ADMIN)))
      {
        nAdmin = Convert.ToInt32(Cmd.ExecuteScalar());
      }
      nDev = 0;
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_PRIVILEGE = {1})", ADB.GTTableName(GTDBConsts.GTTable.User), (int)UserPrivilege.DEVELOPER)))
      {
        nDev = Convert.ToInt32(Cmd.ExecuteScalar());
      }
      nGest = 0;
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_PRIVILEGE = {1})", ADB.GTTableName(GTDBConsts.GTTable.User), (int)UserPrivilege.MANAGER)))
      {
        nGest = Convert.ToInt32(Cmd.ExecuteScalar());
      }
      nVal = 0;
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE (USR_PRIVILEGE = {1})", ADB.GTTableName(GTDBConsts.GTTable.User), (int)UserPrivilege.VALIDATOR)))
      {
        nVal = Convert.ToInt32(Cmd.ExecuteScalar());
      }

      // Everything that is not admin, developer, manager or validator. Example: 10 users with 1,
      // 2, 3 and 1 of those give 3.
      nInactive = total - nAdmin - nDev - nGest - nVal;
      return total;
    }

        #region Properties
        /// <summary>
        /// login name
        /// </summary>
        public string Login
    {
      get { return this.m_Login; }
      set { this.m_Login = value; }
    }

    /// <summary>
    /// privilege
    /// </summary>
    public UserPrivilege Privilege
    {
      // Read-only; the privilege is only set through a constructor, LoadFromXml or the row
      // loaders.
      get { return this.m_Privilege; }
    }

    /// <summary>
    /// icd / access code
    /// </summary>
    public string Identifier
    {
      get { return this.m_Identifier; }
      set { this.m_Identifier = value; }
    }

    /// <summary>
    /// mail
    /// </summary>
    public string EMail
    {
      get { return this.m_EMail; }
      set { m_EMail = value; }
    }
    /// <summary>
    /// must user change its password?
    /// </summary>
    public bool MustChangePwd
    {
      get { return this.m_MustChangePwd; }
      set { this.m_MustChangePwd = value; }
    }
    /// <summary>
    /// Cumulated rights for each model
    /// </summary>
    public Dictionary<long, Rights> ModeleTotalRights
    {
      // Returns the live dictionary filled by Init, not a copy; GetUserPrivilegeFromEmail reads it
      // directly.
      get { return this.m_ModeleTotalRights; }
    }
    /// <summary>
    /// group id
    /// </summary>
    public long GrpId
    {
      // Only InsertDB sets the value behind this, so on loaded users it is 0.
      get { return this.m_grpId; }
    }

    /// <summary>
    /// first name
    /// </summary>
    public string FirstName
    {
      get { return this.m_Firstname; }
      set { this.m_Firstname = value; }
    }
    /// <summary>
    /// last name
    /// </summary>
    public string LastName
    {
      get { return this.m_Lastname; }
      set { this.m_Lastname = value; }
    }
    /// <summary>
    /// clear password
    /// </summary>
    public string Password
    {
      // Clear text. A non-empty value makes UpdateDB store a new password through
      // InsertNewPassword.
      get { return this.m_Password; }
      set { this.m_Password = value; }
    }

    /// <summary>
    /// Photo
    /// </summary>
    public byte[] Photo
    {
      get { return this.m_Photo; }
      set { this.m_Photo = value; }
    }
    #endregion


    /// <summary>
    /// Builds a user from raw values, inserts it with InsertDB, then links it as replier to every
    /// model whose sent questionnaires list its email. A null APolicy falls back to the configured
    /// policy in InsertNewPassword.
    /// </summary>
    public static long InsertDB(DB ADB, string ALogin, string APassword, UserPrivilege APrivilege, string privStr, string AIdentifier, string AEMail, bool AMustChangePwd, string AFirstName, string ALastName, PasswordPolicy APolicy)
    {
      User U = new User();
      U.m_Login = ALogin;
      U.m_Privilege = APrivilege;
      U.m_Identifier = AIdentifier;
      U.m_EMail = AEMail.Trim();
      U.m_Password = APassword;
      U.m_MustChangePwd = AMustChangePwd;
      U.m_Firstname = AFirstName;
      U.m_Lastname = ALastName;
      // This group id is replaced by the instance InsertDB, which computes m_grpId from the
      // privilege.
      U.m_grpId = Group.GetGroupIdForPrivilege(ADB, privStr);

      long passwordId;
      // The instance InsertDB returns the new id without storing it, so it is assigned here;
      // AddAsReplierToMatchingSentQstModels needs m_Id to write its links.
      U.m_Id = U.InsertDB(ADB, APolicy, out passwordId);

      U.AddAsReplierToMatchingSentQstModels(ADB);

      return U.m_Id;
    }

    internal static long InsertNewPassword(DB ADB, long Id, UserPrivilege priv, bool mustChangePwd, string APassword, PasswordPolicy APolicy)
    {
      // An empty or null password throws EGtInvalidParams before any policy check or write.
      if (string.IsNullOrEmpty(APassword))
      {
        throw new EGtInvalidParams();
      }

      // Check policy
      PasswordPolicy policy = APolicy;
      // A null APolicy falls back to the environment's configured policy; with no environment, no
      // policy checks run.
      if (policy == null)
      {
        if (GTEnvironment.Instance != null)
        {
          policy = GTEnvironment.Instance.Config.PasswordPolicy;
        }
      }
      // Checks run in a fixed order and the first failure throws its own exception type: login
      // words, syntax for the privilege, minimum lifetime (skipped when a change is required),
      // previous passwords, dictionary.
      if (policy != null)
      {
        // Login does not belong to forbidden words
        if (!policy.CheckVSLogin(ADB, Id, APassword))
        {
          throw new EGtCalDataInvalidPasswordLogin();
        }
        // Check all constraints
        if (!policy.CheckSyntaxConstraints(APassword, priv))
        {
          throw new EGtCalDataInvalidPasswordSyntax();
        }
        // Check possible change (lifetime constraint)
        if (!mustChangePwd && (!policy.CanChange(ADB, Id)))
        {
          throw new EGtCalDataInvalidPasswordMinLifeTime();
        }
        // Check older passwords
        if (!policy.CheckVsPreviousPasswords(ADB, Id, APassword))
        {
          throw new EGtCalDataInvalidPasswordPrevious();
        }
        // Dictionary constraint
        if (!policy.CheckDictionaryConstraints(APassword))
        {
          throw new EGtCalDataInvalidPasswordDictionary();
        }
      }

      // Computes according to password policy
      RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
      // A fresh random salt of SALT_BYTES_LEN bytes for every stored password, kept as hex so
      // GetSHA can convert it back.
      byte[] salt = new byte[User.SALT_BYTES_LEN];
      rng.GetBytes(salt);
      string stringsalt = StringUtils.ByteArrayToHexString(salt);

      // update current passwords ...
      using (DBCommand Cmd = ADB.CreateCommand("UPDATE {0} SET USR_PWDHASH = NULL, USR_MUSTCHANGE_PWD = {1} WHERE USR_ID = {2}",
                                                  ADB.GTTableName(GTDBConsts.GTTable.User),
                                                   mustChangePwd ? 1 : 0,
                                                   Id))
      {
        // Clears USR_PWDHASH on the user row and sets the must-change flag before the new password
        // row is written.
        Cmd.ExecuteNonQuery();
      }

      // New password ...
      long seqval = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Password);
      // Each new password is its own row with a new sequence id and a UTC creation time; existing
      // rows are not deleted.
      using (DBCommand Cmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.Password,
                                                     new string[] { 
                                                     "PWD_ID",
                                                     "USR_ID" ,
                                                     "PWD_CREATION_TIME",
                                                     "PWD_SALT",
                                                     "PWD_HASH"}))
      {
        Cmd.Parameters[0].Value = seqval;
        Cmd.Parameters[1].Value = Id;
        Cmd.Parameters[2].Value = DateTime.UtcNow;
        Cmd.Parameters[3].Value = stringsalt;
        // The stored hash is the iterated salted SHA-512 from GetSHA, computed with the same hex
        // salt stored beside it.
        Cmd.Parameters[4].Value = GetSHA(APassword, stringsalt);
        Cmd.ExecuteNonQuery();
      }
      return seqval;
    }

    /// <summary>
    /// Removes all model / group links of a user
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="AId"></param>
    public static void DeleteMGUDB(DB ADB, long AId)
    {
      // Removes every model/group link of the user, whatever model or group; the user row itself
      // stays.
      using (DBCommand Cmd = ADB.CreateCommand(string.Format("DELETE FROM {0} WHERE USR_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.LMGU), AId)))
      {
        Cmd.ExecuteNonQuery();
      }


    }

    /// <summary>
    /// Mise a jour logonInfo
    /// </summary>
    /// <param name="ADB"></param>
    /// <param name="AId"></param>
    /// <param name="AFailedAttempts"></param>
    public static void UpdateLogonInfo(DB ADB, long AId, int AFailedAttempts, bool Locked)
    {
      // Writes the failed-attempt count and the locked flag as 1 or 0 straight to the user row;
      // m_Locked is not changed.
      using (DBCommand Cmd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.User,
                                                   "USR_ID", AId,
                                                   new string[] { "USR_FAILED_ATTEMPTS", "USR_LOCKED" }))
      {
        Cmd.Parameters[0].Value = AFailedAttempts;
        Cmd.Parameters[1].Value = Locked ? 1 : 0;
        Cmd.ExecuteNonQuery();
      }
    }
  }
}
