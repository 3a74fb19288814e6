/*
 * Describes the paged list of polling runs for the shared list command: id, start, end and status
 * from the Poller table, newest start first, with no rights check.
 */
using System.Data.Common;

using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandListPolling : GtCommandListOf
    {
        protected override string GetColumnDateArrete()
        { return null; }

        protected override void DoCheckRights()
        {
        }

        protected override string GetSQLCommand(DB ADB, out string AOrderBy)
        {
            string sSQL =
                string.Format("SELECT   P.POL_ID AS \"{0}\", P.POL_START AS \"{1}\", P.POL_END AS \"{2}\", P.POL_STATUS AS \"{3}\" FROM {4} P",
                    "Id", "StartTimeStamp", "EndTimeStamp", "Status",
                    ADB.GTTableName(GTDBConsts.GTTable.Poller));

             // Sorting by POL_START descending puts the most recent poll first.
             AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "P", "POL_START", DB.OrderDirection.Desc));

            return sSQL;
        }
    }
}
