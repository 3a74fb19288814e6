/*
 * Builds the SQL for listing execution status rows, newest queued first, with the login of the
 * user recorded on each row. The name, type and model of each action come from the status row
 * itself, where they were copied when the run was queued.
 */
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
  class GtCommandListActionsExecStatus : GtCommandListOf
  {
    protected override string GetColumnDateArrete()
    {
      // Names DateArrete as the date column of this listing.
      return "DateArrete";
    }

    protected override bool SkipXmlEmptyElt()
    {
      // Empty XML elements are omitted, since many status columns stay null until a run reaches
      // the matching stage.
      return true;
    }

    protected override string GetSQLCommand(Soldebex.GT.Database.DB ADB, out string AOrderBy)
    {
      AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "S", "ACS_QUEUED_TIME", DB.OrderDirection.Desc));
      string selectCommand = string.Format("SELECT  S.ACT_NAME AS \"{0}\", S.ACT_TYPE AS \"{1}\", S.ACT_ID AS \"{2}\", S.ACS_ID AS \"{3}\", S.ACS_STATUS AS \"{4}\", S.ACS_QUEUED_TIME AS \"{5}\", S.ACS_START_TIME AS \"{6}\", S.ACS_END_TIME AS \"{7}\", S.ACS_DATEARRETE AS \"{8}\", S.ACS_PREPARED_TIME AS \"{9}\", S.ACS_ERRORTEXT AS \"{10}\", S.ACS_ERRORCODE AS \"{11}\", S.ACS_HASWARNING AS \"{12}\", U.USR_LOGIN AS \"{13}\" FROM {14} S LEFT OUTER JOIN {15} U ON S.USR_ID = U.USR_ID ", "Name", "Type", "AId", "ACSId", "Status", "QueuedTimeStamp", "StartTimeStamp", "EndTimeStamp", "DateArrete", "PreparedTimeStamp", "ErrorText", "ErrorCode", "HasWarning", "Login", ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), ADB.GTTableName(GTDBConsts.GTTable.User));
      // The model filter applies to alias S, whose MDL_ID was copied into the status row when it
      // was queued.
      string sqlModelFilter = this.GetSQLModelFilter(ADB, "S", false, false);
      if (!string.IsNullOrEmpty(sqlModelFilter))
        selectCommand = selectCommand + " WHERE " + sqlModelFilter;
      return selectCommand;
    }

    public override int GetCommandBit()
    {
      return GtCommandConsts.BIT_LIST_ACTIONSEXESTATUS;
    }
  }
}
