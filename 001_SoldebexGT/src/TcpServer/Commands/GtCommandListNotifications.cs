/*
 * Lists the current user's notifications one page at a time, newest first, and also returns the
 * total count. Each notification is joined to its sent campaign, that campaign's model and the
 * sending user. Because the WHERE clause filters on the session user, no separate rights check is
 * needed. Execute runs the paged query and a count over the same SQL inside one transaction.
 */
using System;
using System.Data.Common;

using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandListNotifications : GtCommandListOf
    {
        /// <summary>
        /// No column is marked as the stop date for ReaderToXml.
        /// </summary>
        protected override string GetColumnDateArrete()
        { return null; }

        protected override string GetSQLCommand(DB ADB, out string AOrderBy)
        {
            // The quoted aliases become the item attribute names in the XML. LEFT JOINs keep a
            // notification even if its campaign, model or sender row is missing; those fields then
            // come back NULL. The placeholders {14}, {15} and {16} are listed out of order on
            // purpose, so each one matches the argument in the same position.
            string sSQL =
                string.Format("SELECT   N.NTF_ID AS \"{0}\", N.NTF_TYPE AS \"{1}\", N.NTF_READ AS \"{2}\", N.USR_ID_FROM AS \"{3}\", " +
                    "N.NTF_CID AS \"{4}\", N.NTF_QID AS \"{5}\", N.NTF_DATE AS \"{6}\", C.MDL_ID AS \"{7}\", C.CSNT_DATEARRETE AS \"{8}\", " +
                    "M.MDL_NAME AS \"{9}\", M.PJT_ID AS \"{10}\", U.USR_LOGIN AS \"{11}\", U.USR_PHOTO AS \"{12}\" " +
                    "FROM {13} N " +
                    "LEFT JOIN {14} C ON C.CSNT_ID = N.NTF_CID " +
                    "LEFT JOIN {16} U ON U.USR_ID = N.USR_ID_FROM " +
                    "LEFT JOIN {15} M ON M.MDL_ID = C.MDL_ID " +
                    "WHERE N.USR_ID_TO = {17}",
                    "Id", "Type", "Read", "UserIdFrom",
                    "CId", "QId", "CreateTimeStamp", "MId",
                    "DateArrete", "ModelName", "ProjectId", "Login", "Photo",
                    ADB.GTTableName(GTDBConsts.GTTable.Notification), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.User),
                    Session.User.Id);

            // Sorts by notification date descending, so the newest items appear on the first page.
            AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "N", "NTF_DATE", DB.OrderDirection.Desc));

            return sSQL;
        }

        protected override void DoCheckRights()
        {
            // nothing to do => see sql
        }

        public override string Execute(string AParams)
        {
            DoCheckRights();

            CmdParams cmdParams = ParseParams(AParams);
            if (cmdParams == null)
                throw new EGtInvalidParams();
            DB db = GetCalConnection();

            try
            {
                // The page query and the count run in the same transaction and are committed
                // together after both have finished.
                db.BeginTransaction();

                string sOrderBy;
                String sSQL = GetSQLCommand(db, out sOrderBy);
                string sResult;
                // Offset and Count from the parsed parameters limit which rows appear; for
                // example, offset 20 and count 10 return the third page of ten.
                using (DBCommand command = db.CreateCommand(db.SQLAddOrderByAndLimit(sSQL, sOrderBy, cmdParams.Offset, cmdParams.Count)))
                using (DbDataReader reader = command.ExecuteReader())
                    sResult = XmlUtils.ReaderToXml(reader, "List", "Item", GetColumnDateArrete(), false, SkipXmlEmptyElt(), GetAdditionalAttributes());

                int nCount;
                // The count is built from the SQL without ORDER BY or paging, so it is the total
                // number of matches and not the page size.
                using (DBCommand command = db.CreateCommand(DB.SQLTransformToCount(sSQL)))
                    nCount = Convert.ToInt32(command.ExecuteScalar());

                db.CommitTransaction();

                // The response holds the total count first, followed by the XML page.
                return BuildResponse("OK", nCount.ToString(), sResult);
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
