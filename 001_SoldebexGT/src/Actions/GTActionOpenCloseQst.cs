/*
 * Opens or closes the sent questionnaires of the action's model for one statement date, limited to
 * the diffusion kernel lines the user picked. LoadConfig finds the action's model and name, then
 * builds the statement-date source and a DiffusionKernel from the XML configuration and reads the
 * Close and PastAndFuture flags. Prepare writes the date (when a table supplies it) and the kernel
 * as XML for the user to choose from, and SetExecutionParams reads the date and chosen lines back.
 * Execute finds the campaigns sent on that date and keeps the questionnaires whose diffusion axes
 * match a kept line and pass the rights checks. It then sets their refusal flag and, optionally,
 * their answers' refusal status. LoadConfig must run before Prepare or Execute, which both use the
 * kernel and the date source.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Data.Common;
using System.Data.OleDb;
using System.Xml.Linq;
using Soldebex.GT.Database;

namespace Soldebex.GT.Actions {

    /// <summary>
    /// Permet d'ouvrir ou de fermer des questionnaires envoyé depuis une date d'arrêté
    /// </summary>
    internal class GTActionOpenCloseQst : GTActionWithModel {
		/// <summary>
		/// Built and initialised in LoadConfig. Execute reads its lines and Prepare serialises it
		/// for the user.
		/// </summary>
		protected DiffusionKernel m_Kernel;                     // Noyau de diffusion
        /// <summary>
        /// Prepare and SetExecutionParams test its Table: when it is set, the date is read from the
        /// database instead of from the parameters.
        /// </summary>
        protected SourceDateArrete m_SourceDateArrete;          // Source de la date d'arrêté (table + colonne)        
        /// <summary>
        /// True writes 1 into QSNT_REFUSREPONSE and 2 into QANS_REFUSSTATUS. False writes 0 into
        /// both.
        /// </summary>
        protected bool m_close;                                 // Fermeture (oui/non)
        /// <summary>
        /// Only when true does Execute also update the answers of the matched questionnaires.
        /// </summary>
        protected bool m_PastAndFuture;                         // Fermeture passées et futures (oui/non)
        /// <summary>
        /// Filled by SetExecutionParams from the Kernel element. Membership relies on AxesValues
        /// equality.
        /// </summary>
        protected HashSet<AxesValues> m_SelectedValues;        // Ligne sélectionnées dans le kernel de diffusion (null -> pas de filtre)

        /// <summary>
        /// Constructeur.
        /// </summary>
        /// <param name="calParams">Paramètres de connexion à la base de données principale.</param>
        /// <param name="cliParams">Paramètres de connexion à la base de données client.</param>
        /// <param name="AId">Identifiant de l'action à exécuter.</param>
        public GTActionOpenCloseQst(DB.DBParams calParams, DB.DBParams cliParams, long AId)
        : base(calParams, cliParams, AId) {
        }

        /// <summary>
        /// Retourne le mot de 32 bits répresentant les droits nécessaires pour exécuter l'action.
        /// </summary>
        /// <returns>Valeur correspondant au bit GtCommandConsts.BIT_CLOSE_QST</returns>
        public override int ActionBit() { return GtCommandConsts.BIT_CLOSE_QST; }

        /// <summary>
        /// Retourne le type de l'action.
        /// </summary>
        /// <returns>Valeur correspondant au type d'action d'ouverture/fermeture de questionnaires</returns>
        public override int ActionType() { return ACT_OPEN_CLOSE_QST; }

        /// <summary>
        /// Charge la configuration de l'action spécifique en provenance de la base de données. Appelle ensuite la méthode LoadConfig
        /// standard qui s'occupe de charger les combos par défaut de l'action.
        /// </summary>
        /// <param name="AId">Identifiant de l'action en guestion</param>
        /// <param name="AConfig">Flux décrivant la configuration spécifique de l'action sous le forme d'un document XML.</param>
        public override void LoadConfig(long AId, byte[] AConfig) {
            // Reads MDL_ID and ACT_NAME for AId, throws EGtCalDataNotFound when no row exists,
            // then delegates to the overload taking name, model id and configuration.
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "GActionOpenCloseQst start LoadConfig");
            string actName; long mdlId;
            using (DBCommand cmd = dbCal.CreateCommand(String.Format("SELECT MDL_ID, ACT_NAME FROM {0} WHERE ACT_ID={1}",
                dbCal.GTTableName(GTDBConsts.GTTable.Action), AId))) {
                using (DbDataReader dbrActions = cmd.ExecuteReader()) {
                    if (!dbrActions.Read())
                        throw new EGtCalDataNotFound("Not action with Id = {0}", AId);
                    // Convert.ToInt64 accepts whichever numeric type the provider returns for
                    // MDL_ID.
                    mdlId = Convert.ToInt64(dbrActions.GetValue(0));
                    actName = dbrActions.GetString(1);
                }
            }
            // m_Id is assigned before delegating, so it is already set while the configuration
            // loads.
            m_Id = AId;
            LoadConfig(actName, mdlId, AConfig);
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "GActionOpenCloseQst end LoadConfig");
        }
        public override void LoadConfig(String name, long mdlId, XElement rootNode) {
            // The base loading runs first, and the kernel built below is given its Model.
            base.LoadConfig(name, mdlId, rootNode);
            // A new source is created even when the DateArrete element is absent, so
            // m_SourceDateArrete is never null after loading.
            m_SourceDateArrete = new SourceDateArrete();
            XElement nodeDateArrete = rootNode.Element("DateArrete");
            if (nodeDateArrete != null)
                m_SourceDateArrete.LoadFromXml(nodeDateArrete, dbCli, true);
            // The address book and the relation-affectation are both read from the same root node
            // against the client database. Init is called before any use of the kernel.
            m_Kernel = new DiffusionKernel(dbCli, new Actions.AddressBook(dbCli, rootNode),
                new RelationAffectation(dbCli, rootNode), Model);
            m_Kernel.Init();
            // Both flags come from child elements of the configuration root.
            m_close = XmlUtils.ReadXmlEltBool(rootNode, "Close");
            m_PastAndFuture = XmlUtils.ReadXmlEltBool(rootNode, "PastAndFuture");
        }
        public override void Execute(String ATmpLocation, String AAddParams, DateTime startTime) {
            AddStartToLog();
            try {
                // Must run first: it sets m_DateArrete and m_SelectedValues, which the steps below
                // read.
                SetExecutionParams(AAddParams);
                UpdateStatusDateArrete();
                // With a session the kernel lines are computed for that user and the action bit;
                // without one, for no user.
                if (Session != null)
                    m_Kernel.GetKernelLinesAndSQL(dbCal, Session.User, ActionBit());
                else
                    m_Kernel.GetKernelLinesAndSQL(dbCal, null, ActionBit());
                // Holds each kept line projected on its diffusion axes, the same projection
                // applied to every questionnaire's KV values further down, so the two can be
                // compared.
                List<AxesValues> filtredKernel = new List<AxesValues>();
                for (int i = 0; i < m_Kernel.Lines.Count; i++) {
                    AxesValues line = m_Kernel.LineToAxesValues(i, true);
                    // A null selection keeps every line; otherwise only lines present in the
                    // selected set are kept.
                    if ((m_SelectedValues == null) || m_SelectedValues.Contains(line))
                        filtredKernel.Add(line.GetSortedByUsage(ColumnUsage.cuAxeDiffusion));
                }
                // The date goes in as a parameter rather than being formatted into the SQL text,
                // and only its date part is compared.
                string dateArreteParam = dbCal.SQLMakeParam("CSNT_DATEARRETE");
                List<long> campaignIds = new List<long>();
                using (var cmd = dbCal.CreateCommand(String.Format("SELECT CSNT_ID FROM {0} WHERE MDL_ID = {1} AND CSNT_DATEARRETE = {2}",
                    dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent), Model.Id, dateArreteParam))) {
                    cmd.AddParameter(dateArreteParam, m_DateArrete.Date);
                    using (DbDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            campaignIds.Add(Convert.ToInt64(reader.GetValue(0)));
                        }
                        // Throws EGtAction before any update when the model has no campaign sent
                        // on that date.
                        if (campaignIds.Count == 0)
                            throw new EGtAction("No campaign for the Model {0} and statment date {1}",
                                Model.Name, m_DateArrete);
                    }
                }
				List<long> qstId = new List<long>();
                // The campaign ids are joined with commas into the IN clause, e.g. ids 12 and 15
                // give "IN (12,15)". The check above guarantees the list is not empty.
                using (DBCommand cmd = dbCal.CreateCommand(String.Format("SELECT Q.QSNT_ID, C.MDL_ID, Q.QSNT_KV_AXES_VALUES " +
                    "FROM {0} Q INNER JOIN {1} C ON C.CSNT_ID = Q.CSNT_ID WHERE C.CSNT_ID IN ({2})",
                    dbCal.GTTableName(GTDBConsts.GTTable.QstSent), dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent),
                    String.Join(",", campaignIds.ConvertAll<String>(delegate(long i) { return i.ToString(); }))))) {
                    using (DbDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            long qstsId = Convert.ToInt64(reader.GetValue(0));
                            long mId = Convert.ToInt64(reader.GetValue(1));
                            // With a session, the questionnaire's model must grant the action bit.
                            // This runs before the kernel match, so a failing row aborts the loop
                            // even when it would have been skipped.
                            if (Session != null)
                                CheckRights(mId, ActionBit());
                            AxesValues kv = AxesValues.GetNewFromXml((byte[])reader.GetValue(2));
                            // Column order is normalised before projecting on diffusion axes, so
                            // Contains compares values built the same way as the kernel lines.
                            kv.SortByColumnNames(true);
                            // Questionnaires that match no kept kernel line are skipped. Contains
                            // is a linear scan of the list for each row.
                            if (!filtredKernel.Contains(kv.GetSortedByUsage(ColumnUsage.cuAxeDiffusion)))
                                continue;
                            // Without a session, as in the kernel calls above, no user filter applies.
                            ItemFilter filter = (Session != null) ? Session.User.GetFilterForModelAndBit(dbCal, mId, ActionBit()) : null;
                            // When a filter exists, the questionnaire's KV values are checked
                            // against it for this user before its id is kept.
                            if (filter != null)
                                filter.CheckRightsForKVValues(dbCli, Session.User.Identifier, kv);
                            qstId.Add(qstsId);
                        }
                    }
                }
                // When nothing matched, no update runs and no error is raised.
                if (qstId.Count > 0) {
                    String idList = String.Join(",", qstId.ConvertAll<String>(delegate(long i) { return i.ToString(); }));
                    // Every matched questionnaire gets the same flag, with the ids written into
                    // the SQL text.
                    using (DBCommand cmdQ = dbCal.CreateCommand(String.Format("UPDATE {0} SET QSNT_REFUSREPONSE = {1} WHERE QSNT_ID IN ({2})",
                        dbCal.GTTableName(GTDBConsts.GTTable.QstSent), m_close ? 1 : 0, idList))) {
                        cmdQ.ExecuteNonQuery();
                    }
                    if (m_PastAndFuture) {
                        // The subquery selects the answers belonging to the same questionnaire
                        // ids, and their status is set to 2 when closing or 0 when opening.
                        using (DBCommand cmdA = dbCal.CreateCommand(String.Format("UPDATE {0} SET QANS_REFUSSTATUS = {1} " +
                            "WHERE QANS_ID IN (SELECT A.QANS_ID FROM {0} A WHERE A.QSNT_ID IN ({2}))",
                            dbCal.GTTableName(GTDBConsts.GTTable.Answer), m_close ? 2 : 0, idList))) {
                            cmdA.ExecuteNonQuery();
                        }
                    }
                }
            } finally {
                dbCal.RollbackTransaction();
                AddEndToLog();
            }
        }
        /// <summary>
        /// Génère un flux correspondant aux paramètres d'exécution de l'action mais sans toutefois exécuter l'action.
        /// </summary>
        /// <param name="AParams"></param>
        /// <returns></returns>
        public override string Prepare(string AParams) {
            // Wraps the XML written by the writer overload in a root element and returns it as a
            // string.
            MemoryStream outputStream;
            using (XmlWriter writer = XmlUtils.GetNewWriter(out outputStream, false)) {
                writer.WriteStartElement("root");
                Prepare(AParams, writer);
                writer.WriteFullEndElement();
                writer.Close();
                return StringUtils.StreamToString(outputStream);
            }
        }
        public override void Prepare(String AParams, XmlWriter AWriter) {
            m_Kernel.RelAff.CheckKey();
            // The date is written only when a table supplies it. Otherwise the caller must send a
            // DateArrete element, or SetExecutionParams throws EGtInvalidParams.
            if (m_SourceDateArrete.Table != null) {
                m_DateArrete = m_SourceDateArrete.ReadDateArrete();
                XmlUtils.WriteStringToXml(AWriter, "DateArrete", ConvertUtils.ToDateArreteFmt(m_DateArrete, false));
            }
            // The kernel is serialised with the session user's rights when there is a session, and
            // with no user otherwise.
            if (Session != null)
                m_Kernel.ToXml(AWriter, dbCal, Session.User, ActionBit(), true);
            else
                m_Kernel.ToXml(AWriter, dbCal, null, ActionBit(), true);
        }
        /// <summary>
        /// Détermine les paramètres d'exécution de l'action
        /// </summary>
        /// <param name="AString">Flux XML contenant les paramètres, demandés à l'utilisateur.</param>
        protected override void SetExecutionParams(String AString) {
            // The parameter string is encoded as UTF-8 and parsed as one XML element.
            using (XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AString)))) {
                XElement elt = XElement.Load(reader);
                // A table-backed date takes precedence over any DateArrete value in the
                // parameters.
                if (m_SourceDateArrete.Table != null) {
                    m_DateArrete = m_SourceDateArrete.ReadDateArrete();
                } else if (!XmlUtils.TryReadXmlEltDate(elt, "DateArrete", out m_DateArrete)) {
                    throw new EGtInvalidParams("Missing or invalid statement date");
                }
                // Drops the time of day so the date matches the date-only comparison in Execute.
                m_DateArrete = m_DateArrete.Date;
                XElement xKernel = elt.Element("Kernel");
                // Without a Kernel element the selection is null, and Execute then keeps every
                // kernel line.
                if (xKernel != null)
                    m_SelectedValues = GetSelectedAxesValues(xKernel);
                else
                    m_SelectedValues = null;
            }
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "setExecParam statement date : {0}", m_DateArrete.ToString());
        }
        private void CheckRights(long AModelId, int ABit) {
            // Users at DEVELOPER privilege or above skip the check. Others need rights for the
            // model with the given bit set, or EGtCommandInsufficientRights is thrown.
            if (Session.User.Privilege < UserPrivilege.DEVELOPER) {
                Rights rightsForModel = Session.User.GetTotalRightsForModel(AModelId);
                if (rightsForModel == null) throw new EGtCommandInsufficientRights();
                if (!rightsForModel[ABit])
                    throw new EGtCommandInsufficientRights();
            }
        }
        /// <summary>
        /// Returns an empty Action element as UTF-8 bytes.
        /// </summary>
        public static byte[] EmptyConfig() {
            MemoryStream outputStream;
            using (XmlWriter writer = XmlUtils.GetNewWriter(out outputStream, false)) {
                writer.WriteStartElement("Action");
                writer.WriteFullEndElement();
                writer.Close();
                return System.Text.Encoding.UTF8.GetBytes(StringUtils.StreamToString(outputStream));
            }
        }
        public SourceDateArrete StatmentDateSrc { get { return m_SourceDateArrete; } }
        public DiffusionKernel Kernel { get { return m_Kernel; } }
    }
}
