/*
 * Lists projects as XML one page at a time, each with counts of its publications, models and
 * actions. Execute checks rights through the overridable DoCheckRights, parses an offset and a
 * count, and calls the overridable GetProjects. The base version returns the page unfiltered; the
 * filtered overload also drops projects where the user holds rights on none of the models. ToXml
 * then writes each project, description included, as an Item under List, all inside one
 * transaction on the connection from GetCalConnection, which is disconnected on every exit.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{

    class GtCommandListProjects : GtCommand
    {

        /// <summary>
        /// Paging request: the number of rows to skip and the number of rows to return.
        /// </summary>
        protected class CmdParams
        {
            public int Offset;
            public int Count;
        }

        /// <summary>
        /// After the session part is removed, this needs exactly two tab-separated ints, offset
        /// then count. For example, 20, tab, 10 gives Offset 20 and Count 10, while a single field
        /// or a non-number returns null.
        /// </summary>
        protected CmdParams ParseParams(string AParams)
        {
            CmdParams result = new CmdParams();
            string[] lParams = RemoveSession(AParams).Split('\t');

            if (lParams.Length != 2)
                return null;

            if (!Int32.TryParse(lParams[0], out result.Offset))
                return null;

            if (!Int32.TryParse(lParams[1], out result.Count))
                return null;

            return result;
        }


        /// <summary>
        /// The default listing, without the per-user project filter; GtCommandListMyProjects
        /// overrides it to pass true.
        /// </summary>
        virtual protected List<Project> GetProjects(DB ADB, CmdParams AParams, out int n) {
            return GetProjects(ADB, AParams, /*filter=*/false, out n);
        }

        /// <summary>
        /// Counts the whole result, fetches the requested page ordered by project id descending
        /// and, when filter is true, keeps only the projects the user can reach through a model. n
        /// is the SQL count taken before paging and before the filter.
        /// </summary>
        protected List<Project> GetProjects(DB ADB, CmdParams AParams, bool filter, out int n)
        {
            List<Project> result = new List<Project>();
            String SQLOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "P", "PJT_ID", DB.OrderDirection.Desc));

            String  selectColls;

            // The reader takes these columns by position: 0 to 4 from the project table, then 5 to
            // 7 for the three counts. This order must therefore match the indexes used below.
            selectColls = "P.PJT_ID, P.PJT_NAME, P.PJT_DESC, P.PJT_IMAGE_INDEX, P.PJT_IMAGE";
            selectColls += ", C.NB_CST";
            selectColls += ", M.NB_MDL";
            selectColls += ", A.NB_ACT";


            // Each count is a left-joined subquery restricted by GetSQLModelFilter on alias M, so
            // a project without matching rows gets null there. C counts the distinct model,
            // date-arrete and restitution groups of CampagneSent per project; one model sent for
            // two date-arretes with one restitution each gives 2. M counts models, and A counts
            // distinct model and action pairs.
            String SQLCommand =
                String.Format(
                    "SELECT   " + selectColls +
                      " FROM {0} P " +
                      "LEFT JOIN (SELECT COUNT(*) AS NB_CST, PJT_ID FROM " +
                      " ( SELECT M.MDL_ID, COUNT(C.CSNT_ID) AS \"NBLAUNCH\", M.PJT_ID " +
                      " FROM {1} M INNER JOIN {2} C ON C.MDL_ID = M.MDL_ID " + GetSQLModelFilter(ADB, "M", false, true) +
                      " GROUP BY M.PJT_ID, M.MDL_ID, C.CSNT_DATEARRETE, C.CSNT_RESTITUTION " +
                      " ) S GROUP BY S.PJT_ID " +
                      " ) C ON C.PJT_ID = P.PJT_ID " +
                      "LEFT JOIN ( SELECT COUNT(M.MDL_ID) AS NB_MDL, M.PJT_ID FROM {3} M " + GetSQLModelFilter(ADB, "M", false, true) + " GROUP BY M.PJT_ID " +
                      " ) M ON M.PJT_ID = P.PJT_ID " +
                      "LEFT JOIN (SELECT COUNT(*) AS NB_ACT, PJT_ID FROM " +
                      " ( SELECT M.MDL_ID, COUNT(A.ACT_ID) AS \"NB_ACT\", M.PJT_ID " +
                      " FROM {4} M INNER JOIN {5} A ON A.MDL_ID = M.MDL_ID " + GetSQLModelFilter(ADB, "M", false, true) +
                      " GROUP BY M.PJT_ID, M.MDL_ID, A.ACT_ID " +
                      " ) S GROUP BY S.PJT_ID " +
                      " ) A ON A.PJT_ID = P.PJT_ID ",
                    ADB.GTTableName(GTDBConsts.GTTable.Project),ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                      ADB.GTTableName(GTDBConsts.GTTable.Modele),ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.Action));
                      



            // Calcul du nombre total d'elements
            string SQLCommandCount = DB.SQLTransformToCount(SQLCommand);
            // The count runs on the full query, before any paging is applied.
            using (DBCommand dbCommandCount = ADB.CreateCommand(SQLCommandCount))
            {
                n = Convert.ToInt32(dbCommandCount.ExecuteScalar());
            }

            // fonction "pagination" de la liste
            SQLCommand = ADB.SQLAddOrderByAndLimit(SQLCommand, SQLOrderBy, AParams.Offset, AParams.Count);

            using (DBCommand dbCommand = ADB.CreateCommand(SQLCommand))
            {
                using (System.Data.Common.DbDataReader dr = dbCommand.ExecuteReader())
                {

                    //  |0| P.PJT_ID, |1| P.PJT_NAME, |2| P.PJT_DESC, |3| P.PJT_IMAGE_INDEX, |4| P.PJT_IMAGE
                    while (dr.Read())
                    {
                        Project proj = new Project();

                        proj.Id = Convert.ToInt64(dr.GetValue(0));
                        proj.Name = dr.GetString(1);

                         // ImageIndex is converted without a null check, unlike the description,
                         // the image and the three counts.
                         proj.ImageIndex = Convert.ToInt32(dr.GetValue(3));

                        // Nullable columns are handled one by one: DBNull gives an empty
                        // description, a null image, and 0 for each count.
                        object o = null;
                        o = dr.GetValue(2);
                        if (o != null && !Convert.IsDBNull(o))
                        {
                            proj.Description = Convert.ToString(o);
                        }
                        else
                        {
                            proj.Description = string.Empty;
                        }

                        o = dr.GetValue(4);
                        if (o != null && !Convert.IsDBNull(o))
                        {
                            proj.ImageBlob = (byte[])o;
                        }
                        else
                        {
                            proj.ImageBlob = null;
                        }

                        // Column 5 is NB_CST, exposed as the publication count; column 6 is NB_MDL
                        // and column 7 is NB_ACT.
                        o = dr.GetValue(5);
                        if (o != null && !Convert.IsDBNull(o))
                        {
                            proj.NbPublications = Convert.ToInt32(o);
                        }
                        else
                        {
                            proj.NbPublications = 0;
                        }

                        o = dr.GetValue(6);
                        if (o != null && !Convert.IsDBNull(o))
                        {
                            proj.NbTemplates = Convert.ToInt32(o);
                        }
                        else
                        {
                            proj.NbTemplates = 0;
                        }

                        o = dr.GetValue(7);
                        if (o != null && !Convert.IsDBNull(o))
                        {
                            proj.NbActions = Convert.ToInt32(o);
                        }
                        else
                        {
                            proj.NbActions = 0; 
                        }


                        result.Add(proj);
                    }

                }
            }

            // Callers without the filter get the page exactly as read.
            if (!filter)  return result;

            // étape supplémentaire : 
            // vérifier que chaque projet a au moins un modèle de type action ou publication accessible en lecture autorisé pour l'utilisateur connecte
            // si oui, projet ajouté à la liste sinon on n’ajoute pas le projet à la liste

            List<Project> list = new List<Project>();
            for (int i = 0; i < result.Count; i++)
            {
                // This runs one extra query per project on the page, for admins as well.
                List< long > modeleIds = GetModels(ADB, result[i].Id);

                    // Admins keep every project. Others keep a project at its first model id that
                    // has an entry in ModeleTotalRights, and bit 0 of that entry becomes
                    // ManagerRights. A project with no such model is dropped, and for admins
                    // ManagerRights is not set here.
                    if (this.Session.User.Privilege >= UserPrivilege.ADMIN)
                    {
                        list.Add(result[i]);
                    }
                    else
                    {
                        for (int j = 0; j < modeleIds.Count; ++j)
                        {
                            Rights right;
                            if (this.Session.User.ModeleTotalRights.TryGetValue(modeleIds[j], out right))
                            {
                                // Edit modele (right bit0)
                                 result[i].ManagerRights = right[0];
                                list.Add(result[i]);
                                break;
                            }
                        }
                    }
              }

            return list;
        }

        /// <summary>
        /// Returns all model ids of the project, without GetSQLModelFilter or any rights check.
        /// </summary>
        private List<Int64> GetModels(DB ADB, Int64 Id)
        {
            List<Int64> result = new List<Int64>();
               String SQLCommand =
                    String.Format(
                      "SELECT M.MDL_ID " +
                        "FROM {0} M " +
                      "WHERE M.PJT_ID = {1}",
                        ADB.GTTableName(GTDBConsts.GTTable.Modele), 
                        Id);

                using (DBCommand dbCommand = ADB.CreateCommand(SQLCommand))
                {
                    using (System.Data.Common.DbDataReader dr = dbCommand.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            result.Add(Convert.ToInt64(dr.GetValue(0)));
                        }
                    }
                }

                return result;
        }


        /// <summary>
        /// Each project is written with its description, and the string is read from the buffer
        /// after the writer has been closed.
        /// </summary>
        private string ToXml(List<Project> AList)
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

                    AList[i].ToXml(xmlWriter, /*withDescription=*/true);

                    xmlWriter.WriteFullEndElement();
                }

                xmlWriter.WriteFullEndElement();
                xmlWriter.Close();

                return StringUtils.StreamToString(lDataStream);
            }
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_LIST_PROJECTS;
        }

        /// <summary>
        /// Performs the default rights check on this command's bit; GtCommandListMyProjects
        /// overrides it with an empty body.
        /// </summary>
        virtual protected void DoCheckRights() {
            CheckRights(GetCommandBit());
        }

        public override string Execute(string AParams)
        {

            // Rights are checked before the parameters are parsed and before any connection is
            // opened.
            DoCheckRights();

            CmdParams Params = ParseParams(AParams);
            if (Params == null)
                throw new EGtInvalidParams();

            int n;
            DB db = GetCalConnection();
            try
            {
                db.BeginTransaction();

                var list = GetProjects(db, Params, out n);

                db.CommitTransaction();

                string dataString = ToXml(list);
                // Responds with the SQL count n and the XML of the returned projects.
                return BuildResponse(GtCommandConsts.S_OK,n.ToString(), dataString);
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
