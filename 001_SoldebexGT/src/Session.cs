/*
 * Keeps user login sessions in the Session table, with a matching history row per session in the
 * SessionLog table. GetUserSession first drops sessions idle for 30 minutes and refuses a second
 * session with a conflicting client code for the same user. InsertDB then creates a random id and
 * writes both rows. GetSession rebuilds a Session and its User from an id, and UpdateDB records
 * each new command time. The cleanup methods stamp logout times in the log before deleting Session
 * rows, because that update finds its rows through the Session table.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT
{
  public class Session
  {
    private User m_User;
    private int m_ClientCode;
    private string m_Id;
    /// <summary>
    /// Stays at DateTime.MaxValue until InsertDB, UpdateDB or GetSession sets a real time.
    /// </summary>
    private DateTime m_LastCmdTime = DateTime.MaxValue;

    private const long A = 1995983653L;
    private const long P = 1996028843L;

    private Session()
    {
    }

    /// <summary>
    /// Hashes the decimal text of the number as UTF-8 and returns the 20-byte SHA-1 as 40 lowercase
    /// hex digits, two per byte from the x2 format.
    /// </summary>
    internal static string GetSHA1(long ASesNum)
    {
      SHA1CryptoServiceProvider sha1Calc = new SHA1CryptoServiceProvider();
      byte[] hash = sha1Calc.ComputeHash(System.Text.Encoding.UTF8.GetBytes(ASesNum.ToString()));

      StringBuilder sb = new StringBuilder("");
      foreach (byte b in hash)
      {
        sb.Append(b.ToString("x2"));
      }
      return sb.ToString();
    }

    public Session(string AId)
    {
      m_Id = AId;
    }

    public GTDBConsts.GTTable Table()
    {
      return GTDBConsts.GTTable.Session;
    }

    public GTDBConsts.GTSequence Sequence()
    {
      return GTDBConsts.GTSequence.Session;
    }

    public long GetNextSequenceVal(DB ADB)
    {
      return ADB.GetNextSequenceVal(Sequence());
    }

    /// <summary>
    /// True only when the session's client code is the automation logon code.
    /// </summary>
    public bool IsAutomation()
    {
      return m_ClientCode == GtCommandConsts.CMD_SYS_LOGON_AUTOMATION;
    }

    public static void CleanupAllSessions(DB ADB)
    {
      string paramAL = ADB.SQLMakeParam("PARAM1");
      // Every open session is stamped as auto-logged-out at the current UTC time before the
      // Session table is emptied. Running the delete first would leave this subquery with no rows
      // to match.
      using (DBCommand cmd = ADB.CreateCommand("UPDATE {0} SET SEL_LOGOUT_TIME = {1}, SEL_AUTOLOGOUT = 1 WHERE SES_ID IN (SELECT S.SES_ID FROM {2} S)", ADB.GTTableName(GTDBConsts.GTTable.SessionLog), paramAL, ADB.GTTableName(GTDBConsts.GTTable.Session)))
      {
        cmd.AddParameter(paramAL, DateTime.UtcNow);
        cmd.ExecuteNonQuery();
      }

      using (DBCommand cmd = ADB.CreateCommand("DELETE FROM {0}", ADB.GTTableName(GTDBConsts.GTTable.Session)))
      {
        cmd.ExecuteNonQuery();
      }
    }

    public static void CleanupSessions(DB ADB, double AMinutes)
    {
      // Cut-off for idle sessions: with AMinutes 30 at 10:00 UTC, sessions whose last command is
      // before 09:30 are closed.
      DateTime limit = ConvertUtils.AsZulu(DateTime.UtcNow.AddMinutes(-AMinutes));

      string paramNow = ADB.SQLMakeParam("PARAM1");
      string paramAL = ADB.SQLMakeParam("PARAM2");

      using (DBCommand cmd = ADB.CreateCommand(
        string.Format("UPDATE {0} SET SEL_LOGOUT_TIME = {1}, SEL_AUTOLOGOUT = 1 WHERE SES_ID IN " +
                        "(SELECT S.SES_ID FROM {2} S WHERE S.SES_LASTCMD < {3})",
                      ADB.GTTableName(GTDBConsts.GTTable.SessionLog), paramNow, ADB.GTTableName(GTDBConsts.GTTable.Session), paramAL)))
      {
        cmd.AddParameter(paramNow, DateTime.UtcNow);
        cmd.AddParameter(paramAL, limit);
        cmd.ExecuteNonQuery();
      }

      // Uses the same limit as the log update above. The parameter is added again because this is
      // a new command.
      using (DBCommand cmd = ADB.CreateCommand(String.Format("DELETE FROM {0} WHERE SES_LASTCMD < {1}", ADB.GTTableName(GTDBConsts.GTTable.Session), paramAL)))
      {
        cmd.AddParameter(paramAL, limit);
        cmd.ExecuteNonQuery();
      }
    }

    public void UpdateDB(DB ADB, DateTime ALastCmd)
    {
      // The value written to the row is the same one kept in memory, so LastCmdTime matches the
      // row after the update.
      m_LastCmdTime = ConvertUtils.AsZulu(ALastCmd);
      string paramLC = ADB.SQLMakeParam("SES_LASTCMD");
      string paramSId = ADB.SQLMakeParam("SES_ID");
      string cmdStr = String.Format("UPDATE {0} SET SES_LASTCMD = {1} WHERE SES_ID = {2}", ADB.GTTableName(Table()), paramLC, paramSId);
      using (DBCommand cmd = ADB.CreateCommand(cmdStr))
      {
        cmd.AddParameter(paramLC, m_LastCmdTime);
        cmd.AddParameter(paramSId, m_Id);
        cmd.ExecuteNonQuery();
      }
    }

    public void InsertDB(DB ADB, IPEndPoint AEndPoint, int AClientCode)
    {
      // 32 random bytes become 64 hex digits: BitConverter.ToString gives pairs such as AB-0F-...,
      // and removing the dashes leaves uppercase hex.
      using (RandomNumberGenerator rngCsp = RandomNumberGenerator.Create())
      {
        byte[] values = new byte[32];
        rngCsp.GetBytes(values);
        m_Id = BitConverter.ToString(values).Replace("-", "");
      }

      m_LastCmdTime = DateTime.UtcNow;

      string paramHostIP = ADB.SQLMakeParam("HOSTIP");
      string paramLC = ADB.SQLMakeParam("SES_LASTCMD");
      string paramSId = ADB.SQLMakeParam("SES_ID");

      // m_User must be set before this call because its Id is written straight into the statement
      // text, as is the client code.
      string cmdStr = String.Format("INSERT INTO {0}(SES_ID, SES_LASTCMD, USR_ID, SES_HOSTIP, SES_CLIENTCODE) VALUES ({1}, {2}, {3}, {4}, {5})", ADB.GTTableName(GTDBConsts.GTTable.Session), paramSId, paramLC, m_User.Id, paramHostIP, AClientCode);
      using (DBCommand cmd = ADB.CreateCommand(cmdStr))
      {
        cmd.AddParameter(paramSId, m_Id);
        cmd.AddParameter(paramLC, m_LastCmdTime);
        // With no endpoint, the host IP column gets null.
        if (AEndPoint != null)
          cmd.AddParameter(paramHostIP, AEndPoint.Address.ToString());
        else
          cmd.AddParameter(paramHostIP, null);
        cmd.ExecuteNonQuery();
      }

      string paramUserLogin = ADB.SQLMakeParam("USR_LOGIN");
      string paramLogonTime = ADB.SQLMakeParam("SEL_LOGON_TIME");
      string paramHostNameIP = ADB.SQLMakeParam("SEL_HOSTNAME");

      cmdStr =
        String.Format(
                      @"INSERT INTO {0} (SES_ID, USR_LOGIN, USR_PRIVILEGE, SEL_LOGON_TIME, SEL_HOSTIP, SEL_HOSTNAME, SEL_CLIENTCODE) VALUES ({1}, {2}, {3}, {4}, {5}, {6}, {7})",
                      ADB.GTTableName(GTDBConsts.GTTable.SessionLog), paramSId,
                      paramUserLogin,
                      ((int)m_User.Privilege).ToString(), paramLogonTime, paramHostIP, paramHostNameIP, AClientCode);

      string hostNameToLog = null;
      try
      {
        // Reverse DNS lookup of the client address for the log. Any failure, including a null
        // endpoint, leaves the host name null so logon still proceeds.
        IPHostEntry ipReverseToHost = Dns.GetHostEntry(AEndPoint.Address);
        if (ipReverseToHost != null)
          hostNameToLog = ipReverseToHost.HostName;
      }
      catch
      {
        hostNameToLog = null;
      }

      using (DBCommand cmd = ADB.CreateCommand(cmdStr))
      {
        cmd.AddParameter(paramSId, m_Id);
        cmd.AddParameter(paramUserLogin, m_User.Login);
        cmd.AddParameter(paramLogonTime, DateTime.UtcNow);
        if (AEndPoint != null)
          cmd.AddParameter(paramHostIP, AEndPoint.Address.ToString());
        else
          cmd.AddParameter(paramHostIP, null);
        cmd.AddParameter(paramHostNameIP, hostNameToLog);
        cmd.ExecuteNonQuery();
      }
    }

    public static void DefaultDeleteDB(DB ADB, string AId)
    {
      string paramSId = ADB.SQLMakeParam("SES_ID");
      using (DBCommand cmd = ADB.CreateCommand(string.Format("DELETE FROM {0} WHERE SES_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Session), paramSId)))
      {
        cmd.AddParameter(paramSId, AId);
        cmd.ExecuteNonQuery();
      }
    }

    internal static Session GetSession(DB ADB, string ASId, bool BlockMustChangePwd)
    {
      string paramSId = ADB.SQLMakeParam("SES_ID");
      string cmdStr = string.Format("SELECT S.SES_LASTCMD, U.USR_ID, U.USR_LOGIN, U.USR_PRIVILEGE, U.USR_IDENTIFIER, U.USR_EMAIL, U.USR_MUSTCHANGE_PWD, S.SES_CLIENTCODE FROM {0} U INNER JOIN {1} S ON S.USR_ID = U.USR_ID WHERE S.SES_ID = {2}", ADB.GTTableName(GTDBConsts.GTTable.User), ADB.GTTableName(GTDBConsts.GTTable.Session), paramSId);
      using (DBCommand cmd = ADB.CreateCommand(cmdStr))
      {
        cmd.AddParameter(paramSId, ASId);
        using (DbDataReader dr = cmd.ExecuteReader())
        {
          // An id with no session row, including one already cleaned up, is reported as an invalid
          // session.
          if (!dr.Read())
            throw new EGtInvalidSession(ASId);
          DateTime lastCmd = ConvertUtils.AsZulu(dr.GetDateTime(0));
          long userId = Convert.ToInt64(dr.GetValue(1));
          string userLogin = dr.GetString(2);
          UserPrivilege userPriv = (UserPrivilege)Convert.ToInt32(dr.GetValue(3));
          // A null identifier becomes an empty string. The e-mail goes through Convert.ToString,
          // which also turns a database null into an empty string.
          string userIdentifier = dr.IsDBNull(4) ? string.Empty : Convert.ToString(dr.GetValue(4));
          string userEMail = Convert.ToString(dr.GetValue(5));
          bool mustChangePwd = Convert.ToInt32(dr.GetValue(6)) != 0;
          int clientCode = Convert.ToInt32(dr.GetValue(7));
          // When blocking is requested, a user who must change password is refused unless the
          // session came from the OAuth GT client logon.
          if ((BlockMustChangePwd && clientCode != GtCommandConsts.CMD_SYS_LOGON_OAUTH_GTCLIENT) && mustChangePwd)
            throw new EGtInvalidSession("User must change password first");

          // The reader is closed once all columns are copied and before the User is built with
          // ADB; the enclosing using disposes it again without effect.
          dr.Dispose();

          // The password and the last two User fields are passed empty; only what the query read
          // is filled in.
          return new Session(ASId)
                   {
                     m_ClientCode = clientCode, m_LastCmdTime = lastCmd,
                     m_User = new User(ADB, userId, userLogin, "", userPriv, userIdentifier, userEMail, mustChangePwd, "", "")
                   };
        }
      }
    }

    public static Session GetUserSession(DB ADB, User user, IPEndPoint AEndPoint, int AClientCode)
    {
      // Nettoyer les session avant de faire des vérifications
      try
      {
        // Sessions idle for more than 30 minutes are removed first so they do not count as an
        // existing connection. A cleanup failure is only logged at debug level, and logon goes on.
        CleanupSessions(ADB, 30);
      }
      catch (Exception E)
      {
        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "CleanupSessions: Exception: ", E.Message);
      }

      // Vérifier si l'utilisateur n'est pas déjà connecté
      if (CheckExistingSessionForUser(ADB, user.Id, AEndPoint, AClientCode))
        throw new EGtCalDataUserAlreadyConnected("User \"{0}\" already logged on", user.Login);

      // Uses the private constructor; m_Id stays null until InsertDB generates it.
      Session session = new Session
                          {
                            m_User = user,
                            m_ClientCode = AClientCode
                          };
      session.InsertDB(ADB, AEndPoint, AClientCode);
      return session;
    }

    protected static bool CheckExistingSessionForUser(DB ADB, long userId, IPEndPoint AEndPoint, int AClientCode)
    {
      // Automation and GTONLINE logons never conflict with an existing session.
      if ((AClientCode == GtCommandConsts.CMD_SYS_LOGON_AUTOMATION) || (AClientCode == GtCommandConsts.CMD_SYS_LOGON_GTONLINE))
        return false;
      bool userAlreadyConnected;
      // GTWEB, GTCLIENT and OAuth GTCLIENT form one group: an open session with any of the three
      // blocks a new logon with any of them.
      if ((AClientCode == GtCommandConsts.CMD_SYS_LOGON_GTWEB) || (AClientCode == GtCommandConsts.CMD_SYS_LOGON_GTCLIENT) || (AClientCode == GtCommandConsts.CMD_SYS_LOGON_OAUTH_GTCLIENT))
      {
        // Le bureau ENA et Ethnos peuvent partager une session ?
        using (DBCommand cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE USR_ID = {1} AND (SES_CLIENTCODE = {2} OR SES_CLIENTCODE = {3} OR SES_CLIENTCODE = {4})", ADB.GTTableName(GTDBConsts.GTTable.Session), userId, GtCommandConsts.CMD_SYS_LOGON_GTWEB, GtCommandConsts.CMD_SYS_LOGON_GTCLIENT, GtCommandConsts.CMD_SYS_LOGON_OAUTH_GTCLIENT)))
        {
          object oCount = cmd.ExecuteScalar();
          // A null count is read as no open session.
          userAlreadyConnected = !Convert.IsDBNull(oCount) && Convert.ToInt64(oCount) != 0;
        }
      }
      else if (AClientCode == GtCommandConsts.CMD_SYS_LOGON_DESIGN)
      {
        // L'administrtion ne partage sa session avec personne
        using (DBCommand cmd = ADB.CreateCommand(String.Format("SELECT COUNT(*) FROM {0} WHERE USR_ID = {1} AND SES_CLIENTCODE = {2}", ADB.GTTableName(GTDBConsts.GTTable.Session), userId, GtCommandConsts.CMD_SYS_LOGON_DESIGN)))
        {
          // A design logon conflicts only with another design session of the same user.
          object oCount = cmd.ExecuteScalar();
          userAlreadyConnected = !Convert.IsDBNull(oCount) && Convert.ToInt64(oCount) != 0;
        }
      }
      else
        throw new EGtException("Invalid client code {0}", AClientCode);

      return userAlreadyConnected;
    }

    public static void DeleteUserSessions(DB ADB, long AUsrId, int AClientCode)
    {
      // Les automatismes n'ont pas de session à nettoyer
      if (AClientCode == GtCommandConsts.CMD_SYS_LOGON_AUTOMATION)
        return;

      string cmdStr;
      // Design sessions are removed on their own, while any of the four client-side codes removes
      // the user's sessions for all four, GTONLINE included.
      if (AClientCode == GtCommandConsts.CMD_SYS_LOGON_DESIGN)
      {
        cmdStr = string.Format("DELETE FROM {0} WHERE USR_ID = {1} AND SES_CLIENTCODE = {2}", ADB.GTTableName(GTDBConsts.GTTable.Session), AUsrId, AClientCode);
      }
      else if ((AClientCode == GtCommandConsts.CMD_SYS_LOGON_GTCLIENT) || (AClientCode == GtCommandConsts.CMD_SYS_LOGON_GTWEB) || (AClientCode == GtCommandConsts.CMD_SYS_LOGON_OAUTH_GTCLIENT) || (AClientCode == GtCommandConsts.CMD_SYS_LOGON_GTONLINE))
      {
        cmdStr = String.Format("DELETE FROM {0} WHERE USR_ID = {1} AND (SES_CLIENTCODE = {2} OR SES_CLIENTCODE = {3} OR SES_CLIENTCODE = {4} OR SES_CLIENTCODE = {5})", ADB.GTTableName(GTDBConsts.GTTable.Session), AUsrId, GtCommandConsts.CMD_SYS_LOGON_GTCLIENT, GtCommandConsts.CMD_SYS_LOGON_GTWEB, GtCommandConsts.CMD_SYS_LOGON_OAUTH_GTCLIENT, GtCommandConsts.CMD_SYS_LOGON_GTONLINE);
      }
      else
        throw new EGtException("Invalid client code {0}", AClientCode);

      using (DBCommand cmd = ADB.CreateCommand(cmdStr))
      {
        cmd.ExecuteNonQuery();
      }
    }

    public DateTime LastCmdTime
    {
      get { return m_LastCmdTime; }
    }

    public User User
    {
      get { return m_User; }
      // Replaces the user only in memory; the Session row keeps the USR_ID written by InsertDB.
      set { m_User = value; }
    }

    public string Id
    {
      get { return m_Id; }
    }
  }
}
