/*
 * Builds the SQL for listing actions with their model, creator, last editor and most recent
 * execution, for the shared list logic of GtCommandListOf. The column aliases become the field
 * names of each listed row.
 */
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
  class GtCommandListActions : GtCommandListOf
  {
    protected override string GetColumnDateArrete()
    {
      // This listing has no DateArrete column.
      return null;
    }

    protected override string GetSQLCommand(Soldebex.GT.Database.DB ADB, out string AOrderBy)
    {
      // The inner join drops actions whose model row is missing. S keeps the latest ACS_END_TIME
      // per action, and T joins back on that time to find the user who ran it, whose login becomes
      // ExecLogin. Actions never run get nulls in these columns.
      var selectCommand = string.Format("SELECT   A.ACT_NAME AS \"{0}\", A.ACT_TYPE AS \"{1}\", M.MDL_NAME AS \"{2}\", M.MDL_BLOBNAME AS \"{3}\", A.ACT_ID AS \"{4}\", A.ACT_CREATE_TIME AS \"{5}\", M.MDL_ID AS  \"{6}\", C.USR_LOGIN AS \"{7}\", A.ACT_UPDATE_TIME AS \"{8}\", U.USR_LOGIN AS \"{9}\" , M.PJT_ID AS \"{10}\" , A.ACT_DESCRIPTION AS \"{11}\" , A.ACT_NONEXEC AS \"{12}\" , S.LAST_EXEC AS \"{13}\" , E.USR_LOGIN AS \"{14}\" ", "Name", "Type", "ModelName", "BlobName", "AId", "CreateTimeStamp", "MId", "CreateLogin", "UpdateTimeStamp", "UpdateLogin", "ProjectId", "Description", "NonExec", "ExecTimeStamp", "ExecLogin") + string.Format("FROM {0} A INNER JOIN {1} M ON M.MDL_ID = A.MDL_ID ", ADB.GTTableName(GTDBConsts.GTTable.Action), ADB.GTTableName(GTDBConsts.GTTable.Modele)) + string.Format(" LEFT OUTER JOIN {0} C ON A.USR_ID_CREATE = C.USR_ID ", ADB.GTTableName(GTDBConsts.GTTable.User)) + string.Format("LEFT OUTER JOIN {0} U ON A.USR_ID_UPDATE = U.USR_ID ", ADB.GTTableName(GTDBConsts.GTTable.User)) + string.Format("LEFT JOIN (SELECT MAX(ACS_END_TIME) AS LAST_EXEC, ACT_ID FROM {0} GROUP BY ACT_ID) S ON S.ACT_ID = A.ACT_ID ", ADB.GTTableName(GTDBConsts.GTTable.ActionStatus)) + string.Format("LEFT JOIN(SELECT USR_ID, ACS_END_TIME, ACT_ID FROM {0} T) T ON T.ACS_END_TIME = S.LAST_EXEC AND T.ACT_ID = S.ACT_ID ", ADB.GTTableName(GTDBConsts.GTTable.ActionStatus)) + string.Format("LEFT JOIN {0} E ON T.USR_ID = E.USR_ID", ADB.GTTableName(GTDBConsts.GTTable.User));
      string sqlModelFilter = this.GetSQLModelFilter(ADB, "M", false, false);
      if (!string.IsNullOrEmpty(sqlModelFilter))
        selectCommand = selectCommand + " WHERE (" + sqlModelFilter + ")";
      // When the licence's nAuto is below 1, combined actions are hidden. The clause starts with
      // WHERE or AND depending on whether a model filter was already added.
      if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < (short) 1)
        selectCommand = selectCommand + (string.IsNullOrEmpty(sqlModelFilter) ? " WHERE" : " AND") + string.Format(" A.ACT_TYPE != {0}", Soldebex.GT.Actions.GTAction.ACT_COMBINED);
      // Newest projects come first, then the newest actions within each project.
      AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "M", "PJT_ID", DB.OrderDirection.Desc), new DB.OrderInfo(null, "A", "ACT_CREATE_TIME", DB.OrderDirection.Desc));
      return selectCommand;
    }

    public override int GetCommandBit()
    {
      return GtCommandConsts.BIT_LIST_ACTIONS;
    }
  }
}
