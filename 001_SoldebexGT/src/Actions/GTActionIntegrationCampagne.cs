/*
 * Turns questionnaire answers stored in the campaign database (dbCal) into tabular data and loads
 * it into client tables (dbCli), one configured compartment at a time. LoadFromXml reads the
 * compartments, export mode and attachment settings, and SetExecutionParams reads the statement
 * date and any selected entities. Execute then runs GetKVandValidationAxes before GetCampaignSent,
 * because every answer read later is checked against the KV axes that first call stores. For each
 * compartment, BuildCompartementCsv builds a CSV from every sent campaign, and the results are
 * merged. In last-by-axes mode the merged CSV is filtered to the newest answers, and the result
 * goes to the compartment's integration method. Both transactions are committed only outside
 * diagnostic mode, and saved attachment files are cleaned up according to what ended up in the
 * final CSVs.
 */
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;
using static Soldebex.GT.Logs;
using Soldebex.GT.Processes;
using Soldebex.GT.QstX;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT.Actions
{
    /// <summary>
    /// Integration action bound to a questionnaire model. The configuration fields below are set by
    /// LoadFromXml; the per-run fields (m_QIds, m_KVAxes, m_PjRootDir, m_SavedPJIDs) are set again
    /// at the start of each Execute.
    /// </summary>
    class GTActionIntegrationCampagne : GTActionWithModelQst
    {
        const string XML_ROOT = "Root";
        /// <summary>
        /// Base name for the helper column that carries each answer's sent date. AddColumnToCsv
        /// appends a number to it, so it cannot clash with a real column.
        /// </summary>
        const string SOLDEBEX_COL_DATESENT = "SoldebexDateSentColumn";

        /// <summary>
        /// Kept sorted by CompartmentData.Index at the end of LoadFromXml, so Execute processes
        /// compartments in that order.
        /// </summary>
        List<CompartmentData> m_CompartmentDatas;
        ExportParams m_ExportParams;
        SourceDateArrete m_SourceDateArrete;
        PjParams m_PjParams;

        /// <summary>
        /// QSNT_ID values chosen in the execution parameters. An empty list means no entity filter;
        /// buildQIdSelectionSubQuery then adds nothing to the SQL.
        /// </summary>
        List<long> m_QIds;

        /// <summary>
        /// Reference KV axes, sorted by column name. Every answer's KV values are checked against
        /// this structure, and BuildCompartementCsv indexes answer KV values by position in this
        /// list.
        /// </summary>
        AxesValues m_KVAxes;

        /// <summary>
        /// Folder where attachments are written for the current run. AppendCsvPJToList also uses it
        /// as the prefix that marks a CSV value as a saved attachment path.
        /// </summary>
        string m_PjRootDir;
        /// <summary>
        /// When true, GetAnswersDatas may limit its query to answers received since the last run
        /// with status 2, if its other conditions hold.
        /// </summary>
        bool m_Differental;

        /// <summary>
        /// Saved attachment paths for each (campaign sent, questionnaire or answer, component) key.
        /// When the same answer comes up again, its files are reused instead of being written
        /// twice.
        /// </summary>
        Dictionary<IDQuad, List<string>> m_SavedPJIDs;

        /// <summary>
        /// Export settings read from the ExportParams node. Mode controls whether the last-answer
        /// filter runs, and SoldebexColumns maps each metadata column kind to its CSV header.
        /// </summary>
        class ExportParams
        {
            public ExportMode Mode;
            public IntegrationValidationStatus ValidationStatus;
            public bool UseValidationAxes;
            public bool ExportQstSentWithoutAnswer;
            public readonly List<string> CustomLastReponseAxes = new List<string>();
            public readonly Dictionary<SoldebexColumn, string> SoldebexColumns = new Dictionary<SoldebexColumn, string>();

            /// <summary>
            /// Reads the mode and flags first, because the Axes node is read only when the mode and
            /// the validation-axes flag call for it.
            /// </summary>
            public void LoadFromXml(XElement ANode)
            {
                Mode = (ExportMode)XmlUtils.ReadXmlEltInt32(ANode, "Mode");
                UseValidationAxes = XmlUtils.ReadXmlEltInt32(ANode, "UseValidationAxes") != 0;
                ValidationStatus = (IntegrationValidationStatus)XmlUtils.ReadXmlEltInt32(ANode, "ValidationStatus");
                ExportQstSentWithoutAnswer = XmlUtils.ReadXmlEltInt32(ANode, "ExportQstSentWithoutAnswer") != 0;

                // Cleared before the refill so that loading again does not add to axes left over
                // from an earlier load.
                CustomLastReponseAxes.Clear();
                // Custom axes are used only in last-by-axes mode without validation axes. Empty
                // Axis elements are skipped, so an Axes node holding only blanks gives an empty
                // list.
                if (Mode == ExportMode.emLastByAxes && !UseValidationAxes)
                {
                    var axes = ANode.Element("Axes");
                    foreach (var axe in axes.Elements("Axis"))
                        if (!string.IsNullOrEmpty(axe.Value))
                            CustomLastReponseAxes.Add(axe.Value);
                }
                // In emAll mode there is no last-answer filter, so the validation-axes flag is
                // forced off whatever the XML says.
                if (Mode == ExportMode.emAll)
                    UseValidationAxes = false;

                XElement soldebexColumns = ANode.Element("SoldebexColumns");
                if (soldebexColumns != null)
                {
                    // All defined enum values, used to reject integers that name no SoldebexColumn
                    // member; a plain cast would accept any integer.
                    var allSoldebexColumns = Enum.GetValues(typeof(SoldebexColumn)).Cast<SoldebexColumn>();

                    foreach (var soldebexColumn in soldebexColumns.Elements("SoldebexColumn"))
                    {
                        // Each entry must have a defined type and a non-empty header, and each
                        // type may appear only once. Otherwise an EGtActionInvalidConfig is thrown
                        // and the whole load stops.
                        int typeAsInt = XmlUtils.ReadXmlAttrInt32(soldebexColumn, "Type");
                        SoldebexColumn colType = (SoldebexColumn)typeAsInt;
                        if (!allSoldebexColumns.Contains(colType))
                            throw new EGtActionInvalidConfig("SoldebexColumn type {0} invalid", typeAsInt);
                        if (string.IsNullOrEmpty(soldebexColumn.Value))
                            throw new EGtActionInvalidConfig("Empty SoldebexColumn name");
                        string alreadyName;
                        // A second entry of the same type is an error even if the header is the
                        // same; the message names both headers.
                        if (SoldebexColumns.TryGetValue(colType, out alreadyName))
                            throw new EGtActionInvalidConfig("Duplicate SoldebexColumn: {0}, {1}", alreadyName, soldebexColumn.Value);
                        SoldebexColumns.Add(colType, soldebexColumn.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Settings for the folder where attachment files are saved. It holds a reference to the
        /// owning action so the folder name can use its name and statement date.
        /// </summary>
        class PjParams
        {
            GTActionIntegrationCampagne m_Action;

            string RootPath;
            bool AddDateArreteToPath;
            bool AddActionNameToPath;
            public bool PurgePath;

            public PjParams(GTActionIntegrationCampagne AAction)
            {
                m_Action = AAction;
            }

            /// <summary>
            /// The three flags default to 0 when missing. A RootPath that is set must be absolute;
            /// an empty RootPath is allowed and means the environment's attachment folder is used.
            /// </summary>
            public void LoadFromXml(XElement ANode)
            {
                RootPath = XmlUtils.ReadXmlEltStr(ANode, "RootPath");
                PurgePath = XmlUtils.ReadXmlEltInt32(ANode, "PurgePath", 0) != 0;
                AddDateArreteToPath = XmlUtils.ReadXmlEltInt32(ANode, "AddDateArreteToPath", 0) != 0;
                AddActionNameToPath = XmlUtils.ReadXmlEltInt32(ANode, "AddActionNameToPath", 0) != 0;
                if (!string.IsNullOrEmpty(RootPath))
                    if (!Path.IsPathRooted(RootPath))
                        throw new EGtActionInvalidConfig("Path {0} is relative.", RootPath);
            }

            /// <summary>
            /// Builds the root folder path with a trailing backslash. Example: RootPath "D:\Pj"
            /// with AddActionNameToPath gives "D:\Pj\" plus the cleaned action name plus "\".
            /// AddDateArreteToPath then appends the statement date as yyyy-MM-dd and another
            /// backslash.
            /// </summary>
            public string BuildPjRootDir()
            {
                // An empty string tells Execute to fall back to GTEnvironment.Instance.PJDir.
                if (string.IsNullOrEmpty(RootPath))
                    return "";

                string foldername = StringUtils.EnsureLastChar(RootPath, '\\');
                if (AddActionNameToPath)
                {
                    foldername += IOUtils.GetValidDirName(m_Action.Name) + "\\";
                }

                if (AddDateArreteToPath)
                {
                    foldername += m_Action.DateArrete.ToString("yyyy-MM-dd") + "\\";
                }
                return foldername;
            }
        }

        /// <summary>
        /// Configuration of one compartment: its destination table, the optional intermediate
        /// table, view and key table, the integration method, and how error values in answers are
        /// written.
        /// </summary>
        class CompartmentData
        {
            public DBTable DestTable;
            public DBTable IntermediateTable;
            public DBTable IntermediateView;
            public DBTable KeyTable;
            public Compartment Compartment;
            public IntegrationMethod ImportMethod;

            /// <summary>
            /// Format used by Answer.UnFormatValue for error values. EEFStringOverride is read only
            /// when the format is eefStringOverride.
            /// </summary>
            public ExportErrorFormat EEF;
            public string EEFStringOverride;

            public bool PurgeData;

            /// <summary>
            /// Value of the compartment's idx attribute. It orders processing and has no effect on
            /// table names.
            /// </summary>
            public int Index;
        }

        /// <summary>
        /// One row of source data: either a received answer (AId &gt; 0) or, when
        /// ExportQstSentWithoutAnswer is set, a sent questionnaire with no answer (AId = -1). In
        /// the second case AnsBlob holds the sent questionnaire blob.
        /// </summary>
        class IntAnswerData
        {
            public long QId;
            public long AId;

            public DateTime SentUTC;
            public DateTime RecievedUTC;
            public byte[] AnsBlob;
            public AnswerValidationStatus ValidationStatus;
            public string ValidationComment;
            /// <summary>
            /// MinValue means the database held NULL. AddSoldebexColumns then writes an empty
            /// validation date.
            /// </summary>
            public DateTime ValidationTime = DateTime.MinValue;
            public string Validator;
            public AxesValues KVValues;
            public string Comment;
        }

        /// <summary>
        /// The newest sent date seen for one combination of last-answer axis values, and every CSV
        /// line that carries that exact date.
        /// </summary>
        class DateSentWithLinesIndicies
        {
            public DateTime DateSent;
            public readonly List<int> LinesIdx;

            public DateSentWithLinesIndicies(DateTime ADt, int ALineIdx)
            {
                DateSent = ADt;
                LinesIdx = new List<int>();
                LinesIdx.Add(ALineIdx);
            }
        }

        /// <summary>
        /// One campaign sent for the statement date. Datas holds its rows, BaseQst the
        /// questionnaire it was sent with, and Compartment is set again for each configured
        /// compartment during Execute.
        /// </summary>
        class CampaignSentData
        {
            public long CSntId;
            public DateTime DateExec;
            public List<IntAnswerData> Datas;
            public Compartment Compartment;
            /// <summary>
            /// Questionnaire blob from CSNT_MDL_BLOB. GetCampaignSent sets it to null when the
            /// campaign has no rows, and that null is how such campaigns are then removed.
            /// </summary>
            public byte[] Blob;
            public readonly Questionnaire BaseQst = new Questionnaire();
        }

        /// <summary>
        /// Key for m_SavedPJIDs. Only one of QId and AId is kept, so an answer is identified by its
        /// answer id alone and a sent questionnaire without answer by its QId.
        /// </summary>
        class IDQuad
        {
            public readonly long CSntId;
            public readonly long QId;
            public readonly long AId;
            public readonly int CompIndex;

            public IDQuad(long ACSntId, long AQId, long AAId, int ACompIndex)
            {
                CSntId = ACSntId;
                // Example: QId 12, AId 57 gives (QId 0, AId 57); QId 12, AId -1 gives (QId 12, AId
                // 0). The two kinds of row can never produce the same key.
                if (AAId <= 0)
                {
                    QId = AQId;
                    AId = 0;
                }
                else
                {
                    QId = 0;
                    AId = AAId;
                }
                CompIndex = ACompIndex;
            }
        }

        /// <summary>
        /// Value equality over all four ids, so that a newly built IDQuad finds the lists already
        /// stored in m_SavedPJIDs.
        /// </summary>
        class IDQuadComparer : IEqualityComparer<IDQuad>
        {
            public virtual bool Equals(IDQuad x, IDQuad y)
            {
                return x.CSntId == y.CSntId && x.AId == y.AId && x.CompIndex == y.CompIndex && x.QId == y.QId;
            }

            /// <summary>
            /// The hash is the sum of the four hashes. Keys that are equal under Equals therefore
            /// always have the same hash.
            /// </summary>
            public virtual int GetHashCode(IDQuad obj)
            {
                if (obj == null)
                    return 0;
                return obj.CSntId.GetHashCode() + obj.AId.GetHashCode() + obj.CompIndex.GetHashCode() + obj.QId.GetHashCode();
            }
        }

        /// <summary>
        /// Builds all configuration objects fresh and reads them from the action XML. Each
        /// compartment's tables are opened against dbCli and their columns fetched here, so a
        /// missing table fails at load time rather than during Execute.
        /// </summary>
        protected override void LoadFromXml(XElement rootNode)
        {
            base.LoadFromXml(rootNode);

            m_CompartmentDatas = new List<CompartmentData>();
            m_PjParams = new PjParams(this);
            m_ExportParams = new ExportParams();
            m_SourceDateArrete = new SourceDateArrete();

            // ExportParams is read before the compartments because each integration method's
            // LoadFromXml receives m_ExportParams.Mode.
            m_ExportParams.LoadFromXml(rootNode.Element("ExportParams"));

            // A DateArrete node makes the statement date come from a table instead of the
            // execution parameters; see Prepare and SetExecutionParams.
            XElement xDateArrete = rootNode.Element("DateArrete");
            if (xDateArrete != null)
                m_SourceDateArrete.LoadFromXml(xDateArrete, dbCli, true);
            XElement xPjParams = rootNode.Element("PjParams");
            if (xPjParams != null)
                m_PjParams.LoadFromXml(xPjParams);

            // Reads the Differential flag that enables the reduced answer query in
            // GetAnswersDatas.
            m_Differental = XmlUtils.ReadXmlEltBool(rootNode, "Differential");

            var compartments = rootNode.Element("Compartments");
            if (compartments == null)
                throw new EGtActionInvalidConfig("No compartments in XML");

            // Each Compartment node needs a TableName, MO/PB/TR names that exist in the model
            // tree, and an Integration node; a missing compartment or integration method throws.
            foreach (var compartment in compartments.Elements("Compartment"))
            {
                var newCD = new CompartmentData();
                newCD.DestTable = new DBTable(dbCli, compartment.Element("TableName").Value);
                newCD.DestTable.FetchColumns(true);

                var intTableElmt = compartment.Element("IntermediateTableName");
                if (intTableElmt != null && !string.IsNullOrEmpty(intTableElmt.Value))
                {
                    newCD.IntermediateTable = new DBTable(dbCli, intTableElmt.Value);
                    newCD.IntermediateTable.FetchColumns(true);

                    // Table names are compared exactly as written. The destination, intermediate
                    // and key tables must be different from one another.
                    if (newCD.DestTable.Name == newCD.IntermediateTable.Name)
                        throw new EGtActionInvalidConfig("Destination table equals intermediate table");
                }

                intTableElmt = compartment.Element("IntermediateViewName");
                if (intTableElmt != null && !string.IsNullOrEmpty(intTableElmt.Value))
                {
                    newCD.IntermediateView = new DBTable(dbCli, intTableElmt.Value);
                    newCD.IntermediateView.FetchColumns(true);
                }

                intTableElmt = compartment.Element("KeyTableName");
                if (intTableElmt != null && !string.IsNullOrEmpty(intTableElmt.Value))
                {
                    newCD.KeyTable = new DBTable(dbCli, intTableElmt.Value);
                    newCD.KeyTable.FetchColumns(true);

                    if (newCD.DestTable.Name == newCD.KeyTable.Name)
                        throw new EGtActionInvalidConfig("Destination table equals key table");

                    if (newCD.IntermediateTable != null)
                        if (newCD.IntermediateTable.Name == newCD.KeyTable.Name)
                            throw new EGtActionInvalidConfig("Intermediate table equals key table");
                }

                newCD.Index = XmlUtils.ReadXmlAttrInt32(compartment, "idx");
                newCD.PurgeData = XmlUtils.ReadXmlEltInt32(compartment, "PurgeData", 0) != 0;

                var mo = XmlUtils.ReadXmlEltStr(compartment, "MO", true);
                var pb = XmlUtils.ReadXmlEltStr(compartment, "PB", true);
                var tr = XmlUtils.ReadXmlEltStr(compartment, "TR", true);

                // The compartment is looked up in the current model (base.Qst). Execute later
                // looks up the same names again in the questionnaire of each campaign sent.
                newCD.Compartment = base.Qst.Tree.GetCompartment(mo, pb, tr);
                if (newCD.Compartment == null)
                    throw new EGtActionInvalidConfig("Unkwown compartment '{0}','{1}','{2}'",
                        mo, pb, tr);

                newCD.EEF = (ExportErrorFormat)XmlUtils.ReadXmlAttrInt32(compartment, "eef");
                if (newCD.EEF == ExportErrorFormat.eefStringOverride)
                    newCD.EEFStringOverride = XmlUtils.ReadXmlEltStr(compartment, "eefString");

                var integrationNode = compartment.Element("Integration");
                if (integrationNode != null)
                {
                    // The method type comes from the type attribute. The method then reads its own
                    // settings together with the export mode.
                    newCD.ImportMethod = IntegrationMethod.GetNewMethod(XmlUtils.ReadXmlAttrInt32(integrationNode, "type"), dbCli);
                    newCD.ImportMethod.LoadFromXml(integrationNode, m_ExportParams.Mode);
                }
                else
                    throw new EGtActionInvalidConfig("No integration method for compartment {0}", newCD.Compartment.ToString());


                m_CompartmentDatas.Add(newCD);
            }

            // An intermediate table may belong to only one compartment. A second use throws,
            // whatever the compartment order.
            HashSet<string> intermediateTables = new HashSet<string>();
            foreach (var comp in m_CompartmentDatas)
            {
                if (comp.IntermediateTable != null)
                {
                    if (intermediateTables.Contains(comp.IntermediateTable.Name))
                        throw new EGtActionInvalidConfig("The intermediate table {0} can be used only once.", comp.IntermediateTable.Name);
                    intermediateTables.Add(comp.IntermediateTable.Name);
                }
            }

            // Sorts by ascending idx. The subtraction is safe here because idx values are int
            // attributes of a small configuration list.
            m_CompartmentDatas.Sort((c1, c2) => { return c1.Index - c2.Index; });
        }

        public GTActionIntegrationCampagne(DB.DBParams calParams, DB.DBParams cliParams, long AId)
            : base(calParams, cliParams, AId)
        {
        }

        public override int ActionType()
        {
            return GTAction.ACT_INTEGR_CAMP;
        }

        public override int ActionBit()
        {
            return GtCommandConsts.BIT_EXECUTE_ACTION_INTEGRATION;
        }

        /// <summary>
        /// Wraps the overload below in a Root element and returns the XML as a string.
        /// </summary>
        public override string Prepare(string AParams)
        {
            MemoryStream ms;
            using (var xml = XmlUtils.GetNewWriter(out ms, false))
            {
                xml.WriteStartElement(XML_ROOT);
                Prepare(AParams, xml);
                xml.WriteFullEndElement();
                xml.Close();
                return StringUtils.StreamToString(ms);
            }
        }

        /// <summary>
        /// With a date table configured, the single date read from it is returned and both
        /// transactions are committed. Otherwise every distinct CSNT_DATEARRETE sent for this
        /// action's model is listed as Item elements.
        /// </summary>
        public override void Prepare(string AParams, XmlWriter AWriter)
        {
            if (m_SourceDateArrete.Table != null)
            {
                m_DateArrete = m_SourceDateArrete.ReadDateArrete();
                XmlUtils.WriteStringToXml(AWriter, "DateArrete", ConvertUtils.ToDateArreteFmt(m_DateArrete, false));
                dbCal.CommitTransaction();
                dbCli.CommitTransaction();
                return;
            }

            using (DBCommand cmd = dbCal.CreateCommand(String.Format(
                    @"SELECT DISTINCT S.CSNT_DATEARRETE AS ""{0}"" " +
                    @"FROM {1} S INNER JOIN {2} A ON A.MDL_ID = S.MDL_ID " +
                    @"WHERE A.ACT_ID = {3}",
                "DateArrete", dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent),
                dbCal.GTTableName(GTDBConsts.GTTable.Action), m_Id)))
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    AWriter.WriteStartElement("List");
                    XmlUtils.ReaderToXml(reader, AWriter, "Item", "DateArrete", false, false);
                    AWriter.WriteFullEndElement();
                }
            }
        }

        /// <summary>
        /// Only DiagMode is read here; when true, Execute runs extra checks and never commits.
        /// </summary>
        void LoadCommonExecutionParams(XElement ARoot)
        {
            m_DiagMode = XmlUtils.ReadXmlEltBool(ARoot, "DiagMode");
        }

        /// <summary>
        /// Parses the execution XML. A configured date table takes priority over the DateArrete
        /// element, and when there is no table a missing or unreadable date throws
        /// EGtInvalidParams.
        /// </summary>
        protected override void SetExecutionParams(string AString)
        {
            using (XmlReader rdr = XmlReader.Create(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(AString))))
            {
                XElement root = XElement.Load(rdr);

                if (m_SourceDateArrete.Table != null)
                    m_DateArrete = m_SourceDateArrete.ReadDateArrete();
                else if (!XmlUtils.TryReadXmlEltDate(root, "DateArrete", out m_DateArrete))
                    throw new EGtInvalidParams("Missing or invalid statement date");

                // The time part is dropped, so the SQL parameter matches campaigns by the day
                // alone.
                m_DateArrete = m_DateArrete.Date;

                // Each child of Entities must hold a QSNT_ID that parses as an Int64, otherwise
                // Convert throws. A missing Entities node leaves m_QIds empty, which means all
                // entities.
                var entities = root.Element("Entities");
                m_QIds = new List<long>();
                if (entities != null)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Selected entities for integration count :  {0}", entities.Elements().Count());

                    foreach (var entity in entities.Elements())
                        m_QIds.Add(Convert.ToInt64(entity.Value));
                }
                else
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "No specific entities selected for integration, all entities will be checked");

                LoadCommonExecutionParams(root);
            }
        }

        /// <summary>
        /// Collects the KV axes of every sent questionnaire of this model and statement date. The
        /// first one becomes m_KVAxes and the others must have the same structure. No rows throws
        /// EGtCalDataCampaignNotFound.
        /// </summary>
        void GetKVandValidationAxes()
        {
            m_KVAxes = null;
            // Rows come from a join and a QSNT_ID may repeat, so each questionnaire is checked
            // only once.
            HashSet<long> ids = new HashSet<long>();

            string sqlDateArrete = dbCal.SQLMakeParam("CSNT_DATEARRETE");
            var statement = string.Format(
                                "SELECT Q.QSNT_ID, Q.QSNT_KV_AXES_VALUES " +
                                "FROM {0} Q INNER JOIN {1} C ON C.CSNT_ID = Q.CSNT_ID " +
                                "WHERE C.CSNT_DATEARRETE = {2} AND C.MDL_ID = {3} ",
                                dbCal.GTTableName(GTDBConsts.GTTable.QstSent), dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent), sqlDateArrete,
                                Model.Id);

            using (DBCommand cmd = dbCal.CreateCommand(statement))
            {
                cmd.AddParameter(sqlDateArrete, m_DateArrete);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.HasRows)
                        throw new EGtCalDataCampaignNotFound("Campaign {0}:{1} not found", Model.Name, ConvertUtils.ToDateArreteFmt(m_DateArrete, false));

                    while (reader.Read())
                    {
                        long qsntid = Convert.ToInt64(reader.GetValue(0));

                        if (!ids.Contains(qsntid))
                        {
                            ids.Add(qsntid);
                            // Sorting by column name makes axis positions the same in every
                            // AxesValues. BuildCompartementCsv relies on this when it reads answer
                            // KV values by index.
                            AxesValues avs = AxesValues.GetNewFromXml((byte[])reader.GetValue(1));
                            avs.SortByColumnNames();
                            if (m_KVAxes == null)
                                m_KVAxes = avs;
                            else
                                avs.CheckSameStruct(m_KVAxes);
                        }
                    }

                    if (m_KVAxes == null)//il n'y a pas de kv dans les axes.
                        throw new EGtCalDataNotFound("No KV axes !");
                }
            }
        }

        /// <summary>
        /// Counts answers to this model when the action's ACT_UPDATE_TIME is later than its last
        /// start with status 2. Differential mode is used only when this count is zero.
        /// </summary>
        bool HasReseiveAnswerSinceLastActionModification()
        {
            var statement = String.Format(
                                @"WITH LAST_EXEC (TIME) " +
                                @"AS (SELECT MAX(ACS_START_TIME) FROM {0} WHERE ACT_ID = {5} AND ACS_STATUS = 2) " +
                                @"SELECT COUNT(ANS.QANS_ID)" +
                                @"FROM {1} ANS INNER JOIN {2} S ON S.QSNT_ID = ANS.QSNT_ID " +
                                @"INNER JOIN {3} C ON C.CSNT_ID = S.CSNT_ID INNER JOIN {4} ACT ON ACT.MDL_ID = C.MDL_ID " +
                                @"WHERE (SELECT TIME FROM LAST_EXEC) < ACT.ACT_UPDATE_TIME AND ACT.ACT_ID = {5}",
                                dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus), dbCal.GTTableName(GTDBConsts.GTTable.Answer),
                                dbCal.GTTableName(GTDBConsts.GTTable.QstSent), dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                dbCal.GTTableName(GTDBConsts.GTTable.Action), m_Id);

            long lResult = 0;

            using (DBCommand cmd = dbCal.CreateCommand(statement))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        lResult = Convert.ToInt64(reader.GetValue(0));
                }
            }

            return lResult > 0;
        }

        /// <summary>
        /// True when the action has at least one start with status 2. Oracle needs FROM DUAL for a
        /// SELECT with no table; other databases get none.
        /// </summary>
        bool HasBeenExecutedPreviously()
        {
            string dual = dbCal is DBOracle ? " FROM DUAL " : "";

            var statement = String.Format(
                                @"WITH LAST_EXEC (TIME) " +
                                @"AS (SELECT MAX(ACS_START_TIME) FROM {0} WHERE ACT_ID = {1} AND ACS_STATUS = 2) " +
                                @"SELECT COUNT(*) " + dual +
                                @" WHERE (SELECT TIME FROM LAST_EXEC) IS NOT NULL",
                                dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus),
                                m_Id);

            long lResult = 0;

            using (DBCommand cmd = dbCal.CreateCommand(statement))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        lResult = Convert.ToInt64(reader.GetValue(0));
                }
            }

            return lResult > 0;
        }

        /// <summary>
        /// Builds the entity filter as a literal IN list. Example: m_QIds [12, 40, 7] with alias
        /// "A" gives " AND A.QSNT_ID IN (12,40,7) ". An empty list gives an empty string.
        /// </summary>
        string buildQIdSelectionSubQuery(string tableAlias)
        {
            var additonalWhereWith = "";
            if (m_QIds.Count > 0)
            {
                additonalWhereWith = string.Format(@" AND {0}.QSNT_ID IN (", tableAlias);
                additonalWhereWith += m_QIds.First();

                for (int i = 1; i < m_QIds.Count; i++)
                    additonalWhereWith += "," + m_QIds[i];

                additonalWhereWith += ") ";
            }
            return additonalWhereWith;
        }

        /// <summary>
        /// Returns the rows to integrate for one campaign sent, stamps the integration time on each
        /// answer read, and can add sent questionnaires with no answer. m_KVAxes must already be
        /// set, because every row is checked against it.
        /// </summary>
        List<IntAnswerData> GetAnswersDatas(long CSntId)
        {
            List<IntAnswerData> datas = new List<IntAnswerData>();

            string statement;

            // Differential mode needs all four conditions. Without any one of them, the full query
            // below reads every answer that is not refused and not in Draft status.
            if (m_Differental && HasBeenExecutedPreviously()
                && !HasReseiveAnswerSinceLastActionModification()
                && m_ExportParams.ValidationStatus == IntegrationValidationStatus.None)//si validation par axe le diff est forcément reporté à la prochaine intégration.
            {
                statement = String.Format(
                                    @"WITH LAST_EXEC (TIME) " +
                                    @"AS (SELECT MAX(ACS_START_TIME) FROM {0} WHERE ACT_ID = {1} AND ACS_STATUS = 2) " +
                                    @"SELECT A.QANS_ID, A.QSNT_ID, A.QANS_SENT, A.QANS_RECIEVED, A.QANS_BLOB, A.QANS_VALIDATIONSTATUS, A.QANS_KV_AXES_VALUES " +
                                    ", A.QANS_VALIDATIONCOMMENT, A.QANS_VALIDATIONTIME, A.QANS_VALIDATOR, A.QANS_REPCOMMENT " +
                                    @"FROM {2} A INNER JOIN {3} Q ON A.QSNT_ID = Q.QSNT_ID INNER JOIN {4} C ON C.CSNT_ID = Q.CSNT_ID " +
                                    @"INNER JOIN {5} ACT ON ACT.MDL_ID = C.MDL_ID WHERE C.MDL_ID = {6} AND C.CSNT_ID = {7} AND ACT.ACT_ID = {1} AND "
                                    + @"A.QANS_REFUSSTATUS = 0 AND A.QANS_RECIEVED >= (SELECT TIME FROM LAST_EXEC) " +
                                    @"AND A.QANS_VALIDATIONSTATUS <> 3",
                                    dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus), m_Id,
                                    dbCal.GTTableName(GTDBConsts.GTTable.Answer), dbCal.GTTableName(GTDBConsts.GTTable.QstSent),
                                    dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent), dbCal.GTTableName(GTDBConsts.GTTable.Action),
                                    Model.Id, CSntId);
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Integration Diff : select last Answers");
            }
            else
            {
                statement = String.Format(
                                  @"SELECT A.QANS_ID, A.QSNT_ID, A.QANS_SENT, A.QANS_RECIEVED, A.QANS_BLOB, A.QANS_VALIDATIONSTATUS, A.QANS_KV_AXES_VALUES " +
                                  @", A.QANS_VALIDATIONCOMMENT, A.QANS_VALIDATIONTIME, A.QANS_VALIDATOR, A.QANS_REPCOMMENT " +
                                  @"FROM {0} A INNER JOIN {1} Q ON A.QSNT_ID = Q.QSNT_ID INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID " +
                                  @"WHERE C.MDL_ID = {3} AND C.CSNT_ID = {4} AND A.QANS_REFUSSTATUS = 0 " +
                                  @"AND A.QANS_VALIDATIONSTATUS <> {5}",
                                  dbCal.GTTableName(GTDBConsts.GTTable.Answer), dbCal.GTTableName(GTDBConsts.GTTable.QstSent),
                                  dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                  Model.Id, CSntId, (int)AnswerValidationStatus.Draft);
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Integration: all answers");
            }

            // The validation filter is added to either query. None and any other value add no
            // condition.
            switch (m_ExportParams.ValidationStatus)
            {
                case IntegrationValidationStatus.Validated:
                    statement += string.Format(" AND A.QANS_VALIDATIONSTATUS = {0} ", (long)AnswerValidationStatus.Validated);
                    break;
                case IntegrationValidationStatus.Invalidated:
                    statement += string.Format(" AND A.QANS_VALIDATIONSTATUS = {0} ", (long)AnswerValidationStatus.Invalidated);
                    break;
                case IntegrationValidationStatus.But_Validated:
                    statement += string.Format(" AND A.QANS_VALIDATIONSTATUS <> {0} ", (long)AnswerValidationStatus.Validated);
                    break;
                case IntegrationValidationStatus.But_Invalidated:
                    statement += string.Format(" AND A.QANS_VALIDATIONSTATUS <> {0} ", (long)AnswerValidationStatus.Invalidated);
                    break;
                case IntegrationValidationStatus.But_Waiting:
                    statement += string.Format(" AND A.QANS_VALIDATIONSTATUS <> {0} ", (long)AnswerValidationStatus.None);
                    break;
                default:
                    break;
            }

            //ajout des entities choisies
            statement += buildQIdSelectionSubQuery("A");

            // Total blob size, used only in the debug log at the end.
            long byteTotal = 0;

            // QSNT_IDs already covered by an answer, so a questionnaire that has an answer is not
            // added again as an unanswered row.
            HashSet<long> readQstSentId = new HashSet<long>();

            using (DBCommand cmd = dbCal.CreateCommand(statement))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Reading new answer");

                        IntAnswerData data = new IntAnswerData();
                        data.AId = Convert.ToInt64(reader.GetValue(0));
                        data.QId = Convert.ToInt64(reader.GetValue(1));
                        data.SentUTC = ConvertUtils.AsZulu(reader.GetDateTime(2));
                        data.RecievedUTC = ConvertUtils.AsZulu(reader.GetDateTime(3));
                        // The blob is cast directly to byte[], so a NULL QANS_BLOB would throw
                        // here.
                        data.AnsBlob = (byte[])reader.GetValue(4);
                        data.ValidationStatus = (AnswerValidationStatus)Convert.ToInt32(reader.GetValue(5));
                        data.KVValues = AxesValues.GetNewFromXml((byte[])reader.GetValue(6));
                        data.KVValues.SortByColumnNames();
                        // CheckSameStruct against m_KVAxes is the reason GetKVandValidationAxes
                        // must run before this method.
                        data.KVValues.CheckSameStruct(m_KVAxes);

                        // The validation comment is stored as plain text, with HTML removed.
                        data.ValidationComment = HtmlUtils.HtmlToPlainText(Convert.ToString(reader.GetValue(7)));
                        data.Validator = Convert.ToString(reader.GetValue(9));
                        data.Comment = Convert.ToString(reader.GetValue(10));

                        // The validation time can be NULL; ValidationTime then keeps its MinValue
                        // default.
                        var validTime = reader.GetValue(8);
                        if (!Convert.IsDBNull(validTime))
                            data.ValidationTime = ConvertUtils.AsZulu((DateTime)validTime);

                        byteTotal += data.AnsBlob.Length;

                        datas.Add(data);

                        readQstSentId.Add(data.QId);
                        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "-> Added answer {0}", data.AId);
                    }
                }
            }

            // Every answer read is stamped with the current UTC time in the dbCal transaction. The
            // stamp is kept only if Execute commits.
            foreach (var ansData in datas)
            {
                string spID = dbCal.SQLMakeParam("INTEGRATIONTIME");

                var upStat = dbCal.CreateCommand(String.Format(
                    "UPDATE {0} SET QANS_INTEGRATIONTIME = {1} WHERE QANS_ID = {2}",
                    dbCal.GTTableName(GTDBConsts.GTTable.Answer),
                    spID, ansData.AId));

                // All answers in this loop get their own DateTime.UtcNow, so the stamps can differ
                // slightly.
                upStat.AddParameter(spID, DateTime.UtcNow);
                upStat.ExecuteNonQuery();
            }

            //cas des private data pris en compte
            if (m_ExportParams.ExportQstSentWithoutAnswer)
            {
                // Every questionnaire sent in this campaign, with the same entity filter as the
                // answers. Those that already have an answer are skipped below.
                statement = string.Format(
                    @"SELECT Q.QSNT_ID, Q.QSNT_SENT, Q.QSNT_BLOB, Q.QSNT_KV_AXES_VALUES " +
                    @"FROM {0} Q INNER JOIN {1} C ON C.CSNT_ID = Q.CSNT_ID " +
                    @"WHERE C.MDL_ID = {2} AND C.CSNT_ID = {3}" + buildQIdSelectionSubQuery("Q"),
                    dbCal.GTTableName(GTDBConsts.GTTable.QstSent), dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent),
                    Model.Id, CSntId);

                using (DBCommand cmd = dbCal.CreateCommand(statement))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            IntAnswerData data = new IntAnswerData();
                            //AId = -1 <=> Pas de reponse, seulement un questionnaire envoyé
                            data.AId = -1;
                            data.QId = Convert.ToInt64(reader.GetValue(0));

                            // The sent date is used for both timestamps, so DateRecepUTC equals
                            // DateEnvoiUTC for these rows.
                            if (!readQstSentId.Contains(data.QId))
                            {
                                data.SentUTC = ConvertUtils.AsZulu(reader.GetDateTime(1));
                                data.RecievedUTC = data.SentUTC;
                                data.AnsBlob = (byte[])reader.GetValue(2);
                                data.ValidationStatus = AnswerValidationStatus.None;
                                data.KVValues = AxesValues.GetNewFromXml((byte[])reader.GetValue(3));
                                data.KVValues.SortByColumnNames();
                                data.KVValues.CheckSameStruct(m_KVAxes);

                                byteTotal += data.AnsBlob.Length;

                                datas.Add(data);
                                readQstSentId.Add(data.QId);
                            }
                        }
                    }
                }
            }

            // Logs the row count and the total blob size in megabytes (bytes divided by 1024 ×
            // 1024).
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Normal answers = {0}, {1:0.00 Mo}",
                datas.Count, (double)byteTotal / (1024 * 1024));

            return datas;
        }

        /// <summary>
        /// Loads the current model and every campaign sent for the statement date, then reads their
        /// rows. Campaigns with no rows are removed from the list.
        /// </summary>
        List<CampaignSentData> GetCampaignSent()
        {
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "GetCampaignSent");
            string modelName;

            string statement;
            byte[] qstBlob;
            using (DBCommand cmdMdl = dbCal.CreateCommand(String.Format(
                        @"SELECT MDL_NAME, MDL_TYPE, MDL_BLOB FROM {0} WHERE MDL_ID = {1}",
                        dbCal.GTTableName(GTDBConsts.GTTable.Modele), Model.Id)))
            {
                using (DbDataReader mdlReader = cmdMdl.ExecuteReader())
                {
                    if (!mdlReader.Read())
                        throw new EGtCalDataNotFound("Cannot find model {0}", Model.Id);
                    modelName = Convert.ToString(mdlReader.GetValue(0));
                    // The model must be of questionnaire type; its blob becomes the reference tree
                    // that each campaign's structure is compared with.
                    if (Convert.ToInt32(mdlReader.GetValue(1)) != Modele.MODELE_QST)
                        throw new EGtCalDataTypeMismatch("Model '{0}' is not a questionnaire", modelName);
                    qstBlob = (byte[])mdlReader.GetValue(2);
                }
            }

            Questionnaire qst = new Questionnaire();
            string strErr;
            if (!qst.LoadFromBytes(qstBlob, AnswerMode.None, out strErr))
                throw new EGtCalDataQstLoad(strErr);

            var toReturn = new List<CampaignSentData>();

            // The statement date is passed as a bound parameter, not put into the SQL text.
            string sqlSentDateArrete = dbCal.SQLMakeParam("CSNT_DATEARRETE");
            statement = string.Format(
                      @"SELECT S.CSNT_MDL_BLOB, S.CSNT_ID, S.CSNT_EXEC " +
                      @"FROM {0} S WHERE S.CSNT_DATEARRETE = {1} AND S.MDL_ID = {2} ",
                      dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent),
                      sqlSentDateArrete,
                      Model.Id);
            using (DBCommand cmd = dbCal.CreateCommand(statement))
            {
                cmd.AddParameter(sqlSentDateArrete, m_DateArrete);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        CampaignSentData data = new CampaignSentData();
                        data.CSntId = Convert.ToInt64(reader.GetValue(1));
                        data.DateExec = ConvertUtils.AsZulu(reader.GetDateTime(2));

                        // A campaign with a NULL model blob stops the whole run; other problems
                        // here are not skipped either.
                        var tmp = reader.GetValue(0);
                        if (Convert.IsDBNull(tmp))
                            throw new EGtCalDataNullBlob("Empty blob form CSNT_ID = {0}", data.CSntId);

                        data.Blob = (byte[])tmp;

                        toReturn.Add(data);
                    }
                }
            }

            bool tocheck = false;
            foreach (var data in toReturn)
            {
                // GetAnswersDatas runs once per campaign, each time with the differential checks
                // again and its own integration-time updates.
                data.Datas = GetAnswersDatas(data.CSntId);
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "GetAnswersDatas {0} {1}", data.CSntId, data.Datas.Count);

                if (data.Datas.Count > 0)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "LoadFromBytes");

                    // BaseQst is loaded only for campaigns that have rows. A different compartment
                    // structure only logs a warning listing added and missing compartments.
                    if (!data.BaseQst.LoadFromBytes(data.Blob, AnswerMode.None, out strErr))
                        throw new EGtCalDataQstLoad(strErr);
                    List<string> added, removed;
                    if (!qst.Tree.StructureEqualsTo(Qst.Tree, out added, out removed))
                    {
                        StringBuilder sbWarning = new StringBuilder();
                        sbWarning.Append(string.Format("The compartment structure is different from campaign sent on {0}", data.DateExec.ToString()));

                        if (added.Count > 0)
                        {
                            sbWarning.Append("\n\tThe following compartments are new:");
                            foreach (var item in added)
                            {
                                sbWarning.Append("\n\t");
                                sbWarning.Append(item);
                            }
                        }

                        if (removed.Count > 0)
                        {
                            sbWarning.Append("\n\tThe following compartments are missing:");
                            foreach (var item in removed)
                            {
                                sbWarning.Append("\n\t");
                                sbWarning.Append(item);
                            }
                        }
                        GTEnvironment.Instance.AddToLog(LogLevel.Warning, sbWarning.ToString());
                    }
                }
                else
                    data.Blob = null;//on libère la memoire

                // Updates tocheck from the row count of the current campaign; the flag is read
                // after the loop.
                tocheck = tocheck && data.Datas.Count == 0;
            }

            //removing unnecessary campgsent
            for (int i = toReturn.Count - 1; i >= 0; i--)
                if (toReturn[i].Blob == null)
                    toReturn.RemoveAt(i);

            if (tocheck)//si pas de donnée d'une campagne c'est qu'il n'y en pas pour toutes.
                toReturn.Clear();

            return toReturn;
        }

        /// <summary>
        /// Turns every string cell into a typed value with Answer.UnFormatValue, using the
        /// compartment's error format. Headers and row counts stay the same.
        /// </summary>
        CsvColumnOrganized<object> LoadFromCsvColumnWithFormat(CsvColumnOrganized<string> ACsv, ExportErrorFormat AEEF, string AErrorStringOverride)
        {
            CsvColumnOrganized<object> toReturn = new CsvColumnOrganized<object>(false);//main sert à fusionner, l'ordre des colonnes dans le fichier csv n'est donc pas important.
            foreach (var col in ACsv.Columns)
            {
                CsvColumn<object> newCol = new CsvColumn<object>(col.Header);
                toReturn.AddColumn(newCol);
                newCol.SetHeight(col.Height);
                for (int i = 0; i < col.Height; i++)
                    newCol.SetValue(i, Answer.UnFormatValue(col.GetValue(i), AEEF, AErrorStringOverride));
            }
            return toReturn;
        }

        /// <summary>
        /// Walks from the compartment up through its parents and adds one column for each component
        /// marked IntegrateAnswer. When two levels use the same header, the first one met, which is
        /// the deepest, keeps the column and the component entry.
        /// </summary>
        void RecursiveBuildCsvCols(CsvColumnOrganized<string> ACsv, Dictionary<string, Component> ABranchComponents, Compartment ACurrentComp)
        {
            if (ACurrentComp == null)
                return;

            foreach (var component in ACurrentComp.Components)
            {
                if (component.IntegrateAnswer)
                {
                    var key = component.Header;

                    if (!ACsv.ContainsColumn(key))
                    {
                        CsvColumn<string> newCol = new CsvColumn<string>(key);
                        ACsv.AddColumn(newCol);
                        ABranchComponents.Add(component.Header, component);
                    }
                }
            }

            // The walk ends at the root, whose Parent is null and is caught by the check at the
            // top.
            RecursiveBuildCsvCols(ACsv, ABranchComponents, ACurrentComp.Parent);
        }

        /// <summary>
        /// Finds a free header by adding a counter. Example: base "X" gives "X0", or "X1" when "X0"
        /// already exists.
        /// </summary>
        CsvColumn<string> AddColumnToCsv(CsvColumnOrganized<string> ACsv, string AColBaseName)
        {
            string candidate;
            int offset = 0;

            do
            {
                candidate = AColBaseName + offset.ToString();
                ++offset;
            }
            while (ACsv.ContainsColumn(candidate));

            var toret = new CsvColumn<string>(candidate);
            ACsv.AddColumn(toret);
            return toret;
        }

        /// <summary>
        /// Parses each cell with the current culture and rewrites it in the formatted date form.
        /// With AForceParse false, empty cells are left as they are; with it true, an empty cell
        /// reaches DateTime.Parse, which throws.
        /// </summary>
        void TagDateFormatToCsvColumn(CsvColumn<string> ACol, bool AForceParse)
        {
            for (int row = 0; row < ACol.Height; row++)
            {
                var svalue = ACol.GetValue(row) as string;
                if (AForceParse || !string.IsNullOrEmpty(svalue))
                {
                    var date = DateTime.Parse(svalue, CultureInfo.CurrentCulture);
                    ACol.SetValue(row, Answer.AppendFormatSuffix(date));
                }
            }
        }

        /// <summary>
        /// Fills, for one row source, every configured metadata column that this action added to
        /// the CSV, giving each value TotalH times. Columns that already belong to the
        /// questionnaire are left to their components.
        /// </summary>
        void AddSoldebexColumns(
                    CsvColumnOrganized<string> ACsv,
                    Questionnaire AQst,
                    IntAnswerData AData,
                    CsvColumn<string> AColDateArrete,
                    DateTime actStartTime,
                    int TotalH)
        {
            foreach (var kvp in m_ExportParams.SoldebexColumns)
            {
                var csvCol = ACsv.GetColumn(kvp.Value);
                // Only columns tagged ADDED are filled here; a column taken from the questionnaire
                // already gets its values from a component.
                if ((csvCol.Tag & COL_TYPE_ADDED) == 0)
                    continue;

                switch (kvp.Key)
                {
                    case SoldebexColumn.AnswerVersion:
                        csvCol.AddValues(AQst.AnswerInfo.AnswerVersion, TotalH);
                        break;
                    case SoldebexColumn.DateEnvoiUTC:
                        csvCol.AddValues(Answer.AppendFormatSuffix(AData.SentUTC), TotalH);
                        break;
                    case SoldebexColumn.DateRecepUTC:
                        csvCol.AddValues(Answer.AppendFormatSuffix(AData.RecievedUTC), TotalH);
                        break;
                    case SoldebexColumn.ValidationStatus:
                        csvCol.AddValues(((int)AData.ValidationStatus).ToString(), TotalH);
                        break;
                    case SoldebexColumn.ValidationComment:
                        csvCol.AddValues(AData.ValidationComment, TotalH);
                        break;
                    case SoldebexColumn.ValidationDateUTC:
                        var formattedDate = AData.ValidationTime == DateTime.MinValue ? string.Empty : Answer.AppendFormatSuffix(AData.ValidationTime);
                        csvCol.AddValues(formattedDate, TotalH);
                        break;
                    case SoldebexColumn.Validator:
                        csvCol.AddValues(AData.Validator, TotalH);
                        break;
                    case SoldebexColumn.WinUser:
                        csvCol.AddValues(AQst.AnswerInfo.WinUser, TotalH);
                        break;
                    case SoldebexColumn.WinDomain:
                        csvCol.AddValues(AQst.AnswerInfo.WinDomain, TotalH);
                        break;
                    case SoldebexColumn.WinVersion:
                        csvCol.AddValues(AQst.AnswerInfo.WinVersion, TotalH);
                        break;
                    case SoldebexColumn.EffectiveAddress:
                        csvCol.AddValues(AQst.AnswerInfo.EffectiveAddress, TotalH);
                        break;
                    case SoldebexColumn.DateActionUTC:
                        csvCol.AddValues(Answer.AppendFormatSuffix(actStartTime), TotalH);
                        break;
                    case SoldebexColumn.SendMode:
                        csvCol.AddValues(((int)AQst.AnswerInfo.SendMode).ToString(), TotalH);
                        break;
                    case SoldebexColumn.AnswerComment:
                        csvCol.AddValues(AQst.AnswerInfo.AnswerComment, TotalH);
                        break;
                    case SoldebexColumn.ConnectedUser:
                        csvCol.AddValues(AQst.AnswerInfo.UserConnected.ToString(), TotalH);
                        break;
                    default:
                        // The DateArrete kind and any other unlisted kind fall here. The
                        // Date_Arrete column itself is skipped because BuildCompartementCsv fills
                        // it and later replaces its values.
                        if (csvCol != AColDateArrete)
                            csvCol.AddValues(string.Empty, TotalH);
                        break;
                }
            }
        }

        /// <summary>
        /// Bit flags stored in CsvColumn.Tag. ROOT is 0, so a component column at root level has no
        /// bit set, and the switch in BuildCompartementCsv compares exact values.
        /// </summary>
        const int COL_TYPE_ROOT = 0;
        const int COL_TYPE_UNITMO = 1;
        const int COL_TYPE_ROOTPB = 2;
        const int COL_TYPE_MOPB = 4;
        const int COL_TYPE_ADDED = 8;
        const int COL_TYPE_DATEARRETE = 16;
        const int COL_TYPE_SOLDEBEX = 32;

        /// <summary>
        /// Builds one compartment's CSV from one campaign sent. It creates the columns, reads each
        /// row source's branch, writes component values, axes and metadata, runs any transposition,
        /// and keeps only destination columns plus the sent-date column. Returns null when there
        /// are no rows.
        /// </summary>
        CsvColumnOrganized<object> BuildCompartementCsv(CampaignSentData ACmpData, ExportErrorFormat AEEF, string AErrorStringOverride, out string AColDateSentName, List<string> AListSavedPJPath, List<string> ADestinationColumns, DateTime actStartTime)
        {
            AColDateSentName = "";
            string soldebexDateArreteColName = null;
            const string DATESENT_PREFIX = SOLDEBEX_COL_DATESENT;
            // Rows are built as strings and turned into typed objects only at the end, in
            // LoadFromCsvColumnWithFormat.
            CsvColumnOrganized<string> csv = new CsvColumnOrganized<string>(false);//main sert à fusionner, l'ordre des colonnes dans le fichier csv n'est donc pas important.
            Dictionary<string, Component> branchComponents = new Dictionary<string, Component>();

            Compartment currComp = ACmpData.Compartment;

            RecursiveBuildCsvCols(csv, branchComponents, currComp);

            CsvColumn<string> colMO = null;

            // The MO axis column is added only when no component already supplies it; the added
            // column is filled from MOitems.
            if (!string.IsNullOrEmpty(currComp.MOName))
            {
                if (csv.ContainsColumn(currComp.MOName))
                    colMO = csv.GetColumn(currComp.MOName);
                else
                {
                    colMO = new CsvColumn<string>(currComp.MOName);
                    csv.AddColumn(colMO);
                    colMO.Tag = COL_TYPE_ADDED;
                }
            }

            //kvs and we key by kv idx in cmpAxesValues
            Dictionary<string, int> kvColNameToIdx = new Dictionary<string, int>();
            {
                // KV axes that are not destination columns are skipped. kvColNameToIdx records
                // only the KV columns added here, keyed by their position in the sorted m_KVAxes.
                for (int i = 0; i < m_KVAxes.Count; i++)
                {
                    var kv = m_KVAxes[i];
                    if (!ADestinationColumns.Contains(kv.ColName, StringComparer.InvariantCultureIgnoreCase))
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Skipping KV column {0}", kv.ColName);
                        continue;
                    }

                    var colKV = csv.GetColumn(kv.ColName);
                    if (colKV == null)
                    {
                        colKV = new CsvColumn<string>(kv.ColName);
                        csv.AddColumn(colKV);
                        colKV.Tag = COL_TYPE_ADDED;

                        kvColNameToIdx.Add(kv.ColName, i);
                    }
                }
            }

            // For a compartment that is not the root, inherited component columns with no PB, no
            // multitab group and no transposition are dropped unless the destination table has
            // them.
            if (!currComp.IsRoot())
            {
                for (int c = csv.Columns.Count - 1; c >= 0; c--)
                {
                    var col = csv.Columns[c];
                    if ((col.Tag & COL_TYPE_ADDED) == 0)
                    {
                        Component currComponent;
                        if (!branchComponents.TryGetValue(col.Header, out currComponent))
                            throw new EGtAction("Cannot find column {0} in branch", col.Header);

                        var currCB = currComponent.PB;//pb associé au composant
                        var currMultigr = currComponent.Sheet.MultitabGroup;//group auquel apapratient le plage du composant
                        var currTranspo = currComponent.Transpos;//transposition sur le compartiment du composant
                        if (currCB == null && currMultigr == null && (currTranspo == null || currTranspo.Count == 0))
                        {
                            if (!ADestinationColumns.Contains(col.Header, StringComparer.InvariantCultureIgnoreCase))
                            {
                                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Removing root column {0}", col.Header);
                                csv.DeleteColumn(c);
                            }
                        }
                    }
                }
            }


            // The sent-date column is always present. ProcessLastAnswerAxes compares rows by it,
            // and the final purge keeps it even though it is not a destination column.
            var colDateSent = AddColumnToCsv(csv, DATESENT_PREFIX);
            colDateSent.Tag = COL_TYPE_ADDED;
            AColDateSentName = colDateSent.Header;

            #region Gestion dateArrete
            var colDateArrete = csv.GetColumn("Date_Arrete");
            if (colDateArrete == null)
            {
                colDateArrete = new CsvColumn<string>("Date_Arrete");
                csv.AddColumn(colDateArrete);
                colDateArrete.Tag = COL_TYPE_ADDED;
            }
            // Date_Arrete gets the DATEARRETE bit. When the column was added here its tag becomes
            // 8 + 16 = 24.
            colDateArrete.Tag += COL_TYPE_DATEARRETE;
            #endregion

            #region soldebex columns
            // Every configured metadata column gets the SOLDEBEX bit. The header of the DateArrete
            // kind is remembered so its values can be copied after the transposition.
            foreach (var kvp in m_ExportParams.SoldebexColumns)
            {
                var csvCol = csv.GetColumn(kvp.Value);
                if (csvCol == null)
                {
                    csvCol = new CsvColumn<string>(kvp.Value);
                    csv.AddColumn(csvCol);
                    csvCol.Tag = COL_TYPE_ADDED;
                }
                csvCol.Tag += COL_TYPE_SOLDEBEX;

                if (kvp.Key == SoldebexColumn.DateArrete)
                    soldebexDateArreteColName = csvCol.Header;
            }
            #endregion

            // Parallel to csv.Columns: null for added columns, otherwise the component that fills
            // the column.
            List<Component> listComponents = new List<Component>();

            // Columns not tagged ADDED get their tag replaced by one of the four component kinds.
            // Any DATEARRETE or SOLDEBEX bit set on them above is lost here.
            for (int c = 0; c < csv.Columns.Count; c++)
            {
                var col = csv.Columns[c];

                if ((col.Tag & COL_TYPE_ADDED) != 0)
                {
                    listComponents.Add(null);
                    continue;
                }

                Component currComponent;
                if (!branchComponents.TryGetValue(col.Header, out currComponent))
                    throw new EGtAction("Cannot find column {0} in branch", col.Header);

                listComponents.Add(currComponent);

                var currCB = currComponent.PB;
                var currMultigr = currComponent.Sheet.MultitabGroup;
                if (currMultigr == null)
                {
                    if (currCB == null)
                        col.Tag = COL_TYPE_ROOT;
                    else
                        col.Tag = COL_TYPE_ROOTPB;
                }
                else
                {
                    if (currCB == null)
                        col.Tag = COL_TYPE_UNITMO;
                    else
                        col.Tag = COL_TYPE_MOPB;
                }
            }

            // Each row source becomes height rows in every column.
            foreach (var answer in ACmpData.Datas)
            {
                List<int> heightsByUniMO = null;//number of anwser by unit mo
                List<string> MOitems;
                string strErr;
                PerfCounter pc = new PerfCounter();
                var currQst = new Questionnaire();
                var currContainer = new Container(currComp.MOName, currComp.PBName);
                // Loads only the branch of this compartment, and collects in MOitems the MO items
                // found.
                if (!currQst.LoadFromBytes(answer.AnsBlob, AnswerMode.Branch, currContainer, out MOitems, out strErr))
                    throw new EGtCalDataCannotLoadAnswer("Cannot qst answer {0}: {1}", answer.AId, strErr);
                pc.Point();
                if (answer.AId > 0)
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Loading answer {0} took {1:0.00} ms", answer.AId, pc.GetMSec());
                else
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Loading qstsent {0} took {1:0.00} ms", answer.QId, pc.GetMSec());


                // Finds the per-MO-item row counts from the first component column that is not at
                // root level, then stops.
                for (int i = 0; i < csv.Columns.Count; i++)
                {
                    var col = csv.Columns[i];
                    if ((col.Tag & COL_TYPE_ADDED) != 0)
                        continue;

                    Component currComponent = listComponents[i];

                    var currQuestion = currComponent.container;
                    var answerListList = currQst.Answers.GetAnswersForContainerAndHeader(currQuestion, currComponent.Header);

                    if (answerListList == null)
                        throw new EGtException("Cannot find answer for {0}", currComponent.Header);

                    if (heightsByUniMO == null && !currQuestion.IsRoot)
                    {
                        heightsByUniMO = new List<int>();
                        foreach (var item in answerListList)
                            heightsByUniMO.Add(item.Count);
                        break;
                    }
                }
                // Example: counts [2, 3] give 5 rows. With only root-level columns, the row count
                // is the number of MO items, or 1 when there are none.
                int height = 0;//combienen lignes ont été créees.
                if (heightsByUniMO != null)
                {
                    foreach (var heightunimo in heightsByUniMO)
                        height += heightunimo;
                }
                else
                {
                    if (MOitems != null)
                        height = MOitems.Count;
                    else
                        height = 1;
                }

                for (int i = 0; i < csv.Columns.Count; i++)
                {
                    var col = csv.Columns[i];
                    if ((col.Tag & COL_TYPE_ADDED) != 0)
                        continue;

                    Component currComponent = listComponents[i];
                    var currQuestion = currComponent.container;
                    var answerListList = currQst.Answers.GetAnswersForContainerAndHeader(currQuestion, currComponent.Header);

                    // Attachments are written to disk and their cell values replaced by the saved
                    // paths before the values are written below.
                    if (currComponent.Typ == ComponentType.attachment)
                    {
                        if (!currComponent.IntegrateAnswer)
                            throw new EGtException("IntegrateAnswer is false for attachment {0}", currComponent.Header);

                        // The key uses the component's Index; the same answer and component met
                        // again, for example from another campaign, reuses the stored list.
                        var idQuad = new IDQuad(ACmpData.CSntId, answer.QId, answer.AId, currComponent.Index);
                        List<string> savedPJNames;
                        if (!m_SavedPJIDs.TryGetValue(idQuad, out savedPJNames))
                        {
                            savedPJNames = new List<string>();

                            foreach (var listAnswer in answerListList)
                                foreach (var answ in listAnswer)
                                    if (!string.IsNullOrEmpty(answ.Value) && answ.Ressource != null)
                                    {
                                        // Each attachment gets its own temporary subfolder, so
                                        // files with the same name from different answers do not
                                        // collide.
                                        string pjPath = m_PjRootDir + StringUtils.GetTmpName() + "\\";
                                        IOUtils.CreateDirectory(pjPath, false);
                                        string savedPJName = pjPath + Path.GetFileName(answ.Value);
                                        // Only the file name of the stored value is kept, and the
                                        // resolved path must stay inside the new folder; otherwise
                                        // the run stops.
                                        if (!Path.GetFullPath(savedPJName).StartsWith(Path.GetFullPath(pjPath), StringComparison.OrdinalIgnoreCase))
                                            throw new EGtException("Invalid attachment name {0}", answ.Value);
                                        // If the name is taken anyway, IOUtils.GetNextFileName
                                        // chooses another one.
                                        if (File.Exists(savedPJName))
                                            savedPJName = IOUtils.GetNextFileName(savedPJName);

                                        try
                                        {
                                            IOUtils.SaveBytesToFile(savedPJName, answ.Ressource.ToArray());
                                            AListSavedPJPath.Add(savedPJName);
                                        }
                                        catch
                                        {
                                            throw new EGtException("Cannot save file {0}", savedPJName);
                                        }
                                        // The cell now holds the saved path, and AppendCsvPJToList
                                        // later finds it by its m_PjRootDir prefix.
                                        answ.Value = savedPJName;
                                        savedPJNames.Add(savedPJName);
                                    }
                                    else
                                        savedPJNames.Add("");

                            // The list keeps one entry per answer value, with "" where nothing was
                            // saved, so that its positions match the answer lists on reuse.
                            m_SavedPJIDs.Add(idQuad, savedPJNames);
                        }
                        else
                        {
                            // On reuse the stored list must be exactly as long as the current
                            // answers. Values are then swapped in by position, and empty entries
                            // leave the answer as it is.
                            int count = 0;
                            foreach (var listAnswer in answerListList)
                                count += listAnswer.Count;
                            if (savedPJNames.Count != count)
                                throw new EGtException("Internal error: PJFileNames.Count != Count");

                            int offset = 0;
                            foreach (var listAnswer in answerListList)
                                foreach (var answ in listAnswer)
                                {
                                    if (!string.IsNullOrEmpty(savedPJNames[offset]))
                                        answ.Value = savedPJNames[offset];
                                    ++offset;
                                }
                        }
                    }//end of component type == attchement

                    switch (col.Tag)
                    {
                        case COL_TYPE_ROOT:
                            {
                                //at root there can only be 1 answer line, and we don't check if in readonly
                                if (answerListList.Count != 1)
                                    throw new EGtException("COL_TYPE_ROOT: listList.Count != 1");
                                if (answerListList[0].Count != 1)
                                    throw new EGtException("COL_TYPE_ROOT: listList[0].Count != 1");

                                // The single root value is repeated for every row created by this
                                // row source.
                                col.AddValues(answerListList[0][0].AppendFormatSuffix(), height);
                            }
                            break;
                        // One value per MO item, each repeated as many times as that item has
                        // rows. Example: counts [2, 3] give the first value twice and the second
                        // three times.
                        case COL_TYPE_UNITMO:
                            {
                                if (MOitems == null)
                                    throw new EGtException("COL_TYPE_UNITMO: MOitems == null.");

                                if (answerListList.Count != MOitems.Count)
                                    throw new EGtException("COL_TYPE_UNITMO: listList.Count != MOitems.Count.");

                                for (int j = 0; j < heightsByUniMO.Count; j++)
                                {
                                    var heightunimo = heightsByUniMO[j];
                                    if (answerListList[j].Count != 1)
                                        throw new EGtException("COL_TYPE_UNITMO: listList[j] != 1");

                                    col.AddValues(answerListList[j][0].AppendFormatSuffix(), heightunimo);
                                }
                            }
                            break;
                        // PB columns already have one value per row, so all lists are flattened in
                        // order.
                        case COL_TYPE_ROOTPB:
                        case COL_TYPE_MOPB:
                            {
                                int h = 0;
                                foreach (var list in answerListList)
                                    h += list.Count;

                                var arrStr = new string[h];
                                h = 0;
                                foreach (var list in answerListList)
                                    foreach (var item in list)
                                    {
                                        arrStr[h] = item.AppendFormatSuffix();
                                        ++h;
                                    }
                                col.AddValues(arrStr);
                            }
                            break;
                    }
                }//fin de populate sur les colonnes du csv

                // Only an MO column that this method added is filled here.
                if (colMO != null && ((colMO.Tag & COL_TYPE_ADDED) != 0))
                {
                    if (MOitems == null)
                        throw new EGtException("ColMOAxe: MOitems == null.");

                    // With per-item counts each MO name is repeated for its item's rows; otherwise
                    // one row per MO item.
                    if (heightsByUniMO != null)//at root there can be 0 items.
                    {
                        if (heightsByUniMO.Count != MOitems.Count)
                            throw new EGtException("MOAxe: Heights.Count != axesValues.Count.");

                        for (int i = 0; i < heightsByUniMO.Count; i++)
                        {
                            int h = heightsByUniMO[i];
                            string item = MOitems[i];

                            colMO.AddValues(item, h);
                        }
                    }
                    else
                        colMO.AddValues(MOitems.ToArray());
                }

                // Dates are written with the format suffix so the typed conversion at the end
                // reads them back as dates.
                colDateSent.AddValues(Answer.AppendFormatSuffix(answer.SentUTC), height);
                AddSoldebexColumns(csv, currQst, answer, colDateArrete, actStartTime, height);

                // An added Date_Arrete column is filled here so all columns keep the same height;
                // its values are replaced after the loop.
                if ((colDateArrete.Tag & COL_TYPE_ADDED) != 0)
                    colDateArrete.AddValues(m_DateArrete.ToString(Questionnaire.ENUSCultureInfo), height);

                // Fills the KV columns added by this method, unless the same column is also a
                // metadata column, which AddSoldebexColumns fills.
                foreach (var kvp in kvColNameToIdx)
                {
                    int idx = kvp.Value;
                    var col = csv.GetColumn(kvp.Key);

                    if ((col.Tag & COL_TYPE_SOLDEBEX) != 0)
                        continue;

                    // Reads the answer's value by position; the matching structure checked in
                    // GetAnswersDatas keeps the positions the same as m_KVAxes.
                    var val = answer.KVValues[idx].Value;
                    var sval = val == null ? string.Empty : Convert.ToString(val, GTEnvironment.Instance.IOCultureInfo);
                    col.AddValues(Answer.AppendFormatSuffix(sval, Answer.ValueType.String, Answer.ValueNumberFormat.None), height);
                }

                // Checked after every row source, so a height mismatch is found at the row source
                // that caused it.
                csv.CheckColumnsHeight();
            }//fin de ajout de CsvData

            // With no rows, the method returns null and Execute leaves this campaign out of the
            // merge.
            if (csv.GetRowCount() == 0)
                return null;

            //pour l'axe de date, c'est toujours un paramètre corriment. On ignorre ce qu'il y a dans le fichier
            colDateArrete.ClearValues();
            // Whatever the rows held, Date_Arrete is reset to the run's statement date for every
            // row; its height comes from the sent-date column.
            colDateArrete.AddValues(this.m_DateArrete.ToString(CultureInfo.CurrentCulture), colDateSent.Height);

            // Date header axes are rewritten as current-culture text first, so the external
            // transposition gets dates it can read.
            if (currComp.Transpo != null)//must add the date format on a line level before doing trasnposition
            {
                foreach (var axisName in currComp.Transpo.GetHeadersDateAnon())
                {
                    if (!string.IsNullOrEmpty(axisName))
                    {
                        var col = csv.GetColumn(axisName);
                        if (col != null && col.Height > 0)
                        {
                            // Only the first cell is checked; if it reads as a DateTime, that date
                            // is written to every row of the column.
                            var svals = Answer.UnFormatValue(col.GetValue(0), ExportErrorFormat.eefNull, "");
                            if (svals is DateTime)
                            {
                                var len = col.Height;
                                col.ClearValues();
                                col.AddValues(((DateTime)svals).ToString(CultureInfo.CurrentCulture), len);
                            }
                        }
                    }
                }

                // The transposition runs outside the process through two temporary files, and the
                // finally block deletes both whether it succeeds or not.
                var tmpIn = Path.GetTempFileName();
                var tmpOut = Path.GetTempFileName();
                try
                {
                    csv.SaveToFile(tmpIn);
                    ExternProcess.RunTranspo(currComp.Transpo, tmpIn, tmpOut, null, false);
                    csv.LoadFromFile(tmpOut);
                }
                finally
                {
                    IOUtils.DeleteFile(tmpIn);
                    IOUtils.DeleteFile(tmpOut);
                }

                // After the reload every cell is a string, so date axes are tagged again; empty
                // cells are left alone.
                foreach (var axisName in currComp.Transpo.GetAxesDateAnon())
                {
                    if (!string.IsNullOrEmpty(axisName))
                    {
                        var col = csv.GetColumn(axisName);
                        if (col != null)
                            TagDateFormatToCsvColumn(col, false);
                    }
                }
            }

            // Fetched again because LoadFromFile replaces the columns; the forced parse requires a
            // value in every row.
            colDateArrete = csv.GetColumn("Date_Arrete");
            TagDateFormatToCsvColumn(colDateArrete, true);

            // The DateArrete metadata column, when it is a separate column, gets a copy of
            // Date_Arrete's values.
            if (!string.IsNullOrEmpty(soldebexDateArreteColName))
            {
                var col = csv.GetColumn(soldebexDateArreteColName);
                if (col != colDateArrete)
                {
                    col.ClearValues();
                    col.AddValues(colDateArrete);
                }
            }

            //purging non db columns after a transpo because can be purged during transpo
            colDateSent = csv.GetColumn(AColDateSentName);
            // Walks backwards so that deleting a column does not shift the columns still to be
            // visited.
            for (int i = csv.Columns.Count - 1; i >= 0; i--)
            {
                var col = csv.Columns[i];
                if (col == colDateSent)
                    continue;
                if (ADestinationColumns.Contains(col.Header, StringComparer.InvariantCultureIgnoreCase))
                    continue;

                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Removing column {0}", col.Header);
                csv.DeleteColumn(i);
            }

            // Converts the remaining string cells into typed values.
            return LoadFromCsvColumnWithFormat(csv, AEEF, AErrorStringOverride);
        }

        /// <summary>
        /// Collects every string cell that starts with m_PjRootDir, meaning attachment files still
        /// used by the final CSV.
        /// </summary>
        void AppendCsvPJToList(CsvColumnOrganized<object> ACsv, List<string> AList)
        {
            if (ACsv.GetRowCount() == 0)
                return;

            foreach (var col in ACsv.Columns)
            {
                for (int i = 0; i < col.Height; i++)
                {
                    var val = col.GetValue(i);
                    if (val != null && val is string)
                    {
                        string sval = (string)val;
                        if (sval.StartsWith(m_PjRootDir))
                            AList.Add(sval);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the axes that define "last answer": null in emAll mode, the custom list, or with
        /// validation axes every KV axis flagged as a diffusion or added validation axis.
        /// </summary>
        List<string> LastAnswerAxes()
        {
            if (m_ExportParams.Mode == ExportMode.emAll)
                return null;

            List<string> mainLastAns = m_ExportParams.CustomLastReponseAxes;
            if (m_ExportParams.UseValidationAxes)
            {
                mainLastAns = new List<string>();
                for (int i = 0; i < m_KVAxes.Count; i++)
                    if ((m_KVAxes[i].ColUsage & (ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis)) != 0)
                        mainLastAns.Add(m_KVAxes[i].ColName);
            }
            return mainLastAns;
        }

        /// <summary>
        /// Keeps, for each distinct set of last-answer axis values, only the rows with the latest
        /// sent date; rows that tie on that date are all kept. Every listed axis must be a CSV
        /// column or an EGtException is thrown.
        /// </summary>
        CsvColumnOrganized<object> ProcessLastAnswerAxes(CsvColumnOrganized<object> ACsv, List<string> ALastResponseAxes, string AColDateSentName)
        {
            var colDateSent = ACsv.GetColumn(AColDateSentName);
            List<int> axisColIndexes = new List<int>();

            foreach (var axeName in ALastResponseAxes)
            {
                var colIdx = ACsv.GetColumnIndex(axeName);
                if (colIdx < 0)
                    throw new EGtException("Last answer axis {0} not in CSV", axeName);
                axisColIndexes.Add(colIdx);
            }

            // Keys are compared by content, so two rows with equal axis values land in the same
            // entry.
            Dictionary<object[], DateSentWithLinesIndicies> map = new Dictionary<object[], DateSentWithLinesIndicies>(ComparerUtils.ObjectArrayComparer);

            int totalLines = ACsv.GetRowCount();
            int wholeAxisCount = axisColIndexes.Count;
            for (int line = 0; line < totalLines; line++)
            {
                var row = new object[wholeAxisCount];
                var dateSent = Convert.ToDateTime(colDateSent.GetValue(line));

                for (int i = 0; i < wholeAxisCount; i++)
                {
                    var colIdx = axisColIndexes[i];
                    row[i] = ACsv.Columns[colIdx].GetValue(line);
                }

                DateSentWithLinesIndicies item;
                if (map.TryGetValue(row, out item))
                {
                    // A later date replaces the entry, an equal date adds the line, and an earlier
                    // date is ignored.
                    int order = DateTime.Compare(dateSent, item.DateSent);
                    if (order == 0)
                    {
                        item.LinesIdx.Add(line);
                    }
                    else if (order > 0)
                        map[row] = new DateSentWithLinesIndicies(dateSent, line);
                }
                else
                    map.Add(row, new DateSentWithLinesIndicies(dateSent, line));
            }

            List<int> linesToTake = new List<int>();
            foreach (var index in map.Values)
                linesToTake.AddRange(index.LinesIdx);

            // When nothing was dropped, the input object itself is returned without a copy.
            if (linesToTake.Count == totalLines)
                return ACsv;

            // Rows are copied in the order of linesToTake, grouped by key rather than in their
            // original order; orderedRows is reused for every column.
            var toReturn = new CsvColumnOrganized<object>(false);
            var orderedRows = new object[linesToTake.Count];
            foreach (var CsvCol in ACsv.Columns)
            {
                var newColCsv = new CsvColumn<object>(CsvCol.Header);
                for (int i = 0; i < linesToTake.Count; i++)
                    orderedRows[i] = CsvCol.GetValue(linesToTake[i]);
                newColCsv.AddValues(orderedRows);
                toReturn.AddColumn(newColCsv);
            }

            return toReturn;
        }

        /// <summary>
        /// Deletes every row of the destination table in the client transaction, before the import.
        /// </summary>
        void PurgeData(DB ADB, string ADestTable)
        {
            using (var cmdPurge = ADB.CreateCommand(string.Format("DELETE FROM {0}", ADB.DDLTableName(ADestTable))))
                cmdPurge.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the whole integration. Both transactions are always rolled back in the finally
        /// block, so writes are kept only through the two commits reached when not in diagnostic
        /// mode.
        /// </summary>
        public override void Execute(string ATmpLocation, string AAddParams, DateTime actStartTime)
        {
            AddStartToLog();
            GTEnvironment.Instance.AddMemoryUsageToLog("Starting usage");
            List<string> listSavedPJ = new List<string>();

            try
            {
                // Execution parameters must be read first: the statement date and entity list
                // drive every query that follows.
                SetExecutionParams(AAddParams);
                UpdateStatusDateArrete();

                // Diagnostic mode checks the tables and transpositions; the run then continues
                // with no commit.
                if (m_DiagMode)
                {
                    int comps = m_CompartmentDatas.Count;
                    for (int i = 0; i < comps; i++)
                    {
                        var comp = m_CompartmentDatas[i];
                        Diagnostic.CheckTableContainsAtLeastOneSpecificAxis(comp.Compartment, comp.IntermediateTable != null ? comp.IntermediateTable : comp.DestTable);
                    }

                    if (m_SourceDateArrete.Table != null)
                        Diagnostic.CheckDateArreteOneRow(m_SourceDateArrete.Table);

                    Diagnostic.CheckTranspoNumberFormatToAxeValeur(Qst);
                }

                // The attachment cache is created fresh for each run, with IDQuadComparer so keys
                // compare by value.
                m_SavedPJIDs = new Dictionary<IDQuad, List<string>>(new IDQuadComparer());

                bool TmpDeleteNeeded = false;
                m_PjRootDir = m_PjParams.BuildPjRootDir();
                if (!string.IsNullOrEmpty(m_PjRootDir))
                {
                    //création du répertoir principal pour les PJ
                    IOUtils.CreateDirectory(m_PjRootDir, m_PjParams.PurgePath);//crée le réperttoire en fonction de la puge
                    // A timestamped Exec subfolder per run; when it already exists, another name
                    // is chosen.
                    m_PjRootDir = m_PjRootDir + System.DateTime.Now.ToString("Exec-yyyyMMddTHHmmssfff") + "\\";
                    if (Directory.Exists(m_PjRootDir))
                        m_PjRootDir = IOUtils.GetNextDirName(m_PjRootDir);
                    IOUtils.CreateDirectory(m_PjRootDir, false);

                    // Files saved under a configured root are deleted at the end only in
                    // diagnostic mode.
                    TmpDeleteNeeded = m_DiagMode;//on supprimme les pj si on est en diag !
                }
                else
                {
                    // With no configured root, attachments go to the environment's attachment
                    // folder with no run subfolder.
                    m_PjRootDir = GTEnvironment.Instance.PJDir + @"\";
                    IOUtils.CreateDirectory(m_PjRootDir, false);
                }

                // The dbCal transaction covers the integration-time updates made while reading
                // answers.
                dbCal.BeginTransaction();

                GetKVandValidationAxes();
                List<CampaignSentData> campaignDatas = GetCampaignSent();

                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "CampaignSentDatas.Count = {0}", campaignDatas.Count);

                // Returning here skips both commits, so the integration-time updates are left to
                // the rollback in finally.
                if (campaignDatas.Count == 0)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "No data to integrate.");
                    return;
                }

                // ATmpLocation receives the CSV files of each compartment and is deleted at the
                // end of a run that completes.
                IOUtils.CreateDirectory(ATmpLocation, false);

                GTEnvironment.Instance.AddToLog(LogLevel.Info, "Tmp directory created: {0}", ATmpLocation);

                List<string> alreadyMigratedPj = new List<string>();

                // The client transaction covers purges and imports for all compartments, so they
                // are committed or rolled back together.
                dbCli.BeginTransaction();

                // Each configured compartment is built from all campaigns sent, filtered if
                // needed, and imported.
                for (int i = 0; i < m_CompartmentDatas.Count; i++)
                {
                    string colDateSentName = "";
                    CompartmentData cmpData = m_CompartmentDatas[i];
                    CsvColumnOrganized<object> cmpCSV = null;

                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "Processing compartment '{0}' destination table '{1}'", cmpData.Compartment.ToString(), cmpData.DestTable.Name);
                    PerfCounter pc = new PerfCounter();
                    string mo = cmpData.Compartment.MOName;
                    string pb = cmpData.Compartment.PBName;
                    string tr = cmpData.Compartment.TranspoName;

                    //if the intermediate table name is not null (can be for a last response integration method), we take it, if not we take the dd.
                    List<string> refColumns = (cmpData.IntermediateTable != null ? cmpData.IntermediateTable : cmpData.DestTable).GetListColumns();
                    // In last-by-axes mode the last-answer axes are added to the reference
                    // columns, so the column purge in BuildCompartementCsv keeps them.
                    List<string> lastAnsColumns = LastAnswerAxes();

                    if (m_ExportParams.Mode == ExportMode.emLastByAxes)
                        refColumns = refColumns.Union(lastAnsColumns).ToList();

                    for (int csntIdx = 0; csntIdx < campaignDatas.Count; csntIdx++)
                    {
                        CampaignSentData currCSData = campaignDatas[csntIdx];
                        // The compartment is looked up in the questionnaire each campaign was sent
                        // with. A campaign without it only logs a warning and is skipped.
                        currCSData.Compartment = currCSData.BaseQst.Tree.GetCompartment(mo, pb, tr);
                        if (currCSData.Compartment == null)
                        {
                            GTEnvironment.Instance.AddToLog(LogLevel.Warning, "Cannot find compartment '{0}' in original qst", cmpData.Compartment.ToStringLong());
                            continue;
                        }
                        // colDateSentName ends up as the name from the last campaign built; each
                        // build gives the same name for the same base.
                        var newCmpCSV = BuildCompartementCsv(currCSData, cmpData.EEF, cmpData.EEFStringOverride, out colDateSentName, listSavedPJ, refColumns, actStartTime);
                        if (newCmpCSV != null)
                        {
                            // Campaign CSVs are merged into the first non-null one.
                            if (cmpCSV == null)
                                cmpCSV = newCmpCSV;
                            else
                                cmpCSV.UnionWith(newCmpCSV, null);
                        }
                    }

                    // A compartment with no rows in any campaign is skipped, with no purge and no
                    // import.
                    if (cmpCSV == null)
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "No data to integrate into table {0}.", cmpData.DestTable.Name);
                        continue;
                    }

                    string dbgFile = string.Format(@"{0}\{1}-{2}-{3}-to-{4}",
                        ATmpLocation,
                        IOUtils.GetValidFileName(mo),
                        IOUtils.GetValidFileName(pb),
                        IOUtils.GetValidFileName(tr),
                        IOUtils.GetValidFileName(cmpData.DestTable.Name));

                    // Writes the merged CSV before filtering, under a name not yet used, next to
                    // the file passed to the import.
                    cmpCSV.SaveToFile(IOUtils.GetNextFileName(string.Format("{0}.csv", dbgFile), false),
                        CultureInfo.CurrentCulture, System.Text.Encoding.UTF8,
                        CsvUtils.ListSeparator(), '\"');

                    // The last-answer filter runs on the merged CSV, so rows from different
                    // campaigns compete on their sent dates.
                    if (m_ExportParams.Mode == ExportMode.emLastByAxes)
                    {
                        //Filtre sur la dernière réponse en ne conservant que les QstSent dont le dernier QstSent est la date max.

                        PerfCounter pcLastResponse = new PerfCounter();
                        cmpCSV = ProcessLastAnswerAxes(cmpCSV, lastAnsColumns, colDateSentName);
                        pcLastResponse.Point();
                        GTEnvironment.Instance.AddToLog(LogLevel.Timings, "Filtering last answer took {0:0.00} ms.", pcLastResponse.GetMSec());
                    }

                    // Forces a collection before the import because the intermediate CSVs can be
                    // large.
                    GC.Collect();
                    GTEnvironment.Instance.AddMemoryUsageToLog("Cleanup before SQL... ");

                    AppendCsvPJToList(cmpCSV, alreadyMigratedPj);//on est obliger après filtre de la dernière réponse sinon il risque d'en avoir trop dans la liste.
                    // This file and cmpCSV are both passed to the integration method;
                    // GetNextFileName avoids overwriting an earlier file.
                    string inFileName = IOUtils.GetNextFileName(dbgFile + ".lastprocessed.csv", false);
                    cmpCSV.SaveToFile(inFileName, CultureInfo.CurrentCulture, System.Text.Encoding.UTF8, CsvUtils.ListSeparator(), '\"');
                    pc.Point();
                    GTEnvironment.Instance.AddToLog(LogLevel.Timings, "Total building CSV took {0:0.00} ms.", pc.GetMSec());

                    //Purge data
                    if (cmpData.PurgeData)
                    {
                        // The purge runs after the CSV is fully built, so an error while building
                        // leaves the table untouched.
                        PurgeData(dbCli, cmpData.DestTable.Name);
                        pc.Point();
                        GTEnvironment.Instance.AddToLog(LogLevel.Timings, "Purge data took {0:0.00} ms.", pc.GetMSec());
                    }

                    // In diagnostic mode, CSV column types are compared with the intermediate
                    // table when there is one, otherwise with the destination table.
                    if (m_DiagMode)
                        DiagnosticIntegration.CheckCsvColumnsTypeVsDB(
                            string.Format("Compartment {0} destination {1}", cmpData.Compartment.ToString(), cmpData.DestTable.Name),
                            cmpCSV, cmpData.IntermediateTable != null ? cmpData.IntermediateTable : cmpData.DestTable);

                    // The import receives the CSV, its file, all configured tables and the
                    // last-answer axes (null in emAll mode).
                    cmpData.ImportMethod.Execute(cmpCSV, inFileName, cmpData.DestTable, cmpData.IntermediateTable, cmpData.IntermediateView, cmpData.KeyTable, lastAnsColumns);

                    pc.Point();
                    GTEnvironment.Instance.AddToLog(LogLevel.Timings, "Total import took {0:0.00} ms.", pc.GetMSec());
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "Compartment '{0}' destination table '{1}' => OK", cmpData.Compartment.ToString(), cmpData.DestTable.Name);
                }

                // Commits happen only after every compartment has been imported; a failure in any
                // compartment leaves both transactions to the rollback.
                if (!m_DiagMode)
                {
                    dbCal.CommitTransaction();
                    dbCli.CommitTransaction();
                    //update migration informations.
                    MigrationRequest.MigrationNewIntegration(campaignDatas.Aggregate(new List<long>(), (acc, camp) =>
                    {
                        // Only real answers (AId > 0) are reported to the migration request;
                        // unanswered sent questionnaires are left out.
                        acc.AddRange(camp.Datas.Where(qst => qst.AId > 0).Select(qst => qst.AId));
                        return acc;
                    }).ToArray(), null);
                }

                //move before delete to be able to restart after there was an exception
                if (m_DiagMode)
                {
                    // In diagnostic mode the run's attachment folder is deleted only when it was
                    // created under a configured root.
                    if (TmpDeleteNeeded)
                        DoDeleteTmpDirectory(m_PjRootDir);
                }
                else
                {
                    //delete the pj that are not used (because they have be saved in the previous integration methods tmp files)
                    foreach (string file in listSavedPJ.Except(alreadyMigratedPj))
                    {
                        // Removes each saved attachment that no final CSV refers to, together with
                        // its temporary folder.
                        IOUtils.DeleteFile(file);
                        IOUtils.DeleteDirectory(IOUtils.GetDirectory(file), true);
                    }
                }

                //dele the tmp directory
                DoDeleteTmpDirectory(ATmpLocation);
            }
            catch (System.Exception ex)
            {
                // On any failure every attachment saved during this run is deleted with its
                // folder, and the exception is thrown again.
                GTEnvironment.Instance.AddToLog(LogLevel.Info, ex.Message);
                foreach (string file in listSavedPJ)
                {
                    IOUtils.DeleteFile(file);
                    IOUtils.DeleteDirectory(IOUtils.GetDirectory(file), true);
                }
                throw;
            }
            finally
            {
                // Called on every path; after the commits above, nothing is left pending for these
                // calls to undo.
                dbCli.RollbackTransaction();
                dbCal.RollbackTransaction();
                AddEndToLog();
            }
        }
    }
}
