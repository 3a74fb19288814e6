/*
 * Lists the actions of one model as XML, joining each action to its model, its creator and updater
 * logins, and the login of whoever ran its latest execution. GetSQLCommand builds the query from
 * Params.ID, the base model filter and the licence. Execute counts the rows with a transformed
 * copy of that query, then appends the ordering, reads the rows and turns them into List/Item XML.
 * Users below ADMIN who hold none of this command's rights get an empty List with a count of 0
 * instead of an error.
 */
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandListActionsByModel : GtCommandListOfBy
    {
        /// <summary>
        /// There is no date-arrete column, so Execute hands null to ReaderToXml.
        /// </summary>
        protected override string GetColumnDateArrete()
        {
            return null;
        }

        protected override string GetSQLCommand(DB ADB, out string AOrderBy)
        {
            // Each column gets a quoted alias such as Name or ExecLogin, and these aliases are the
            // column names the reader passes to ReaderToXml. The inner join on the model drops an
            // action without its model row, while the outer user joins leave a missing creator or
            // updater login null. Subquery S takes the greatest ACS_END_TIME per action. T finds
            // the status row with that exact end time so that E can supply its user's login. An
            // action that was never executed keeps ExecTimeStamp and ExecLogin null.
            string sqlCmd = string.Format(
                  "SELECT   A.ACT_NAME AS \"{0}\", " +
                           "A.ACT_TYPE AS \"{1}\", " +
                           "M.MDL_NAME AS \"{2}\", " +
                           "M.MDL_BLOBNAME AS \"{3}\", " +
                           "A.ACT_ID AS \"{4}\", " +
                           "A.ACT_CREATE_TIME AS \"{5}\", " +
                           "M.MDL_ID AS  \"{6}\", " +
                           "C.USR_LOGIN AS \"{7}\", " +
                           "A.ACT_UPDATE_TIME AS \"{8}\", " +
                           "U.USR_LOGIN AS \"{9}\" , " +
                           "M.PJT_ID AS \"{10}\" , " +
                           "A.ACT_DESCRIPTION AS \"{11}\" , " +
                           "A.ACT_NONEXEC AS \"{12}\" , " +
                           "S.LAST_EXEC AS \"{13}\" , " +
                           "E.USR_LOGIN AS \"{14}\" , " +
                           "A.ACT_VISIBLE AS \"{15}\" " +
                        "FROM {16} A " +
                            "INNER JOIN {17} M " +
                                 "ON M.MDL_ID = A.MDL_ID " +
                                "LEFT OUTER JOIN {18} C " +
                                 "ON A.USR_ID_CREATE = C.USR_ID " +
                                "LEFT OUTER JOIN {19} U " +
                                 "ON A.USR_ID_UPDATE = U.USR_ID " +
                                "LEFT JOIN (SELECT MAX(ACS_END_TIME) AS LAST_EXEC, ACT_ID " +
                                            "FROM {20} " +
                                            "GROUP BY ACT_ID) S " +
                                "ON S.ACT_ID = A.ACT_ID " +
                                "LEFT JOIN(SELECT USR_ID, ACS_END_TIME, ACT_ID " +
                                "         FROM {21} T ) T " +
                                "ON T.ACS_END_TIME = S.LAST_EXEC " +
                                "AND T.ACT_ID = S.ACT_ID " +
                                "LEFT JOIN {22} E " +
                                "ON T.USR_ID = E.USR_ID " +
                         "WHERE M.MDL_ID = {23} ",
                 "Name", "Type", "ModelName", "BlobName", "AId", "CreateTimeStamp", "MId", "CreateLogin", "UpdateTimeStamp", "UpdateLogin", "ProjectId",
                 "Description", "NonExec", "ExecTimeStamp", "ExecLogin", "Visible",
                 ADB.GTTableName(GTDBConsts.GTTable.Action), ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.User),
                 ADB.GTTableName(GTDBConsts.GTTable.User), ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), ADB.GTTableName(GTDBConsts.GTTable.ActionStatus),
                 ADB.GTTableName(GTDBConsts.GTTable.User), Params.ID);

            // These are extra model restrictions from the base class, on alias M. An empty result
            // adds no condition; otherwise the filter is wrapped in parentheses so its own OR
            // terms stay inside the AND.
            string filter = GetSQLModelFilter(ADB, "M", false);
            if (!string.IsNullOrEmpty(filter))
            {
                sqlCmd += " AND (" + filter + ")";
            }
            // When the licence for the current environment has nAuto below 1, combined actions are
            // excluded: nAuto = 0 appends AND A.ACT_TYPE != ACT_COMBINED, while nAuto = 1 leaves
            // them in.
            if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1)
            {
                sqlCmd += string.Format(" AND A.ACT_TYPE != {0}", Soldebex.GT.Actions.GTAction.ACT_COMBINED);
            }

            // Orders by newest project first, then newest action within it. The clause is returned
            // separately so that Execute can build the count query without it.
            AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "M", "PJT_ID", DB.OrderDirection.Desc),
                                         new DB.OrderInfo(null, "A", "ACT_CREATE_TIME", DB.OrderDirection.Desc));

            return sqlCmd;
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_LIST_ACTIONS;
        }

        public override string Execute(string AParams)
        {
            // Admins pass straight through. Other users need at least one right on this command's
            // bit; without it they receive an empty but valid list rather than an exception.
            if (this.Session.User.Privilege < UserPrivilege.ADMIN && !this.Session.User.HasAtLeastOneRight(this.GetCommandBit()))
            {
                MemoryStream dataStream;
       
                // Preparation du flux de donnes de reponses 
                using (System.Xml.XmlWriter xmlWriter = XmlUtils.GetNewWriter(out dataStream))
                {
                    xmlWriter.WriteStartElement("List");
                    xmlWriter.WriteFullEndElement();
                    xmlWriter.Close();
                    return BuildResponse(GtCommandConsts.S_OK, "0", StringUtils.StreamToString(dataStream));
                }
            }
            

            // GetSQLCommand reads Params, so it must be set before the query is built.
            Params = ParseParams(AParams);
            if (Params == null)
                throw new EGtInvalidParams();

            int nbItems;
            
 
            DB db = GetCalConnection();
            try
            {
                
                db.BeginTransaction();

                String AOrderBy;
                string SQLCommand = GetSQLCommand(db, out AOrderBy);

                // The total is counted from the unordered query, before the ordering is appended.
                string SQLCommandCount = DB.SQLTransformToCount(SQLCommand);
                using (DBCommand dbCommandCount = db.CreateCommand(SQLCommandCount))
                {
                    nbItems = Convert.ToInt32(dbCommandCount.ExecuteScalar());
                }
                
                // Appends the ORDER BY computed in GetSQLCommand; offset and count are both passed
                // as 0 here.
                SQLCommand = db.SQLAddOrderByAndLimit(SQLCommand, AOrderBy, 0, 0);

                string dataString;
                using (DBCommand dbCommand = db.CreateCommand(SQLCommand))
                {
                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        // Each row becomes one Item under List. The count sent in the response is
                        // the value from the count query.
                        dataString = XmlUtils.ReaderToXml(dataReader, "List", "Item", GetColumnDateArrete(), false, SkipXmlEmptyElt(), GetAdditionalAttributes());
                    }
                }

                db.CommitTransaction();

                return BuildResponse(GtCommandConsts.S_OK, nbItems.ToString(), dataString);
            }
            finally
            {
                db.Disconnect();
            }
        }

       
    }
}
