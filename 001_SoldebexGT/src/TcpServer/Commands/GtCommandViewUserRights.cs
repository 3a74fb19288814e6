/*
 * Gives an administrator a user's group memberships per model. Execute reads all groups, all
 * models and the user's model-to-groups map in one transaction. ToXml writes them as a root
 * holding the model list, the group list, and a UserRights section. That section has one Model
 * element per model id, each containing one Group element per group id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands {
    internal class GtCommandViewUserRights : GtCommand {

        /// <summary>
        /// Maps each model id to the user's group ids in it. For example, rows (3,10), (3,11),
        /// (7,10) give {3:[10,11], 7:[10]}. DISTINCT removes duplicate pairs, and a user with no
        /// rows gets an empty map.
        /// </summary>
        private Dictionary<long, List<long>> GetGroupsForUser(DB ADB, long AUId) {
            string sqlCmd = string.Format("SELECT DISTINCT L.MDL_ID, L.GRP_ID FROM {0} L "
                + "WHERE L.USR_ID = {1} "
                + "ORDER BY L.MDL_ID",
                ADB.GTTableName(GTDBConsts.GTTable.LMGU), AUId);
            Dictionary<long, List<long>> rights = new Dictionary<long,List<long>>();
            using (var cmd = ADB.CreateCommand(sqlCmd)) {
                using (var dr = cmd.ExecuteReader()) {
                    while (dr.Read()) {
                        long modelId = Convert.ToInt64(dr.GetValue(0));
                        long groupId = Convert.ToInt64(dr.GetValue(1));
                        List<long> groupIds;
                        // The first group seen for a model creates its list; later groups are
                        // appended to that list.
                        if (!rights.TryGetValue(modelId, out groupIds)) {
                            groupIds = new List<long>();
                            groupIds.Add(groupId);
                            rights.Add(modelId, groupIds);
                        }
                        else {
                            groupIds.Add(groupId);
                        }
                    }
                    return rights;
                }
            }
        }

        /// <summary>
        /// Returns the serialized string; the writer is closed before output is read so nothing
        /// buffered is lost.
        /// </summary>
        private string ToXml(List<SmallModel> AModels,
            List<Group> AGroups,
            Dictionary<long, List<long>> ADic) {

            MemoryStream output;
            using (XmlWriter xw = XmlUtils.GetNewWriter(out output)) {
                xw.WriteStartElement("root");
                SmallModel.SaveListToXml(xw, AModels);
                Group.SaveListToXml(xw, AGroups);
                xw.WriteStartElement("UserRights");
                foreach (KeyValuePair<long, List<long>> kvp in ADic) {
                    xw.WriteStartElement("Model");
                    xw.WriteAttributeString("MId", kvp.Key.ToString());
                    foreach (long gId in kvp.Value) {
                        xw.WriteStartElement("Group");
                        xw.WriteAttributeString("GId", gId.ToString());
                        xw.WriteFullEndElement();
                    }
                    xw.WriteFullEndElement();
                }
                xw.WriteFullEndElement();
                xw.WriteFullEndElement();
                xw.Close();
                return StringUtils.StreamToString(output);
            }
        }

        public override string Execute(string AParams) {
            // Privileges below ADMIN are refused before any connection is opened.
            if (Session.User.Privilege < UserPrivilege.ADMIN) {
                throw new EGtCommandInsufficientRights();
            }
            DB calDb = GetCalConnection();
            try {
                long uId;
                // A non-numeric id is rejected after the connection opens, and the finally block
                // still disconnects.
                if (!Int64.TryParse(RemoveSession(AParams), out uId)) {
                    throw new EGtInvalidParams();
                }
                
                // The three reads run in one transaction, which is committed before the XML is
                // built.
                calDb.BeginTransaction();

                List<Group> allGroups = Group.GetGroupsFromDB(calDb, false);
                List<SmallModel> allModels = SmallModel.GetModelList(calDb);
                Dictionary<long, List<long>> allRights = GetGroupsForUser(calDb, uId);

                calDb.CommitTransaction();

                return BuildResponse("OK", ToXml(allModels, allGroups, allRights));
            }
            finally {
                calDb.Disconnect();
            }
        }
    }

}
