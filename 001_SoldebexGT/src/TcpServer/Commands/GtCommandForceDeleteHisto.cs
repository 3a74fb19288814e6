/*
 * Deletes action-status records whose ids arrive as Item elements in an XML string, and then
 * deletes each record's temporary directory. This command does not check the session. Ids are
 * looked up and their rows deleted inside one transaction. Directories are removed only after the
 * commit, so a failed database step leaves them in place. GetDisplayRefreshTab tells the client to
 * refresh the Historique tab.
 */
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml.Linq;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandForceDeleteHisto : GtCommandNoSessionCheck
  {
    private class AcsItem
    {
      public long AcsId;
      public string TmpLocation;
    }

    private List<long> GetIdListFromXml(string AXmlStr)
    {
      XElement lRoot = StringToXml(AXmlStr);
      List<long> lResult = new List<long>();
      foreach (XElement lItem in lRoot.Elements("Item"))
      {
        long lAcsId;
        // Items that do not parse as Int64 are skipped silently.
        if (Int64.TryParse(lItem.Value, out lAcsId))
          lResult.Add(lAcsId);
      }
      return lResult;
    }

    private List<AcsItem> GetItemsList(DB ADB, List<long> AList)
    {
      List<AcsItem> lResult = new List<AcsItem>();
      string lParamName = ADB.SQLMakeParam("ACS_ID");
      using (DBCommand lCommand = ADB.CreateCommand(String.Format("SELECT ACS_TMPLOCATION FROM {0} WHERE ACS_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), lParamName)))
      {
        // One command is reused for all ids, with only the parameter value changing on each pass.
        DbParameter lIdParameter = lCommand.AddParameter(lParamName);
        foreach (long lValue in AList)
        {
          lIdParameter.Value = lValue;
          using (DbDataReader lReader = lCommand.ExecuteReader())
          {
            // Ids with no row are dropped, so the delete steps only see existing records. A
            // duplicated id yields two items.
            if (!lReader.Read())
              continue;

            AcsItem lItem = new AcsItem();
            lItem.AcsId = lValue;
            lItem.TmpLocation = Convert.ToString(lReader.GetValue(0));
            lResult.Add(lItem);
          }
        }
        return lResult;
      }
    }

    private void DoDeleteRecords (DB ADB, List<AcsItem> AList)
    {
      string lParamName = ADB.SQLMakeParam("ACS_ID");
      using (DBCommand lCommand = ADB.CreateCommand(String.Format("DELETE FROM {0} WHERE ACS_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), lParamName)))
      {
        DbParameter lIdParameter = lCommand.AddParameter(lParamName);
        foreach (AcsItem lItem in AList)
        {
          lIdParameter.Value = lItem.AcsId;
          lCommand.ExecuteNonQuery();
        }
      }
    }

    private void DoDeleteTmpLocation (List<AcsItem> AList)
    {
      foreach (AcsItem lItem in AList)
      {
        IOUtils.DeleteDirectory(lItem.TmpLocation);
      }
    }

    public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
    {
      return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Historique };
    }

    public override string Execute(string AParams)
    {
      DB lCalDB = GetCalConnection();
      try
      {
        List<long> lIdList = GetIdListFromXml(AParams);

        lCalDB.BeginTransaction();

        List<AcsItem> lItemsList = GetItemsList(lCalDB, lIdList);
        DoDeleteRecords(lCalDB, lItemsList);

        lCalDB.CommitTransaction();
      
        // This runs after the commit, so if a directory deletion throws, the rows are already
        // gone.
        DoDeleteTmpLocation(lItemsList);

        return "OK";
      }
      finally
      {
        lCalDB.Disconnect();
      }
    }
  }
}
