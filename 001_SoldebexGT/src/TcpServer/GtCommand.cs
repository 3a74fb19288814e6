using System;
using System.Net.Sockets;
using System.Data.Common;
using System.IO;
using System.Xml;
using System.Net;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using System.Xml.Linq;
using System.Text;
using System.Data;

namespace Soldebex.GT.TcpServer
{
  abstract class GtCommand
  {
    // ---------------------------------------------------------------
    // -------------------------- attributs --------------------------
    // ---------------------------------------------------------------
    public IPEndPoint EndPoint;
    public const long SESSION_TIMEOUT_MIN = 30;

    // ---------------------------------------------------------------
    // --------------------------- méthodes --------------------------
    // ---------------------------------------------------------------
    public abstract string Execute(string AParams);

    protected DB GetCalConnection()
    {
      string AErrMsg;
      DB CalDB = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out AErrMsg);
      if (CalDB == null)
        throw new EGtCalDBConnection(AErrMsg);
      return CalDB;
    }

    protected DB GetCliConnection()
    {
      string AErrMsg;
      DB CliDB = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.cliDBParams, false, out AErrMsg);
      if (CliDB == null)
        throw new EGtCliDBConnection(AErrMsg);
      return CliDB;
    }

    /// <summary>
    /// If the second connection fails, the first is closed before the exception is rethrown, so
    /// nothing is left open.
    /// </summary>
    protected void GetBothConnection(out DB ACalDB, out DB ACliDB)
    {
      ACalDB = GetCalConnection();
      try {
        ACliDB = GetCliConnection();
      }
      catch {
        ACalDB.Disconnect();
        throw;
      }
    }

    /// <summary>
    /// The finally block makes sure the second connection is still closed even when closing the
    /// first one throws.
    /// </summary>
    protected void DisconnectBoth(DB ACalDB, DB ACliDB)
    {
      try {
        ACalDB.Disconnect();
      }
      finally {
        ACliDB.Disconnect();
      }
    }

    // remove session from command string
    protected string RemoveSession(string ACommand)
    {
      int p = ACommand.IndexOf('\t');
      if (p < 0)
        return ACommand;
      return ACommand.Substring(p + 1);
    }

    /// <summary>
    /// Convert byte array to XML format.
    /// </summary>
    /// <remarks>
    /// One big difficulty is that can be any type of file to conert in byte array.
    /// We cannot know if it is an Excel or XML file, we will have problem with byte order mask or encoding..
    /// Solution:
    /// Convert the Diary file (or byte array in general) to XML file using simples tags
    /// containing base64 string. Then get in other command the base64 and convert it
    /// to a byte array.
    /// </remarks>
    /// <param name="array">array to convert to xml</param>
    /// <param name="ARootNode">node for file</param>
    /// <param name="ADataNode">node for data</param>
    /// <returns></returns>
    protected string ByteArrayToXml(byte[] array, string ARootNode, string ADataNode, string ANameNode, string AName)
    {
      MemoryStream stream;
      using (XmlWriter writer = XmlUtils.GetNewWriter(out stream, false))
      {
        writer.WriteStartElement(ARootNode);
        if (!string.IsNullOrEmpty(ANameNode))
          XmlUtils.WriteStringToXml(writer, ANameNode, AName);

        writer.WriteStartElement(ADataNode);
        // Base64 in CDATA keeps any binary content, such as BOMs or a foreign encoding, from
        // breaking the XML.
        writer.WriteCData(Convert.ToBase64String(array));
        writer.WriteFullEndElement();

        writer.WriteFullEndElement(); //ARootNode

        // The writer is closed before the stream is read so buffered output is flushed into it.
        writer.Close();

        return StringUtils.StreamToString(stream);
      }
    }

    protected XElement StringToXml(string AXmlData)
    {
      XElement Doc = XElement.Load(XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlData))));
      return Doc;
    }


    /// <summary>
    /// Check a session. If session exists and is still in the time window, update the
    /// LAST_CMD_CODE and LAST_CMD_TIME in LM_SESSION, and return the session
    /// Else throw an exception EGtSessionTimeout
    /// </summary>
    protected static Session CheckAndUpdateSession(DB ADB, string ASessionStr, bool BlockMustChangePwd)
    {
      Session RetSession = Soldebex.GT.Session.GetSession(ADB, ASessionStr, BlockMustChangePwd);

      if (DateTime.UtcNow - RetSession.LastCmdTime > TimeSpan.FromMinutes(SESSION_TIMEOUT_MIN))
        throw new EGtSessionTimeout(ASessionStr);

      RetSession.UpdateDB(ADB, DateTime.UtcNow);

      return RetSession;
    }

    protected virtual bool BlockIfMustChangePwd()
    {
      return true;
    }

    public virtual GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
    {
      return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.None };
    }

    public void WriteExceptionErrorToLog(Exception E)
    {
      GTEnvironment.Instance.AddToLog(LogLevel.Error, "Command {0}: {1}\r\n{2}", StringUtils.ExtractClassName(this), E.Message, E.StackTrace);
    }

    /// <summary>
    /// Utilitaire for server.
    /// </summary>
    /// <param name="args">list of args, derectly added with \t separator.</param>
    public static string BuildResponse(string ARetValue, params string[] args)
    {
      if (args == null || args.Length == 0)
        return ARetValue;

      StringBuilder Value = new StringBuilder(ARetValue);
      for (int i = 0; i < args.Length; i++) {
        Value.Append('\t');
        Value.Append(args[i]);
      }
      return Value.ToString();
    }

    /// <summary>
    /// The session is the text before the first tab, or the whole string if there is no tab. It is
    /// checked and refreshed inside its own committed transaction on the configuration database,
    /// and sets Session for later checks.
    /// </summary>
    public void SetAndCheckSession(string ACommandStr)
    {
      DB db = GetCalConnection();
      try {
        db.BeginTransaction();

        //Utilse la partie avant un tab ou tout le string
        int p = ACommandStr.IndexOf('\t');
        string ASessionStr;
        if (p < 0)
          ASessionStr = ACommandStr;
        else
          ASessionStr = ACommandStr.Remove(p);

        m_Session = CheckAndUpdateSession(db, ASessionStr, BlockIfMustChangePwd());
        db.CommitTransaction();
      }
      finally {
        db.Disconnect();
      }
    }

    /// <summary>
    /// Si Administrateur return full query, Sinon add filter on model
    /// </summary>
    public string GetSQLModelFilter(DB ADB, string AMdlAlias, bool AAddAnd, bool AAddWhere = false)
    {
      if (Session.User.Privilege >= UserPrivilege.ADMIN)
        return "";

      string Res = String.Format("{0}.MDL_ID IN (SELECT L.MDL_ID FROM {1} L WHERE L.USR_ID = {2})",
        AMdlAlias,
        ADB.GTTableName(GTDBConsts.GTTable.LMGU),
        Session.User.Id);


      if (AAddAnd)
        return " AND " + Res;
      else if (AAddWhere)
        return " WHERE " + Res;
      else
        return Res;
    }

    /// <summary>
    /// Return a filter on the notification recipient (current user)
    /// </summary>
    public string GetSQLNotificationFilter(DB ADB, string ANtfAlias, bool AAddAnd)
    {

      string Res = String.Format("{0}.USR_ID_TO = {1}",
        ANtfAlias,
        Session.User.Id);

      if (AAddAnd)
        return " AND " + Res;
      else
        return Res;
    }

    /// <summary>
    /// Check user rights for a model
    /// </summary>
    /// <param name="AModelId">the model that we are interested on</param>
    public void CheckRights(long AModelId, int ABit)
    {
      if (Session.User.Privilege < UserPrivilege.ADMIN) {
        Rights Right = Session.User.GetTotalRightsForModel(AModelId);
        if (Right == null)
          throw new EGtCommandInsufficientRights();

        if (!Right[ABit])
          throw new EGtCommandInsufficientRights();
      }
    }

    /// <summary>
    /// Check user rights for a bit in lm_right (global rights, not model)
    /// </summary>
    public void CheckRights(int ABit)
    {
      if (Session.User.Privilege < UserPrivilege.ADMIN) {
        if (!Session.User.HasAtLeastOneRight(ABit))
          throw new EGtCommandInsufficientRights();
      }
    }

    //Number because database index are done on it (LM_RIGHT)
    public virtual int GetCommandBit()
    {
      throw new NotSupportedException();
    }

    public Session Session => m_Session;

    protected Session m_Session;
    public virtual void ExecuteCancelPending(string AParams)
    {
    }
  } //end class Command


  abstract class GtCommandAsynchronous : GtCommand
  {
    /// <summary>
    /// This method is executed in synchronous mode. It can raise exception that will be send back to the client
    /// </summary>
    /// <param name="AParams">parameters</param>
    /// <returns>A unique key if OK, otherwise Cancelled if user has cancelled the request</returns>
    /// <exception cref="Exception">Any Exception it can be</exception>
    public abstract Int64 PreExecute(string AParams);
  } //GtCommandAsync

  abstract class GtCommandAction : GtCommand
  {
    public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
    {
      return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Actions, GtClientDisplayRefreshTab.Messages };
    }
  } //GtCommandAction

  abstract class GtCommandMessage : GtCommand
  {
    /// <summary>
    /// Throws when the message is missing (ExecuteScalar returns null) or its MDL_ID is DBNull.
    /// </summary>
    protected Int64 GetModelId(DB ADB, Int64 AMsgId)
    {
      using (DBCommand Command = ADB.CreateCommand("SELECT MDL_ID FROM {0} WHERE MSG_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Message), AMsgId))
      {
        object RetValue = Command.ExecuteScalar();
        if (RetValue == null || Convert.IsDBNull(RetValue))
          throw new EGtCalDataNotFound("Cannot find model for message {0}", AMsgId);
        return Convert.ToInt64(RetValue);
      }
    }

    public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
    {
      return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Messages };
    }
  } //GtCommandMessage

  /// <summary>
  /// Marker type for commands that skip the session check; any such handling is keyed on this type.
  /// </summary>
  abstract class GtCommandNoSessionCheck : GtCommand
  {
  } //GtCommandNoSessionCheck
} //namespace
