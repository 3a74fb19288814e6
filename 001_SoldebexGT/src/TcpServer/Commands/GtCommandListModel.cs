/*
 * Supplies GtCommandListOf with the query that lists models. It selects each model's name, blob
 * name, type, id, creation and update times, the creator and updater logins, its project id and
 * its number of publications, aliased to the column names the client reads. Rows are ordered by
 * name ascending and, when GetSQLModelFilter returns a condition, filtered by it.
 */
using Soldebex.GT.Database;
using System;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandListModel : GtCommandListOf
    {
        /// <summary>
        /// Returns null because the query selects no cut-off date column.
        /// </summary>
        protected override string GetColumnDateArrete()
        {
            return null;
        }

        /// <summary>
        /// Left joins keep models whose creator or updater is missing, as well as models with no
        /// publications, whose NbPublications is then null. Placeholders 0 to 9 are the output
        /// aliases, and 10 to 12 are table names resolved by ADB. The ORDER BY is passed back
        /// through AOrderBy and is not added to the SQL.
        /// </summary>
        protected override string GetSQLCommand(DB ADB, out string AOrderBy)
        {
            AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "M", "MDL_NAME", DB.OrderDirection.Asc));
            String sSQL = String.Format("SELECT M.MDL_NAME AS \"{0}\" " +
                                            ",M.MDL_BLOBNAME AS \"{1}\"" +
                                            ", M.MDL_TYPE AS \"{2}\"" +
                                            ", M.MDL_ID AS \"{3}\"" +
                                            ", M.MDL_CREATE_TIME AS \"{4}\"" +
                                            ", C.USR_LOGIN AS \"{5}\"" +
                                            ", M.MDL_UPDATE_TIME AS \"{6}\"" +
                                            ", U.USR_LOGIN AS \"{7}\" " +
                                            ", M.PJT_ID AS \"{8}\" " +
                                            ", K.NB_PUB AS \"{9}\"" +
                                         "FROM {10} M " +
                                          "LEFT OUTER JOIN {11} C ON M.USR_ID_CREATE = C.USR_ID " +
                                          "LEFT OUTER JOIN {11} U ON M.USR_ID_UPDATE = U.USR_ID " +
                                          "LEFT OUTER JOIN (SELECT COUNT(*) AS NB_PUB, MDL_ID FROM {12} L GROUP BY L.MDL_ID) K ON K.MDL_ID = M.MDL_ID",
                                      "Name",
                                      "BlobName",
                                      "Type",
                                      "MId",
                                      "CreateTimeStamp",
                                      "CreateLogin",
                                      "UpdateTimeStamp",
                                      "UpdateLogin",
                                      "ProjectId",
                                      "NbPublications",
                                      ADB.GTTableName(GTDBConsts.GTTable.Modele),
                                      ADB.GTTableName(GTDBConsts.GTTable.User),
                                      ADB.GTTableName(GTDBConsts.GTTable.CampagneSent));

            // A WHERE clause is added only when the model filter is not empty.
            String sWhere = GetSQLModelFilter(ADB, "M", false, false);
            if (!String.IsNullOrEmpty(sWhere))
                sSQL += " WHERE " + sWhere;

            return sSQL;
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_LIST_MODEL;
        }
    }
}
