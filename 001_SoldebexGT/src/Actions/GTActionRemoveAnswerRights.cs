/*
 * Removes users listed by e-mail in a configured client table from the replier group of the
 * action's model. LoadConfig reads the table and column names from the UserRemoveAnswerRight
 * element, and throws when that element is absent. Execute does nothing beyond logging when no
 * table is configured. Otherwise RemoveAnswerRights reads each e-mail, resolves the user, and
 * deletes the link rows tying that user, the model and the replier group. Users above replier
 * privilege are left unchanged and reported together in one exception after the loop. No execution
 * parameters are read or prepared.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Soldebex.GT.Database;

namespace Soldebex.GT.Actions
{
    /// <summary>
    /// Holds the table and column names read from XML. Both are empty strings when their elements
    /// are absent.
    /// </summary>
    internal struct UserRemoveAnswerRightConfig
    {
        /// <summary>
        /// table avec les emails dont les droits doivent etre retirés
        /// </summary>
        public string m_sourceTable;
        public string m_emailCol;

        /// <summary>
        /// Only the table name is tested; an empty column name still counts as configured.
        /// </summary>
        public bool isEmpty()
        {
            return string.IsNullOrEmpty(m_sourceTable);
        }

        public void fromXml(XElement rootNode)
        {
            m_sourceTable = XmlUtils.ReadXmlEltStr(rootNode, "Table", string.Empty);
            m_emailCol = XmlUtils.ReadXmlEltStr(rootNode, "EMail", string.Empty);
        }
    }

    /// <summary>
    /// Cette action permet de retirer aux utilisateurs le droit de saisir des réponses.
    /// Exemple d'utilisation: à la fin d'une phase de saisie, des jeux de parties communes de reponses peuvent etre dumpées
    /// on peut avec cette action retirer aux utilisateurs le droit de saisir de nouvelle reponses.
    /// </summary>
    internal class GTActionRemoveAnswerRights : GTActionWithModel
    {
        /// <summary>
        /// Stays at its default until LoadConfig runs. isEmpty is true for a null table name as
        /// well.
        /// </summary>
        private UserRemoveAnswerRightConfig m_userRemoveAnswerRightConfig;

        public GTActionRemoveAnswerRights(DB.DBParams calParams, DB.DBParams cliParams, long AId)
                    : base(calParams, cliParams, AId) { }

        public override int ActionBit()
        {
            return GtCommandConsts.BIT_EXECUTE_ACTION_REMOVE_ANSWER_RIGHTS;
        }

        public override int ActionType() { return ACT_REMOVE_ANS_RIGHTS; }

        /// <summary>
        /// retrait des droits de saisie de réponses
        /// </summary>
        /// <param name="ATmpLocation"></param>
        /// <param name="AAddParams"></param>
        /// <param name="startTime"></param>
        public override void Execute(string ATmpLocation, string AAddParams, DateTime startTime)
        {
            AddStartToLog();
            try
            {
                // With no table configured, the action only writes its start and end log entries.
                if (!m_userRemoveAnswerRightConfig.isEmpty())
                    RemoveAnswerRights();
            }
            finally
            {
                AddEndToLog();
            }
        }

        /// <summary>
        /// Looks up the model and name for AId, throws EGtCalDataNotFound when the action is
        /// missing, then delegates to the overload taking name, model id and configuration.
        /// </summary>
        public override void LoadConfig(long AId, byte[] AConfig)
        {
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "GTActionCreateMassUser start LoadConfig");
            string actName; long mdlId;
            using (DBCommand cmd = dbCal.CreateCommand(string.Format("SELECT MDL_ID, ACT_NAME FROM {0} WHERE ACT_ID={1}",
                dbCal.GTTableName(GTDBConsts.GTTable.Action), AId)))
            using (DbDataReader dbrActions = cmd.ExecuteReader())
            {
                if (!dbrActions.Read())
                    throw new EGtCalDataNotFound("Not action with Id = {0}", AId);
                mdlId = Convert.ToInt64(dbrActions.GetValue(0));
                actName = dbrActions.GetString(1);
            }
            m_Id = AId;
            LoadConfig(actName, mdlId, AConfig);
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "GTActionCreateMassUser end LoadConfig");
        }

        public override void LoadConfig(string name, long mdlId, XElement rootNode)
        {
            base.LoadConfig(name, mdlId, rootNode);

            // A missing element throws EGtActionInvalidConfig. A present element with no Table
            // child still loads, and isEmpty then reports true.
            XElement nodec = rootNode.Element("UserRemoveAnswerRight");
            if (nodec != null)
            {
                m_userRemoveAnswerRightConfig.fromXml(nodec);
            }
            else
            {
                throw new EGtActionInvalidConfig("Invalid configuration");
            }
        }

        /// <summary>
        /// Génère un flux correspondant aux paramètres d'exécution de l'action mais sans toutefois exécuter l'action.
        /// </summary>
        /// <param name="AParams"></param>
        /// <returns></returns>
        public override string Prepare(string AParams)
        {
            // Returns an empty root element, since the writer overload writes nothing.
            MemoryStream outputStream;
            using (XmlWriter writer = XmlUtils.GetNewWriter(out outputStream, false))
            {
                writer.WriteStartElement("root");
                Prepare(AParams, writer);
                writer.WriteFullEndElement();
                writer.Close();
                return StringUtils.StreamToString(outputStream);
            }
        }

        public override void Prepare(String AParams, XmlWriter AWriter){ }
        protected override void SetExecutionParams(String AString) { }

        /// <summary>
        /// retire les droits de saisies de réponses aux utilisateurs contenus dans la table
        /// </summary>
        private void RemoveAnswerRights()
        {
            // Collects one line per user who could not be processed, for the exception thrown
            // after the loop.
            string cumulErr = "";
            // Both names are wrapped in double quotes with any embedded quote doubled, so each is
            // read as one quoted identifier: a column a"b becomes "a""b". A null name becomes an
            // empty one.
            string query = String.Format("SELECT \"{0}\" FROM \"{1}\""
                , (m_userRemoveAnswerRightConfig.m_emailCol ?? string.Empty).Replace("\"", "\"\"")
                , (m_userRemoveAnswerRightConfig.m_sourceTable ?? string.Empty).Replace("\"", "\"\""));

            // The replier group id is resolved once, before reading the e-mails.
            long repId = User.GrpIdFromPrivilege(dbCal, UserPrivilege.REPLIER);

            // E-mails are read from the client database, while users and deletions go through the
            // calendar database.
            using (DBCommand cmd = dbCli.CreateCommand(query))
            using (DbDataReader dbr = cmd.ExecuteReader())
            {
                while (dbr.Read())
                {
                    // NULL and empty e-mails are skipped without an error.
                    if (!dbr.IsDBNull(0))
                    {
                        string email = dbr.GetString(0);
                        if (!string.IsNullOrEmpty(email))
                        {
                            long userId = User.GetUserIdFromEmail(dbCal, email);
                            // E-mails that resolve to an id of zero or less are skipped without an
                            // error.
                            if (userId > 0)
                            {
                                User usr = User.FromId(dbCal, userId);
                                // Only users at or below REPLIER privilege lose the right.
                                if (usr.Privilege <= UserPrivilege.REPLIER)
                                {
                                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Remove answer rights to Model {0} for User {1}", Model.Id, usr.Id);
                                    // Deletes only the row linking this user to this model through
                                    // the replier group. The ids are formatted into the SQL text.
                                    string query2 = string.Format(" DELETE FROM {0} WHERE USR_ID = {1} AND MDL_ID = {2} AND GRP_ID = {3}",
                                        dbCal.GTTableName(GTDBConsts.GTTable.LMGU), usr.Id, Model.Id, repId);
                                    //on remove via un requete SQL, ainsi
                                    //aucune triggered action du code standard ne sera jouée
                                    using (DBCommand cmd2 = dbCal.CreateCommand(query2))
                                    {
                                        cmd2.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    // Higher-privileged users are left unchanged. The error is
                                    // logged and kept, and processing moves on to the next row.
                                    string err = string.Format("User {0} is not a candidate for answer right removal", usr.Id);
                                    cumulErr += err + "\n";
                                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, err);
                                }
                            }
                        }
                    }
                }
            }

            // After every row is processed, any collected error becomes an
            // EGtActionPartialyExecuted. Deletions already run are not undone here.
            if (cumulErr != "")
                throw new EGtActionPartialyExecuted(cumulErr);
        }
    }
}
