/*
 * Turns questionnaire launch settings into one personalised CSV file per MO/PB pair. LoadFromXml
 * builds the diffusion kernel, validates the axis components and reads the compartment list with
 * its source tables. SetExecutionParams then fixes the statement date, the optional message, the
 * selected lines and the signing options. DoLeftOuterJoinAndTranspoToCSVs fills each compartment's
 * CSV from a kernel join and may pass it through an external transposition.
 * BuildQstPersoItemMapping groups those compartments by MO/PB, JoinAndSaveCVSs merges and writes
 * each group, and GetRootCompartmentValues reads typed root-axis values from the first row.
 * Prepare runs separately and emits kernel, message and compartment XML inside transactions on
 * both databases.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Soldebex.GT.Database;
using Soldebex.GT.Processes;
using Soldebex.GT.QstX;

namespace Soldebex.GT.Actions
{
    internal class GTActionLancementRestitution : GTActionLancementPublication
    {
        public GTActionLancementRestitution(DB.DBParams calParams, DB.DBParams cliParams, long AId)
            : base(calParams, cliParams, AId)
        {
        }

        /// <summary>
        /// The launch type code is the only thing that distinguishes this action from a campaign
        /// launch, apart from the QstPerso flags.
        /// </summary>
        public override int ActionType()
        {
            return GTAction.ACT_LAUNCH_RST;
        }

        /// <summary>
        /// Passes true for the last two QstPerso arguments, where the campaign launch passes false
        /// for both.
        /// </summary>
        protected override QstPerso CreateQstPerso(long ACsntId, long AQId, string ASentAddress, string ARepoGUID, bool AUseAddrValidation, int AAuthentMode, PublicationFlags APubFlags)
        {
            return new QstPerso(ACsntId, AQId, ASentAddress, ARepoGUID,
                                   AUseAddrValidation, AAuthentMode, APubFlags, true, true);
        }
    }

    internal class GTActionLancementCampagne : GTActionLancementPublication
    {
        public GTActionLancementCampagne(DB.DBParams calParams, DB.DBParams cliParams, long AId)
            : base(calParams, cliParams, AId)
        {
        }

        /// <summary>
        /// Returns the campaign launch code, which is how callers tell the two subclasses apart.
        /// </summary>
        public override int ActionType()
        {
            return GTAction.ACT_LAUNCH_CAMP;
        }

        /// <summary>
        /// Same construction as the restitution launch, but with both trailing QstPerso flags set
        /// to false.
        /// </summary>
        protected override QstPerso CreateQstPerso(long ACsntId, long AQId, string ASentAddress, string ARepoGUID, bool AUseAddrValidation, int AAuthentMode, PublicationFlags APubFlags)
        {
            return new QstPerso(ACsntId, AQId, ASentAddress, ARepoGUID,
                                   AUseAddrValidation, AAuthentMode, APubFlags, false, false);
        }
    }

    /// <summary>
    ///   Action XLSX/CSV
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    internal abstract class GTActionQstOrXLSX : GTActionWithModelQst
    {
        /// <summary>
        /// Links one configured source table to one questionnaire compartment. ReadCompartment sets
        /// SrcTable, Compartment and Order, and BuildCompDataCsv later sets Csv and
        /// LeftJoinColsTypes.
        /// </summary>
        public class CompartmentData
        {
            public DBTable SrcTable;
            public Compartment Compartment;
            public StringCsvLineOrganized Csv;

            public List<DB.OrderInfo> Order;
            /// <summary>
            /// Maps each output column header to the .NET type the data reader reported for it.
            /// When a header appears twice, the first column's type is kept.
            /// </summary>
            public Dictionary<String, Type> LeftJoinColsTypes;
        }

        protected const String XML_ROOT = "Root";
        /// <summary>
        /// Replaced on every LoadFromXml. When its Table is set, the statement date is read from
        /// that table instead of from the execution parameters.
        /// </summary>
        protected SourceDateArrete m_SourceDateArrete;

        protected DiffusionKernel m_Kernel;
        protected bool m_PersoErrorsAsErrors;
        protected PublicationFlags m_PublicationFlags;

        protected string m_TaggedQstName;
        /// <summary>
        /// Null means every kernel line is used. Otherwise only lines whose key is in the
        /// dictionary are used, and a non-empty value replaces that line's recipient address.
        /// </summary>
        protected Dictionary<AxesValues, String> m_SelectedValues;

        protected List<TypedAxis> m_RootAxes;

        /// <summary>
        /// When non-empty, CheckEMailAddresses uses this address for every line. It is read from
        /// the parameters only while m_AuthEMailRedirecting is true.
        /// </summary>
        protected String m_GlobalRedirAddr;
        protected String m_RepoGUID;

        /// <summary>
        /// SetExecutionParams sets this from the Message element and resets it to null when that
        /// element is absent.
        /// </summary>
        protected Message m_MsgSend = null;

        /// <summary>
        /// Signer le fichier de réponse
        /// </summary>
        protected bool m_DoSign;
        /// <summary>
        /// Crypter la réponse
        /// </summary>
        protected bool m_DoCryptAnswer;

        /// <summary>
        /// Filled in XML declaration order by ReadCompartment and cleared at the start of each
        /// LoadFromXml, so a reload does not add to the old entries.
        /// </summary>
        protected readonly List<CompartmentData> m_CompartmentsDatas = new List<CompartmentData>();

        /// <summary>
        ///   Diffusion controlling addresses by program
        /// </summary>
        protected bool m_AuthEMailRedirecting = true;

        public GTActionQstOrXLSX(DB.DBParams calParams, DB.DBParams cliParams, long AId)
            : base(calParams, cliParams, AId)
        {
        }

        /// <summary>
        /// Returns the live list, so any change a caller makes affects later joins and mappings.
        /// </summary>
        public List<CompartmentData> CompartmentsDatas
        {
            get { return m_CompartmentsDatas; }
        }

        public Message MsgSend
        {
            get { return m_MsgSend; }
            set { m_MsgSend = value; }
        }

        public SourceDateArrete StatmentDateSrc
        {
            get { return m_SourceDateArrete; }
        }

        public DiffusionKernel Kernel
        {
            get { return m_Kernel; }
        }

        /// <summary>
        /// Chooses which subset of the model's messages Prepare writes under the Messages element.
        /// </summary>
        protected abstract MessageType MsgType();

        /// <summary>
        /// Splits the text on '\r' and turns every '\n' into a space. A segment that began with
        /// '\n' therefore starts with a space. "CKLN Error:" counts only when it is at position 0
        /// of the resulting segment, while the other three markers count anywhere in it.
        /// </summary>
        protected static List<String> ExtractPersoErrors(string ASrc)
        {
            var lns = ASrc.Split('\r');
            var persoErrors = new List<String>();
            foreach (var ln in lns)
            {
                var ln2 = ln.Replace('\n', ' ');
                if (ln2.IndexOf(": invalid value with message:") >= 0 || ln2.IndexOf("CKLN Error:") == 0 ||
                    ln2.IndexOf(", duplicate key") >= 0 || ln2.IndexOf(", invalid key") >= 0)
                {
                    persoErrors.Add(ln2);
                }
            }
            return persoErrors;
        }

        /// <summary>
        /// Builds one TypedAxis for each full column of the questionnaire tree root, taking the
        /// type from the column definition. GetRootCompartmentValues uses this type only when no
        /// compartment reader reported one.
        /// </summary>
        protected List<TypedAxis> GetRootAxes()
        {
            var lst = new List<TypedAxis>();

            foreach (var col in Qst.Tree.Root.GetFullColumns())
            {
                var obj = new TypedAxis
                    {
                        ColName = col.Name,
                        ColType = col.GetDotNetType()
                    };
                lst.Add(obj);
            }

            return lst;
        }

        /// <summary>
        /// Reads the reader to its end but does not dispose it; the caller does. A column name is
        /// replaced by the component header when the questionnaire resolves it, so the CSV columns
        /// match questionnaire headers.
        /// </summary>
        protected static void BuildCompDataCsv(CompartmentData AData, DbDataReader AReader, Questionnaire AQst)
        {
            // Le reader nous donne une table SQL->Transpo
            List<String> columnNames = new List<string>();
            AData.LeftJoinColsTypes = new Dictionary<string, Type>();
            for (int iField = 0; iField < AReader.FieldCount; iField++)
            {
                var colname = AReader.GetName(iField);
                Component comp;
                if (AQst.GetFirstComponentFromHeader(colname, out comp))
                    colname = comp.Header;
                columnNames.Add(colname);
                if (!AData.LeftJoinColsTypes.ContainsKey(colname))
                    AData.LeftJoinColsTypes.Add(colname, AReader.GetFieldType(iField));
            }
            // On crée un CSV pour l'ensemble des colonnes qu'on a
            AData.Csv = new StringCsvLineOrganized(columnNames, false);
            // On copie les datas SQL en les éventuellement nettoyant du type Oracle->String/CSV
            while (AReader.Read())
            {
                List<String> values = new List<string>();
                for (int iField = 0; iField < AReader.FieldCount; iField++)
                    values.Add(Convert.ToString(AReader.GetValue(iField)));
                AData.Csv.AddLine(values, "");
            }
        }

        /// <summary>
        /// Runs once per compartment, in list order, for kernel line Row. m_DateArrete must already
        /// be set, because it is written into each CSV.
        /// </summary>
        protected void DoLeftOuterJoinAndTranspoToCSVs(int Row, string ADirectory, DB aDb = null)
        {
            for (int j = 0; j < m_CompartmentsDatas.Count; j++)
            {
                CompartmentData data = m_CompartmentsDatas[j];

                bool bAll;

                // On réservera m_Kernel.DoLeftOuterJoin aux extractions
                // statiques. Pour des extractions "en temps réel", il faudra
                // utiliser des left outer join SQL pour chaque compartiment.
                User joinUser = null;
                // When there is no session, the join runs with a null user.
                if (Session != null)
                    joinUser = Session.User;
                // The reader is disposed as soon as BuildCompDataCsv has copied all its rows into
                // the CSV.
                using (var reader = m_Kernel.DoLeftOuterJoin(data.SrcTable, data.Order.ToArray(),
                                                             joinUser, Row, null, out bAll, aDb))
                    BuildCompDataCsv(data, reader, Qst);

                // Cas particulier de Date_Arrete présent uniquement par jointure sur
                // le config store
                if (!data.Csv.ContainsColumn("Date_Arrete"))
                    data.Csv.AddColumn("Date_Arrete", m_DateArrete.ToShortDateString());
                else // par contre, une date d'arrete dans les tables/vues met la date d'arrete partout
                    data.Csv.SetColumnValue("Date_Arrete", m_DateArrete.ToShortDateString());

                // The file round trip happens only when the join reports bAll as false and the
                // compartment has a transposition. In every other case the joined CSV is kept as
                // it is.
                if (!bAll && data.Compartment.Transpo != null) // transpo that uses table columns
                {
                    /// On fait une jointure externe tout de suite
                    // Noms de fichiers
                    string tmpIn = ADirectory + "\\1.tmp1";
                    string tmpOut = ADirectory + "\\1.tmp2";
                    string tmpKeyCsv = ADirectory + "\\1.tmp3";

                    try
                    {
                        // On écrit le CSV d'entré dans un fichier
                        data.Csv.SaveToFile(tmpIn);
                        // On écrit la clé de transposition dans un fichier
                        data.Compartment.Transpo.SaveHeadersToCsv(tmpKeyCsv, m_DateArrete, null, false);

                        // On lance la transposition
                        ExternProcess.RunTranspo(data.Compartment.Transpo, tmpIn, tmpOut, tmpKeyCsv, false);

                        // On charge le fichier transposé
                        data.Csv.LoadFromFile(tmpOut);
                    }
                    finally
                    {
                        IOUtils.DeleteFile(tmpIn);
                        IOUtils.DeleteFile(tmpOut);
                        IOUtils.DeleteFile(tmpKeyCsv);
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        public List<QstPersoMapping> BuildQstPersoItemMapping(string AQstSentDir)
        {
            return BuildQstPersoItemMapping(AQstSentDir, m_CompartmentsDatas);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        public static List<QstPersoMapping> BuildQstPersoItemMapping(String AQstSentDir, List<CompartmentData> compartmentDatas)
        {// Tri trié bien dans l'ordre pour le perso
            var lst = new List<QstPersoMapping>();
            // The dictionary only looks up existing groups; the list holds the result order.
            var dict = new Dictionary<StringCouple, QstPersoMapping>();
            foreach (CompartmentData data_ in compartmentDatas)
            {
                QstPersoMapping qstPersoMapping;
                string mo = data_.Compartment.MOName;
                string pb = data_.Compartment.PBName;
                StringCouple c = new StringCouple(mo, pb);

                if (dict.TryGetValue(c, out qstPersoMapping))
                    qstPersoMapping.Compartments.Add(data_);
                else
                {
                    // Each new pair gets "dir\MO-PB.csv" built from sanitised names.
                    // GetNextFileName is then applied, so the stored path can differ from this
                    // one.
                    String filePath = string.Format("{0}\\{1}-{2}.csv", AQstSentDir,
                                                    IOUtils.GetValidFileName(mo), IOUtils.GetValidFileName(pb));
                    qstPersoMapping = new QstPersoMapping();
                    qstPersoMapping.Item = new QstPerso.Item(mo, pb,
                                                                      IOUtils.GetNextFileName(filePath, false));
                    qstPersoMapping.Compartments = new List<CompartmentData>();
                    qstPersoMapping.Compartments.Add(data_);
                    lst.Add(qstPersoMapping);

                    dict.Add(c, qstPersoMapping);
                }
            }

            return lst;
        }

        /// <summary>
        /// For each mapping, sorts the compartments in place by TranspoName and left-outer-joins
        /// their CSVs starting from the first. The result goes to the mapping's file path.
        /// </summary>
        public static void JoinAndSaveCVSs(List<QstPersoMapping> AMappings)
        {
            for (int i = 0; i < AMappings.Count; i++)
            {
                var mapping = AMappings[i];
                /// Compartments existe car les champs Perso sont le résultat
                /// d'une jointure externe générique entre tous les axes du
                /// questionnaire
                if (mapping.Compartments.Count <= 0) throw new EGtException("Wrong QstPersoMapping");

                // The comparer raises an internal error if two compartments in one mapping have
                // different MO or PB names, ignoring case. Otherwise it orders them by TranspoName
                // using a case-sensitive comparison.
                mapping.Compartments.Sort((d1, d2) =>
                                          {
                                              Compartment c1 = d1.Compartment;
                                              Compartment c2 = d2.Compartment;

                                              if (string.Compare(c1.MOName, c2.MOName, true) != 0)
                                                  throw new EGtAction(
                                                      "Internal error: BuildCVSs: different MO {0} and {1}",
                                                      c1.MOName, c2.MOName);
                                              if (string.Compare(c1.PBName, c2.PBName, true) != 0)
                                                  throw new EGtAction(
                                                      "Internal error: BuildCVSs: different PB {0} and {1}",
                                                      c1.PBName, c2.PBName);

                                              return string.Compare(c1.TranspoName, c2.TranspoName);
                                          });

                // After the sort, this is the compartment with the lowest transposition name. Its
                // rows drive the whole join.
                StringCsvLineOrganized perso = mapping.Compartments[0].Csv;
                if (mapping.Compartments.Count == 1)
                    perso.SaveToFile(mapping.Item.FilePath);
                else
                {
                    for (int j = 1; j < mapping.Compartments.Count; j++)
                    {
                        var data_compartment = mapping.Compartments[j];
                        // Left outer join, so every row of the first CSV is kept and each later
                        // compartment only adds columns to matching rows.
                        perso = perso.JoinWith(data_compartment.Csv, JoinType.jtLeftOuter);
                    }

                    perso.SaveToFile(mapping.Item.FilePath);
                }
            }
        }

        /// <summary>
        /// Sorts the caller's list in place by MO, then PB, ignoring case. The first mapping in
        /// that order that has records and contains a root column supplies that column's value. For
        /// example, if (B,P) and (A,Q) both contain column X, X is taken from row 0 of (A,Q).
        /// </summary>
        protected static Dictionary<String, Object> GetRootCompartmentValues(List<QstPersoMapping> AMappings, List<TypedAxis> rootAxes)
        {
            var vals = new Dictionary<string, object>();
            // On tri les mappings pour prendre les valeurs qui nous semble les
            // plus "fondamentales" (e.g. la valeur séléctionnée par le généreur,
            // même si cette valeur ne se trouve pas dans le compartiment racine)
            AMappings.Sort((q1, q2) =>
                           {
                               int l = string.Compare(q1.Item.MO, q2.Item.MO, true);
                               if (l != 0)
                                   return l;
                               return string.Compare(q1.Item.PB, q2.Item.PB, true);
                           });

            foreach (QstPersoMapping mapping in AMappings)
            {
                // Assumes at least one compartment per mapping, which BuildQstPersoItemMapping
                // always provides. Only the first compartment's CSV is inspected.
                StringCsvLineOrganized csv = mapping.Compartments[0].Csv;
                if (csv.RecordCount != 0)
                {
                    foreach (TypedAxis axe in rootAxes)
                    {
                        if (csv.ContainsColumn(axe.ColName) && !vals.ContainsKey(axe.ColName))
                        {
                            // The type reported by the first compartment reader that had this
                            // column takes priority over the type from the root definition.
                            Type dataType = axe.ColType;
                            foreach (var compData in mapping.Compartments)
                            {
                                var cols = compData.LeftJoinColsTypes;
                                if (cols.ContainsKey(axe.ColName))
                                {
                                    dataType = cols[axe.ColName];
                                    break;
                                }
                            }
                            String sVal = csv.GetValueAt(axe.ColName, 0);
                            try
                            {
                                // An empty cell gives null rather than a conversion. Any other
                                // value goes through Convert.ChangeType with the current culture,
                                // and any failure becomes a root-axis conversion error that names
                                // the column, the value and the type.
                                Object value = String.IsNullOrEmpty(sVal)
                                    ? null
                                    : Convert.ChangeType(sVal, dataType);
                                vals.Add(axe.ColName, value);
                            }
                            catch
                            {
                                throw new EGtActionCannotConvertRootAxisValue("Root axis {0}: cannot convert value {1} to type {2}",
                                                                              axe.ColName, sVal, dataType.ToString());
                            }
                        }
                    }
                }
            }
            return vals;
        }

        public Dictionary<String, Object> GetRootCompartmentValues(List<QstPersoMapping> AMappings)
        {
            // Depends on m_RootAxes, which is set by LoadFromXml.
            return GetRootCompartmentValues(AMappings, m_RootAxes);
        }

        /// <summary>
        /// Checks the address of every selected kernel line. A line with no address at all throws
        /// at once. Addresses the kernel rejects are collected and reported together in one
        /// exception after the loop.
        /// </summary>
        protected void CheckEMailAddresses()
        {
            var errorLog = new StringBuilder("");

            bool hasErrors = false;
            bool first = true;

            for (int i = 0; i < m_Kernel.Lines.Count; i++)
            {
                AxesValues axesValues = m_Kernel.LineToKeyAxesValues(i);
                // 1 Le mail ne concerne que les lignes considérées
                if (m_SelectedValues == null || m_SelectedValues.ContainsKey(axesValues))
                {
                    // 2 On récupère le mail de l'AdrBook
                    String eMailAddress = m_GlobalRedirAddr;
                    if (String.IsNullOrEmpty(eMailAddress))
                    {
                        eMailAddress = m_Kernel.GetMailRecipientEMail(i);
                        // The indexer cannot miss here, because the condition above already
                        // required the key whenever m_SelectedValues is non-null. A non-empty
                        // selected value wins over the address book entry.
                        if (m_SelectedValues != null && !String.IsNullOrEmpty(m_SelectedValues[axesValues]))
                            eMailAddress = m_SelectedValues[axesValues];
                        if (String.IsNullOrEmpty(eMailAddress))
                            throw new EGtException("No email for line {0}", i);
                    }

                    String msg;
                    if (!m_Kernel.CheckEMailAddress(eMailAddress, i, out msg))
                    {
                        hasErrors = true;
                        // Un grand bordel pour un string builder qui rajoute des \n en fin de ligne sauf la première
                        if (!first)
                            errorLog.Append("\n");
                        errorLog.Append(msg);
                        first = false;
                    }
                }
            }

            if (hasErrors)
                throw new EGtCliDataInvalidEMailFromCA(errorLog.ToString());
        }

        /// <summary>
        /// Runs the checks only in diagnostic mode, which LoadCommonExecutionParams turns on from
        /// the DiagMode element. The per-compartment checks run once for each compartment.
        /// </summary>
        protected void DoDiagnostics()
        {
            if (!m_DiagMode)
                return;

            DiagnosticLancement.CheckAddValAxesFormOrEdit(m_Kernel, Qst);
            DiagnosticLancement.CheckDiffusionCase(m_Kernel, m_SelectedValues);
            foreach (CompartmentData data in m_CompartmentsDatas)
                Diagnostic.CheckTableContainsAtLeastOneSpecificAxis(data.Compartment, data.SrcTable);

            DiagnosticLancement.CheckCAKeys(dbCli, m_Kernel);

            foreach (CompartmentData data in m_CompartmentsDatas)
                DiagnosticLancement.CheckDataKeys(dbCli, data.Compartment, data.SrcTable,
                                                         m_Kernel.RelAff.AxesDiffusions);
            // The single-row check on the statement date source applies only when that source is a
            // table.
            if (m_SourceDateArrete.Table != null)
                Diagnostic.CheckDateArreteOneRow(m_SourceDateArrete.Table);
            DiagnosticLancement.CheckDiffusionAndDANumberFormat(m_Kernel, Qst);
            DiagnosticLancement.CheckKernelCustomizable(m_Kernel, Qst);
            Diagnostic.CheckTranspoNumberFormatToAxeValeur(Qst);
            DiagnosticLancement.CheckAnonDateArrete(Qst, m_DateArrete);
            foreach (CompartmentData data in m_CompartmentsDatas)
                DiagnosticLancement.CheckQstConstraintVsDB(data.Compartment, data.SrcTable);
        }

        /// <summary>
        /// When no component matches the header, nothing is checked. Otherwise the component must
        /// be a customizable control without a formula, and ALeftMessage prefixes the error, e.g.
        /// Diffusion axis "X" is a formula.
        /// </summary>
        protected void CheckCtrlNoFormulaCustomizable(Questionnaire AQst, String AAxe, string ALeftMessage)
        {
            Component comp;
            if (AQst.GetFirstComponentFromHeader(AAxe, out comp))
            {
                if (comp.Typ != ComponentType.control)
                    throw new EGtActionInvalidConfig("{0} \"{1}\" is not a control", ALeftMessage, AAxe);
                if (comp.HasFormula)
                    throw new EGtActionInvalidConfig("{0} \"{1}\" is a formula", ALeftMessage, AAxe);
                if (!comp.Customizable)
                    throw new EGtActionInvalidConfig("{0} \"{1}\" is not customizable", ALeftMessage, AAxe);
            }
        }

        /// <summary>
        /// Extension point called at the end of LoadFromXml, after the kernel, the compartments and
        /// the root axes are all set.
        /// </summary>
        protected virtual void AdditionalLoadParams(XElement ARoot)
        {
        }

        public override void LoadConfig(string AName, long AIdMdl, XElement rootNode)
        {
            base.LoadConfig(AName, AIdMdl, rootNode);
        }

        /// <summary>
        /// Rebuilds all configuration state from the model XML. It must run before Prepare and
        /// SetExecutionParams, which both use m_Kernel and m_SourceDateArrete.
        /// </summary>
        protected override void LoadFromXml(XElement rootNode)
        {
            base.LoadFromXml(rootNode);
            m_CompartmentsDatas.Clear();

            m_PersoErrorsAsErrors = false;
            m_PublicationFlags = PublicationFlags.None;
            m_SourceDateArrete = new SourceDateArrete();

            m_TaggedQstName = XmlUtils.ReadXmlEltStr(rootNode, "TaggedQstName");
            if (String.IsNullOrEmpty(m_TaggedQstName))
                m_TaggedQstName = new SysVarModelName(null).GetTag();
            // Flags are stored as an integer that defaults to 0, i.e. None. Any non-zero value
            // requires the environment to have a publication URL.
            m_PublicationFlags = (PublicationFlags)XmlUtils.ReadXmlEltInt32(rootNode, "PublicationFlags", 0);
            if (m_PublicationFlags != PublicationFlags.None && !GTEnvironment.Instance.HasPublishURL)
                throw new EGtActionInvalidConfig("Cannot use publication: instance has not publication URL");

            m_PersoErrorsAsErrors = XmlUtils.ReadXmlEltBool(rootNode, "PersoErrorAsErrors");

            m_AuthEMailRedirecting = XmlUtils.ReadXmlEltBool(rootNode, "AuthEMailRedirecting");

            // The address book and the relation affectation are read from the same root node. Init
            // must complete before RelAff.AxesDiffusions and AddrBook.AxeEMail are used below.
            m_Kernel = new DiffusionKernel(dbCli, new AddressBook(dbCli, rootNode),
                                           new RelationAffectation(dbCli, rootNode),
                                           Model);
            m_Kernel.Init();

            foreach (string axe in m_Kernel.RelAff.AxesDiffusions)
                CheckCtrlNoFormulaCustomizable(Qst, axe, "Diffusion axis");
            CheckCtrlNoFormulaCustomizable(Qst, m_Kernel.AddrBook.AxeEMail, "EMail axis");
            CheckCtrlNoFormulaCustomizable(Qst, "Date_Arrete", "Statement date");

            XElement dateNode = rootNode.Element("DateArrete");
            if (dateNode != null)
                m_SourceDateArrete.LoadFromXml(dateNode, dbCli, true);

            // Compartments are required; ReadCompartment throws when the element is missing. The
            // root axes are computed only after that has succeeded.
            ReadCompartment(rootNode.Element("Compartments"), m_CompartmentsDatas, Qst, dbCli);
            m_RootAxes = GetRootAxes();

            AdditionalLoadParams(rootNode);
        }

        /// <summary>
        /// Appends one CompartmentData for each Compartment element, in document order. MO, PB and
        /// TR must name a compartment in the questionnaire tree.
        /// </summary>
        protected static void ReadCompartment(XElement Comps, List<CompartmentData> compartmentDatas, Questionnaire Qst, DB dbCli)
        {
            if (Comps == null)
                throw new EGtActionInvalidConfig("No compartments in XML");

            foreach (XElement compNode in Comps.Elements("Compartment"))
            {
                CompartmentData data = new CompartmentData();

                data.SrcTable = new DBTable(dbCli, compNode.Element("TableName").Value);
                data.SrcTable.FetchColumns(true);

                string MO = XmlUtils.ReadXmlEltStr(compNode, "MO", true);
                string PB = XmlUtils.ReadXmlEltStr(compNode, "PB", true);
                string TR = XmlUtils.ReadXmlEltStr(compNode, "TR", true);
                data.Compartment = Qst.Tree.GetCompartment(MO, PB, TR);
                if (data.Compartment == null)
                    throw new EGtActionInvalidConfig("Unkwown compartment ('{0}', '{1}', '{2}')", MO, PB, TR);

                // The sort order comes from the compartment node and is checked against the source
                // table's columns, which were fetched just before.
                data.Order = SortingFromXml(data.SrcTable, compNode);

                // Sets the flag on the compartment object shared with the questionnaire tree. The
                // flag is set before the check below has run.
                data.Compartment.HasTable = true;
                compartmentDatas.Add(data);
            }

            // This check runs after all compartments are read. A root-pattern compartment whose
            // key component belongs to a transposition makes the whole configuration invalid.
            foreach (CompartmentData data in compartmentDatas)
                if (data.Compartment.IsRootPB() && data.Compartment.PB.HasKeyInTranspo())
                    throw new EGtActionInvalidConfig(
                        "Pattern {0} cannot be associated with a table/view because a key component belongs to a transposition.",
                        data.Compartment.PBName);
        }

        /// <summary>
        /// Wraps the output of the writer overload in a Root element and returns it as a string.
        /// </summary>
        public override string Prepare(string AParams)
        {
            MemoryStream ms;
            using (var writer_ = XmlUtils.GetNewWriter(out ms, false))
            {
                writer_.WriteStartElement(XML_ROOT);
                Prepare(AParams, writer_);
                writer_.WriteFullEndElement();

                // Comme on enregistre pas avant d'avoir rempli la table Action, XmlUtils détecte pas la balise racine
                writer_.Close();
                return StringUtils.StreamToString(ms);
            }
        }

        /// <summary>
        /// Runs the checks and XML writing between BeginTransaction and CommitTransaction on both
        /// databases. The commits are in the reverse order of the begins.
        /// </summary>
        public override void Prepare(string AParams, XmlWriter AWriter)
        {
            dbCli.BeginTransaction();
            dbCal.BeginTransaction();

            m_Kernel.RelAff.CheckKey();
            // The DateArrete element is written only when the statement date comes from a source
            // table.
            if (m_SourceDateArrete.Table != null)
            {
                m_DateArrete = m_SourceDateArrete.ReadDateArrete();
                XmlUtils.WriteStringToXml(AWriter, "DateArrete", ConvertUtils.ToDateArreteFmt(m_DateArrete, false));
            }
            string certPath = GTEnvironment.Instance.Config.CertFile;
            // CertAvailable is written only when a configured certificate file exists on disk.
            if (!String.IsNullOrEmpty(certPath) && File.Exists(certPath))
                XmlUtils.WriteStringToXml(AWriter, "CertAvailable", "1");

            if (Session != null)
                m_Kernel.ToXml(AWriter, dbCal, Session.User, ActionBit(), true);
            else
                m_Kernel.ToXml(AWriter, dbCal, null, ActionBit(), true);
            Model.Messages.SubList(MsgType()).ToXml(AWriter, "Messages");
            Model.SaveCompartmentsXML(AWriter);

            dbCal.CommitTransaction();
            dbCli.CommitTransaction();
        }

        /// <summary>
        /// Reads the options shared by all executions. DoCryptAnswer without DoSign is rejected
        /// before the certificate check. Without a usable certificate, both are then cleared
        /// silently, so requesting both without a certificate ends with both false.
        /// </summary>
        void LoadCommonExecutionParams(XElement ARoot)
        {
            m_DoSign = XmlUtils.ReadXmlEltBool(ARoot, "DoSign");
            m_DoCryptAnswer = XmlUtils.ReadXmlEltBool(ARoot, "DoCryptAnswer");
            if (m_DoCryptAnswer && !m_DoSign)
                throw new EGtInvalidParams();

            m_GlobalRedirAddr = null;
            if (m_AuthEMailRedirecting)
                m_GlobalRedirAddr = XmlUtils.ReadXmlEltStr(ARoot, "GlobalRedirAddr");

            string certPath = GTEnvironment.Instance.Config.CertFile;
            if (String.IsNullOrEmpty(certPath) || !File.Exists(certPath))
            {
                m_DoSign = false;
                m_DoCryptAnswer = false;
            }

            m_DiagMode = XmlUtils.ReadXmlEltBool(ARoot, "DiagMode");
            // Diagnostic mode forces preview, overriding the Preview value read earlier in
            // SetExecutionParams.
            if (m_DiagMode)
                m_Preview = true;
        }

        /// <summary>
        /// Parses the UTF-8 XML parameters. A table source of the statement date takes priority
        /// over the DateArrete element, which is required only when there is no table source.
        /// </summary>
        protected override void SetExecutionParams(string AString)
        {
            m_DiagMode = false;
            using (XmlReader reader_ = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AString))))
            {
                XElement rootNode_ = XElement.Load(reader_);

                if (m_SourceDateArrete.Table != null)
                    m_DateArrete = m_SourceDateArrete.ReadDateArrete();
                else if (!XmlUtils.TryReadXmlEltDate(rootNode_, "DateArrete", out m_DateArrete))
                    throw new EGtInvalidParams("Missing or invalid statement date");
                XElement msgNode = rootNode_.Element("Message");
                if (msgNode != null)
                    m_MsgSend = Message.FromXml(msgNode, -1L);
                else
                    m_MsgSend = null;

                // Keeps only the date part, so a time component never reaches the CSV Date_Arrete
                // values.
                m_DateArrete = m_DateArrete.Date;
                m_Preview = XmlUtils.ReadXmlEltBool(rootNode_, "Preview");

                XElement kernelNode = rootNode_.Element("Kernel");
                if (kernelNode != null)
                    m_SelectedValues = GetSelectedKeyAxesValues(kernelNode, m_Kernel.RelAff.AxeLinkAddrbook);
                else
                    m_SelectedValues = null;

                LoadCommonExecutionParams(rootNode_);
            }
        }

        /// <summary>
        /// Pairs a column name with its .NET type. It describes a root axis when reading typed
        /// values from the first CSV row.
        /// </summary>
        protected class TypedAxis
        {
            public String ColName;
            public Type ColType;

            public TypedAxis()
            {
            }

            public TypedAxis(TypedAxis src)
            {
                ColName = (String)src.ColName.Clone();
                ColType = src.ColType;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
        public class QstPersoMapping
        {
            public QstPerso.Item Item = null;
            public List<CompartmentData> Compartments = new List<CompartmentData>();
        }

        /// <summary>
        /// Dictionary key for an MO/PB pair. Equality ignores case under the current culture, and
        /// the hash adds the two culture case-insensitive hashes, so equal pairs hash equally.
        /// </summary>
        protected class StringCouple : IEquatable<StringCouple>
        {
            public String MO;
            public String PB;

            public StringCouple(String AMO, String APB)
            {
                MO = AMO;
                PB = APB;
            }

            public override int GetHashCode()
            {
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(MO)
                    + StringComparer.CurrentCultureIgnoreCase.GetHashCode(PB);
            }

            public bool Equals(StringCouple ACouple)
            {
                return String.Compare(MO, ACouple.MO, true) == 0
                    && String.Compare(PB, ACouple.PB, true) == 0;
            }
        }
    }
}
