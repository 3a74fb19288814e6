/*
 * Supplies the query for listing action execution statuses of one model to the shared list-by
 * logic in the base class. Empty XML elements are skipped, and DateArrete is named as the date
 * column.
 */
namespace Soldebex.GT.TcpServer.Commands
{
	internal class GtCommandListActionsExecStatusByModel : GtCommandListOfBy
	{
		protected override string GetColumnDateArrete()
		{
			return "DateArrete";
		}
		
		protected override bool SkipXmlEmptyElt()
		{
			return true;
		}

		protected override string GetSQLCommand(Database.DB ADB, out string AOrderBy)
		{
			// Rows are ordered by queue time, newest first.
			AOrderBy = ADB.SQLGetOrderBy(new Database.DB.OrderInfo(null, "S", "ACS_QUEUED_TIME", Database.DB.OrderDirection.Desc));

			// The quoted aliases name the result columns, and Params.ID selects the model. Because
			// the model join is a LEFT JOIN but WHERE tests M.MDL_ID, status rows with no matching
			// model are excluded.
			string lResult = string.Format("SELECT  S.ACT_NAME AS \"{0}\", S.ACT_TYPE AS \"{1}\", S.ACT_ID AS \"{2}\", S.ACS_ID AS \"{3}\", " +
											 "S.ACS_STATUS AS \"{4}\", S.ACS_QUEUED_TIME AS \"{5}\", S.ACS_START_TIME AS \"{6}\", S.ACS_END_TIME AS \"{7}\", S.ACS_DATEARRETE AS \"{8}\", " +
											 "S.ACS_PREPARED_TIME AS \"{9}\", S.ACS_ERRORTEXT AS \"{10}\", S.ACS_ERRORCODE AS \"{11}\", S.ACS_HASWARNING AS \"{12}\", U.USR_LOGIN AS \"{13}\"  " +
										 "FROM {14} S  " +
										 "LEFT JOIN {15} M ON M.MDL_ID = S.MDL_ID " +
										 " LEFT OUTER JOIN {16} U ON S.USR_ID = U.USR_ID  " +
										 "WHERE M.MDL_ID = {17} ", "Name", "Type", "AId", "ACSId", "Status", "QueuedTimeStamp", "StartTimeStamp", "EndTimeStamp", "DateArrete", "PreparedTimeStamp", "ErrorText", "ErrorCode",
										 "HasWarning", "Login", ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.User), Params.ID);

			// The base-class model filter is applied to the status alias S and is appended with
			// AND only when it returns text.
			string lFilter = GetSQLModelFilter(ADB, "S", false, false);
			if (!string.IsNullOrEmpty(lFilter))
			{
				lResult += " AND " + lFilter;
			}

			return lResult;
		}
		
		public override int GetCommandBit()
		{
			return GtCommandConsts.BIT_LIST_ACTIONSEXESTATUS;
		}
	}
}
