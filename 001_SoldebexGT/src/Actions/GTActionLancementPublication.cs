/*
 * Prepares a campaign launch of personalised questionnaires in one pass, then records and mails
 * them in a second pass. Execute checks the campaign against earlier launches for the same model
 * and statement date, then builds one ExecutionContext per selected kernel line on the calling
 * thread. It processes those contexts in parallel, each producing a personalised .qstx file and
 * one mail item. It writes ExecutionCampagne.xml, QstToSendList.xml and Sending.xml into the
 * temporary location. Commit reloads those three files, inserts the campaign and questionnaire
 * rows, grants rights, adds notifications and chat items, and sends the mails, so both passes must
 * agree on the XML element names.
 */
using Soldebex.GT.Database;
using Soldebex.GT.Processes;
using Soldebex.GT.QstX;
using Soldebex.GT.SMTP;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using static Soldebex.GT.Actions.GTActionQstOrXLSX;

namespace Soldebex.GT.Actions
{
    /// <summary>
    /// Relies on state inherited from GTActionQstOrXLSX, such as m_Kernel, m_RootAxes,
    /// m_DateArrete, m_PublicationFlags, m_SelectedValues, Model, dbCal and dbCli.
    /// AdditionalLoadParams and SetExecutionParams fill part of it, and Execute reads all of it.
    /// </summary>
    class GTActionLancementPublication : GTActionQstOrXLSX
    {

        /// <summary>
        /// Root-compartment axes requested as additional validation axes that are not already
        /// kernel columns. LoadAdditionalAxes fills the list, and each kernel line gets these axes
        /// appended with usage cuAddValidationAxis, so they become part of the stored key values.
        /// </summary>
        private System.Collections.Generic.List<TypedAxis> m_AddRootValidationAxes;
        /// <summary>
        /// Root-compartment axes requested as additional visualization axes that are not already
        /// kernel columns. They are appended to each kernel line with usage cuAddVisualisationAxis
        /// and checked against earlier campaigns separately from the validation key.
        /// </summary>
        private System.Collections.Generic.List<TypedAxis> m_AddVisualisationAxes;
        /// <summary>
        /// Read from the AuthentMode element as a plain integer and cast without any range check.
        /// DoProcessKernelLine passes it to QstPerso as an int again.
        /// </summary>
        private AuthentMode m_AuthentMode;

        /// <summary>
        /// Campaign-level parameters written by Execute into the temporary location and read back
        /// by Commit.
        /// </summary>
        private const string EXECCAMPAGNE_FILENAME = "ExecutionCampagne.xml";
        /// <summary>
        /// Per-questionnaire list written by Execute and read by Commit, GetPreviewXml and
        /// GetPreviewItemXml, all inside the same temporary location.
        /// </summary>
        private const string QSTTOSENDLIST_FILENAME = "QstToSendList.xml";
        public const int STATUS_QST_FAILED = 0;
        public const int STATUS_QST_SENT = 1;


        /// <summary>
        /// The numeric values matter: configuration supplies them as an int, and
        /// CreateExecutionContext forwards them to QstPerso as an int. Renumbering a member would
        /// change what both sides mean.
        /// </summary>
        private enum AuthentMode
        {
            None = 0,
            SimpleLogon = 1,
            SimpleLogonCheckMail = 2,
            ADFromEMail = 3
        }

        /// <summary>
        /// Campaign record that has to outlive Execute. It goes to ExecutionCampagne.xml before any
        /// line is processed and is reloaded in Commit before InsertIntoDB. Certificate is never
        /// serialized, so it is only set during the Execute pass.
        /// </summary>
        private class ExecutionCampagne
        {
            public long Id;
            public long ModelId;
            public string ModelPath;
            public DateTime DateArrete;
            public DateTime DateExec;
            public byte[] P12;
            public string P12Pwd;
            public SecurityFlags SecFlags;
            public PublicationFlags PubFlags;
            public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate;
            public long ActId;
            public long SyncId;
            public bool UseAddrValidation = true; // this is not the actual use of address validation but its trace at the campaign's time (=> in database CSNT_DataStructure is unused).
            public bool Restitution;

            /// <summary>
            /// Writes DateArrete through ConvertUtils.ToDateArreteFmt and DateExec in the sortable
            /// "s" format. DiffusionAxis is always written as an empty element. P12Pwd and the
            /// base64 P12 bytes are written only when the Signed flag is set, so P12 must not be
            /// null in that case or Convert.ToBase64String throws.
            /// </summary>
            public void SaveToXml(string AFileName)
            {
                using (XmlWriter lWr = XmlUtils.GetNewWriter(AFileName, false))
                {
                    lWr.WriteStartElement("Root");
                    XmlUtils.WriteStringToXml(lWr, "Id", this.Id.ToString());
                    XmlUtils.WriteStringToXml(lWr, "MId", this.ModelId.ToString());
                    XmlUtils.WriteStringToXml(lWr, "SyncActId", this.SyncId.ToString());
                    XmlUtils.WriteStringToXml(lWr, "AId", this.ActId.ToString());
                    XmlUtils.WriteStringToXml(lWr, "ModelPath", this.ModelPath);
                    XmlUtils.WriteStringToXml(lWr, "DateArrete", ConvertUtils.ToDateArreteFmt(this.DateArrete, true));
                    XmlUtils.WriteStringToXml(lWr, "DateExec", this.DateExec.ToString("s"));
                    lWr.WriteStartElement("DiffusionAxis");
                    lWr.WriteFullEndElement();
                    XmlUtils.WriteStringToXml(lWr, "SecurityFlags", ((int)SecFlags).ToString());
                    if ((SecFlags & SecurityFlags.Signed) != 0)
                    {
                        XmlUtils.WriteStringToXml(lWr, "P12Pwd", this.P12Pwd);
                        lWr.WriteStartElement("P12");
                        lWr.WriteCData(Convert.ToBase64String(this.P12));
                        lWr.WriteFullEndElement();
                    }
                    XmlUtils.WriteStringToXml(lWr, "PublicationFlags", ((int)PubFlags).ToString());
                    XmlUtils.WriteBoolToXml(lWr, "UseAddrValidation", this.UseAddrValidation);
                    XmlUtils.WriteBoolToXml(lWr, "Restitution", this.Restitution);
                    lWr.WriteFullEndElement();
                }
            }

            /// <summary>
            /// Reads back the elements written by SaveToXml and keeps only the date part of
            /// DateArrete. P12 and P12Pwd are cleared first, so an object reused for an unsigned
            /// campaign never keeps certificate data from an earlier load. AId, SecurityFlags and
            /// PublicationFlags are read with an extra 0 argument, unlike the other elements.
            /// </summary>
            public void LoadFromXml(string AFileName)
            {
                using (XmlReader lRd = XmlReader.Create(AFileName))
                {
                    XElement lRoot = XElement.Load(lRd);
                    this.ModelId = XmlUtils.ReadXmlEltInt64(lRoot, "MId");
                    this.ModelPath = XmlUtils.ReadXmlEltStr(lRoot, "ModelPath");
                    this.Id = XmlUtils.ReadXmlEltInt64(lRoot, "Id");
                    this.SyncId = XmlUtils.ReadXmlEltInt64(lRoot, "SyncActId");
                    this.ActId = XmlUtils.ReadXmlEltInt64(lRoot, "AId", 0);
                    this.DateArrete = XmlUtils.ReadXmlEltDateTime(lRoot, "DateArrete").Date;
                    this.DateExec = XmlUtils.ReadXmlEltDateTime(lRoot, "DateExec");
                    this.UseAddrValidation = XmlUtils.ReadXmlEltBool(lRoot, "UseAddrValidation");
                    this.SecFlags = (SecurityFlags)XmlUtils.ReadXmlEltInt32(lRoot, "SecurityFlags", 0);
                    this.PubFlags = (PublicationFlags)XmlUtils.ReadXmlEltInt32(lRoot, "PublicationFlags", 0);
                    this.P12 = null;
                    this.P12Pwd = null;
                    if ((this.SecFlags & SecurityFlags.Signed) != 0)
                    {
                        this.P12Pwd = XmlUtils.ReadXmlEltStr(lRoot, "P12Pwd");
                        this.P12 = Convert.FromBase64String(XmlUtils.ReadXmlEltStr(lRoot, "P12"));
                    }
                    this.Restitution = XmlUtils.ReadXmlEltBool(lRoot, "Restitution");
                }
            }

            /// <summary>
            /// Inserts one CampagneSent row and reads the model file at ModelPath into
            /// CSNT_MDL_BLOB, so that file must still exist when Commit runs. Without Signed, the
            /// certificate data is cleared and SecFlags is reset to None. For example, flags
            /// holding only AnsCrypt are stored as 0. ACT_SYNC_ID is NULL unless SyncDesc is set,
            /// and ACT_ID is NULL when ActId is zero or negative.
            /// </summary>
            public void InsertIntoDB(DB ADB)
            {
                if ((SecFlags & SecurityFlags.Signed) == 0)
                {
                    P12 = null;
                    P12Pwd = null;
                    SecFlags = SecurityFlags.None;
                }
                // Parameters are addressed by position, so the index of each value below must
                // match the position of its column name in this array.
                using (DBCommand lCmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.CampagneSent,
                    new string[] { "CSNT_ID", "MDL_ID", "CSNT_MDL_BLOB","CSNT_DATEARRETE", "CSNT_EXEC", "CSNT_P12", "CSNT_P12_PWD",
                        "CSNT_SECURITY_FLAGS", "MDL_USE_ADDRVALIDATION", "ACT_SYNC_ID", "ACT_ID", "CSNT_RESTITUTION" }))
                {
                    lCmd.Parameters[0].Value = Id;
                    lCmd.Parameters[1].Value = ModelId;
                    lCmd.Parameters[2].Value = IOUtils.FileToBytes(this.ModelPath);
                    lCmd.Parameters[3].Value = DateArrete.Date;
                    lCmd.Parameters[4].Value = DateExec;
                    lCmd.Parameters[5].Value = this.P12;
                    lCmd.Parameters[6].Value = this.P12Pwd;
                    lCmd.Parameters[7].Value = (int)this.SecFlags;
                    lCmd.Parameters[8].Value = this.UseAddrValidation ? 1 : 0;
                    if ((this.PubFlags & PublicationFlags.SyncDesc) != 0)
                    {
                        lCmd.Parameters[9].Value = this.SyncId;
                    }
                    else
                    {
                        lCmd.Parameters[9].Value = DBNull.Value;
                    }
                    if (this.ActId > 0)
                    {
                        lCmd.Parameters[10].Value = this.ActId;
                    }                    
                    else
                    {
                         lCmd.Parameters[10].Value = DBNull.Value;
                    }
                    lCmd.Parameters[11].Value = this.Restitution;
                    lCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// One personalised questionnaire waiting to be sent. QId comes from the QstSent sequence
        /// and also names its temporary folder and its mail item. After DoProcessKernelLine, EMail
        /// holds the To, BCC and CC addresses joined by commas, and AttachName holds the resolved
        /// document name.
        /// </summary>
        private class QstToSend
        {
            public long QId;
            public string FilePath;
            public string EMail;
            public string AttachName;
            public AxesValues KVValues; //axis values of "non ancetre" kernel columns
            public AxesValues RootExceptKVValues; // axis values of "ancetre" kernel columns

            /// <summary>
            /// Writes the child elements only. The caller opens and closes the surrounding Item
            /// element. Key values go under VS and the other root values under OVS, which
            /// LoadFromXml reads back under the same names.
            /// </summary>
            public void SaveToXml(XmlWriter AWriter)
            {
                XmlUtils.WriteStringToXml(AWriter, "Id", this.QId.ToString());
                XmlUtils.WriteStringToXml(AWriter, "FilePath", this.FilePath);
                XmlUtils.WriteStringToXml(AWriter, "EMail", this.EMail);
                XmlUtils.WriteStringToXml(AWriter, "AttachName", this.AttachName);
                this.KVValues.SaveToXml(AWriter, "VS");
                this.RootExceptKVValues.SaveToXml(AWriter, "OVS");
            }

            public void LoadFromXml(XElement ANode)
            {
                this.QId = XmlUtils.ReadXmlEltInt64(ANode, "Id");
                this.FilePath = XmlUtils.ReadXmlEltStr(ANode, "FilePath");
                this.EMail = XmlUtils.ReadXmlEltStr(ANode, "EMail");
                this.AttachName = XmlUtils.ReadXmlEltStr(ANode, "AttachName");
                this.KVValues = new AxesValues();
                this.KVValues.LoadFromXml(ANode.Element("VS"));
                this.RootExceptKVValues = new AxesValues();
                this.RootExceptKVValues.LoadFromXml(ANode.Element("OVS"));
            }

            /// <summary>
            /// Reads the personalised file from FilePath, so the temporary folder must still exist
            /// at Commit time. QSNT_SENT receives the current UTC time and QSNT_READ starts as
            /// false. Both axis-value blobs are serialized under the element name "VS", including
            /// the root values that the file format stores under OVS.
            /// </summary>
            public void InsertIntoDB(DB ADB, ExecutionCampagne ACampagne)
            {
                byte[] lBlob = IOUtils.FileToBytes(FilePath);
                using (DBCommand lCmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.QstSent,
                       new string[] { "QSNT_ID", "CSNT_ID", "QSNT_BLOB", "QSNT_SENT", "QSNT_KV_AXES_VALUES", 
                           "QSNT_EMAIL", "QSNT_ATTACHFILENAME", "QSNT_ROOTEKV_AXES_VALUES", "QSNT_READ" }))
                {
                    lCmd.Parameters[0].Value = QId;
                    lCmd.Parameters[1].Value = ACampagne.Id;
                    lCmd.Parameters[2].Value = lBlob;
                    lCmd.Parameters[3].Value = System.DateTime.UtcNow;
                    lCmd.Parameters[4].Value = KVValues.SaveToXml("VS").ToArray();
                    lCmd.Parameters[5].Value = EMail;
                    lCmd.Parameters[6].Value = AttachName;
                    lCmd.Parameters[7].Value = RootExceptKVValues.SaveToXml("VS").ToArray();
                    lCmd.Parameters[8].Value = false;
                    lCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Keyed by QId so that parallel workers in Execute can add entries without extra locking.
        /// TryAdd leaves an existing entry in place when a key repeats.
        /// </summary>
        private class QstToSendList : System.Collections.Concurrent.ConcurrentDictionary<long, QstToSend>
        {
            public void SaveToXml(string AFileName)
            {
                using (XmlWriter lWr = XmlUtils.GetNewWriter(AFileName, false))
                {
                    lWr.WriteStartElement("root");
                    XmlUtils.WriteStringToXml(lWr, "Ext", ".qstx");

                    lWr.WriteStartElement("Items");
                    // Enumerates the dictionary values, so the order of the saved items is
                    // whatever the concurrent dictionary yields, not the order in which the lines
                    // were processed.
                    foreach (QstToSend lVal in this.Values)
                    {
                        lWr.WriteStartElement("Item");
                        lVal.SaveToXml(lWr);
                        lWr.WriteFullEndElement();
                    }
                    lWr.WriteFullEndElement();
                    lWr.WriteFullEndElement();
                }
            }

            /// <summary>
            /// Clears the dictionary before loading. If the file holds duplicate Id values, the
            /// first item is kept and later ones are dropped by TryAdd.
            /// </summary>
            public void LoadFromXml(string AFileName)
            {
                this.Clear();
                using (XmlReader lRd = XmlReader.Create(AFileName))
                {
                    XElement lRoot = XElement.Load(lRd);
                    var lItems = lRoot.Element("Items");

                    foreach (XElement lVal in lItems.Elements("Item"))
                    {
                        QstToSend lQst = new QstToSend();
                        lQst.LoadFromXml(lVal);
                        this.TryAdd(lQst.QId, lQst);
                    }
                }
            }
        }

        /// <summary>
        /// Per-line input built on the calling thread by CreateExecutionContext. The static
        /// DoProcessKernelLine reads only this object, its DBPair and its arguments, never the
        /// action's fields. Each context gets its own Message, Questionnaire and compartment list.
        /// DoProcessKernelLine appends the additional axes to kernelLine in place.
        /// </summary>
        private class ExecutionContext
        {
            public AxesValues kernelLine;
            public string recipientEMail;
            public List<CompartmentData> compartmentDatas;
            public DateTime statmentDate;
            public SmallKernel kernel;
            public User user;
            public Soldebex.GT.QstX.Questionnaire qst;
            public SmallModel model;
            public List<TypedAxis> rootAxes;
            public List<TypedAxis> rootValidationAxes;
            public List<TypedAxis> visualizationAxes;
            public string taggedQstName;
            public string repoGUUID;
            public AuthentMode AuthentificationMode;
            public bool isRestitution;
            public byte[] blob;
            public string blobName;
            public bool persoErrorsAsErrors;
            public PublicationFlags publicationFlags;
            public Message message;
        }

        /// <summary>
        /// The cal and cli handles owned by one worker thread in Execute. Each method skips a null
        /// member, and commit, rollback and begin always act on cli first and cal second.
        /// </summary>
        private class DBPair
        {
            public DB cli;
            public DB cal;

            public void CommitTransactions()
            {
                if (cli != null)
                    cli.CommitTransaction();
                if (cal != null)
                    cal.CommitTransaction();
            }

            public void RollbackTransaction()
            {
                if (cli != null)
                    cli.RollbackTransaction();
                if (cal != null)
                    cal.RollbackTransaction();
            }

            public void BeginTransactions()
            {
                if (cli != null)
                    cli.BeginTransaction();
                if (cal != null)
                    cal.BeginTransaction();
            }
        }



        /// <summary>
        /// Validates the Axis children of AElt and returns, in AAxes, only the axes the kernel does
        /// not already have. Each name must not be a diffusion axis, must match a root axis
        /// ignoring case, and must not be a hyperlink or attachment in the questionnaire. When the
        /// kernel already has a column with that exact name, that column gets the usage flag and
        /// the axis is left out of AAxes. For example, with a root axis Region that is not in the
        /// kernel, Region is returned. A null AElt gives an empty list, never null.
        /// </summary>
        private void LoadAdditionalAxes(XElement AElt, List<string> ADiffAxes, Soldebex.GT.QstX.Questionnaire AQst, ColumnUsage AUsage, out List<TypedAxis> AAxes)
        {
            AAxes = new List<TypedAxis>();
            if (AElt == null)
                return;

            // Checking additional axes
            string lAxUsage = AUsage == ColumnUsage.cuAddVisualisationAxis ? "Additional visualization" : "Additional validation";
            // Axis elements with empty text are skipped without error.
            foreach (XElement lAxE in AElt.Elements("Axis"))
            {
                if (!String.IsNullOrEmpty(lAxE.Value))
                {
                    string lAxN = lAxE.Value;
                    if (ADiffAxes.Contains(lAxN))
                        throw new EGtActionInvalidConfig("{1} axis \"{0}\" already a diffusion axis.", lAxN, lAxUsage);

                    TypedAxis lAx = null;
                    for (int lAxI = 0; lAxI < m_RootAxes.Count; lAxI++)
                    {
                        if (String.Compare(m_RootAxes[lAxI].ColName, lAxN, true) == 0)
                        {
                            lAx = m_RootAxes[lAxI];
                            break;
                        }
                    }
                    if (lAx == null)
                        throw new EGtActionInvalidConfig("{1} axis \"{0}\" not in root compartment.", lAxN, lAxUsage);

                    // Checking types
                    Soldebex.GT.QstX.Component lFAx;
                    // The type check applies only when the questionnaire has a component with this
                    // header. An axis with no matching component passes unchecked.
                    if (AQst.GetFirstComponentFromHeader(lAx.ColName, out lFAx))
                    {
                        if (lFAx.Typ == Soldebex.GT.QstX.ComponentType.hyperlink)
                            throw new EGtActionInvalidConfig("{1} axis \"{0}\" cannot be a hyperlink.", lAxN, lAxUsage);
                        if (lFAx.Typ == Soldebex.GT.QstX.ComponentType.attachment)
                            throw new EGtActionInvalidConfig("{1} axis \"{0}\" cannot be an attachment.", lAxN, lAxUsage);
                    }

                    // Checking if already present in the kernel
                    bool lColAlreadyThere = false;
                    for (int lKerI = 0; lKerI < m_Kernel.TableColumns.Count; lKerI++)
                    {
                        if (m_Kernel.TableColumns[lKerI].Name == lAxN)
                        {
                            // Check incompatibility between additional validation and visualization
                            if (AUsage == ColumnUsage.cuAddVisualisationAxis && (m_Kernel.ColumnsUsage[lKerI] & ColumnUsage.cuAddValidationAxis) != 0)
                                throw new EGtActionInvalidConfig("Additional visualization axis \"{0}\" already an additionnal validation axis.", lAxN);
                            m_Kernel.AddColumnUsage(lKerI, AUsage);
                            lColAlreadyThere = true;
                            break;
                        }
                    }
                    if (!lColAlreadyThere)
                        AAxes.Add(lAx);
                }
            }
        }

        protected override MessageType MsgType()
        {
            return MessageType.QstSend;
        }

        /// <summary>
        /// The order is required: validation axes must be flagged on the kernel before
        /// visualization axes are checked against them. The loop below then catches the same
        /// conflict for axes that are not kernel columns and so sit only in the returned lists.
        /// Finally, when the licence's nRep is zero or more and the model does not use address
        /// validation, loading fails.
        /// </summary>
        protected override void AdditionalLoadParams(XElement ARoot)
        {
            this.m_AuthentMode = (AuthentMode)XmlUtils.ReadXmlEltInt32(ARoot, "AuthentMode");

            LoadAdditionalAxes(ARoot.Element("AddValidationAxes"), m_Kernel.RelAff.AxesDiffusions, this.Qst, ColumnUsage.cuAddValidationAxis, out m_AddRootValidationAxes);
            LoadAdditionalAxes(ARoot.Element("AddVisualizationAxes"), m_Kernel.RelAff.AxesDiffusions, this.Qst, ColumnUsage.cuAddVisualisationAxis, out m_AddVisualisationAxes);

            // Additional visualisations and additional addrvalidations cannot both be added
            foreach (TypedAxis lAdditional in m_AddVisualisationAxes)
            {
                foreach (TypedAxis lValidation in m_AddRootValidationAxes)
                {
                    if (lValidation.ColName == lAdditional.ColName)
                        throw new EGtActionInvalidConfig("Additional visualization axis \"{0}\" already an additionnel validation axis.", lAdditional.ColName);
                }
            }

            if (!this.Model.UseAddrValidation && LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nRep >=0)
            {
                throw new EGtCalDataUseMandatoryEMailValidation("EMail address validation mandatory for restricted licences. Update your model");
            }
        }

        /// <summary>
        /// Keeps only the values with neither additional-axis flag, sorted by column name. This
        /// lets earlier and current kernels be compared on their own columns, whatever extra axes
        /// each launch appended.
        /// </summary>
        private AxesValues GetSortedKernelMinusAdditionals(AxesValues AAxes)
        {
            AxesValues lRes = new AxesValues();
            foreach (AxisValue lAx in AAxes)
            {
                if ((lAx.ColUsage & ColumnUsage.cuAddValidationAxis) == 0 
                    && (lAx.ColUsage & ColumnUsage.cuAddVisualisationAxis) == 0)
                    lRes.Add(lAx);
            }
            lRes.SortByColumnNames(true);
            return lRes;
        }
        /// <summary>
        /// For the same model and statement date, compares this launch with every campaign already
        /// stored. It checks the address-validation flag, the sync action, the kernel structure,
        /// the ordered key columns and the ordered visualization columns, and throws on the first
        /// mismatch. When there is no earlier campaign, the readers return no rows and nothing is
        /// checked.
        /// </summary>
        private void CheckVsPreviousLaunch()
        {
            // Key columns in kernel column order, followed by the extra validation axes. This
            // order is the reference that each stored validation list is sorted into below.
            List<string> lKeyCols = new System.Collections.Generic.List<string>();
            for (int lKerI = 0; lKerI < m_Kernel.TableColumns.Count; lKerI++)
            {
                ColumnUsage lUsage = m_Kernel.ColumnsUsage[lKerI];
                if ((lUsage & (ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis)) != 0)
                    lKeyCols.Add(m_Kernel.TableColumns[lKerI].Name);
            }
            for (int i = 0; i < m_AddRootValidationAxes.Count; i++)
                lKeyCols.Add(m_AddRootValidationAxes[i].ColName);

            // visualisation cols
            System.Collections.Generic.List<string> lVisuCols = new System.Collections.Generic.List<string>();
            for (int i = 0; i < m_Kernel.TableColumns.Count; i++)
            {
                ColumnUsage lUsage = m_Kernel.ColumnsUsage[i];
                if ((lUsage & ColumnUsage.cuAddVisualisationAxis) != 0)
                    lVisuCols.Add(m_Kernel.TableColumns[i].Name);
            }
            for (int i = 0; i < m_AddVisualisationAxes.Count; i++)
                lVisuCols.Add(m_AddVisualisationAxes[i].ColName);

            // The same parameter name is used in all three queries. Each command adds its own
            // value, m_DateArrete.
            string lParamDate = this.dbCal.SQLMakeParam("PARAM");

            // 1 -> Check addr validation
            using (DBCommand lCmdUse = this.dbCal.CreateCommand("SELECT C.MDL_USE_ADDRVALIDATION FROM " + dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent) + " C " +
                "WHERE C.MDL_ID = " + this.Model.Id.ToString() +
                " AND C.CSNT_DATEARRETE = " + lParamDate + " "))
            {
                lCmdUse.AddParameter(lParamDate, m_DateArrete);
                using (System.Data.Common.DbDataReader lReader = lCmdUse.ExecuteReader())
                {
                    while (lReader.Read())
                    {
                        // Every earlier campaign row must carry the same flag. One row that
                        // differs from Model.UseAddrValidation is enough to throw.
                        bool lPrevUse = System.Convert.ToInt32(lReader.GetValue(0))!=0;
                        if (lPrevUse != this.Model.UseAddrValidation)
                            throw new EGtActionDifferentUseAddrValidation("A previous campaign was sent with address validation = {0}", lPrevUse.ToString());
                    }
                }
            }

            // 2-> Check synchronisation action
            long lSyncId = this.SyncId == 0 ? this.Id : this.SyncId;
            if ((m_PublicationFlags & PublicationFlags.SyncDesc) == 0)
                lSyncId = 0;

            using (DBCommand lCmdAct = dbCal.CreateCommand("SELECT C.ACT_SYNC_ID FROM " + dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent) + " C " +
                "WHERE C.MDL_ID = " + this.Model.Id.ToString() +
                " AND C.CSNT_DATEARRETE = " + lParamDate))
            {
                lCmdAct.AddParameter(lParamDate, m_DateArrete);
                using (System.Data.Common.DbDataReader lReader = lCmdAct.ExecuteReader())
                {
                    while (lReader.Read())
                    {
                        long lPrevSyncId = 0;
                        object lObj = lReader.GetValue(0);
                        if (!Convert.IsDBNull(lObj))
                            lPrevSyncId = Convert.ToInt64(lObj);
                        if (lPrevSyncId != lSyncId)
                            throw new EGtActionDifferentSyncAction("A previous campaign was sent with a different synchonizarion action");
                    }
                }
            }

            // 3-> Check existing AV validation structure
            using (DBCommand lCmdAV = dbCal.CreateCommand("SELECT Q.QSNT_KV_AXES_VALUES FROM " + dbCal.GTTableName(GTDBConsts.GTTable.QstSent) + 
                " Q INNER JOIN " + dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent) + " C ON C.CSNT_ID = Q.CSNT_ID " +
                "WHERE C.MDL_ID = " + this.Model.Id.ToString() +
                " AND C.CSNT_DATEARRETE = " + lParamDate + " "))
            {
                lCmdAV.AddParameter(lParamDate, m_DateArrete);
                // An empty value set built from the current kernel columns. Only its structure is
                // compared with each stored row.
                AxesValues lAVTot = m_Kernel.ColumnsToEmptyAxesValues(true);
                using (System.Data.Common.DbDataReader lReader = lCmdAV.ExecuteReader())
                {
                    while (lReader.Read())
                    {
                        AxesValues lAV = AxesValues.GetNewFromXml((byte[])lReader.GetValue(0));
                        lAV.SortByColumnNames(true);
                        AxesValues lBefKernel = GetSortedKernelMinusAdditionals(lAV);
                        AxesValues lKernel = GetSortedKernelMinusAdditionals(lAVTot);

                        // Fails through CheckSameStruct when the stored kernel columns differ from
                        // the current ones once both sides have lost their additional axes.
                        lKernel.CheckSameStruct(lBefKernel);
                        AxesValues lValidation = lAV.GetSortedValidation();
                        if (lValidation.Count != lKeyCols.Count)
                            throw new EGtActionDifferentKVAxes("A previous campaign was sent with different KV axis count: {0}:{1}.", lValidation.Count, lKeyCols.Count);

                        // Sorts the stored validation columns by their position in lKeyCols. A
                        // stored name missing from lKeyCols gets index -1, sorts first and then
                        // fails the name check. With equal counts, any renamed key column is
                        // reported at the first position where the names differ.
                        lValidation.Sort(delegate (AxisValue c1, AxisValue c2) { return lKeyCols.IndexOf(c1.ColName) - lKeyCols.IndexOf(c2.ColName); });
                        for (int i = 0; i < lValidation.Count; i++)
                        {
                            if (lValidation[i].ColName != lKeyCols[i])
                                throw new EGtActionDifferentKVAxes("A previous campaign was sent with different KV axes: {0}:{1}", lValidation[i].ColName, lKeyCols[i]);
                        }

                        // check visualisation structure
                        AxesValues lVisu = lAV.GetSortedVisualisation();
                        if (lVisu.Count != lVisuCols.Count)
                            throw new EGtActionDifferentVisualizationAxes("A previous campaign was sent with different visualization axis count: {0}:{1}.", lVisu.Count, lVisuCols.Count);

                        lVisu.Sort(delegate (AxisValue c1, AxisValue c2) { return lVisuCols.IndexOf(c1.ColName) - lVisuCols.IndexOf(c2.ColName); });
                        for (int i = 0; i < lVisu.Count; i++)
                        {
                            if (lVisu[i].ColName != lVisuCols[i])
                                throw new EGtActionDifferentVisualizationAxes("A previous campaign was sent with different visualization axes: {0}:{1}", lVisu[i].ColName, lVisuCols[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any status other than Opened for this model, date and restitution mode stops the launch.
        /// </summary>
        private void CheckCampaignClosed()
        {
            if (Campaign.GetCampaignStatus(this.dbCal, this.Model.Id, m_DateArrete, IsRestitution(), false) != CampaignStatus.Opened)
                throw new EGtCalDataCampaignClosed(Model.Name, m_DateArrete);
        }

        /// <summary>
        /// Writes Model.Blob into ADirectory under qstId followed by the model file name, with the
        /// extension forced to .qstx. For example, qstId "123" and BlobName "Survey.xlsx" give
        /// "123Survey.qstx". An empty qstId keeps the model's own name, which is how Execute builds
        /// ModelPath.
        /// </summary>
        private string SaveQstToTmp(string ADirectory, string qstId)
        {
            string lQstPath = ADirectory + "\\" + Path.ChangeExtension(qstId + Model.BlobName, ".qstx");
            using (FileStream fs = File.OpenWrite(lQstPath))
            {
                MemoryStream lOut = new MemoryStream(Model.Blob);
                lOut.WriteTo(fs);
                fs.Flush();
                fs.Close();
                return lQstPath;
            }
        }
        /// <summary>
        /// Static twin of the method above for worker threads, taking the blob and its name from
        /// the ExecutionContext instead of from Model.
        /// </summary>
        private static string SaveQstToTmp(byte[] blob, string blobName, string ADirectory, string qstId)
        {
            string lQstPath = ADirectory + "\\" + Path.ChangeExtension(qstId + blobName, ".qstx");
            using (FileStream fs = File.OpenWrite(lQstPath))
            {
                MemoryStream lOut = new MemoryStream(blob);
                lOut.WriteTo(fs);
                fs.Flush();
                fs.Close();
                return lQstPath;
            }
        }

        /// <summary>
        /// Method to overload to add some personalisation to the personalized qst upon creation
        /// </summary>
        /// <param name="ACsntId"></param>
        /// <param name="AQId"></param>
        /// <param name="ASentAddress"></param>
        /// <param name="ARepoGUID"></param>
        /// <param name="AUseAddrValidation"></param>
        /// <param name="AAuthentMode"></param>
        /// <param name="APubFlags"></param>
        /// <returns></returns>
        protected virtual Soldebex.GT.Processes.QstPerso CreateQstPerso(long ACsntId, long AQId, string ASentAddress, string ARepoGUID, bool AUseAddrValidation, int AAuthentMode, PublicationFlags APubFlags)
        {
            return null;
        }

        /// <summary>
        /// The static overload that DoProcessKernelLine calls. It passes isRestitution to QstPerso
        /// in both of the last two constructor arguments.
        /// </summary>
        protected static Soldebex.GT.Processes.QstPerso CreateQstPerso(long ACsntId, long AQId, string ASentAddress, string ARepoGUID, bool AUseAddrValidation, int AAuthentMode, PublicationFlags APubFlags, bool isRestitution)
        {
            return new Soldebex.GT.Processes.QstPerso(ACsntId, AQId, ASentAddress, ARepoGUID, AUseAddrValidation, AAuthentMode, APubFlags, isRestitution, isRestitution);
        }
        /// <summary>
        /// Produces one questionnaire for one kernel line. It takes a QId, fills compartment CSVs,
        /// appends the additional axes to the line, resolves the document name and system
        /// variables, and writes the perso XML. It then runs the external personalisation step and
        /// records the result in AToSendList and ASender. Both of those, and ASysVars, are shared
        /// by every worker, so only their add calls are used.
        /// </summary>
        private static void DoProcessKernelLine(ExecutionContext context, GTActionLancementPublication.DBPair dbPair, string ATmpLocation, List<SysVar> ASysVars, ExecutionCampagne ECampagne, GTActionLancementPublication.QstToSendList AToSendList, SMTPSender ASender)
        {
            // Diffusion axes must have values. A null here throws before any sequence number or
            // folder is used for the line.
            for (int cptDiff = 0; cptDiff < context.kernelLine.Count; cptDiff++)
            {
                AxisValue tmpVal = context.kernelLine[cptDiff];
                if  ((tmpVal.ColUsage & ColumnUsage.cuAxeDiffusion) != 0)
                {
                    if (Convert.IsDBNull(tmpVal.Value) || tmpVal.Value == null)
                    {
                        throw new EGtException("Null value for kernel axis {0} not allowed (email = {1})", tmpVal.ColName, context.recipientEMail);
                    }
                }
            }
             



            string lEntity = context.kernelLine.GetEntityString();
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Processing entity: {0}", lEntity);
            // Temporary directory
            long lQId = dbPair.cal.GetNextSequenceVal(GTDBConsts.GTSequence.QstSent);
            string lQstTmpDir = ATmpLocation + "\\" + lQId.ToString();
            IOUtils.CreateDirectory(lQstTmpDir, true);

            // Transposition of datas
            DoLeftOuterJoinAndTranspoToCSVs(context, lQstTmpDir, dbPair.cli);

            List<QstPersoMapping> lQstPersoItems = BuildQstPersoItemMapping(lQstTmpDir, context.compartmentDatas);

            // Preparing variables and bookmarks substitutions

            JoinAndSaveCVSs(lQstPersoItems);
            // Copies the shared list so that per-line variables such as the instance and publish
            // URLs do not leak into other lines or threads.
            List<SysVar> lSysVars = new List<SysVar>(ASysVars);
            lSysVars.Add(new SysVarUrlInstanceAnswer(context.model.ProjectId, context.model.MId, context.statmentDate, lQId));
            // Only the first address of a comma- or semicolon-separated recipient list decides the
            // privilege shown in the French and English variables.
            UserPrivilege lUpv = User.GetUserPrivilegeFromEmail(dbPair.cal, context.recipientEMail.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).First(), context.model.MId);
            lSysVars.Add(new SysVarUserPrivilegeFr(lUpv));
            lSysVars.Add(new SysVarUserPrivilegeEn(lUpv));


            Dictionary<string, object> dicVals = GetRootCompartmentValues(lQstPersoItems, context.rootAxes);
            // This is the same object as context.kernelLine, not a copy, so the additional axes
            // below are appended to the context's line. GetEntityString at the end of the method
            // runs on the extended line.
            AxesValues lCompletedAV = context.kernelLine;

            // manage optional validations additional axes
            foreach (TypedAxis item in context.rootValidationAxes)
            {
                AxisValue lVal = new AxisValue();
                lVal.ColName = item.ColName;
                lVal.ColType = item.ColType;
                lVal.ColUsage = ColumnUsage.cuAddValidationAxis;
                // The value comes from the root compartment. A non-null value replaces the
                // configured type with its runtime type, while a missing or null value keeps the
                // configured type.
                if (dicVals.ContainsKey(item.ColName))
                {
                    lVal.Value = dicVals[item.ColName];
                    if (lVal.Value != null)
                        lVal.ColType = lVal.Value.GetType();
                }
                else
                    lVal.Value = null;

                lCompletedAV.Add(lVal);
            }

            // manage additional visualisation additional axes
            foreach (TypedAxis item in context.visualizationAxes)
            {
                AxisValue lVal = new AxisValue();
                lVal.ColName = item.ColName;
                lVal.ColType = item.ColType;
                lVal.ColUsage = ColumnUsage.cuAddVisualisationAxis;
                if (dicVals.ContainsKey(item.ColName))
                {
                    lVal.Value = dicVals[item.ColName];
                    if (lVal.Value != null)
                        lVal.ColType = lVal.Value.GetType();
                }
                else
                    lVal.Value = null;
                lCompletedAV.Add(lVal);
            }

            // Sorting by column name gives the stored key values the order that
            // CheckVsPreviousLaunch expects when it sorts the stored rows the same way.
            lCompletedAV.SortByColumnNames(true);

            // now get everything not in the key
            AxesValues lRootValues = new AxesValues();
            List<string> lCols = lCompletedAV.GetColumns().ToList();
            foreach (TypedAxis item in context.rootAxes)
            {
                if (!lCols.Contains(item.ColName))
                {
                    AxisValue lVal = new AxisValue();
                    lVal.ColName = item.ColName;
                    lVal.ColType = item.ColType;
                    lVal.ColUsage = ColumnUsage.cuNone;
                    if (dicVals.ContainsKey(item.ColName))
                    {
                        lVal.Value = dicVals[item.ColName];
                        if (lVal.Value != null)
                            lVal.ColType = lVal.Value.GetType();
                    }
                    else
                        lVal.Value = null;
                    lRootValues.Add(lVal);
                }
            }
            // copy of the key values followed by the other root values
            AxesValues lAllValues = lCompletedAV.Copy();
            lAllValues.AddRange(lRootValues);

            // Replaces the tags in the configured questionnaire name with this line's values and
            // variables, then forces the .qstx extension, so the name is also the attachment name.
            string docName = TagUtils.UnTagForFileName(context.taggedQstName, lAllValues.GetColumns(), lAllValues.GetValues(), lSysVars);

            docName = Path.ChangeExtension(docName, ".qstx");

            // When publishing, the mail gets a publish URL variable and no attachment. NewWebMode
            // chooses between the environment's URL builder and the configuration's older one.
            if ((ECampagne.PubFlags & PublicationFlags.Publish) != 0)
            {
                string lPublishUrl;

                if (GTEnvironment.Instance.Config.Publishs.NewWebMode)
                {
                    lPublishUrl = GTEnvironment.Instance.NewGetPublishQstUrl(docName, context.repoGUUID, ECampagne.Id, lQId);
                }
                else
                {
                    lPublishUrl = GTEnvironment.Instance.Config.Publishs.GetPublishQstUrl(context.repoGUUID, ECampagne.Id, lQId);
                }
                lSysVars.Add(new SysVarUrlPublish(lPublishUrl));
            }


            Soldebex.GT.Processes.QstPerso lQstPerso = CreateQstPerso(ECampagne.Id, lQId, context.recipientEMail, context.repoGUUID, ECampagne.UseAddrValidation, (int)context.AuthentificationMode, ECampagne.PubFlags, context.isRestitution);
            lQstPerso.ConsoAddr = GTEnvironment.Instance.ConsoAddr;
            lQstPerso.DocumentName = docName;
            for (int cptPers = 0; cptPers < lQstPersoItems.Count; cptPers++)
            {
                lQstPerso.AddItem(lQstPersoItems[cptPers].Item);
            }
            // For example, QId 42, blob name "Survey.xlsx" and temporary location T give the perso
            // XML T\42\42.xml, the input T\42Survey.qstx and the output T\42\42Survey.qstx.
            string persoFilepath = string.Format("{0}\\{1}.xml", lQstTmpDir, lQId);
            lQstPerso.SaveToXml(persoFilepath);
            string lQstPath = SaveQstToTmp(context.blob, context.blobName, ATmpLocation, lQId.ToString());
            string lQstPersoPath = string.Format("{0}\\{1}", lQstTmpDir, Path.GetFileName(lQstPath));
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Launch process for entity " + lEntity);
            string persoResult;
            var lRes = Soldebex.GT.Processes.ExternProcess.RunQstTools(
                Soldebex.GT.Processes.ExternProcess.QstToolsAction.taPerso,
                new Soldebex.GT.Processes.ExternProcess.QstToolsParams
                {
                    QstInPath = lQstPath,
                    QstOutPath = lQstPersoPath,
                    XmlPath = persoFilepath
                },
                out persoResult);
            // RunQstTools logs and throws for any non-zero result other than 500, so only 500
            // (personalization errors) reaches this branch.
            if (lRes != ExternProcess.RUN_SUCCESS)      //currently, what could be issues from the perso process are: If there is a perso error which stop everything (html chart)                
            {
                if (lRes == ExternProcess.RUN_WARNING_PERSO_ERRORS)        //if there are perso errors which could be just some empty value in some place
                {
                    // Lists the entity, then one error per line, with no newline after the last
                    // error.
                    StringBuilder sbWarningErreurPerso = new StringBuilder(string.Format("Personalization errors for item {0}: \n", lEntity));
                    var list = ExtractPersoErrors(persoResult);
                    for (int index = 0; index < list.Count; index++)
                    {
                        if (index != list.Count - 1)
                            sbWarningErreurPerso.AppendLine(list[index]);
                        else
                            sbWarningErreurPerso.Append(list[index]);
                    }

                    // With persoErrorsAsErrors set, the exception fails this line and with it the
                    // whole parallel loop, so no transaction is committed.
                    if (context.persoErrorsAsErrors)
                    {
                        throw new EGtCliDataPersoErrors(sbWarningErreurPerso.ToString());
                    }
                    else
                    {
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, sbWarningErreurPerso.ToString());
                    }
                }
            }
            else
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Personalization messages for entity " + lEntity + ": " + persoResult);
            }



            // The EMail set here is replaced further down by the To, BCC and CC addresses. Commit
            // uses that final list to find the users to grant rights to and notify.
            QstToSend lQ = new QstToSend();
            lQ.QId = lQId;
            lQ.FilePath = lQstPersoPath;
            lQ.EMail = context.recipientEMail;
            lQ.AttachName = docName;
            lQ.KVValues = lCompletedAV;
            lQ.RootExceptKVValues = lRootValues;
            AToSendList.TryAdd(lQ.QId, lQ);

            // The footer is removed entirely when the recipient string matches an existing user.
            // Otherwise only its keywords are removed. The check uses the whole recipientEMail
            // string.
            GT.SMTP.SMTPSender.Item lItem = context.message.CreateItem(lAllValues.GetColumns(), lAllValues.GetValues(), lSysVars, ((context.publicationFlags & PublicationFlags.Publish) != 0));
            if (User.Exists(dbPair.cal, context.recipientEMail))
            {
                lItem.BodyText = Message.RemoveFooter(lItem.BodyText);
            }
            else
            {
                lItem.BodyText = Message.RemoveFooterKeyWords(lItem.BodyText);
            }

            // For example, To "a@x;b@x", empty BCC and CC "c@x" give "a@x,b@x,c@x".
            IEnumerable<String> emailTo = context.recipientEMail.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Concat(lItem.BCC.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)).Concat(lItem.CC.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
            lQ.EMail = String.Join(",", emailTo);

            // Commit finds the chat message for a questionnaire by comparing this Id with the QId
            // as a string.
            lItem.Id = lQId.ToString();
            lItem.Entity = context.kernelLine.GetEntityString();
            lItem.To = context.recipientEMail;
            if ((ECampagne.PubFlags & PublicationFlags.Publish) == 0)
            {
                lItem.AddAttachment(lQstPersoPath, docName);
            }

            // Every mail item is added after its QstToSend entry, so a finished run yields one
            // item per questionnaire, as Commit checks.
            ASender.ItemsSafeAdd(lItem);
        }

        /// <summary>
        /// For each compartment, runs the kernel's left outer join for this line and builds its
        /// CSV. It then sets or adds a Date_Arrete column holding ToShortDateString of the
        /// statement date, which follows the current culture. When a transposition applies, it is
        /// run through temporary files.
        /// </summary>
        private static void DoLeftOuterJoinAndTranspoToCSVs(ExecutionContext context, string ADirectory, DB ADB)
        {
            for (int i = 0; i < context.compartmentDatas.Count; i++)
            {
                CompartmentData lCompDat = context.compartmentDatas[i];
                //Selecting Data
                bool lSkipTransposition;
                using (System.Data.Common.DbDataReader lReader = context.kernel.DoLeftOuterJoin(lCompDat.SrcTable, lCompDat.Order.ToArray(), context.user, context.kernelLine, ADB, out lSkipTransposition))
                {
                    BuildCompDataCsv(lCompDat, lReader, context.qst);
                }
                if (!lCompDat.Csv.ContainsColumn("Date_Arrete"))
                {
                    lCompDat.Csv.AddColumn("Date_Arrete", context.statmentDate.ToShortDateString());
                }
                else
                {
                    lCompDat.Csv.SetColumnValue("Date_Arrete", context.statmentDate.ToShortDateString());
                }
                if (!lSkipTransposition && lCompDat.Compartment.Transpo != null)
                {
                    // Transposition datas
                    string lTranspoDataSource = ADirectory + "\\1.tmp1";
                    string lTranspoDataTarget = ADirectory + "\\1.tmp2";
                    string lTranspoHeaders = ADirectory + "\\1.tmp3";
                    try
                    {
                        lCompDat.Csv.SaveToFile(lTranspoDataSource);
                        lCompDat.Compartment.Transpo.SaveHeadersToCsv(lTranspoHeaders, context.statmentDate, null, false);
                        ExternProcess.RunTranspo(lCompDat.Compartment.Transpo, lTranspoDataSource, lTranspoDataTarget, lTranspoHeaders, false);

                        lCompDat.Csv.LoadFromFile(lTranspoDataTarget);
                    }
                    finally
                    {
                        IOUtils.DeleteFile(lTranspoDataSource);
                        IOUtils.DeleteFile(lTranspoDataTarget);
                        IOUtils.DeleteFile(lTranspoHeaders);
                    }


                }
            }
        }

        /// <summary>
        /// Builds a line's context on the calling thread. The recipient is chosen in this order:
        /// the global redirect address, then a non-empty address selected for this line's key in
        /// m_SelectedValues, then the address read from the kernel line. When none is found, the
        /// line throws. The questionnaire and compartments are loaded for each line from Model.Blob
        /// and LoadedConfig.
        /// </summary>
        private ExecutionContext CreateExecutionContext(int Row, User user)
        {
            ExecutionContext context = new ExecutionContext();
            context.kernelLine = this.m_Kernel.LineToAxesValues(Row, true);
            context.statmentDate = m_DateArrete;
            context.kernel = SmallKernel.FromDiffusionKernel(m_Kernel);
            context.user = user;
            context.model = new SmallModel(Model.Id, Model.Name, Model.Type, Model.ProjectId, "");
            context.rootAxes = m_RootAxes.Select(item => new TypedAxis(item)).ToList();
            context.visualizationAxes = m_AddVisualisationAxes.Select(item => new TypedAxis(item)).ToList();
            context.rootValidationAxes = m_AddRootValidationAxes.Select(item => new TypedAxis(item)).ToList();
            context.taggedQstName = (string)m_TaggedQstName.Clone();
            context.repoGUUID = (string)m_RepoGUID.Clone();
            context.AuthentificationMode = this.m_AuthentMode;
            context.isRestitution = IsRestitution();
            context.blob = (byte[])this.Model.Blob.Clone();
            context.blobName = (string)this.Model.BlobName.Clone();
            context.persoErrorsAsErrors = m_PersoErrorsAsErrors;
            context.publicationFlags = m_PublicationFlags;
            context.message = new Message(m_MsgSend);
            context.recipientEMail = m_GlobalRedirAddr; // One redirection adresse is fiven to all qsts
            if (string.IsNullOrEmpty(context.recipientEMail))
            {
                context.recipientEMail = context.kernelLine.GetEMail(); // fallback : recipient email got from kernel
                AxesValues selectedLineValues = this.m_Kernel.LineToKeyAxesValues(Row);
                string selectedReceperEmail = null;
                if (this.m_SelectedValues != null && this.m_SelectedValues.ContainsKey(selectedLineValues))
                {
                    selectedReceperEmail = this.m_SelectedValues[selectedLineValues];
                }
                if (!string.IsNullOrEmpty(selectedReceperEmail))
                {
                    context.recipientEMail = selectedReceperEmail; // selected email from publication parameters
                }
                if (string.IsNullOrEmpty(context.recipientEMail))
                {
                    throw new EGtException("No email for line {0}", context.kernelLine.GetEntityString());
                }
            }

            // qst loading
            context.qst = new Questionnaire();
            string lErrors;
            if (!context.qst.LoadFromBytes(this.Model.Blob, AnswerMode.None, out lErrors))
                throw new EGtCalDataQstLoad(lErrors);

            // Get Xml params stored in the model
            context.compartmentDatas = new List<CompartmentData>();
            using (MemoryStream lMs = new MemoryStream(this.LoadedConfig))
            {
                using (XmlReader lRd = XmlReader.Create(lMs))
                {
                    XElement lRoot = XElement.Load(lRd);
                    ReadCompartment(lRoot.Element("Compartments"), context.compartmentDatas, context.qst, this.dbCli);
                }
            }
            return context;
        }




        public GTActionLancementPublication(DB.DBParams calParams, DB.DBParams cliParams, long AId): base(calParams, cliParams, AId)
        {

        }

        /// <summary>
        /// True only when ActionType() returns ACT_LAUNCH_RST. This class returns ACT_LAUNCH_CAMP,
        /// so the result depends on a derived class overriding ActionType.
        /// </summary>
        public bool IsRestitution()
        {
            return this.ActionType() == ACT_LAUNCH_RST;
        }

        public override int ActionType()
        {
            return ACT_LAUNCH_CAMP;
        }

        public override int ActionBit()
        {
            return GtCommandConsts.BIT_EXECUTE_ACTION_LCTCAMP; //1 no transpo, 2 qst transpo, 8 xlsx transpo
        }

        /// <summary>
        /// Runs the preparation pass. It loads parameters, opens the main transactions, runs every
        /// check, saves the campaign file, then processes the selected lines in parallel. After
        /// that it commits the worker transactions and then the main ones, writes the send files
        /// and, unless in preview, calls Commit. Any exception skips the commits and reaches the
        /// finally block.
        /// </summary>
        public override void Execute(string ATmpLocation, string AAddParams, DateTime actStartTime)
        {

            AddStartToLog();
            System.Collections.Concurrent.ConcurrentDictionary<int, DBPair> threadsDB = new ConcurrentDictionary<int, DBPair>();
            try
            {
                this.m_RepoGUID = dbCal.GetRepoGUID();
                SetExecutionParams(AAddParams);
                UpdateStatusDateArrete();

                // The main transactions stay open from the checks until every worker has finished,
                // and are committed only after the worker transactions.
                dbCli.BeginTransaction();
                dbCal.BeginTransaction();
                CheckCampaignClosed();

                // Check campaign structures
                StringBuilder lDiff;
                if (!Campaign.CheckCompartmentStructures(this.dbCal, this.Model.Id, m_DateArrete, out lDiff))
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, lDiff.ToString());
                }
                // If message type Id < 0, message not found or of the wrong type. Get the default mesage.
                if (m_MsgSend == null)
                    m_MsgSend = GetMessageDefault(MessageType.QstSend);
                // Prepared variable substitution
                List<SysVar> lSysVars = new List<SysVar>();
                lSysVars.Add(new SysVarModelName(Model.Name));
                lSysVars.Add(new SysVarModelFile(Model.BlobName));
                lSysVars.Add(new SysVarDateArrete(this.m_DateArrete));
                lSysVars.Add(new SysVarDateLaunch(System.DateTime.UtcNow));
                lSysVars.Add(new SysVarUrlInstanceParams(null, null));

                // Get Key Axis Values
                m_Kernel.RelAff.CheckKey();
                // With a session, kernel lines are loaded for the session user. Otherwise they are
                // loaded with a null user.
                if (this.Session != null)
                {
                    this.m_Kernel.GetKernelLinesAndSQL(this.dbCal, this.Session.User, this.ActionBit());
                }
                else
                {
                    this.m_Kernel.GetKernelLinesAndSQL(this.dbCal, null, this.ActionBit());
                }
                // Search for same key in an already sent campaign
                CheckVsPreviousLaunch();
                // Check the email addresses
                CheckEMailAddresses();
                // Diagnostics
                DoDiagnostics();



                IOUtils.CreateDirectory(ATmpLocation, true);
                //Saving campagne execution parameters
                string lExecCampFile = ATmpLocation + "\\" + EXECCAMPAGNE_FILENAME;
                ExecutionCampagne lEC = new ExecutionCampagne();
                lEC.Restitution = IsRestitution();
                lEC.Id = this.dbCal.GetNextSequenceVal(GTDBConsts.GTSequence.CampagneSent);
                lEC.ModelId = this.Model.Id;
                // Without a sync action the campaign is its own sync reference, which matches the
                // expected value computed in CheckVsPreviousLaunch.
                if (this.SyncId > 0)
                {
                    lEC.SyncId = this.SyncId;
                }
                else
                {
                    lEC.SyncId = this.Id;
                }
                lEC.ActId = this.Id;
                lEC.ModelPath = SaveQstToTmp(ATmpLocation, "");
                lEC.DateArrete = m_DateArrete;
                lEC.DateExec = DateTime.UtcNow;
                lEC.PubFlags = m_PublicationFlags;
                lEC.UseAddrValidation = Model.UseAddrValidation;
                // P12Pwd keeps the configured value, and only the X509Certificate2 constructor
                // receives it through EncryptionHelper.Decrypt. Building the certificate here
                // makes a bad certificate file or password fail before any line is processed.
                if (m_DoSign)
                {
                    lEC.SecFlags |= SecurityFlags.Signed;
                    if (m_DoCryptAnswer)
                    {
                        lEC.SecFlags |= SecurityFlags.AnsCrypt;
                    }
                    lEC.P12Pwd = GTEnvironment.Instance.Config.CertPwd;
                    lEC.P12 = File.ReadAllBytes(GTEnvironment.Instance.Config.CertFile);
                    lEC.Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(lEC.P12, EncryptionHelper.Decrypt(lEC.P12Pwd));
                }

                // The campaign file is written before any line runs, so its ModelPath and flags
                // are those set above.
                lEC.SaveToXml(lExecCampFile);
                SMTPSender lSender = new SMTPSender();
                QstToSendList lToSendList = new QstToSendList();



                User myUser = null;
                if (this.Session != null)
                {
                    myUser = this.Session.User;
                }
                // Contexts are built one after another before the parallel loop. When there is no
                // selection or it is empty, every kernel line is included. Otherwise only lines
                // whose key is in m_SelectedValues are included.
                List<ExecutionContext> listMyData = new List<ExecutionContext>();
                for (int cptRow = 0; cptRow < this.m_Kernel.Lines.Count; cptRow++)
                {
                    var localsV = this.m_Kernel.LineToKeyAxesValues(cptRow);
                    if (m_SelectedValues == null || m_SelectedValues.Count() == 0 || m_SelectedValues.ContainsKey(localsV))
                        listMyData.Add(this.CreateExecutionContext(cptRow, myUser));
                }


                try
                {
                    // A value of -1 leaves the degree of parallelism unbounded unless the
                    // configuration sets a thread limit.
                    ParallelOptions opt = new ParallelOptions();
                    opt.MaxDegreeOfParallelism = -1;
                    if (GTEnvironment.Instance.Config.Performances.IsPublicationThreadLimited)
                    {
                        opt.MaxDegreeOfParallelism = GTEnvironment.Instance.Config.Performances.PublicationThreadLimit;
                    }

                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "max thread count : {0}", opt.MaxDegreeOfParallelism);
                    // Each worker thread opens its own cal and cli handles and a transaction on
                    // its first line, keyed by ManagedThreadId, and reuses them for its later
                    // lines. Only the owning thread adds its own key, so the ContainsKey then
                    // TryAdd sequence does not race.
                    Parallel.ForEach(listMyData, opt, (Row) =>
                    {
                        try
                        {
                            if (!threadsDB.ContainsKey(System.Threading.Thread.CurrentThread.ManagedThreadId))
                            {
                                DBPair newPair = new DBPair();
                                string lErrors;
                                newPair.cal = DB.CreateAndConnectDB(dbCal.Params, true, out lErrors);
                                if (newPair.cal == null)
                                {
                                    throw new Exception(string.Format("Launch publication process kernel line failed to connect to GT database: {0}", lErrors));
                                }
                                newPair.cli = DB.CreateAndConnectDB(dbCli.Params, false, out lErrors);
                                if (newPair.cli == null)
                                {
                                    throw new Exception(string.Format("Launch publication process kernel line failed to connect to client database: {0}", lErrors));
                                }
                                newPair.BeginTransactions();
                                threadsDB.TryAdd(System.Threading.Thread.CurrentThread.ManagedThreadId, newPair);
                            }
                            DBPair temp;
                            threadsDB.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out temp);
                            DoProcessKernelLine(Row, temp, ATmpLocation, lSysVars, lEC, lToSendList, lSender);
                        }
                        catch (Exception e)
                        {
                            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.Message);
                            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.StackTrace);
                            throw e;
                        }
                    });

                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Publication containing {0} entities, took  {1}/{2} threads", listMyData.Count, threadsDB.Count(), opt.MaxDegreeOfParallelism);

                }
                catch (AggregateException e)
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.GetBaseException().Message);
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.GetBaseException().StackTrace);
                    if (e.InnerException != null)
                    {
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.InnerException.Message);
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.InnerException.StackTrace);
                        throw e.InnerException;
                    }
                    throw e;
                }
                catch (Exception e)
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.Message);
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, e.StackTrace);
                    throw e;
                }

                // Writes the model blob again at the same path that ExecutionCampagne.xml already
                // records. Commit's InsertIntoDB reads that file.
                lEC.ModelPath = SaveQstToTmp(ATmpLocation, "");

                lSender.TestAddresses();

                // Worker transactions are committed before the main cli and cal ones, so the
                // QstSent sequence values drawn by the workers are kept together with the main
                // work.
                foreach (var item in threadsDB.Values)
                {
                    item.CommitTransactions();
                }

                dbCli.CommitTransaction();
                dbCal.CommitTransaction();

                // The send files are written only after every commit succeeds. Commit(false), or a
                // later preview commit, reads them back from this same location.
                lSender.SaveItemsToXml(ATmpLocation + "\\Sending.xml");
                lToSendList.SaveToXml(ATmpLocation + "\\" + QSTTOSENDLIST_FILENAME);
                if (!m_Preview)
                    Commit(false);
            }
            finally
            {
                // Runs on success and failure alike, so every worker's handles are always
                // disconnected.
                foreach (var item in threadsDB.Values)
                {
                    item.RollbackTransaction();
                    item.cli.Disconnect();
                    item.cal.Disconnect();
                }
                dbCli.RollbackTransaction();
                dbCal.RollbackTransaction();
                AddEndToLog();
            }
        }

        #region commit

        /// <summary>
        /// Second pass, working only from the files in the temporary location. It inserts the
        /// campaign row, then one QstSent row per questionnaire, and for each user it grants rights
        /// and adds a notification. It adds one chat item per distinct validation key and passes
        /// the collected ids to MigrateNewPublication before sending the mails. The temporary
        /// folder is deleted only when every mail was sent.
        /// </summary>
        public override void Commit(bool AFromPreview)
        {
            if (AFromPreview)
                AddStartToLog(true);
            try
            {

                string lTmpLocation;
                int status;
                GetTmpLocationAndStatus(out lTmpLocation, out status);
                if (string.IsNullOrEmpty(lTmpLocation))
                    throw new EGtCalDataNotFound("Empty TmpLocation for ACS_ID = {0}", AcsId);

                string lQstListPath = lTmpLocation + "\\" + QSTTOSENDLIST_FILENAME;
                string lCampLaunchPath = lTmpLocation + "\\" + EXECCAMPAGNE_FILENAME;
                string lSenderPath = lTmpLocation + "\\Sending.xml";
                if (!System.IO.Directory.Exists(lTmpLocation))
                    throw new EGtCalDataNotFound("Directory '{0}' does not exists", lTmpLocation);
                if (!System.IO.File.Exists(lQstListPath))
                    throw new EGtCalDataCantFindFile(lQstListPath);
                if (!System.IO.File.Exists(lCampLaunchPath))
                    throw new EGtCalDataCantFindFile(lCampLaunchPath);
                if (!System.IO.File.Exists(lSenderPath))
                    throw new EGtCalDataCantFindFile(lSenderPath);

                QstToSendList lQstList = new QstToSendList();
                ExecutionCampagne lExCamp = new ExecutionCampagne();
                SMTPSender lSender = new SMTPSender();

                List<long> lQstSentIds = new List<long>();
                List<long> lChatItemIds = new List<long>();
                List<long> lNoti = new List<long>();

                //Loading
                lExCamp.LoadFromXml(lCampLaunchPath);
                lQstList.LoadFromXml(lQstListPath);
                lSender.LoadItemsFromXml(lSenderPath);

                // show info in execution log if nothing needs to be sent.
                if (lQstList.Count == 0)
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Nothing to send.");
                    return;
                }

                // Execute adds exactly one mail item per questionnaire, so any other count means
                // the files do not belong together.
                if (lQstList.Count != lSender.Items.Count)
                    throw new EGtCalData("ToSendList.Count != sender.Items.Count");

                // Search for same key in an already sent campaign
                List<AxesValues> lCVs = new List<AxesValues>();

                lExCamp.InsertIntoDB(this.dbCal);

                // Qsts sent
                HashSet<long> lProcessedUsrIds = new HashSet<long>();
                foreach (KeyValuePair<long, QstToSend> lPair in lQstList)
                {
                    QstToSend lQst = lPair.Value;
                    lQst.InsertIntoDB(this.dbCal, lExCamp);
                    lQstSentIds.Add(lQst.QId);
                    string modelMailRightFound = String.Empty;
                    foreach (string email in lQst.EMail.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        long user = User.GetUserIdFromEmail(this.dbCal, email);

                        // Addresses that do not resolve to a user id greater than 0 get neither
                        // rights nor a notification.
                        if ((user > 0) && (!lProcessedUsrIds.Contains(user)))
                        {
                            lProcessedUsrIds.Add(user);
                            // Missing REPLIER rights are granted by inserting a row linking the
                            // user, the model and the REPLIER group.
                            if (!User.hasPrivilegeForModel(this.dbCal, user, this.Model.Id, UserPrivilege.REPLIER))
                            {
                                using (GT.Database.DBCommand lcmd = this.dbCal.CreateInsertCommand(GTDBConsts.GTTable.LMGU ,new string[]{"USR_ID", "MDL_ID", "GRP_ID"}))
                                {
                                    lcmd.Parameters[0].Value = user;
                                    lcmd.Parameters[1].Value = this.Model.Id;
                                    lcmd.Parameters[2].Value = User.GrpIdFromPrivilege(this.dbCal, UserPrivilege.REPLIER);
                                    lcmd.ExecuteNonQuery();
                                }
                            }
                            // The session user is never notified of their own launch. Without a
                            // session, the notification source is user 0.
                            if ((this.m_Session == null) || (this.m_Session.User == null) || (user != this.m_Session.User.Id))
                            {
                                long lSrcUsrId = 0; 
                                if ((this.m_Session != null) && (this.m_Session.User != null))
                                {
                                    lSrcUsrId = this.m_Session.User.Id;
                                } 
                                if (user != lSrcUsrId)
                                {
                                    Notification lNt = new Notification(lExCamp.Restitution ? NotificationType.NEW_RESTITUTION : NotificationType.NEW_CAMPAIGN, user, lSrcUsrId, lExCamp.Id, lQst.QId);
                                    lNoti.Add(lNt.InsertDB(this.dbCal));
                                }
                            }
                        }




                    }




                    // lCVs holds the validation keys that already have a chat item, compared with
                    // AxesValues.Equals. Questionnaires that share a key get only one chat
                    // message.
                    bool lAlreadyThere = false;

                    foreach (AxesValues lVal in lCVs)
                    {
                        if (lVal.Equals(lQst.KVValues.GetSortedValidation()))
                        {
                            lAlreadyThere = true;
                            break;
                        }
                    }
                    if (!lAlreadyThere)
                {
                    // Populate the chat with the publication launch message
                    List<GT.SMTP.SMTPSender.Item> existingItems = lSender.Items.FindAll(
                        delegate (GT.SMTP.SMTPSender.Item x)
                        {
                            // Finds the mail item whose Id is this QId as a string, which
                            // DoProcessKernelLine set when it created the item.
                            return x.Id.CompareTo(lQst.QId+"")==0;
                        });
                    // With no matching item, neither a chat item nor the key is recorded, so a
                    // later questionnaire with the same key can still create the chat message.
                    if(existingItems.Count>0)                    
                    {
                        // Without a session user, the chat item source is user 0.
                        long lChatUsrId = ((this.m_Session != null) && (this.m_Session.User != null)) ? this.m_Session.User.Id : 0;
                        ChatItem lNewItem = new ChatItem(lExCamp.Id, lChatUsrId, lQst.KVValues, lQst.QId, Message.RemoveFooter(existingItems[0].OriginalBody), ChatItem.ChatItemType.LancementPublication);
                        lChatItemIds.Add(lNewItem.InsertDB(this.dbCal));
                        lCVs.Add(lQst.KVValues.GetSortedValidation());
                    }
                }
            }
                Soldebex.GT.GtOnline.MigrationRequest.MigrateNewPublication(lExCamp.Id, lChatItemIds.ToArray(), lNoti.ToArray(), lQstSentIds.ToArray(), null);

                Dictionary<long, bool> lResults;
                // lRes counts the mails sent. When it is below the item count, the temporary
                // folder and its files are kept.
                int lRes = lSender.Send(out lResults);
                if (lRes > 0)
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "{0}/{1} mails sent.", lRes, lSender.Items.Count);
                }
                else
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "No mail sent");
                }
                if (lRes == lSender.Items.Count)
                    DoDeleteTmpDirectory(lTmpLocation);
            }
            finally
            {
                if (AFromPreview)
                    AddEndToLog(true);
            }
        }

        /// <summary>
        /// Returns the raw text of QstToSendList.xml, as Execute wrote it, for the preview.
        /// </summary>
        public override string GetPreviewXml(string ATmpLocation)
        {
            string lQstListPath = ATmpLocation + "\\" + QSTTOSENDLIST_FILENAME;
            if (!System.IO.File.Exists(lQstListPath))
                throw new EGtCalDataCantFindFile(lQstListPath);

            return StringUtils.FileToString(lQstListPath);
        }

        /// <summary>
        /// Loads the questionnaire list, finds the entry for AId and reads its personalised file.
        /// It returns that file converted by SetPreviewQst, as base64 CDATA under Data, together
        /// with its attachment name. An unknown AId throws EGtCalDataNotFound.
        /// </summary>
        public override string GetPreviewItemXml(string ATmpLocation, long AId)
        {
            string lQstListPath = ATmpLocation + "\\" + QSTTOSENDLIST_FILENAME;
            if (!System.IO.File.Exists(lQstListPath))
                throw new EGtCalDataCantFindFile(lQstListPath);

            QstToSendList lQstList = new QstToSendList();
            lQstList.LoadFromXml(lQstListPath);

            QstToSend lToSend;
            if (!lQstList.TryGetValue(AId, out lToSend))
                throw new EGtCalDataNotFound("Cannot find item {0}", AId);

            byte[] lBlob = File.ReadAllBytes(lToSend.FilePath);
            string lName = lToSend.AttachName;
            lBlob = Soldebex.GT.QstX.Questionnaire.SetPreviewQst(lBlob);

            MemoryStream lStm;
            using (XmlWriter lWr = XmlUtils.GetNewWriter(out lStm, false))
            {
                lWr.WriteStartElement(XML_ROOT);
                XmlUtils.WriteStringToXml(lWr, "BlobName", lName);
                lWr.WriteStartElement("Data");
                lWr.WriteCData(System.Convert.ToBase64String(lBlob));
                lWr.WriteFullEndElement();
                lWr.WriteFullEndElement();
                // Closing the writer flushes its output into lStm before StreamToString reads the
                // stream.
                lWr.Close();

                return StringUtils.StreamToString(lStm);
            }
        }

        #endregion

    }
}
