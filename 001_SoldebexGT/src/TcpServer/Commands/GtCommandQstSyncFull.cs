/*
 * Builds a zip of CSV files for one sent questionnaire, holding the data of its campaign's
 * synchronization action, and returns it base64-encoded. Execute checks the repository GUID, reads
 * the campaign's closing date into dateArrete, and loads the questionnaire's axis values and the
 * action configuration. It keeps only compartments without an MO name. Each kept compartment is
 * filled by a left outer join limited to those values and may be transposed. The compartments are
 * then left-joined per mapping and written under root, patterns or transpos in a fresh temporary
 * directory, which is deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using Ionic.Zip;

using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandQstSyncFull: GtCommandNoSessionCheck
  {
    /// <summary>
    /// Set by Execute before any compartment is processed. ProcessCompartmentData writes it into
    /// the Date_Arrete column, so it must be read from the campaign first.
    /// </summary>
    private DateTime dateArrete;

    private class CmdParams
    {
      public string       RepoGUID;
      public long         CId;
      public long         QId;
    }

    /// <summary>
    /// Reads RepoID, CId and QId from the parameter XML. A missing id defaults to -1, and any id at
    /// or below zero raises EGtInvalidParams.
    /// </summary>
    private CmdParams ParseParams(string AParams)
    {
      CmdParams res     = new CmdParams();
      XElement  xParams = StringToXml(AParams);

      res.RepoGUID      = XmlUtils.ReadXmlEltStr(xParams, "RepoID");
      res.CId           = XmlUtils.ReadXmlEltInt64(xParams, "CId", -1);
      if (res.CId <= 0) throw new EGtInvalidParams("Invalid CId = {0}", res.CId);
      res.QId           = XmlUtils.ReadXmlEltInt64(xParams, "QId", -1);
      if (res.QId <= 0) throw new EGtInvalidParams("Invalid QId = {0}", res.QId);
      return res;
    }

    /// <summary>
    /// Collects the text of each child of the root's items element, in document order.
    /// </summary>
    private List<string> GetPatternsList(byte[] AXmlBlob)
    {
       List<string> result = new List<string>();

      using (XmlReader reader = XmlReader.Create(new MemoryStream(AXmlBlob)))
      {
        XElement root = XElement.Load(reader);

        foreach (XElement elt in root.Element("items").Elements()) result.Add(elt.Value);

        return result;
      }
    }

    /// <summary>
    /// Makes two lookups. The campaign sent row gives the synchronization action id, and that
    /// action's row gives the configuration blob. A missing row or a null value at either step
    /// raises the same not-available exception before LoadConfig runs.
    /// </summary>
    private void LoadActionConfig(GTActionLancementCampagne AAction, long ACsntId)
    {
      long lActId = 0;
      byte[] actConfigBlob = null;

      using (DBCommand getAct = AAction.dbCal.CreateCommand(
        $"SELECT ACT_SYNC_ID FROM {AAction.dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent)} WHERE CSNT_ID={ACsntId}"))
      {
        using (DbDataReader rd = getAct.ExecuteReader())
        {
          if (!rd.Read()) throw new EGtException("Synchonization not available");
          object obj = rd.GetValue(0);
          if ((obj == null) || Convert.IsDBNull(obj)) throw new EGtException("Synchonization not available");
          lActId = Convert.ToInt64(obj);
        }
      }

      using (DBCommand tmp = AAction.dbCal.CreateCommand(
      $"SELECT ACT_CONFIG FROM {AAction.dbCal.GTTableName(GTDBConsts.GTTable.Action)} WHERE ACT_ID={lActId}"))
      {
        using (DbDataReader rd = tmp.ExecuteReader())
        {
          if (!rd.Read()) throw new EGtException("Synchonization not available");
          object obj = rd.GetValue(0);
          if ((obj == null) || Convert.IsDBNull(obj)) throw new EGtException("Synchonization not available");
          actConfigBlob = (byte[])obj;
        }
      }

      AAction.LoadConfig(lActId, actConfigBlob);
    }

    /// <summary>
    /// ExecuteScalar yields null when no row matches, so both a missing row and a null column raise
    /// EGtCalDataNotFound.
    /// </summary>
    private AxesValues GetAxesValues(DB ADB, long AQId)
    {
      using (DBCommand cmd = ADB.CreateCommand($"SELECT QSNT_KV_AXES_VALUES FROM {ADB.GTTableName(GTDBConsts.GTTable.QstSent)} WHERE QSNT_ID = {AQId}"))
      {
        object axesKVs = cmd.ExecuteScalar();
        if (axesKVs == null || Convert.IsDBNull(axesKVs)) throw new EGtCalDataNotFound("Cannot found QstSent {0}", AQId);
        return AxesValues.GetNewFromXml((byte[])axesKVs);
      }
    }

    /// <summary>
    /// Fills AData.Csv from the reader. Each column name is replaced by the header of the first
    /// questionnaire component that matches it. LeftJoinColsTypes keeps the field type of the first
    /// column with each name. Every row is added as strings through Convert.ToString, which turns
    /// DBNull into an empty string.
    /// </summary>
    private void BuildCompDataCsv(GTActionQstOrXLSX.CompartmentData AData, DbDataReader AReader, GTActionLancementCampagne AAction)
    {
      List<string> colsNames = new List<string>();

      AData.LeftJoinColsTypes = new Dictionary<string, System.Type>();
      for (int i = 0; i < AReader.FieldCount; i++)
      {
        string drvCol = AReader.GetName(i);
        if (AAction.Qst.GetFirstComponentFromHeader(drvCol, out QstX.Component qstComp))
        {
          drvCol = qstComp.Header;
        }
        colsNames.Add(drvCol);
        if (!AData.LeftJoinColsTypes.ContainsKey(drvCol)) AData.LeftJoinColsTypes.Add(drvCol, AReader.GetFieldType(i));
      }
      AData.Csv = new StringCsvLineOrganized(colsNames, false);

      while (AReader.Read())
      {
        List<string> line = new List<string>();
        for (int i = 0; i < AReader.FieldCount; i++)
        {
          string tmp    = Convert.ToString(AReader.GetValue(i));
          line.Add(tmp);
        }
        AData.Csv.AddLine(line, "");
      }
    }

    /// <summary>
    /// Runs the kernel join for the compartment's source table and column order, limited to
    /// AKVValues, and turns the result into CSV. Date_Arrete is then added, or overwritten, with
    /// dateArrete as a short date string in the current culture.
    /// </summary>
    private void ProcessCompartmentData(GTActionLancementCampagne AAction, GTActionQstOrXLSX.CompartmentData AData, AxesValues AKVValues)
    {
      bool forThisQst;
      using (DbDataReader reader = AAction.Kernel.DoLeftOuterJoin(AData.SrcTable, AData.Order.ToArray(), null, -1, AKVValues, out forThisQst, null))
      {
        BuildCompDataCsv(AData, reader, AAction);
      }

      if (!AData.Csv.ContainsColumn("Date_Arrete"))
        AData.Csv.AddColumn("Date_Arrete", dateArrete.ToShortDateString());
      else
        AData.Csv.SetColumnValue("Date_Arrete", dateArrete.ToShortDateString());

      // When the join is not marked as being for this questionnaire and a transpo exists, the CSV
      // goes through the external transpo process in a fresh temporary directory. The CSV is saved
      // to tmp1 and the transpo headers to tmp3, and the result is reloaded from tmp2. The three
      // files are deleted whatever happens.
      if (!forThisQst && (AData.Compartment.Transpo != null))
      {
        string dir = GTEnvironment.Instance.Config.Dirs.TmpDir + "\\" + AData.Compartment.TranspoName;

        dir = IOUtils.GetNextDirName(dir);
        IOUtils.CreateDirectory(dir, true);

        string tmpFile  = dir + "\\1.tmp1";
        string tmpFile2 = dir + "\\1.tmp2";
        string csvTmp   = dir + "\\1.tmp3";

        try
        {
          AData.Csv.SaveToFile(tmpFile);
          AData.Compartment.Transpo.SaveHeadersToCsv(csvTmp, dateArrete, null, false);
          Processes.ExternProcess.RunTranspo(AData.Compartment.Transpo, tmpFile, tmpFile2, csvTmp, false);
          AData.Csv.LoadFromFile(tmpFile2);
        }
        finally
        {
          IOUtils.DeleteFile(tmpFile);
          IOUtils.DeleteFile(tmpFile2);
          IOUtils.DeleteFile(csvTmp);
        }
      }
    }

    /// <summary>
    /// Only joins in memory; nothing is saved here. In each mapping the compartments are sorted by
    /// TranspoName, and the comparer throws when two compared compartments differ in MO or PB name,
    /// ignoring case. Every later CSV is then left-outer-joined into the first compartment's CSV.
    /// Example: transpo names B, null and A sort as null, A, B, since a null string compares
    /// lowest. The compartment without a transpo then holds its own data joined with A, then B.
    /// </summary>
    private void JoinAndSaveCVSs(List<GTActionQstOrXLSX.QstPersoMapping> AMappings)
    {
      GTEnvironment.Instance.AddToLog(LogLevel.Debug, "---- Mappings count {0}", AMappings.Count);

      for (int i = 0; i < AMappings.Count; i++)
      {
        GTActionQstOrXLSX.QstPersoMapping mapping = AMappings[i];
        // An empty mapping is rejected.
        if (mapping.Compartments.Count <= 0) throw new EGtException("Wrong QstPersoMapping");
        mapping.Compartments.Sort((GTActionQstOrXLSX.CompartmentData d1, GTActionQstOrXLSX.CompartmentData d2) =>
        {
          QstX.Compartment c1 = d1.Compartment;
          QstX.Compartment c2 = d2.Compartment;
          if (string.Compare(c1.MOName, c2.MOName, true) != 0)
            throw new EGtAction("Internal error: BuildCVSs: different MO {0} and {1}", c1.MOName, c2.MOName);
          if (string.Compare(c1.PBName, c2.PBName, true) != 0)
            throw new EGtAction("Internal error: BuildCVSs: different PB {0} and {1}", c1.PBName, c2.PBName);
          return string.Compare(c1.TranspoName, c2.TranspoName);
        });
        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "---- Mapping {0} Compartments count {1}", i, mapping.Compartments.Count);

        if (mapping.Compartments.Count != 1)
        {
          for (int j = 1; j < mapping.Compartments.Count; j++)
          {
            GTActionQstOrXLSX.CompartmentData cd = mapping.Compartments[j];
            mapping.Compartments[0].Csv = mapping.Compartments[0].Csv.JoinWith(cd.Csv, JoinType.jtLeftOuter);
          }
        }
      }
    }

    public override string Execute(string AParams)
    {
      CmdParams     inParams = ParseParams(AParams);
      DB.DBParams   dbCalParams = GTEnvironment.Instance.Config.calDBParams;
      DB.DBParams   dbCliParams = GTEnvironment.Instance.Config.cliDBParams;

			GTActionLancementCampagne act = null;

      // The work directory gets patterns and transpos subdirectories that match the zip folders.
      // The finally block removes it.
      string dirOut = IOUtils.GetNextDirName(GTEnvironment.Instance.Config.Dirs.TmpDir + "\\syncDesc");
      IOUtils.CreateDirectory(dirOut, true);
      IOUtils.CreateDirectory(dirOut + "\\patterns", true);
      IOUtils.CreateDirectory(dirOut + "\\transpos", true);

      try
      {
        act = new GTActionLancementCampagne(dbCalParams, dbCliParams, -1);

        string repoGUID = act.dbCal.GetRepoGUID();
        // The caller's repository GUID must match the cal database's, or EGtInvalidRepoGUID is
        // raised.
        if (inParams.RepoGUID != repoGUID)
          throw new EGtInvalidRepoGUID(inParams.RepoGUID, repoGUID);

				using (DBCommand cmd = act.dbCal.CreateCommand($"SELECT C.CSNT_DATEARRETE FROM {act.dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent)} C WHERE C.CSNT_ID = {inParams.CId}"))
        using (DbDataReader rd = cmd.ExecuteReader())
        {
          if (!rd.Read()) throw new EGtInvalidParams();
          // An unknown CId raises EGtInvalidParams. Only the date part of the closing date is
          // kept.
          dateArrete = rd.GetDateTime(0).Date;
        }

        AxesValues kvValues = GetAxesValues(act.dbCal, inParams.QId);

        LoadActionConfig(act, inParams.CId);

        // Iterates backwards so RemoveAt does not shift indexes not yet visited. Every compartment
        // with an MO name is dropped; the rest are kept whether or not they have a transpo.
        for (int i = act.CompartmentsDatas.Count - 1; i >= 0; i--)
        {
          GTActionQstOrXLSX.CompartmentData compData = act.CompartmentsDatas[i];

          if (string.IsNullOrEmpty(compData.Compartment.MOName) && (compData.Compartment.Transpo != null))
          {
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Pattern {0} has transpo {1}", compData.Compartment.PBName, compData.Compartment.TranspoName);
          }
          if (!string.IsNullOrEmpty(compData.Compartment.MOName))
          {
            act.CompartmentsDatas.RemoveAt(i);
          }
        }

        // The kernel SQL is initialized once, before any compartment join.
        act.Kernel.InitializeSQL(act.dbCal);

				GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Act CompartmentsDatas Count {0}", act.CompartmentsDatas.Count);

        foreach (GTActionQstOrXLSX.CompartmentData data in act.CompartmentsDatas)
        {
          ProcessCompartmentData(act, data, kvValues);
        }

        List<GTActionQstOrXLSX.QstPersoMapping> mappings = act.BuildQstPersoItemMapping(dirOut);

        JoinAndSaveCVSs(mappings);

        byte[] resBlob = null;
        List<string> filesList = new List<string>();

        // synchroOnRoot becomes true when any compartment of any mapping has empty MO, PB and
        // transpo names. The break leaves only the inner loop, and the flag is never reset.
        bool synchroOnRoot = false;
        for (int i = mappings.Count - 1; i >= 0; i--)
        {
          for (int j = 0; j < mappings[i].Compartments.Count; j++)
          {
            GTActionQstOrXLSX.CompartmentData compData = mappings[i].Compartments[j];

            if (string.IsNullOrEmpty(compData.Compartment.MOName) && string.IsNullOrEmpty(compData.Compartment.PBName) && string.IsNullOrEmpty(compData.Compartment.TranspoName))
            {
              synchroOnRoot = true;
              break;
            }

            if (synchroOnRoot) break;
          }
        }

        // Mappings are walked from last to first. A root compartment goes to root.csv at the zip
        // root. Otherwise, a compartment with a transpo name goes to transpos only when there is
        // no root compartment, and a compartment with a PB name goes to patterns. So when a root
        // compartment exists, one with both a PB and a transpo name is written under patterns.
        // filesList keeps the first file written for each path and skips later ones with the same
        // name.
        using (ZipFile zipFile = new ZipFile())
        {
          for (int i = mappings.Count - 1; i >= 0; i--)
          {
            for (int j = 0; j < mappings[i].Compartments.Count; j++)
            {
              GTActionQstOrXLSX.CompartmentData compData = mappings[i].Compartments[j];

              if (string.IsNullOrEmpty(compData.Compartment.MOName))
              {
                if (synchroOnRoot && string.IsNullOrEmpty(compData.Compartment.PBName) && string.IsNullOrEmpty(compData.Compartment.TranspoName))
                {
                  GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Sync Root");
                  string outFile = dirOut + "\\root.csv";
                  if (filesList.Contains(outFile))
                  {
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Already added");
                  }
                  else
                  {
                    // CSV files use the configured IO culture, UTF-8, ';' as separator and '"' as
                    // quote.
                    compData.Csv.SaveToFile(outFile, GTEnvironment.Instance.IOCultureInfo, Encoding.UTF8, ';', '"');
                    zipFile.AddFile(outFile);
                    filesList.Add(outFile);
                  }
                }
                else if (!synchroOnRoot && !string.IsNullOrEmpty(compData.Compartment.TranspoName))
                {
                  GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Sync Transpo {0}", compData.Compartment.TranspoName);
                  string outFile = dirOut + "\\transpos\\" + compData.Compartment.TranspoName;
                  if (filesList.Contains(outFile))
                  {
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Already added");
                  }
                  else
                  {
                    compData.Csv.SaveToFile(outFile, GTEnvironment.Instance.IOCultureInfo, Encoding.UTF8, ';', '"');
                    zipFile.AddFile(outFile, "transpos");
                    filesList.Add(outFile);
                  }
                }
                else if (!string.IsNullOrEmpty(compData.Compartment.PBName))
                {
                  GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Sync Pattern {0}", compData.Compartment.PBName);
                  string outFile = dirOut + "\\patterns\\" + compData.Compartment.PBName;
                  if (filesList.Contains(outFile))
                  {
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Already added");
                  }
                  else
                  {
                    compData.Csv.SaveToFile(outFile, GTEnvironment.Instance.IOCultureInfo, Encoding.UTF8, ';', '"');
                    zipFile.AddFile(outFile, "patterns");
                    filesList.Add(outFile);
                  }
                }
              }
            }
          }

          // The zip is saved to disk, read back into memory and deleted, then returned
          // base64-encoded.
          string outZip = dirOut + "\\desc.zip";
          zipFile.Save(outZip);
          resBlob = IOUtils.FileToBytes(outZip);

          IOUtils.DeleteFile(outZip);
        }

        return BuildResponse("OK", Convert.ToBase64String(resBlob));
      }
      finally
      {
				// The action is disposed and the work directory deleted on every exit, including
				// after an exception.
				if (act != null) act.Dispose();
        IOUtils.DeleteDirectory(dirOut);
      }
    }
  }
}
