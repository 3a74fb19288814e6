/*
 * Builds one personalized workbook for each selected kernel line of a questionnaire model, then
 * delivers the workbooks by mail, by copy to a destination path, or both. Execute runs inside
 * database transactions. For each line, DoProcessKernelLine exports the line's data, runs the
 * external questionnaire tool to produce tmp\{id}\{id}.xlsx (optionally with a zip beside it), and
 * queues a GeneratedFile record and a mail item. Both lists are written as GeneratedFiles.xml and
 * Sending.xml in the temporary directory, and Commit and the preview methods read that state back.
 * Commit copies the files and sends the mails, and removes the directory only when every copy and
 * every mail succeeded.
 */
using static Soldebex.GT.Database.DB;
using Soldebex.GT.Processes;
using static Soldebex.GT.Processes.ExternProcess;
using Soldebex.GT.SMTP;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using U = Soldebex.GT.XmlUtils;

namespace Soldebex.GT.Actions
{
    class GTActionRestitutionQst: GTActionQstOrXLSX
    {
        /// <summary>
        /// One produced workbook: its sequence id, which names its temporary folder and file; the
        /// recipient address; the destination path; the name shown to users; and the axis values of
        /// its kernel line.
        /// </summary>
        class GeneratedFile
        {
            public long Id;
            public string EMail = "";
            public string DestFileName;
            public string DisplayName;
            public AxesValues Values;
            /// <summary>
            /// Writes Id, the destination path as AttachName, EMail and the sorted axis values
            /// under VS. DisplayName is not written, so LoadFromXml rebuilds it from the file name
            /// part of the destination path.
            /// </summary>
            public virtual void SaveToXml(XmlWriter AWriter)
            {
                U.WriteStringToXml(AWriter, "Id", Id.ToString());
                U.WriteStringToXml(AWriter, "AttachName", this.DestFileName);
                U.WriteStringToXml(AWriter, "EMail", this.EMail);
                // Sorting before writing and again after reading keeps the column order of VS the
                // same for every item.
                this.Values.SortByColumnNames();
                this.Values.SaveToXml(AWriter, "VS");
            }
            public virtual void LoadFromXml(XElement ANode)
            {
                Id = U.ReadXmlEltInt64(ANode, "Id");
                DestFileName = U.ReadXmlEltStr(ANode, "AttachName");
                DisplayName = IOUtils.GetFileName(DestFileName);
                this.EMail = U.ReadXmlEltStr(ANode, "EMail");

                this.Values = new AxesValues();
                this.Values.LoadFromXml(ANode.Element("VS"));
                this.Values.SortByColumnNames();
            }
            /// <summary>
            /// Rebuilds the path DoProcessKernelLine writes the workbook to: with id 42 and
            /// location T it gives T\42\42.xlsx. Commit and the item preview depend on the two
            /// staying in step.
            /// </summary>
            public string GetSrcFilePath(string ATmpLocation)
            {
                return ATmpLocation + @"\" + Id.ToString() + @"\" + Id.ToString() + ".xlsx";
            }
        }

        /// <summary>
        /// Generated files keyed by Id. Ids come from a database sequence in DoProcessKernelLine,
        /// so the keys added in one run are distinct.
        /// </summary>
        class GeneratedFileList : Dictionary<long, GeneratedFile>
        {
            /// <summary>
            /// Writes root/Items/Item elements, one per file, in dictionary enumeration order.
            /// </summary>
            public void SaveToXml(string AFileName)
            {
                using (XmlWriter wr = U.GetNewWriter(AFileName, false))
                {
                    wr.WriteStartElement("root");
                    wr.WriteStartElement("Items");
                    foreach (GeneratedFile item in Values)
                    {
                        wr.WriteStartElement("Item");
                        item.SaveToXml(wr);
                        wr.WriteFullEndElement();
                    }
                    wr.WriteFullEndElement(); // items
                    wr.WriteFullEndElement(); // root
                }
            }
            public void LoadFromXml(string AFileName)
            {
                // Clearing first makes a reload replace any existing content; a repeated Id in the
                // file makes Add throw ArgumentException.
                this.Clear();
                using (XmlReader reader = XmlReader.Create(AFileName))
                {
                    var root = XElement.Load(reader);
                    foreach (XElement elt in root.Element("Items").Elements("Item"))
                    {
                        var file = new GeneratedFile();
                        file.LoadFromXml(elt);
                        this.Add(file.Id, file);
                    }
                }
            }
        }

        /// <summary>
        /// Name of the list shared by Execute, Commit and the preview methods, always read and
        /// written directly in the temporary location.
        /// </summary>
        const string GENERATEDFILES_FILENAME = "GeneratedFiles.xml";
        const string ZIP_EXT = ".zip";

        /// <summary>
        /// Delivery switches. These defaults stay when the configuration has no Params element, and
        /// AdditionalLoadParams turns a zip flag off when its delivery switch is off.
        /// </summary>
        bool m_DoSendMails = true;
        bool m_DoWriteFiles = false;
        bool m_DoZipMailFiles = true;
        bool m_DoZipCopiedFiles = false;

        public GTActionRestitutionQst(DBParams calParams, DBParams cliParams, long AId) : base(calParams, cliParams, AId)
        {
            
        }

        public override int ActionType()
        {
            return ACT_RESTITUTION_QST;
        }

        public override int ActionBit()
        {
            return GtCommandConsts.BIT_EXECUTE_ACTION_RESTITUTION_QST;
        }

        /// <summary>
        /// Runs the generation phase: it loads parameters, prepares the kernel lines, generates
        /// every file into ATmpLocation and, unless in preview, delivers them at once through
        /// Commit(false). In preview the generated files and lists stay in ATmpLocation for Commit
        /// or the preview methods to read.
        /// </summary>
        public override void Execute(string ATmpLocation, string AAddParams, DateTime actStartTime)
        {
            AddStartToLog();
            try {
                m_RepoGUID = dbCal.GetRepoGUID();
                SetExecutionParams(AAddParams);
                UpdateStatusDateArrete();

                StringBuilder sb;
                // A compartment structure mismatch is only logged as a warning, and generation
                // continues.
                if (!Campaign.CheckCompartmentStructures(dbCal, this.Model.Id, m_DateArrete, out sb))
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, sb.ToString());

                // A message already set on the action wins; otherwise the model's first QstSend
                // message is used, and having none aborts the run.
                if (m_MsgSend == null)
                    m_MsgSend = GetMessageDefault(MessageType.QstSend);

                dbCli.BeginTransaction();
                dbCal.BeginTransaction();

                // System variables common to every line; DoProcessKernelLine copies this list
                // before adding per-recipient values.
                var sysVars = new List<SysVar>();
                sysVars.Add(new SysVarModelName(this.Model.Name));
                sysVars.Add(new SysVarModelFile(Model.BlobName));
                sysVars.Add(new SysVarDateArrete(m_DateArrete));
                sysVars.Add(new SysVarDateLaunch(DateTime.UtcNow)); 

                m_Kernel.RelAff.CheckKey();

                // With a session the kernel lines are fetched for that session's user, otherwise
                // with no user.
                if (this.Session != null)
                    m_Kernel.GetKernelLinesAndSQL(dbCal, this.Session.User, ActionBit());
                else
                    m_Kernel.GetKernelLinesAndSQL(dbCal, null, ActionBit());

                // Address checks run only when mails are sent, which matches DoProcessKernelLine:
                // it requires an address per line only in that case.
                if (m_DoSendMails)
                    CheckEMailAddresses();

                DoDiagnostics();

                IOUtils.CreateDirectory(ATmpLocation, true);

                // The model blob is written once and serves as the tool's input template for every
                // line.
                string modelPath = SaveModelToTmp(ATmpLocation);

                var generatedFiles = new GeneratedFileList();
                var sender = new SMTPSender();
                for (int row = 0; row < this.m_Kernel.Lines.Count; row++)
                    DoProcessKernelLine(row, ATmpLocation, sysVars, modelPath, generatedFiles, sender);

                // Name clashes only matter for copied files, because mail attachments stay in
                // separate id folders. The check throws before either list is saved or the
                // transactions are committed.
                if (m_DoWriteFiles)
                    CheckDuplicateFileNames(generatedFiles);

                // These two files are the hand-off to Commit, which throws if a file it needs is
                // absent.
                generatedFiles.SaveToXml(ATmpLocation + @"\" + GENERATEDFILES_FILENAME);
                if (m_DoSendMails)
                {
                    sender.SaveItemsToXml(ATmpLocation + @"\Sending.xml");
                    sender.TestAddresses();
                }
                // Commit actions

                dbCli.CommitTransaction();
                dbCal.CommitTransaction();

                // Delivery in the same run happens only after both commits; Commit(false) adds no
                // start and end log entries of its own, since this method already does.
                if (!this.m_Preview)
                    Commit(false);
            }
            finally
            {
                // Runs on success and on failure alike, so the end of the action is always logged.
                dbCli.RollbackTransaction();
                dbCal.RollbackTransaction();
                AddEndToLog();
            }

        }

        /// <summary>
        /// Writes the model blob to ADirectory under the blob name with a .qstx extension and
        /// returns that path; for example, Model.qst becomes ADirectory\Model.qstx.
        /// </summary>
        string SaveModelToTmp(string ADirectory)
        {
            var modelPath = ADirectory + @"\" + Path.ChangeExtension(Model.BlobName, ".qstx");
            using (var fstrm = File.OpenWrite(modelPath))
            {
                var mem = new MemoryStream(Model.Blob);
                mem.WriteTo(fstrm);
                fstrm.Flush();
                fstrm.Close();
                return modelPath;
            }
        }

        /// <summary>
        /// Produces the workbook for one kernel line and records it in AList and, when mailing, in
        /// ASender. Lines outside the selection return before any id is taken, so they leave no
        /// folder behind.
        /// </summary>
        private void DoProcessKernelLine(int ARow, string ATmpLocation, List<SysVar> ASysVars, string AModelPath, GeneratedFileList AList, SMTPSender ASender)
        {
            AxesValues axesVals = m_Kernel.LineToKeyAxesValues(ARow);
            // A null selection means every line; otherwise only lines whose key axis values are a
            // selection key go on.
            if (this.m_SelectedValues != null && !this.m_SelectedValues.ContainsKey(axesVals))
                return;

            // Recipient order: the global redirection address wins; failing that, a non-empty
            // address stored with the selection entry overrides the kernel's recipient.
            string redir = m_GlobalRedirAddr;
            if (string.IsNullOrEmpty(redir))
            {
                redir = m_Kernel.GetMailRecipientEMail(ARow);
                if (m_SelectedValues != null && !string.IsNullOrEmpty(m_SelectedValues[axesVals]))
                    redir = m_SelectedValues[axesVals];
                // A missing address aborts the whole run only when mails are sent; with mails off
                // the line goes on with an empty address.
                if (string.IsNullOrEmpty(redir) && m_DoSendMails)
                    throw new EGtException("No email for line {0}", ARow);
            }

            var theLine = m_Kernel.Lines[ARow];
            // No diffusion axis may be null or DBNull; the first such column stops the run, and
            // the message names the column and the address.
            for (int i = 0; i < theLine.Length; i++)
            {
                if ((m_Kernel.ColumnsUsage[i] & (ColumnUsage.cuAxeDiffusion)) != 0 && (Convert.IsDBNull(theLine[i]) || theLine[i] == null))
                    throw new EGtException("Null value for kernel axis {0} not allowed (email = {1})", m_Kernel.TableColumns[i].Name, redir);
            }

            string entity = m_Kernel.GetEntityString(ARow);

            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Processing entity: {0}", entity);

            // Each line gets a fresh sequence id that names both its folder and its files; for
            // example, id 42 gives ATmpLocation\42\42.xml and 42.xlsx.
            long id = dbCal.GetNextSequenceVal(GTDBConsts.GTSequence.Id);
            var pathPerso = ATmpLocation + @"\" + id.ToString();
            IOUtils.CreateDirectory(pathPerso, true);

            // The line's data is exported as CSV files into its folder, then mapped to
            // questionnaire items and joined. listPerso feeds both the root compartment values and
            // the perso items below.
            DoLeftOuterJoinAndTranspoToCSVs(ARow, pathPerso, null);

            var listPerso = BuildQstPersoItemMapping(pathPerso);
            JoinAndSaveCVSs(listPerso);

            #region new GT2

            // Copying keeps this line's privilege variables out of the shared list that later
            // lines start from.
            var systemVars = new List<SysVar>(ASysVars);
            // The privilege is looked up for the first address only, since the recipient field may
            // hold several addresses split by ',' or ';'. A line without an address (mails off)
            // looks up an empty one, which gives REPLIER.
            var mailUserPrivilege = User.GetUserPrivilegeFromEmail(this.dbCal, redir?.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "", Model.Id);
            systemVars.Add(new SysVarUserPrivilegeFr(mailUserPrivilege));
            systemVars.Add(new SysVarUserPrivilegeEn(mailUserPrivilege));

            // Root axes missing from the line's own axes are added with their root compartment
            // value, or null when there is none, and a non-null value sets the column type from
            // its runtime type. The combined values feed the file name, the destination path and
            // the mail tags.
            var rootCompValue = GetRootCompartmentValues(listPerso);
            var axesVal = m_Kernel.LineToAxesValues(ARow, false);
            axesVal.SortByColumnNames(true);
            var lineValuesUserAxes = new AxesValues();
            var lineAxes = axesVal.GetColumns().ToList();
            foreach (var rootAxis in this.m_RootAxes)
            {
                if (!lineAxes.Contains(rootAxis.ColName))
                {
                    var rootVal = new AxisValue();
                    rootVal.ColName = rootAxis.ColName;
                    rootVal.ColType = rootAxis.ColType;
                    rootVal.ColUsage = ColumnUsage.cuNone;

                    if (rootCompValue.ContainsKey(rootAxis.ColName))
                    {
                        rootVal.Value = rootCompValue[rootAxis.ColName];
                        if (rootVal.Value != null)
                            rootVal.ColType = rootVal.Value.GetType();
                    }
                    else
                    {
                        rootVal.Value = null;
                    }
                    lineValuesUserAxes.Add(rootVal);
                }
            }
            var allValues = axesVal.Copy();
            allValues.AddRange(lineValuesUserAxes);

            // The file name is untagged with all values and system variables, then forced to
            // .xlsx.
            var name = TagUtils.UnTagForFileName(m_TaggedQstName, allValues.GetColumns(), allValues.GetValues(), systemVars);
            name = Path.ChangeExtension(name, ".xlsx");

            var perso = new QstPerso(1152921504606846975, 1152921504606846975, "dummy", m_RepoGUID, false, 0, PublicationFlags.None, false, false);
            perso.ConsoAddr = "dummy@dummy.com";
            perso.DocumentName = Path.ChangeExtension(name, ".qstx");

            for (int i = 0; i < listPerso.Count; i++)
                perso.AddItem(listPerso[i].Item);

            // The tool reads the model from AModelPath and the item data from id.xml, and writes
            // id.xlsx, the path that GeneratedFile.GetSrcFilePath rebuilds.
            string xmlPath = string.Format(@"{0}\{1}", pathPerso, id);
            perso.SaveToXml(xmlPath + ".xml");

            var xlsxPath = string.Format(@"{0}\{1}", pathPerso, (id.ToString()+ ".xlsx"));
            QstToolsParams prms = new QstToolsParams();
            prms.QstInPath = AModelPath;
            prms.QstOutPath = xlsxPath;
            prms.XmlPath = xmlPath + ".xml";
            prms.DoXLSX = true;
            string ansMsg;
            int ret = ExternProcess.RunQstTools(QstToolsAction.taPerso, prms, out ansMsg);
            if (ret != RUN_SUCCESS)
            {
                // On the perso-errors return code the extracted errors are joined one per line,
                // with no trailing line break, into one message that either aborts the run or
                // becomes a warning, depending on m_PersoErrorsAsErrors.
                if (ret == RUN_WARNING_PERSO_ERRORS)
                {
                    StringBuilder sb = new StringBuilder(string.Format("Personalization errors for item {0}: \n", entity));
                    var errors = ExtractPersoErrors(ansMsg);
                    for (int err = 0; err < errors.Count; err++)
                    {
                        if (err != (errors.Count - 1))
                            sb.AppendLine(errors[err]);
                        else
                            sb.Append(errors[err]);
                    }
                    if (m_PersoErrorsAsErrors)
                        throw new EGtCliDataPersoErrors(sb.ToString());
                    else
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, sb.ToString());
                }
            }
            else
            {
                // On success the tool's messages are kept in the log as information.
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Personalization messages for entity " + entity + ": " + ansMsg);
            }
            #endregion

            var generatedFile = new GeneratedFile();
            generatedFile.EMail = redir;
            generatedFile.Id = id;
            // DestFileName is the untagged full path used for copies, while DisplayName keeps the
            // untagged file name; only DestFileName is saved to GeneratedFiles.xml.
            generatedFile.DestFileName = Path.ChangeExtension(TagUtils.UnTagForPath(m_TaggedQstName, allValues.GetColumns(), allValues.GetValues(), systemVars), ".xlsx");
            generatedFile.DisplayName = name;
            generatedFile.Values = axesVal;
            AList.Add(generatedFile.Id, generatedFile);

            // The attachment defaults to the plain workbook and switches to the zip only when mail
            // files are zipped.
            string mailFilePath = xlsxPath;
            if (m_DoZipMailFiles || m_DoZipCopiedFiles)
            {
                using (var zip = new ZipFile())
                {
                    // The workbook is first copied to the temporary root under its display name so
                    // the single entry at the archive's root carries that name instead of the id.
                    // The archive is saved beside the workbook as id.zip, which Commit finds by
                    // changing the extension of GetSrcFilePath's result.
                    var tmpFileName = ATmpLocation + @"\" + generatedFile.DisplayName;
                    File.Copy(xlsxPath, tmpFileName, true);
                    zip.AddFile(tmpFileName, "");
                    xlsxPath = Path.ChangeExtension(xlsxPath, ZIP_EXT);
                    zip.Save(xlsxPath);
                    if (m_DoZipMailFiles)
                    {
                        mailFilePath = xlsxPath;
                        // The attachment is then shown to recipients as the display name with a
                        // .zip extension.
                        name = Path.ChangeExtension(generatedFile.DisplayName, ZIP_EXT);
                    }
                }
            }

            if (this.m_DoSendMails)
            {
                // The message is untagged with the same values and system variables as the file
                // name, and carries the workbook or the zip as its attachment.
                var sendMsgItem = m_MsgSend.CreateItem(allValues.GetColumns(), allValues.GetValues(), systemVars, false);
                sendMsgItem.Id = id.ToString();
                sendMsgItem.Entity = m_Kernel.GetEntityString(ARow);
                sendMsgItem.To = redir;
                sendMsgItem.AddAttachment(mailFilePath, name);
                ASender.Items.Add(sendMsgItem);
            }
        }
        /// <summary>
        /// Groups destinations without regard to case, logs every entry of each group that has more
        /// than one member as an error, then throws one exception listing all of them. For example,
        /// C:\Out\A.xlsx and c:\out\a.xlsx from two lines give two log entries and one exception.
        /// </summary>
        private void CheckDuplicateFileNames(GeneratedFileList AGeneratedFiles)
        {
            var hash = new Dictionary<string, List<GeneratedFile>>(StringComparer.InvariantCultureIgnoreCase);
            bool exists = false;
            var strBld = new StringBuilder();
            // initialize hashtable
            foreach (var generatedFile in AGeneratedFiles.Values)
            {
                List<GeneratedFile> itemList;
                if (!hash.TryGetValue(generatedFile.DestFileName, out itemList))
                {
                    itemList = new List<GeneratedFile>();
                    hash.Add(generatedFile.DestFileName, itemList);
                }
                itemList.Add(generatedFile);
            }
            // more than one item in list => duplicate
            foreach (var kvPair in hash)
            {
                if (kvPair.Value.Count > 1)
                {
                    exists = true;
                    foreach (var itm in kvPair.Value)
                    {
                        var msg = string.Format("Entity {0} to {1}: duplicate generated file name {2}", itm.Values.GetEntityString(), itm.Values.GetEMail(), itm.DestFileName);
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, msg);
                        strBld.AppendLine(msg);
                    }
                }
            }

            if (exists)
                throw new EGtActionDuplicateFileNamesGenerated("Duplicate filenames !\r\n" + strBld.ToString());
        }
        protected override MessageType MsgType() { return MessageType.QstSend; }

        /// <summary>
        /// Reads the delivery switches, with DoSendMails and DoZipFiles defaulting to true when
        /// their elements are absent. Without a Params element the field defaults stay.
        /// </summary>
        protected override void AdditionalLoadParams(XElement ARoot)
        {
            var elt = ARoot.Element("Params");
            if (elt != null)
            {
                m_DoSendMails = U.ReadXmlEltBool(elt, "DoSendMails", true);
                m_DoWriteFiles = U.ReadXmlEltBool(elt, "DoWriteFiles");
                m_DoZipMailFiles = U.ReadXmlEltBool(elt, "DoZipFiles", true);
                m_DoZipCopiedFiles = U.ReadXmlEltBool(elt, "DoZipCopiedFiles");
            }
            // A zip flag has no effect without its delivery, so it is logged and turned off.
            if (m_DoZipMailFiles && !m_DoSendMails)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Compression for mails set but DoSendMails = false");
                m_DoZipMailFiles = false;
            }
            if (m_DoZipCopiedFiles && !m_DoWriteFiles)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Compression for files set but DoWriteFiles = false");
                m_DoZipCopiedFiles = false;
            }
            // A relative tagged name is placed under the configured default restitution directory,
            // keeping its directory part; for example, Sub\Name.qst becomes
            // DefRestitDir\Sub\Name.qst.
            if (!Path.IsPathRooted(m_TaggedQstName))
            {
                var dir = IOUtils.GetDirectory(m_TaggedQstName);
                var name = IOUtils.GetFileName(m_TaggedQstName);
                m_TaggedQstName = GTEnvironment.Instance.Config.Dirs.DefRestitDir + @"\"+dir+@"\" + name;
            }
        }

        /// <summary>
        /// Delivers what Execute left in the temporary location looked up for this action, first
        /// the copies and then the mails. A copy failure is only logged as a warning and the loop
        /// goes on. The temporary directory is deleted only when every copy and every mail
        /// succeeded, and is kept otherwise.
        /// </summary>
        public override void Commit(bool AFromPreview)
        {
            // Called from preview, this method logs start and end itself; called from Execute,
            // they are already logged there.
            if (AFromPreview)
                AddStartToLog(true);
            try
            {
                string tmpLocation;
                int statusUpdate;
                GetTmpLocationAndStatus(out tmpLocation, out statusUpdate);
                // Every needed input is checked before any delivery: the location, its folder, the
                // file list and, when mailing, the saved mails.
                if (string.IsNullOrEmpty(tmpLocation))
                    throw new EGtCalDataNotFound("Empty TmpLocation for ACS_ID = {0}", this.AcsId);
                var generatedListPath = tmpLocation + @"\" + GENERATEDFILES_FILENAME;
                var savedMailsPath = tmpLocation + @"\Sending.xml";
                if (!Directory.Exists(tmpLocation))
                    throw new EGtCalDataNotFound("Directory '{0}' does not exists", tmpLocation);
                if (!File.Exists(generatedListPath))
                    throw new EGtCalDataCantFindFile(generatedListPath);
                if (m_DoSendMails && !File.Exists(savedMailsPath))
                    throw new EGtCalDataCantFindFile(savedMailsPath);

                GeneratedFileList generatedFiles = new GeneratedFileList();
                generatedFiles.LoadFromXml(generatedListPath);

                int totalCpFile = 0;
                int totalCpAtt = 0;
                if (m_DoWriteFiles)
                {
                    // parcours liste.
                    var doneFiles = new HashSet<long>();
                    foreach (var generatedFile in generatedFiles.Values)
                    {
                        if (!doneFiles.Contains(generatedFile.Id))
                        {
                            doneFiles.Add(generatedFile.Id);
                            totalCpAtt++;
                            string attFile = generatedFile.GetSrcFilePath(tmpLocation);
                            // With zipped copies both the source and the destination switch to
                            // .zip; the changed destination stays in memory and is not written
                            // back.
                            if (m_DoZipCopiedFiles)
                            {
                                attFile = Path.ChangeExtension(attFile, ZIP_EXT);
                                generatedFile.DestFileName = Path.ChangeExtension(generatedFile.DestFileName, ZIP_EXT);
                            }
                            try
                            {
                                // Missing destination folders are created before the copy, and an
                                // existing file is overwritten.
                                var destDir = IOUtils.GetDirectory(generatedFile.DestFileName);
                                if (!Directory.Exists(destDir))
                                    IOUtils.CreateDirectory(destDir, false);
                                File.Copy(attFile, generatedFile.DestFileName, true);
                                totalCpFile++;
                                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "File {0} copied to {1}", IOUtils.GetFileName(generatedFile.DestFileName), generatedFile.DestFileName);
                            }
                            catch
                            {
                                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Cannot copy file {0} to {1}", IOUtils.GetFileName(generatedFile.DestFileName), generatedFile.DestFileName);
                            }
                        }
                    }
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "{0}/{1} files copied.", totalCpFile, totalCpAtt);
                }

                var sender = new SMTPSender();
                int nbMailSent = 0;
                if (m_DoSendMails)
                {
                    // Mails are rebuilt from Sending.xml rather than generated again.
                    sender.LoadItemsFromXml(savedMailsPath);
                    Dictionary<long, bool> temp;
                    nbMailSent = sender.Send(out temp);
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "{0}/{1} mails sent.", nbMailSent, sender.Items.Count);
                }

                // For example, 3 of 3 files copied but 2 of 3 mails sent keeps the directory. With
                // mails off both mail counts are 0, so only the copies decide.
                if (totalCpFile == totalCpAtt && nbMailSent == sender.Items.Count)
                    DoDeleteTmpDirectory(tmpLocation);
            }
            finally
            {
                if (AFromPreview)
                    AddEndToLog(true);
            }
        }

        /// <summary>
        /// Returns the raw text of the generated-file list for a preview.
        /// </summary>
        public override string GetPreviewXml(string ATmpLocation)
        {
            var fullPath = ATmpLocation + @"\" + GENERATEDFILES_FILENAME;
            if (!File.Exists(fullPath))
                throw new EGtCalDataCantFindFile(fullPath);
            return StringUtils.FileToString(fullPath);
        }

        /// <summary>
        /// Returns the item's display name and its workbook base64-encoded in a CDATA section, read
        /// from the plain xlsx even when zipped copies exist. An unknown id throws.
        /// </summary>
        public override string GetPreviewItemXml(string ATmpLocation, long AId)
        {
            var genFilesPath = ATmpLocation + @"\" + GENERATEDFILES_FILENAME;
            if (!File.Exists(genFilesPath))
                throw new EGtCalDataCantFindFile(genFilesPath);
            GeneratedFileList genFileList = new GeneratedFileList();
            genFileList.LoadFromXml(genFilesPath);
            GeneratedFile item;
            if (!genFileList.TryGetValue(AId, out item))
                throw new EGtCalDataNotFound("Id = {0} not found", AId);

            string pPath = item.GetSrcFilePath(ATmpLocation);

            MemoryStream memStrm;
            using (XmlWriter wr = U.GetNewWriter(out memStrm, false))
            {
                wr.WriteStartElement("root");
                    U.WriteStringToXml(wr, "BlobName", item.DisplayName);
                    wr.WriteStartElement("Data");
                        wr.WriteCData(Convert.ToBase64String(File.ReadAllBytes(pPath)));
                    wr.WriteFullEndElement();
                wr.WriteFullEndElement();
                wr.Close();
                return StringUtils.StreamToString(memStrm);
            }
        }
    }
}
