/*
 * Builds a password-protected export package of default messages, models, model actions, model
 * triggers and their projects for a developer-level user. The request is two tab-separated parts.
 * The first is turned into an ECDH-derived secret, and the second is XML with the flags, the model
 * ids and an AES-encrypted zip password. DoExport writes an XML document with an Export header and
 * a Datas body, which DoExportDatas fills. It then zips that XML with WinZip AES-256 through a
 * temporary file. Execute wraps the zip bytes as base64 in a root/Data element. ActionData and
 * TriggerData carry rows between the database and the XML, and their LoadFromXml methods read the
 * layout that SaveToXml writes.
 */
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandExport : GtCommand
  {
    /// <summary>
    /// This is the single zip entry that holds the export XML, so a reader of the package must look
    /// for this name.
    /// </summary>
    public const string EXPORT_ENTRY_NAME = "export.xml";

    /// <summary>
    /// Holds one action row of a model. Config contains the raw database bytes, or for a combined
    /// action the XML that GetModelActions rebuilds.
    /// </summary>
    public class ActionData
    {
      public long Id;
      public string Name;
      public string Description;
      public int Type;
      public byte[] Config;
      public long SyncId;
      public bool NonExec;
      public bool Visible = true;

      /// <summary>
      /// Fields become child elements, with numbers written as decimal strings and Config as base64
      /// inside CDATA. Config must not be null, because Convert.ToBase64String throws on null.
      /// </summary>
      public void SaveToXml(XmlWriter AWriter)
      {
        AWriter.WriteStartElement("Action");

        XmlUtils.WriteStringToXml(AWriter, "Name", this.Name);
        XmlUtils.WriteStringToXml(AWriter, "Description", this.Description);
        XmlUtils.WriteStringToXml(AWriter, "Id", this.Id.ToString());
        XmlUtils.WriteStringToXml(AWriter, "Type", this.Type.ToString());
        // The element name is SyncActId, not SyncId, and LoadFromXml reads that same name.
        XmlUtils.WriteStringToXml(AWriter, "SyncActId", this.SyncId.ToString());
        XmlUtils.WriteBoolToXml(AWriter, "NonExec", this.NonExec);
        XmlUtils.WriteBoolToXml(AWriter, "Visible", this.Visible);

        AWriter.WriteStartElement("Config");
        AWriter.WriteCData(Convert.ToBase64String(this.Config));
        AWriter.WriteFullEndElement();

        AWriter.WriteFullEndElement();
      }

      /// <summary>
      /// Reads every Action child of ARoot in document order. SyncActId defaults to 0 and NonExec
      /// to false, while Id, Type, Name, Description and Config are read with no default.
      /// </summary>
      public static List<ActionData> LoadFromXml(XElement ARoot)
      {
        List<ActionData> lData = new List<ActionData>();

        IEnumerable<XElement> lActions = ARoot.Elements("Action");
        foreach (XElement lAction in lActions)
        {
          ActionData lActionData = new ActionData();
          lActionData.Id = XmlUtils.ReadXmlEltInt64(lAction, "Id");
          lActionData.Type = XmlUtils.ReadXmlEltInt32(lAction, "Type");
          lActionData.Name = XmlUtils.ReadXmlEltStr(lAction, "Name");
          lActionData.Description = XmlUtils.ReadXmlEltStr(lAction, "Description");
          lActionData.SyncId = XmlUtils.ReadXmlEltInt64(lAction, "SyncActId", 0);
          lActionData.NonExec = XmlUtils.ReadXmlEltBool(lAction, "NonExec", false);

          // A missing Visible element means invisible for relance-campaign and close-campaign
          // actions and visible for every other type. For example, an ACT_CLOSE_CAMP action
          // without Visible gets false, but the same action with a Visible element of true gets
          // true.
          if (!lAction.Elements("Visible").Any() && (lActionData.Type == GTAction.ACT_RELANCE_CAMP || lActionData.Type == GTAction.ACT_CLOSE_CAMP))
            lActionData.Visible = false;
          else
            lActionData.Visible = XmlUtils.ReadXmlEltBool(lAction, "Visible", true);

          // Malformed base64 makes Convert.FromBase64String throw a FormatException, and that
          // aborts the whole load.
          lActionData.Config = Convert.FromBase64String(XmlUtils.ReadXmlEltStr(lAction, "Config"));

          lData.Add(lActionData);
        }

        return lData;
      }
    }

    /// <summary>
    /// Holds one trigger row. GetModelTriggers fills Activated, but SaveToXml does not write it and
    /// LoadFromXml does not read it.
    /// </summary>
    public class TriggerData
    {
      public long Id;
      public int Type;
      public string Name;
      public string Description;
      public bool Activated;
      public byte[] Config;

      public void SaveToXml(XmlWriter AWriter)
      {
        AWriter.WriteStartElement("Trigger");

        XmlUtils.WriteStringToXml(AWriter, "Name", this.Name);
        XmlUtils.WriteStringToXml(AWriter, "Description", this.Description);
        XmlUtils.WriteStringToXml(AWriter, "Id", this.Id.ToString());
        XmlUtils.WriteStringToXml(AWriter, "Type", this.Type.ToString());

        AWriter.WriteStartElement("Config");
        AWriter.WriteCData(Convert.ToBase64String(this.Config));
        AWriter.WriteFullEndElement();

        AWriter.WriteFullEndElement();
      }

      /// <summary>
      /// Reads every Trigger child in document order, with no defaults for any field.
      /// </summary>
      public static List<TriggerData> LoadFromXml(XElement ARoot)
      {
        List<TriggerData> lData = new List<TriggerData>();

        IEnumerable<XElement> lTriggers = ARoot.Elements("Trigger");
        foreach (XElement lTrigger in lTriggers)
        {
          TriggerData lTriggerData = new TriggerData();
          lTriggerData.Id = XmlUtils.ReadXmlEltInt64(lTrigger, "Id");
          lTriggerData.Type = XmlUtils.ReadXmlEltInt32(lTrigger, "Type");
          lTriggerData.Name = XmlUtils.ReadXmlEltStr(lTrigger, "Name");
          lTriggerData.Description = XmlUtils.ReadXmlEltStr(lTrigger, "Description");
          lTriggerData.Config = Convert.FromBase64String(XmlUtils.ReadXmlEltStr(lTrigger, "Config"));

          lData.Add(lTriggerData);
        }

        return lData;
      }
    }

    /// <summary>
    /// Works in two passes. The first reads all of the model's action rows and disposes its reader.
    /// The second rebuilds Config for combined actions and issues its own name queries on ADB.
    /// </summary>
    private List<ActionData> GetModelActions(DB ADB, long AMId)
    {
      List<ActionData> lData = new List<ActionData>();

      using (DBCommand lCommand = ADB.CreateCommand(string.Format("SELECT A.ACT_ID, A.ACT_TYPE, A.ACT_NAME, A.ACT_SYNC_ID, A.ACT_CONFIG, A.ACT_DESCRIPTION, A.ACT_NONEXEC, A.ACT_VISIBLE FROM {0} A WHERE A.MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), AMId)))
      using (DbDataReader lReader = lCommand.ExecuteReader())
      {
        while (lReader.Read())
        {
          ActionData lActionData = new ActionData();
          lActionData.Id = Convert.ToInt64(lReader.GetValue(0));
          lActionData.Type = Convert.ToInt32(lReader.GetValue(1));
          lActionData.Name = Convert.ToString(lReader.GetValue(2));
          lActionData.SyncId = 0;
          // A DBNull ACT_SYNC_ID leaves SyncId at 0.
          object lValue = lReader.GetValue(3);
          if (!Convert.IsDBNull(lValue))
            lActionData.SyncId = Convert.ToInt64(lValue);
          // ACT_CONFIG is cast directly, so a DBNull value would throw an InvalidCastException.
          lActionData.Config = (byte[])lReader.GetValue(4);
          lActionData.Description = Convert.ToString(lReader.GetValue(5));
          // Only the value 1 counts as true, so 0 or 2 both give false.
          lActionData.NonExec = Convert.ToInt32(lReader.GetValue(6)) == 1;
          lActionData.Visible = Convert.ToInt32(lReader.GetValue(7)) == 1;

          lData.Add(lActionData);
        }
      }

      foreach (ActionData lActionData in lData)
        if (lActionData.Type == GTAction.ACT_COMBINED)
        {
          // The action instance comes from the global database parameters in GTEnvironment, not
          // from ADB. Only GTActionCombined instances get a rebuilt Config, and every other action
          // keeps its raw bytes.
          using (GTAction lAction = GTActionFactory.GetAction(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, lActionData.Id))
          if (lAction is GTActionCombined)
          {
            GTActionCombined lActionSeq = (GTActionCombined)lAction;
            lActionSeq.LoadConfig(lActionData.Id, lActionData.Config);

            MemoryStream lMemStream;
            using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lMemStream, false))
            {
              lWriter.WriteStartElement("Action");

              lWriter.WriteStartElement("DateArrete");
              lActionSeq.SourceDateArrete.ToXml(lWriter);
              lWriter.WriteEndElement();

              lWriter.WriteStartElement("List");
              foreach (SequenceEntry lSeqEntry in lActionSeq.SequenceEntries)
              {
                lWriter.WriteStartElement("Item");
                lSeqEntry.ToXml(lWriter);
                // For action entries, the referenced action's name is added beside the entry's
                // XML. When no row matches that ActionId, no Name element is written.
                if (lSeqEntry.Entry.Type == EntryType.Action)
                {
                  using (DBCommand lCommand = ADB.CreateCommand(string.Format("SELECT A.ACT_NAME FROM {0} A WHERE A.ACT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), lSeqEntry.Entry.ActionId)))
                  using (DbDataReader lReader = lCommand.ExecuteReader())
                  if (lReader.Read())
                    lWriter.WriteElementString("Name", Convert.ToString(lReader.GetValue(0)));
                }
                lWriter.WriteEndElement();
              }
              lWriter.WriteEndElement();

              lWriter.WriteEndElement();

              // Close flushes the writer into lMemStream, so the ToArray call below sees the
              // complete XML.
              lWriter.Close();
            }

            lActionData.Config = lMemStream.ToArray();
          }
        }

      return lData;
    }

    /// <summary>
    /// Reads every trigger row of the model, then parses each Config as XML into a TriggerConfig.
    /// It re-serializes that config under a root element with ToXml against ADB.
    /// </summary>
    private List<TriggerData> GetModelTriggers(DB ADB, long AMId)
    {
      List<TriggerData> lData = new List<TriggerData>();

      using (DBCommand lCommand = ADB.CreateCommand(string.Format("SELECT T.TGG_ID, T.TGG_TYPE, T.TGG_NAME, T.TGG_DESCRIPTION, T.TGG_ACTIVATED, T.TGG_CONFIG FROM {0} T WHERE T.MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Trigger), AMId)))
      using (DbDataReader lReader = lCommand.ExecuteReader())
      {
        while (lReader.Read())
        {
          TriggerData lTriggerData = new TriggerData();
          lTriggerData.Id = Convert.ToInt64(lReader.GetValue(0));
          lTriggerData.Type = Convert.ToInt32(lReader.GetValue(1));
          lTriggerData.Name = Convert.ToString(lReader.GetValue(2));
          lTriggerData.Description = Convert.ToString(lReader.GetValue(3));
          // The column value goes through Convert.ToBoolean, unlike the actions' flags, which are
          // compared with 1.
          lTriggerData.Activated = Convert.ToBoolean(lReader.GetValue(4));
          lTriggerData.Config = (byte[])lReader.GetValue(5);

          lData.Add(lTriggerData);
        }
      }

      foreach (TriggerData lTriggerData in lData)
      {
        using (MemoryStream lStream = new MemoryStream(lTriggerData.Config))
        using (XmlReader lReader = XmlReader.Create(lStream))
        {
          // Config must be well-formed XML, or XElement.Load throws and the whole export fails.
          XElement lRoot = XElement.Load(lReader);

          TriggerConfig lCfg = new TriggerConfig();
          // A new client connection is opened for each trigger and disconnected right after
          // FromXml, even when FromXml fails.
          DB lCliDB = GetCliConnection();
          try { lCfg.FromXml(lRoot, lCliDB); } finally { lCliDB.Disconnect(); }

          MemoryStream lMemStream;
          using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lMemStream, false))
          {
            lWriter.WriteStartElement("root");
            lCfg.ToXml(lWriter, ADB);
            lWriter.WriteEndElement();
            lWriter.Close();
          }

          lTriggerData.Config = lMemStream.ToArray();
        }
      }

      return lData;
    }

    /// <summary>
    /// Default messages come first when requested. With Models off the method returns there, so no
    /// Models or Projects elements are written. Each listed model is written in order, followed by
    /// each of its distinct projects exactly once. For example, models 5 and 7 in project 3 give
    /// two Model elements and one Project element.
    /// </summary>
    private void DoExportDatas(DB ADB, XmlWriter AWriter, ExportParams AParams)
    {
      if (AParams.DefaultMessages)
      {
        List<DefaultMessage> lDM = DefaultMessage.GetDefaultMessages(ADB);
        DefaultMessage.ListToXml(lDM, AWriter, "DefaultMessages");
      }

      if (!AParams.Models)
        return;

      List<Project> lProjects = new List<Project>();
      // This list mirrors lProjects and is used only to skip project ids that are already loaded.
      List<long> lProjectsIds = new List<long>();

      AWriter.WriteStartElement("Models");
      foreach (long lMId in AParams.ModelList)
      {
        Modele lModel = new Modele();
        lModel.FromDB(ADB, lMId, true, true, true);

        if (!lProjectsIds.Contains(lModel.ProjectId))
        {
          Project lProject = new Project();
          lProject.FromDB(ADB, lModel.ProjectId, true);
          lProjects.Add(lProject);
          lProjectsIds.Add(lModel.ProjectId);
        }

        // actions
        List<ActionData> lActions = null;
        // Null means the option is off and leaves out the ModelActions element. An empty list
        // still writes an empty ModelActions element.
        if (AParams.ModelActions)
          lActions = GetModelActions(ADB, lModel.Id);

        // triggers
        List<TriggerData> lTriggers = null;
        if (AParams.ModelTriggers)
          lTriggers = GetModelTriggers(ADB, lModel.Id);

        // modeles
        AWriter.WriteStartElement("Model");
        lModel.ToXml(AWriter);
        if (lActions != null)
        {
          AWriter.WriteStartElement("ModelActions");
          foreach (ActionData lActData in lActions)
            lActData.SaveToXml(AWriter);
          AWriter.WriteFullEndElement();
        }
        if (lTriggers != null)
        {
          AWriter.WriteStartElement("ModelTriggers");
          foreach (TriggerData lTriggerData in lTriggers)
            lTriggerData.SaveToXml(AWriter);
          AWriter.WriteFullEndElement();
        }
        AWriter.WriteFullEndElement();

      }
      AWriter.WriteFullEndElement();

      AWriter.WriteStartElement("Projects");
      foreach (Project lProject in lProjects)
      {
        AWriter.WriteStartElement("Project");
        lProject.ToXml(AWriter);
        AWriter.WriteFullEndElement();
      }
      AWriter.WriteFullEndElement();

    }

    private byte[] DoExport(DB ADB, ExportParams AParams)
    {
      MemoryStream lExportStream;

      // The writer is disposed at the end of this block, which flushes all the XML into
      // lExportStream before it is zipped.
      using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lExportStream, false))
      {
        lWriter.WriteStartElement("root");

        lWriter.WriteStartElement("Export");
        XmlUtils.WriteStringToXml(lWriter, "DBVersion", GTDBConsts.I_DB_VERSION.ToString());
        XmlUtils.WriteBoolToXml(lWriter, "DefaultMessages", AParams.DefaultMessages);
        XmlUtils.WriteBoolToXml(lWriter, "Models", AParams.Models);
        XmlUtils.WriteBoolToXml(lWriter, "ModelActions", AParams.ModelActions);
        XmlUtils.WriteBoolToXml(lWriter, "ModelMessages", AParams.ModelMessages);
        XmlUtils.WriteBoolToXml(lWriter, "ModelTriggers", AParams.ModelTriggers);
        lWriter.WriteFullEndElement();
        lWriter.WriteStartElement("Datas");
        DoExportDatas(ADB, lWriter, AParams);
        lWriter.WriteFullEndElement();

        lWriter.WriteFullEndElement();
      }

      // GetTempFileName creates the file. The finally block deletes it whether zipping succeeds or
      // throws.
      string lPath = Path.GetTempFileName();
      try
      {
        using (Ionic.Zip.ZipFile lZip = new Ionic.Zip.ZipFile())
        {
          lZip.Encryption = EncryptionAlgorithm.WinZipAes256;
          lZip.Password = AParams.Password;
          // The writer left the position at the end of the stream, so it is reset to give the
          // entry the whole XML.
          lExportStream.Position = 0;
          lZip.AddEntry(EXPORT_ENTRY_NAME, lExportStream);
          lZip.Save(lPath);
          // Save finishes before the file is read back into bytes, and the finally block deletes
          // the file afterwards.
          return IOUtils.FileToBytes(lPath);
        }
      }
      finally
      {
        IOUtils.DeleteFile(lPath);
      }
    }

    /// <summary>
    /// Wraps AData as base64 CDATA inside ARootNode/Data and returns the XML as a string.
    /// </summary>
    private string ToXml(string ARootNode, byte[] AData)
    {
      MemoryStream lMemStream;
      using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lMemStream, false))
      {
        lWriter.WriteStartElement(ARootNode);

        lWriter.WriteStartElement("Data");
        lWriter.WriteCData(Convert.ToBase64String (AData));
        lWriter.WriteFullEndElement();

        lWriter.WriteFullEndElement();
        lWriter.Close();

        return StringUtils.StreamToString(lMemStream);
      }
    }

    private class ExportParams
    {
      public bool DefaultMessages;
      public bool Models;
      public bool ModelActions;
      public bool ModelMessages;
      public bool ModelTriggers;
      public readonly List<long> ModelList = new List<long>();
      public string Password;

      /// <summary>
      /// Returns null unless there are exactly two tab-separated parts. For example, "k\tx" splits
      /// into 2 parts, but "k\tx\ty" splits into 3 and gives null. The first part is decoded from
      /// base64 as UTF-8 before ECDHDeriveSecret uses it.
      /// </summary>
      public static ExportParams FromParams(string AParams)
      {
        string[] lParamsParts = AParams.Split(new char[] { '\t' });
        if (lParamsParts.Length != 2)
          return null;
        byte[] lSecret = EncryptionHelper.ECDHDeriveSecret(Encoding.UTF8.GetString(Convert.FromBase64String(lParamsParts[0])));
        return LoadFromXml(lParamsParts[1], lSecret);
      }

      /// <summary>
      /// Flags are integers, where any nonzero value means true. With Models at 0 the method
      /// returns early, leaving the model flags false and ModelList empty.
      /// </summary>
      public static ExportParams LoadFromXml(string AXmlString, byte[] secret)
      {
        ExportParams lResult = new ExportParams();

        using (XmlReader lReader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlString))))
        {
          XElement lRoot = XElement.Load(lReader);

          // password
          string lCypheredPwd = XmlUtils.ReadXmlEltStr(lRoot, "CypheredPwd", true);
          string lCypheredInit = XmlUtils.ReadXmlEltStr(lRoot, "CypheredInit", true);
          // Password is set only when both CypheredPwd and CypheredInit are non-empty, and
          // otherwise stays null.
          if (!string.IsNullOrEmpty(lCypheredPwd) && !string.IsNullOrEmpty(lCypheredInit))
            lResult.Password = AES.decypher(lCypheredPwd, secret, lCypheredInit);

          // def msg
          lResult.DefaultMessages = XmlUtils.ReadXmlEltInt32(lRoot, "DefaultMessages", 0) != 0;

          // models
          lResult.Models = XmlUtils.ReadXmlEltInt32(lRoot, "Models", 0) != 0;
          if (!lResult.Models)
            return lResult;

          // models, actions, messages or triggers (no project)
          lResult.ModelActions = XmlUtils.ReadXmlEltInt32(lRoot, "ModelActions") != 0;
          lResult.ModelMessages = XmlUtils.ReadXmlEltInt32(lRoot, "ModelMessages") != 0;
          lResult.ModelTriggers = XmlUtils.ReadXmlEltInt32(lRoot, "ModelTriggers") != 0;

          XElement lList = lRoot.Element("List");
          // Once models are requested, a missing List element rejects the whole request.
          if (lList == null)
            return null;

          foreach (XElement lMIdElt in lList.Elements("MId"))
          {
            long lMId;
            // A single non-numeric MId rejects the whole request. For example, MId values of 12
            // and x give null.
            if (!Int64.TryParse(lMIdElt.Value, out lMId))
              return null;

            lResult.ModelList.Add(lMId);
          }

          return lResult;
        }
      }
    }

    /// <summary>
    /// Only DEVELOPER privilege or higher may export. The export reads inside a transaction on the
    /// calendar connection, which is committed only when DoExport returns without throwing.
    /// </summary>
    public override string Execute(string AParams)
    {
      if (Session.User.Privilege < UserPrivilege.DEVELOPER)
        throw new EGtCommandInsufficientRights();

      ExportParams lParams = ExportParams.FromParams(RemoveSession(AParams));
      if (lParams == null)
        throw new EGtInvalidParams();

      DB lCalDB = GetCalConnection();
      try
      {
        lCalDB.BeginTransaction();

        byte[] lData = DoExport(lCalDB, lParams);

        lCalDB.CommitTransaction();


        return GtCommand.BuildResponse("OK",
          ToXml("root", lData));
      }
      finally
      {
        lCalDB.Disconnect();
      }
    }
  }
}
