/*
 * Answers a paged request for campaigns grouped by model and CSNT_DATEARRETE, ordered by project,
 * model creation time and date, newest first. Execute checks rights and parses the offset, count
 * and optional model id. It opens calDB alone for ADMIN users, or calDB plus cliDB for others.
 * Inside a transaction it reads the page with GetListCampaign, fills each campaign's Stats through
 * the inherited ProcessStatistics, and serializes the list with ToXml. The reply carries the
 * number of rows read and the XML. GetSQL, GetListCampaign and DoCheckRights are virtual and can
 * be overridden.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Data.Common;

using Soldebex.GT.Actions;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{

    /// <summary>
    /// Command for get list of campaign, order by project then model then campaign date arret
    /// </summary>
    internal class GtCommandListCampEnCours : GtCommandListCamp
    {
        /// <summary>
        /// Paging window plus an optional model id. ModelId stays 0 when the third field is absent
        /// or not a number.
        /// </summary>
        protected class CmdParams
        {
            public int Offset;
            public int Count;
            public long ModelId;
        }

        /// <summary>
        /// One row of the campaign list. The three rights flags default to true and are lowered
        /// only for non-admin users when rights filtering runs.
        /// </summary>
        protected class Campaign
        {
            public Modele Modele;
            public DateTime DateArrete;
            public CampaignStatus Status;
            public DateTime DateClosed = DateTime.MinValue;
            public int NbLaunch;
            public long ActionId;
            public bool Restitution;
            /// <summary>
            /// Null when no relaunch action status matches the model and date.
            /// </summary>
            public DateTime? LastRelaunch;

            public DateTime DateExecution = DateTime.MinValue;
            public readonly Stats Statistics = new Stats();
            public bool HasValidationRight = true;
            public bool HasDeleteRight = true;
            public bool HasViewQstEnvoyeRight = true;

            /// <summary>
            /// Highest CSNT_ID in the group, taken from the CID column.
            /// </summary>
            public long Id;
        }


        #region IGtCommand

        /// <summary>
        /// Strips the session part, then needs at least two tab-separated integers, the offset and
        /// the count. If either is missing or non-numeric it returns null, which Execute turns into
        /// EGtInvalidParams. Example: "0\t20\t15" gives offset 0, count 20 and model 15.
        /// </summary>
        protected CmdParams ParseParams(string AParams)
        {
            CmdParams ret = new CmdParams();
            string[] vars = RemoveSession(AParams).Split('\t');
            if (vars.Length < 2)
                return null;
            if (!int.TryParse(vars[0], out ret.Offset))
                return null;
            if (!int.TryParse(vars[1], out ret.Count))
                return null;
            if (vars.Length > 2) {
                Int64.TryParse(vars[2], out ret.ModelId);
            }
            return ret;
        }

        /// <summary>
        /// Builds the grouped campaign query without ORDER BY or a limit, which GetListCampaign
        /// adds. The column order must match the reader indexes there: model id, name, date,
        /// execution, status, closed time, launch count, project, action, restitution, campaign id,
        /// last relaunch.
        /// </summary>
        protected virtual string GetSQL (DB ADB, CmdParams AParams, bool idFilter) {
            string filter;
            // Without idFilter the user's model filter from GetSQLModelFilter applies. With it,
            // only the requested model id is kept.
            if (!idFilter)
            {
                filter = GetSQLModelFilter(ADB, "M", false, false);
            }
            else
            {
                filter = String.Format("M.MDL_ID = {0}", AParams.ModelId);
            }
            // An empty filter adds no WHERE clause.
            if (!filter.Equals (""))
                filter = " WHERE " + filter;


            // Action-status rows of the ACT_RELANCE_CAMP type, joined per model and date to find
            // the latest relaunch start time.
            string subquery = String.Format("SELECT * FROM {0} WHERE ACT_TYPE = {1}",
                                                    ADB.GTTableName(GTDBConsts.GTTable.ActionStatus), GTAction.ACT_RELANCE_CAMP);
            // REPLIER users also join QstSent and see only campaigns with at least one sent
            // question whose QSNT_EMAIL contains their email. The LIKE condition is appended with
            // WHERE or AND, depending on whether a filter already exists.
            if (this.Session.User.Privilege == UserPrivilege.REPLIER) {
                // Doubling single quotes keeps the email inside the SQL string literal, so a'b
                // becomes a''b. A null email becomes empty, and LIKE '%%' then matches any
                // non-null address.
                string email = (this.Session.User.EMail ?? "").Replace("'", "''");
                if (filter.Equals (""))
                    filter += String.Format(" WHERE Q.QSNT_EMAIL LIKE '%{0}%' ", email);
                else
                    filter += String.Format(" AND Q.QSNT_EMAIL LIKE '%{0}%' ", email);

                // The extra QstSent join multiplies rows, which GROUP BY collapses. COUNT(DISTINCT
                // C.CSNT_ID) keeps NBLAUNCH from being inflated by the join.
                return String.Format(@"WITH relaunch_cte as ( " + subquery + " )" +
                                        @"SELECT   M.MDL_ID AS ""MDL_ID"", M.MDL_NAME AS ""MDL_NAME"", C.CSNT_DATEARRETE AS ""DATEARRETE"", MAX(C.CSNT_EXEC) AS ""DATEEXEC"" " +
                                        @", MAX(C.CSNT_STATUS) AS ""STATUS"" , MAX(C.CSNT_CLOSEDTIME) AS ""CLOSEDTIME"" , COUNT(DISTINCT C.CSNT_ID) AS ""NBLAUNCH"" , M.PJT_ID " +
                                        @", C.ACT_ID AS ""ACT_ID"" , C.CSNT_RESTITUTION AS ""RESTITUTION"" " +
                                        @", MAX(C.CSNT_ID) AS ""CID"" " +
                                        @", MAX(relaunch_cte.ACS_START_TIME) AS ""LAST_RELAUNCH"" " +
                                        @" FROM {0} M " +
                                        @" INNER JOIN {1} C ON C.MDL_ID = M.MDL_ID " +
                                        @" INNER JOIN {2} Q ON Q.CSNT_ID = C.CSNT_ID " +
                                        @" LEFT JOIN relaunch_cte ON relaunch_cte.MDL_ID = M.MDL_ID " +
                                        @"                         AND C.CSNT_DATEARRETE = relaunch_cte.ACS_DATEARRETE " +
                                        filter +
                                        @" GROUP BY " +
                                        @"  M.PJT_ID, M.MDL_ID, M.MDL_NAME, M.MDL_CREATE_TIME, C.CSNT_DATEARRETE, C.ACT_ID, C.CSNT_RESTITUTION",
                                ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), ADB.GTTableName(GTDBConsts.GTTable.QstSent));
            }
            else {
                // Same query without the QstSent join or the email restriction.
                return String.Format(@"WITH relaunch_cte as ( " + subquery + " )" +
                                        @"SELECT   M.MDL_ID AS ""MDL_ID"", M.MDL_NAME AS ""MDL_NAME"", C.CSNT_DATEARRETE AS ""DATEARRETE"", MAX(C.CSNT_EXEC) AS ""DATEEXEC"" " +
                                        @", MAX(C.CSNT_STATUS) AS ""STATUS"" , MAX(C.CSNT_CLOSEDTIME) AS ""CLOSEDTIME"" , COUNT(DISTINCT C.CSNT_ID) AS ""NBLAUNCH"" , M.PJT_ID " +
                                        @", C.ACT_ID AS ""ACT_ID"" , C.CSNT_RESTITUTION AS ""RESTITUTION"" " +
                                        @", MAX(C.CSNT_ID) AS ""CID"" " +
                                        @", MAX(relaunch_cte.ACS_START_TIME) AS ""LAST_RELAUNCH"" " + 
                                        @" FROM {0} M " +
                                        @" INNER JOIN {1} C ON C.MDL_ID = M.MDL_ID " +
                                        @" LEFT JOIN relaunch_cte ON relaunch_cte.MDL_ID = M.MDL_ID " +
                                        @"                         AND C.CSNT_DATEARRETE = relaunch_cte.ACS_DATEARRETE " +
                                        filter +
                                        @" GROUP BY " +
                                        @"  M.PJT_ID, M.MDL_ID, M.MDL_NAME, M.MDL_CREATE_TIME, C.CSNT_DATEARRETE, C.ACT_ID, C.CSNT_RESTITUTION",
                                ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent));
            }
        }

        /// <summary>
        /// Execute uses this overload, with no id filter and no rights filtering, so every row
        /// returned by the query is kept with all rights flags true.
        /// </summary>
        protected virtual List<Campaign> GetListCampaign(DB ADB, CmdParams AParams, out int n) {
            return GetListCampaign(ADB, AParams, false, false, out n);
        }
        
        /// <summary>
        /// Runs the paged query and maps each row to a Campaign. n counts rows read before any
        /// rights filtering, so with rightsFilter it can exceed the size of the returned list.
        /// </summary>
        protected virtual List<Campaign> GetListCampaign(DB ADB, CmdParams AParams, bool idFilter, bool rightsFilter, out int n)
        {
            List<Campaign> ret = new List<Campaign>();

            // Newest first on project id, then model creation time, then date.
            // SQLAddOrderByAndLimit applies the paging offset and count.
            string orderby = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "M", "PJT_ID", DB.OrderDirection.Desc),
                                                new DB.OrderInfo(null, "M", "MDL_CREATE_TIME", DB.OrderDirection.Desc),
                                                new DB.OrderInfo(null, "C", "CSNT_DATEARRETE", DB.OrderDirection.Desc));

            String sql;
            sql = GetSQL(ADB, AParams, idFilter);
            using (DBCommand cmdVal = ADB.CreateCommand(ADB.SQLAddOrderByAndLimit(sql, orderby, AParams.Offset, AParams.Count)))
            {
                using (DbDataReader reader = cmdVal.ExecuteReader())
                {
                    n = 0;
                    while (reader.Read())
                    {
                        Campaign cmp = new Campaign();
                        cmp.Modele = new Modele(Convert.ToInt64(reader.GetValue(0)), 0);
                        cmp.Modele.Name = reader.GetString(1);
                        // The time part is dropped. This date is what ProcessStatistics later
                        // matches against CSNT_DATEARRETE.
                        cmp.DateArrete = reader.GetDateTime(2).Date;
                        cmp.DateExecution = ConvertUtils.AsZulu(reader.GetDateTime(3));
                        cmp.Status = (CampaignStatus)Convert.ToInt32(reader.GetValue(4));
                        // CLOSEDTIME is read only for Closed campaigns; otherwise DateClosed stays
                        // MinValue.
                        if (cmp.Status == CampaignStatus.Closed)
                            cmp.DateClosed = ConvertUtils.AsZulu(reader.GetDateTime(5));
                        cmp.NbLaunch = Convert.ToInt32(reader.GetValue(6));
                        cmp.Modele.ProjectId = Convert.ToInt64(reader.GetValue(7));
                        // A NULL ACT_ID leaves ActionId at 0, which ToXml writes as AId.
                        object actionId = reader.GetValue(8);
                        if (!Convert.IsDBNull(actionId))
                            cmp.ActionId = Convert.ToInt64(actionId);
                        cmp.Restitution = Convert.ToBoolean(reader.GetValue(9));                        
                        cmp.Id = Convert.ToInt64(reader.GetValue(10));
                        cmp.LastRelaunch = null;
                        if (!reader.IsDBNull(11))
                        {
                            cmp.LastRelaunch = reader.GetDateTime(11);
                        }
                        ret.Add(cmp);
                        n++;
                    }
                }
            }
            if (!rightsFilter)
                return ret;

            // Get campaign to display according to rights of the user
            List<Campaign> retVal = new List<Campaign>();
            for (int i = 0; i < ret.Count; i++)
            {
                // Admins keep every campaign with the default rights. Other users keep only
                // campaigns whose model appears in ModeleTotalRights, with the three flags copied
                // from those rights bits.
                if (this.Session.User.Privilege >= UserPrivilege.ADMIN)
                    retVal.Add(ret[i]);
                else
                {
                    Rights modelRights;
                    if (this.Session.User.ModeleTotalRights.TryGetValue(ret[i].Modele.Id, out modelRights))
                    {
                        ret[i].HasViewQstEnvoyeRight = modelRights[GtCommandConsts.BIT_VIEW_QSTENVOYE];
                        ret[i].HasDeleteRight = modelRights[GtCommandConsts.BIT_DELETE_CAMPAIGN];
                        ret[i].HasValidationRight = modelRights[GtCommandConsts.BIT_VALIDATION];
                        retVal.Add(ret[i]);
                    }
                }

            }
            return retVal;
        }

        /// <summary>
        /// Fills the statistics of each campaign in place, with one ProcessStatistics call per
        /// campaign.
        /// </summary>
        private void ProcessCampaigns(DB ACalDB, DB ACliDB, List<Campaign> AList)
        {
            foreach (Campaign camp in AList)
            {
                ProcessStatistics(camp.Statistics, this.Session, ACalDB, ACliDB, camp.Modele, camp.DateArrete, camp.Restitution);
            }
        }

        /// <summary>
        /// Serializes the list as a List element with one Item per campaign. Booleans are written
        /// as 1 or 0, dates go through AsZuluStr, and Status is written as its integer value.
        /// </summary>
        private string ToXml(List<Campaign> AList)
        {
            System.IO.MemoryStream MS;
            using (XmlWriter xWriter = XmlUtils.GetNewWriter(out MS, false))
            {
                xWriter.WriteStartElement("List");
                for (int i = 0; i < AList.Count; i++)
                {
                    xWriter.WriteStartElement("Item");
                    Campaign itm = AList[i];
                    Stats stat = itm.Statistics;
                    XmlUtils.WriteStringToXml(xWriter, "ProjectId", itm.Modele.ProjectId.ToString());
                    XmlUtils.WriteStringToXml(xWriter, "ModelName", itm.Modele.Name);
                    XmlUtils.WriteStringToXml(xWriter, "ModelId", itm.Modele.Id.ToString());
                    XmlUtils.WriteStringToXml(xWriter, "DateArrete", ConvertUtils.ToDateArreteFmt(itm.DateArrete, false));
                    XmlUtils.WriteStringToXml(xWriter, "DateExecution", ConvertUtils.AsZuluStr(itm.DateExecution));
                    XmlUtils.WriteIntToXml(xWriter, "NbQstSent", stat.NbQstSent);
                    XmlUtils.WriteIntToXml(xWriter, "NbQstReponse", stat.NbQstReponse);
                    XmlUtils.WriteIntToXml(xWriter, "NbReponse", stat.NbReponse);
                    XmlUtils.WriteIntToXml(xWriter, "NbReponseRefuse", stat.NbReponseRefuse);
                    XmlUtils.WriteIntToXml(xWriter, "NbValid", stat.NbValid);
                    XmlUtils.WriteIntToXml(xWriter, "NbInvalid", stat.NbInvalid);
                    XmlUtils.WriteIntToXml(xWriter, "NbEnAttente", stat.NbEnAttente);
                    XmlUtils.WriteIntToXml(xWriter, "NbQstRead", stat.NbQstRead);

                    XmlUtils.WriteStringToXml(xWriter, "AddValidationAxes", stat.HasAdditionalValidationAxis ? "1" :"0" );

                    XmlUtils.WriteStringToXml(xWriter, "Status", ((int)itm.Status).ToString());
                    // ClosedTime is written empty for campaigns that are not Closed, while
                    // LastRelaunchDate is left out entirely when there was no relaunch.
                    XmlUtils.WriteStringToXml(xWriter, "ClosedTime", itm.Status == CampaignStatus.Closed ? ConvertUtils.AsZuluStr(itm.DateClosed) : "");
                    XmlUtils.WriteStringToXml(xWriter, "NbLaunch", itm.NbLaunch.ToString());
                    XmlUtils.WriteStringToXml(xWriter, "AId", itm.ActionId.ToString());
                    XmlUtils.WriteStringToXml(xWriter, "Restitution", itm.Restitution ? "1" : "0" );
                    XmlUtils.WriteStringToXml(xWriter, "HasValidationRight", itm.HasValidationRight ? "1" : "0");
                    XmlUtils.WriteStringToXml(xWriter, "HasDeleteRight", itm.HasDeleteRight ? "1" : "0");
                    XmlUtils.WriteStringToXml(xWriter, "HasViewQstEnvoyeRight", itm.HasViewQstEnvoyeRight ? "1" : "0");
                    
                    XmlUtils.WriteStringToXml(xWriter, "Id", itm.Id.ToString());

                    if (itm.LastRelaunch != null)
                    {
                        XmlUtils.WriteStringToXml(xWriter, "LastRelaunchDate", ConvertUtils.AsZuluStr(itm.LastRelaunch.Value));
                    }

                    xWriter.WriteFullEndElement();
                }
                xWriter.WriteFullEndElement();
                // The writer is closed before the stream is read, so buffered output reaches MS.
                xWriter.Close();
                return StringUtils.StreamToString(MS);
            }
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_LIST_CAMPENCOURS;
        }

        /// <summary>
        /// Checks the user's rights for BIT_LIST_CAMPENCOURS through the inherited CheckRights.
        /// </summary>
        protected virtual void DoCheckRights()
        {
            CheckRights(GetCommandBit());
        }
        
        public override string Execute(string AParams)
        {
            DoCheckRights();

            CmdParams cmdParams = ParseParams(AParams);
            if (cmdParams == null)
                throw new EGtInvalidParams();

            DB calDB = null;
            DB cliDB = null;
            // Non-admin users also need cliDB. Admins get only calDB, so cliDB reaches
            // ProcessStatistics as null for them.
            if (this.Session.User.Privilege < UserPrivilege.ADMIN)
            {
                GetBothConnection(out calDB, out cliDB);
            }
            else
            {
                calDB = GetCalConnection();
            }

            try
            {
                // Each opened connection runs a transaction around the reads, and each is
                // committed before the XML is built.
                calDB.BeginTransaction();
                if (cliDB != null)
                    cliDB.BeginTransaction();

                int n;
                List<Campaign> cmpList = GetListCampaign(calDB, cmdParams, out n);
                ProcessCampaigns(calDB, cliDB, cmpList);

                calDB.CommitTransaction();
                if (cliDB != null)
                    cliDB.CommitTransaction();

                // Send to client
                string retVal = ToXml(cmpList);

                // The reply holds the number of rows read from the database, followed by the XML.
                return BuildResponse("OK", n.ToString(), retVal);
            }
            finally
            {
                // Only the connections that were opened are disconnected.
                if (cliDB != null)
                {
                    DisconnectBoth(calDB, cliDB);
                }
                else
                    calDB.Disconnect();
            }
        }
        #endregion
    }

}
