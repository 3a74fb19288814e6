/*
 * Returns, as XML, the models of one project that the current user may see, with their logins and
 * publication counts. Execute parses a single project id into the Params field, which GetModels
 * reads when it builds its query. GetModels counts the rows, reads them into Modele objects and
 * drops those the user has no rights on; ToXml then writes each kept model as an Item. The whole
 * read runs in one transaction on the connection from GetCalConnection, which is disconnected on
 * every exit.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Commande serveur ListMyModelByProject
    /// </summary>
    class GtCommandListMyModelByProject : GtCommand
    {
        /// <summary>
        /// Holds the parsed request, which is the project id only.
        /// </summary>
        protected class CmdParams
        {
            public int ID;
        }

        protected CmdParams Params;

        /// <summary>
        /// After the session part is removed, the string must hold exactly one tab-separated field
        /// that parses as an int. Anything else returns null, which Execute turns into
        /// EGtInvalidParams. For example, "12" gives ID 12, while 12, tab, 3 gives null.
        /// </summary>
        protected CmdParams ParseParams(string AParams)
        {
            CmdParams result = new CmdParams();
            string[] lParams = RemoveSession(AParams).Split('\t');

            if (lParams.Length != 1)
                return null;

            if (!Int32.TryParse(lParams[0], out result.ID))
                return null;

            return result;
        }

        /// <summary>
        /// Holds one model row as read by GetModels and written back out by ToXml.
        /// </summary>
        protected class Modele
        {
            public Int64 Id;
            public int Type;
            public string Name;
            public string BlobName;
            public Int64 ProjectId;
            public DateTime CreateTimestamp;
            public string CreateLogin;
            public DateTime UpdateTimestamp;
            public string UpdateLogin;
            public int NbPublications;

            /// <summary>
            /// Writes the fields as child elements of the caller's current element, in a fixed
            /// order, with both timestamps in Zulu form.
            /// </summary>
            public void ToXml(XmlWriter AWriter)
            {
                XmlUtils.WriteStringToXml(AWriter, "MId", Id.ToString());
                XmlUtils.WriteStringToXml(AWriter, "Name", Name);
                XmlUtils.WriteStringToXml(AWriter, "ProjectId", ProjectId.ToString());
                XmlUtils.WriteStringToXml(AWriter, "BlobName", BlobName);
                XmlUtils.WriteStringToXml(AWriter, "Type", Type.ToString());
                XmlUtils.WriteStringToXml(AWriter, "CreateTimeStamp", ConvertUtils.AsZuluStr(CreateTimestamp));
                XmlUtils.WriteStringToXml(AWriter, "CreateLogin", CreateLogin);
                XmlUtils.WriteStringToXml(AWriter, "UpdateTimeStamp", ConvertUtils.AsZuluStr(UpdateTimestamp));
                XmlUtils.WriteStringToXml(AWriter, "UpdateLogin", UpdateLogin);
                XmlUtils.WriteStringToXml(AWriter, "NbPublications", NbPublications.ToString());
            }

        }

        /// <summary>
        /// Reads the columns by position, so the SELECT list order must match the indexes below.
        /// The project id in the query is read from the Params field set by Execute. n is the SQL
        /// count taken before the rights filter, so it can be larger than the returned list.
        /// </summary>
        protected List<Modele> GetModels(DB ADB, CmdParams AParams, out int n)
        {
            List<Modele> result = new List<Modele>();
            string SQLOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "M", "MDL_NAME", DB.OrderDirection.Asc));

            String SQLCommand =
                String.Format(
                    "SELECT M.MDL_NAME, M.MDL_BLOBNAME, M.MDL_TYPE, M.MDL_ID, M.MDL_CREATE_TIME, C.USR_LOGIN AS USR_CREATE_LOGIN, M.MDL_UPDATE_TIME, U.USR_LOGIN AS USR_UPDATE_LOGIN, M.PJT_ID, K.NB_PUB " +
                      "FROM {0} M " +
                      "LEFT OUTER JOIN {1} C ON M.USR_ID_CREATE = C.USR_ID " +
                      "LEFT OUTER JOIN {1} U ON M.USR_ID_UPDATE = U.USR_ID " +
                      "LEFT OUTER JOIN (SELECT COUNT(*) AS NB_PUB, MDL_ID FROM {2} L GROUP BY L.MDL_ID) K ON K.MDL_ID = M.MDL_ID " +
                      "WHERE M.PJT_ID = {3}",
                    ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.User), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), Params.ID);

            // Calcul du nombre total d'elements
            string SQLCommandCount = DB.SQLTransformToCount(SQLCommand);
            using (DBCommand dbCommandCount = ADB.CreateCommand(SQLCommandCount))
            {
                n = Convert.ToInt32(dbCommandCount.ExecuteScalar());
            }

            // fonction "pagination" de la liste
            SQLCommand = ADB.SQLAddOrderByAndLimit(SQLCommand, SQLOrderBy, 0, 0);

            using (DBCommand dbCommand = ADB.CreateCommand(SQLCommand))
            {
                using (System.Data.Common.DbDataReader dr = dbCommand.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        Modele publi = new Modele();

                        publi.Name = dr.GetString(0);
                        publi.BlobName = dr.GetString(1);
                        publi.Type = Convert.ToInt32(dr.GetValue(2));
                        publi.Id = Convert.ToInt64(dr.GetValue(3));
                        // Creation and update times are read without a null check and converted to
                        // Zulu; only the two logins and the publication count are treated as
                        // optional.
                        publi.CreateTimestamp = ConvertUtils.AsZulu(dr.GetDateTime(4));
                        if (!dr.IsDBNull(5))
                        {
                            publi.CreateLogin = dr.GetString(5);
                        }
                        publi.UpdateTimestamp = ConvertUtils.AsZulu(dr.GetDateTime(6)); ;
                        if (!dr.IsDBNull(7))
                        {
                            publi.UpdateLogin = dr.GetString(7);
                        }
                        publi.ProjectId = Convert.ToInt64(dr.GetValue(8));
                        // NB_PUB is null for a model without any CampagneSent row, which leaves
                        // NbPublications at its default of 0.
                        if (!dr.IsDBNull(9))
                        {
                            publi.NbPublications = Convert.ToInt32(dr.GetValue(9));
                        }
                        result.Add(publi);
                    }

                }
            }

            // Admins keep every model. Other users keep a model only if ModeleTotalRights has an
            // entry for its id, whatever rights that entry holds.
            List<Modele> list = new List<Modele>();
            for (int i = 0; i < result.Count; i++)
            {

                if (this.Session.User.Privilege >= UserPrivilege.ADMIN)
                {
                    list.Add(result[i]);
                }
                else
                {
                    Rights right;
                    if (this.Session.User.ModeleTotalRights.TryGetValue(result[i].Id, out right))
                    {
                        list.Add(result[i]);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Wraps each model in an Item element under a single List root and returns the buffered
        /// XML as a string.
        /// </summary>
        private string ToXml(List<Modele> AList)
        {
            System.IO.MemoryStream lDataStream;

            // Preparation du flux de donnes de reponses 
            using (XmlWriter xmlWriter = XmlUtils.GetNewWriter(out lDataStream))
            {
                xmlWriter.WriteStartElement("List");

                // Parcours de la liste d'elements
                for (int i = 0; i < AList.Count; i++)
                {
                    xmlWriter.WriteStartElement("Item");

                    AList[i].ToXml(xmlWriter);

                    xmlWriter.WriteFullEndElement();
                }

                xmlWriter.WriteFullEndElement();
                xmlWriter.Close();

                return StringUtils.StreamToString(lDataStream);
            }
        }

        /// <summary>
        /// Params is assigned before GetModels runs because the query reads it. The XML is built
        /// after the commit, from objects already in memory.
        /// </summary>
        public override string Execute(string AParams)
        {
            Params = ParseParams(AParams);
            if (Params == null)
                throw new EGtInvalidParams();

            int n;
            DB db = GetCalConnection();
            try
            {
                db.BeginTransaction();

                var list = GetModels(db, Params, out n);

                db.CommitTransaction();

                string dataString = ToXml(list);
                // The response carries the pre-filter count n together with the filtered list.
                return BuildResponse(GtCommandConsts.S_OK, n.ToString(), dataString);
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
