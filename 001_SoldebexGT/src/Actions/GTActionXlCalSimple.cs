/*
 * Produces one spreadsheet or PDF per distinct combination of cutting-axis values taken from a
 * configured path template, then either mails it to recipients or copies it to destinations.
 * Execute runs the diffusion kernel, extracts each configured table once per kernel line and
 * groups the rows by their cutting-axis key. It fills the model workbook once per key in a
 * temporary directory and writes GeneratedFiles.xml and Sending.xml there. Commit reads those two
 * files back to copy outputs and send mails, so it can run right away or later from a preview.
 * LoadFromXml must run first: it builds the kernel, the table list and the cutting axes that the
 * rest depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using static Soldebex.GT.Database.DB;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using Soldebex.GT.XLCal;
using Ionic.Zip;
using Soldebex.GT.SMTP;
using System.IO;
using System.Data.Common;
using XLProdItem = Soldebex.GT.XLCal.XlsProducer.XLProdItem;

namespace Soldebex.GT.Actions
{
	class GTActionXlCalSimple : GTActionWithModel
	{
		private const string GENERATEDFILES_FILENAME = "GeneratedFiles.xml";
		private const string ZIP_EXT = ".zip";
        private const string XLS_EXT = ".xls";

		/// <summary>
		/// Holds one configured source table and its extraction state; Csv is null when extraction
		/// produced no columns, and such tables are skipped when workbooks are built.
		/// </summary>
		private class TableData
		{
			public DBTable SrcTable;
			public string SheetName;
			public CsvLineOrganized<object> Csv;
			// Clé des axes de découpe XLS, valeur: numéros de lignes dans Kernel ou Csv
			public Dictionary<string[], List<int>> AxeDecoupeXLSMapping;
            /// <summary>
            /// Sort order loaded from the table's XML node and passed to each left outer join
            /// during extraction.
            /// </summary>
            public List<OrderInfo> Order;
		}

		/// <summary>
		/// Describes one output entry in GeneratedFiles.xml; in the mailing case several entries
		/// can share one FileId, since Id is then a per-recipient id while FileId names the
		/// produced file in the temporary directory.
		/// </summary>
		private class GeneratedFile
		{
			public long Id;
			public long FileId;
			public string DestFileName;
			public string DisplayName;
			public string EMail = "";
			public AxesValues Values;

			/// <summary>
			/// DestFileName is stored under the AttachName element and DisplayName is not stored at
			/// all; LoadFromXml rebuilds it from the file name part of DestFileName.
			/// </summary>
			public virtual void SaveToXml(XmlWriter AWriter)
			{
				XmlUtils.WriteStringToXml(AWriter, "Id", Id.ToString());
				XmlUtils.WriteStringToXml(AWriter, "FileId", FileId.ToString());
				XmlUtils.WriteStringToXml(AWriter, "AttachName", DestFileName);
				XmlUtils.WriteStringToXml(AWriter, "EMail", this.EMail);
				// Values are sorted by column name before writing, and LoadFromXml sorts them
				// again after reading, so both orders follow column names.
				Values.SortByColumnNames();
				Values.SaveToXml(AWriter, "VS");
			}

			public virtual void LoadFromXml(XElement ANode)
			{
				Id = XmlUtils.ReadXmlEltInt64(ANode, "Id");
				FileId = XmlUtils.ReadXmlEltInt64(ANode, "FileId");
				DestFileName = XmlUtils.ReadXmlEltStr(ANode, "AttachName");
				DisplayName = IOUtils.GetFileName(DestFileName);
				EMail = XmlUtils.ReadXmlEltStr(ANode, "EMail");
				Values = new AxesValues();
				Values.LoadFromXml(ANode.Element("VS"));
				Values.SortByColumnNames();
			}
		}

		/// <summary>
		/// Entries keyed by Id; loading a file that repeats an Id throws from Dictionary.Add.
		/// </summary>
		private class GeneratedFileList : Dictionary<long, GeneratedFile>
		{
			public void SaveToXml(string AFileName, bool APDF)
			{
				using (XmlWriter writer = XmlUtils.GetNewWriter(AFileName, false))
				{
					writer.WriteStartElement("root");
                    // The Ext element records only the requested restitution format, .pdf or .xls,
                    // whatever extension the model itself has.
                    XmlUtils.WriteStringToXml(writer, "Ext", APDF ? ".pdf" : XLS_EXT);
					writer.WriteStartElement("Items");
					foreach (GeneratedFile item in this.Values)
					{
						writer.WriteStartElement("Item");
						item.SaveToXml(writer);
						writer.WriteFullEndElement();
					}
					writer.WriteFullEndElement();
					writer.WriteFullEndElement();
				}
			}

			public void LoadFromXml(string AFileName)
			{
				// Clears first so that reloading replaces the entries instead of merging them.
				this.Clear();
				using (XmlReader reader = XmlReader.Create(AFileName))
				{
					XElement rootNode = XElement.Load(reader);
					foreach (XElement itemNode in rootNode.Element("Items").Elements("Item"))
					{
						GeneratedFile file = new GeneratedFile();
						file.LoadFromXml(itemNode);
						this.Add(file.Id, file);
					}
				}

			}
		}

        internal DiffusionKernel Kernel
        {
            get
            {
                return m_Kernel;
            }
        }

        /// <summary>
        /// Mail template for the XLSSend message; SetExecutionParams may replace it, and Execute
        /// falls back to the model's default message when it is still null.
        /// </summary>
        private Message m_MsgXLSSend;

        private List<TableData> m_Tables;

        private string m_FullGeneratedFilesPath;
        private bool m_DoSendMails = true;
        private bool m_DoWriteFiles;
        private bool m_DoZipMailFiles = true;
		private bool m_DoZipCopiedFiles;
        private RestitFormat m_Format = RestitFormat.XLS;
        private bool m_AuthEMailRedirecting = true;
        /// <summary>
        /// Cutting axes in the order their values appear in every key array used by this class; for
        /// example, with axes Region and Shop, the key ["North", "S12"] means Region = North and
        /// Shop = S12.
        /// </summary>
        private string[] m_AxeDecoupeXLS;
        /// <summary>
        /// True only when the path template contained at least one [[axis]] tag; writing files is
        /// refused without it.
        /// </summary>
        private bool m_Tagged;
        private DiffusionKernel m_Kernel;

        /// <summary>
        /// Null means every kernel line is used; otherwise only lines whose key axes are present
        /// are kept, and a non-empty value overrides that line's mail recipient.
        /// </summary>
        private Dictionary<AxesValues, string> m_SelectedValues;
        /// <summary>
        /// Address that receives every mail when set; SetExecutionParams fills it only when
        /// redirecting is authorised.
        /// </summary>
        private string m_GlobalRedirAddr;

        public GTActionXlCalSimple(DBParams calParams, DBParams cliParams, long AId)
			: base(calParams, cliParams, AId)
		{
		}

		public override int ActionType()
		{
			return ACT_XLCAL_SIMPLE;
		}

		public override int ActionBit()
		{
			return GtCommandConsts.BIT_EXECUTE_ACTION_SIMPLEXLCAL;
		}

        #region Prepare
        /// <summary>
        /// Turns a key array back into string axis values tagged as diffusion axes, matching
        /// positions with m_AxeDecoupeXLS; AKey must have at least as many entries as there are
        /// cutting axes.
        /// </summary>
        private AxesValues KeyToAxesValues(string[] AKey)
        {
            AxesValues res = new AxesValues();
            for (int i = 0; i < m_AxeDecoupeXLS.Length ; ++i)
            {
                AxisValue val = new AxisValue();
                val.ColName = m_AxeDecoupeXLS[i];
                val.ColType = typeof(string);
                val.ColUsage = ColumnUsage.cuAxeDiffusion;
                val.Value = AKey[i];
                res.Add(val);
            }

            return res;
        }

        /// <summary>
        /// Writes the model blob into a new temp-named file beside the outputs and returns its full
        /// path; Execute uses this file as the template for every workbook it produces.
        /// </summary>
        private string SaveModelToTmp(string ADirectory)
        {
            string fileName = ADirectory + @"\" + StringUtils.GetTmpName() + Model.BlobName;
            FileStream fileToSave = File.OpenWrite(fileName);
            try
            {
                using (MemoryStream str = new MemoryStream(Model.Blob))
                    str.WriteTo(fileToSave);

                return fileName;
            }
            finally
            {
                fileToSave.Flush();
                fileToSave.Close();
            }
        }

        /// <summary>
        /// Reads the cutting axes from [[name]] tags in the path. For example,
        /// "Out\[[Region]]\[[Shop]]_[[region]].xls" gives ["Region", "Shop"] and sets Tagged,
        /// because names are compared without regard to case and only the first spelling is kept. A
        /// path with no tag yields every diffusion axis of the kernel with Tagged false, and an
        /// opening tag without a closing "]]" yields null, which LoadFromXml rejects.
        /// </summary>
        private string[] GetAxesDecoupeXLSFromPath(string APath, out bool Tagged)
        {
            Tagged = false;
            int iStart = APath.IndexOf("[[");
            if (iStart < 0)
                return m_Kernel.RelAff.AxesDiffusions.ToArray();

            List<string> res = new List<string>();
            HashSet<string> inc = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            while (iStart >= 0)
            {
                int iEnd = APath.IndexOf("]]", iStart + "[[".Length);
                if (iEnd < 0)
                    // Invalid path
                    return null;
                string s = APath.Substring(iStart + "[[".Length, iEnd - (iStart + "[[".Length));
                if (!inc.Contains(s))
                {
                    res.Add(s);
                    inc.Add(s);
                    Tagged = true;
                }

                // The search resumes after the closing brackets, so text between tags is never
                // read as a name.
                iStart = APath.IndexOf("[[", iEnd + "]]".Length);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Substitutes each [[axis]] tag with the matching key value, for example
        /// "C:\Out\[[Region]]\R_[[Region]].xls" with key ["North"] becomes
        /// "C:\Out\North\R_North.xls". Forward slashes are then turned into backslashes, and the
        /// result is the directory part cleaned by GetValidDirName with a trailing backslash,
        /// followed by GetValidFileName applied to the substituted path.
        /// </summary>
        private string GetFilePathForCombi(string APath, string[] ACombi)
        {
            string res = APath;
            for (int i = 0; i < m_AxeDecoupeXLS.Length; ++i)
            {
                string s = "[[" + m_AxeDecoupeXLS[i] + "]]";
                res = res.Replace(s, ACombi[i]);
            }

            res = res.Replace('/', '\\');
            string dir = StringUtils.EnsureLastChar(IOUtils.GetValidDirName(IOUtils.GetDirectory(res)), '\\');
            string file = IOUtils.GetValidFileName(res);

            return dir + file;
        }

        /// <summary>
        /// Works in two passes. The first groups each extracted table's rows by the key formed from
        /// its cutting-axis columns and collects the union of keys over all tables. The second
        /// builds, for each key, one producer item per table holding only that table's rows for the
        /// key. The string-array comparer makes keys with equal contents count as equal.
        /// </summary>
        private Dictionary<string[], List<XLProdItem>> BuildsListProducers()
        {
            Dictionary<string[], List<XLProdItem>> res = new Dictionary<string[], List<XLProdItem>>(ComparerUtils.StringArrayComparer);
            HashSet<string[]> setKeys = new HashSet<string[]>(ComparerUtils.StringArrayComparer);
            int c = m_AxeDecoupeXLS.Length;
            for (int i = 0; i < m_Tables.Count; ++i)
            {
                TableData tableData = m_Tables[i];
                if (tableData.Csv == null)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "No data for table {0}", tableData.SrcTable.Name);
                    continue;
                }
                tableData.AxeDecoupeXLSMapping = new Dictionary<string[], List<int>>(ComparerUtils.StringArrayComparer);
                for (int j = 0; j < tableData.Csv.RecordCount; ++j)
                {
                    string[] key = new string[c];
                    for (int k = 0; k < c; ++k)
                    {
                        object o = tableData.Csv.GetValueAt(m_AxeDecoupeXLS[k], j);
                        // Key values come from ToString on extracted values, where DBNull has
                        // already been turned into an empty string, so these keys can match those
                        // built from kernel lines.
                        key[k] = o.ToString();
                    }

                    if (!setKeys.Contains(key))
                        setKeys.Add(key);
                    List<int> lstLine;
                    if (tableData.AxeDecoupeXLSMapping.TryGetValue(key, out lstLine))
                        lstLine.Add(j);
                    else
                    {
                        lstLine = new List<int>();
                        lstLine.Add(j);
                        tableData.AxeDecoupeXLSMapping.Add(key, lstLine);
                    }
                }
            }

            foreach (string[] key in setKeys)
            {
                List<XLProdItem> itemsList = new List<XLProdItem>();

                for (int i = 0; i < m_Tables.Count; ++i)
                {
                    TableData tableData = m_Tables[i];
                    if (tableData.Csv == null)
                        continue;

                    CsvLineOrganized<object> csvItem = new CsvLineOrganized<object>(tableData.Csv.ColumnNames, true);

                    List<int> lstLines;
                    if (tableData.AxeDecoupeXLSMapping.TryGetValue(key, out lstLines))
                    {
                        foreach (int j in lstLines)
                            csvItem.AddLine(tableData.Csv.GetLine(j), "");
                    }
                    else
                        // Table dont pas de lignes pour cette combinaison
                        csvItem.AddLine("0");

                    XLProdItem item = new XLProdItem(tableData.SrcTable.Name, tableData.SheetName, csvItem);
                    itemsList.Add(item);
                }

                if (itemsList.Count > 0)
                    res.Add(key, itemsList);
            }

            return res;
        }

        /// <summary>
        /// Groups kernel line indexes by their cutting-axis key, skipping lines excluded by the
        /// selection. Column positions are found by exact name among the kernel columns, so every
        /// cutting axis must be a kernel column or the index lookup below throws; null values
        /// become empty strings to match the keys built from extracted data.
        /// </summary>
        private Dictionary<string[], List<int>> GetKernelLinesMapping()
        {
            Dictionary<string, int> dctIndAxis = new Dictionary<string, int>();

            for (int i = 0; i < m_Kernel.TableColumns.Count; ++i)
            {
                string cn = m_Kernel.TableColumns[i].Name;
                foreach (string cn2 in m_AxeDecoupeXLS)
                    if (cn2 == cn)
                    {
                        dctIndAxis.Add(cn2, i);
                        break;
                    }
            }

            Dictionary<string[], List<int>> res = new Dictionary<string[], List<int>>(ComparerUtils.StringArrayComparer);
            int c = m_AxeDecoupeXLS.Length;
            for (int i = 0; i < m_Kernel.Lines.Count; ++i)
            {

                AxesValues axes = m_Kernel.LineToKeyAxesValues(i);
                if ((m_SelectedValues != null) && !m_SelectedValues.ContainsKey(axes))
                    continue;
                object[] kernelLine = m_Kernel.Lines[i];
                string[] key = new string[c];
                for (int j = 0; j < c; ++j)
                {
                    object o = kernelLine[dctIndAxis[m_AxeDecoupeXLS[j]] ];
                    if (o == null)
                        key[j] = "";
                    else
                        key[j] = o.ToString();
                }

                List<int> lstLine;
                if (res.TryGetValue(key, out lstLine))
                    lstLine.Add(i);
                else
                {
                    lstLine = new List<int>();
                    lstLine.Add(i);
                    res.Add(key, lstLine);
                }
            }

            return res;
        }

		/// <summary>
		/// For every table, runs one left outer join per selected kernel line and appends all
		/// returned rows to a single CSV. Column names are taken from the first reader, so all
		/// joins for a table are expected to return the same columns. DBNull values are replaced by
		/// empty strings, and a table whose joins returned no columns ends with a null Csv.
		/// </summary>
		private void ExtractData()
		{
			for (int i = 0; i < m_Tables.Count; ++i)
			{
				TableData data = m_Tables[i];
				GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Extracting data from {0}...", data.SrcTable.Name);
				bool error;
				CsvLineOrganized<object> res = new CsvLineOrganized<object>(true);

				for (int linNum = 0; linNum < m_Kernel.Lines.Count; ++linNum)
				{
					AxesValues axes = m_Kernel.LineToKeyAxesValues(linNum);
					if ((m_SelectedValues != null) && !m_SelectedValues.ContainsKey(axes))
						continue;

					User user = null;
                    if (this.Session != null)
                        user = this.Session.User;

                    using (DbDataReader reader = m_Kernel.DoLeftOuterJoin(data.SrcTable, data.Order.ToArray(), user, linNum, null, out error, null))
					{
						if (res.ColCount == 0)
						{
							for (int i2 = 0; i2 < reader.FieldCount; ++i2)
								res.AddColumn(reader.GetName(i2), "");
						}

						while (reader.Read())
						{
							List<object> lineData = new List<object>();
							for (int i2 = 0; i2 < reader.FieldCount; ++i2)
							{
								object o = reader.GetValue(i2);
                                if (Convert.IsDBNull(o)) o = "";
                                lineData.Add(o);
							}

							res.AddLine(lineData, "");
						}
					}
				}
				GTEnvironment.Instance.AddToLog(LogLevel.Debug, "{0} columns, {1} lines extracted.", res.ColCount, res.RecordCount);
				if (res.ColCount == 0)
					// Aucune données!
					data.Csv = null;
				else
					data.Csv = res;
			}
		}

		/// <summary>
		/// Order matters: execution parameters must be set before the kernel lines are mapped and
		/// data extracted, because both apply the selection they load. Kernel lines must be loaded
		/// before either step, and the producer items must exist before files are generated.
		/// </summary>
		public override void Execute(string ATmpLocation, string AAddParams, DateTime actStartTime)
		{
			AddStartToLog();
			try
            {
				SetExecutionParams(AAddParams);

				if (m_DoSendMails && (m_MsgXLSSend == null))
					m_MsgXLSSend = GetMessageDefault(MessageType.XLSSend);

				// Both transactions are rolled back in the finally block on every exit, including
				// after the commits further down.
				dbCli.BeginTransaction();
				dbCal.BeginTransaction();


				// System variables made available to the mail template for each recipient.
				List<SysVar> varList = new List<SysVar>();
				varList.Add(new SysVarModelName(Model.Name));
				varList.Add(new SysVarModelFile(Model.BlobName));
				varList.Add(new SysVarDateLaunch(DateTime.UtcNow));

				m_Kernel.RelAff.CheckKey();
                if (this.Session != null)
                    m_Kernel.GetKernelLinesAndSQL(dbCal, this.Session.User, ActionBit());
                else
                    m_Kernel.GetKernelLinesAndSQL(dbCal, null, ActionBit());

                Dictionary<string[], List<int>> kernelLinesMapping = GetKernelLinesMapping();

                this.ExtractData();

                Dictionary<string[], List<XLProdItem>> prodItems = BuildsListProducers();

				IOUtils.CreateDirectory(ATmpLocation, true);
				string localModel = SaveModelToTmp(ATmpLocation);

				Dictionary<string[], long> itemToFileID = new Dictionary<string[], long>(ComparerUtils.StringArrayComparer);

				GeneratedFileList genFiles = new GeneratedFileList();

				string modelExt = Path.GetExtension(Model.BlobName);
                // In XLS mode the output keeps the model's own extension; otherwise it is .pdf.
                string toExt = m_Format == RestitFormat.XLS ? modelExt : ".pdf";

                foreach (string[] key in prodItems.Keys)
				{
					// One sequence id per produced file; it names the file in the temporary
					// directory and becomes FileId in GeneratedFiles.xml.
					long fileId = dbCal.GetNextSequenceVal(GTDBConsts.GTSequence.Id);

					GeneratedFile genFileItem = new GeneratedFile();
					genFileItem.Id = fileId;
					genFileItem.FileId = fileId;
					genFileItem.Values = KeyToAxesValues(key);
                    genFileItem.DestFileName = Path.ChangeExtension(GetFilePathForCombi(m_FullGeneratedFilesPath, key), toExt);
					string fileName, baseFileNameWithoutExt;

                    baseFileNameWithoutExt = ATmpLocation + "\\" + fileId.ToString();
                    fileName = baseFileNameWithoutExt + toExt;
                    
                    genFileItem.DisplayName = Path.ChangeExtension(IOUtils.GetValidFileName(genFileItem.DestFileName), toExt);
					using( XlsProducer producer = new XlsProducer())
					{
						GTEnvironment.Instance.AddToLog(LogLevel.Info, "Producing file {0}", genFileItem.DisplayName);
                        // The producer writes to the temporary name carrying the model's extension
                        // and receives the format, so the PDF choice is handed to it.
                        producer.Produce(localModel, Path.ChangeExtension(fileName, modelExt),  prodItems[key],  true,  this.m_Format);

						// Compression
						if (m_DoZipMailFiles|| m_DoZipCopiedFiles)
						{
							using(ZipFile zip = new ZipFile())
							{
								string fileNametoZip = ATmpLocation + "\\" + genFileItem.DisplayName;
                                File.Copy(fileName, fileNametoZip, true);
								zip.AddFile(
									fileNametoZip, 
									""
									);

                                fileName = Path.ChangeExtension(fileName, ZIP_EXT);
								zip.Save(fileName);
							}
						}

						itemToFileID.Add(key, fileId);
						genFiles.Add(fileId, genFileItem);
					}
				}

				dbCli.CommitTransaction();
				dbCal.CommitTransaction();

				// On a rien produit
				if (prodItems.Count == 0)
				{
					genFiles.SaveToXml(ATmpLocation + @"\" + GENERATEDFILES_FILENAME, m_Format == RestitFormat.PDF );
					GTEnvironment.Instance.AddToLog(LogLevel.Info, "Nothing produced.");
					return;
				}

				// Pas d'envoi de mails: on a déjà terminé
				if (!m_DoSendMails)
				{
					genFiles.SaveToXml(ATmpLocation + @"\" + GENERATEDFILES_FILENAME, m_Format  == RestitFormat.PDF);

					if (!m_Preview)
						Commit(false);
					return;
				}

				SMTPSender sender = new SMTPSender();
				GeneratedFileList newGenFiles = new GeneratedFileList();

				string[] cols = m_Kernel.TableColumns.ToStrings().ToArray();
				// Walks the kernel lines grouped by key; a key with no produced file is skipped,
				// so those lines get no mail.
				foreach (KeyValuePair<string[], List<int>> kv in kernelLinesMapping)
				{
					List<int> lstLine = kv.Value;
					long fileId;

					if (!itemToFileID.TryGetValue(kv.Key, out fileId))
						continue;

					GeneratedFile genFile;
					if (!genFiles.TryGetValue(fileId, out genFile))
						throw new EGtCalDataNotFound("Cannot find {0} in GeneratedFiles", fileId);

					// Attachment source is <fileId>.zip when mail files are zipped, with the
					// display name switched to .zip; otherwise it is <fileId> with the output
					// extension.
					string srcFilePath = 
						ATmpLocation + @"\" + fileId.ToString();

					string genFileName = genFile.DisplayName;
					if (m_DoZipMailFiles)
					{
						srcFilePath += ZIP_EXT;
                        genFileName = Path.ChangeExtension(genFileName, ZIP_EXT);
					}
					else
					{
						srcFilePath += toExt;
					}

					foreach (int lineIdx in lstLine)
					{
						// Recipient choice: the global redirect address wins and skips address
						// checking; otherwise the kernel's address for the line, replaced by a
						// non-empty address from the selection, is checked and an invalid one
						// aborts the whole execution.
						string addr = m_GlobalRedirAddr;
						if (string.IsNullOrEmpty(addr))
						{
							addr = m_Kernel.GetMailRecipientEMail(lineIdx);
							AxesValues axesVals = m_Kernel.LineToKeyAxesValues(lineIdx);
							if ((m_SelectedValues != null) && m_SelectedValues.ContainsKey(axesVals) && !string.IsNullOrEmpty(m_SelectedValues[axesVals]))
								addr = m_SelectedValues[axesVals];
							string itemString;
							// On vérifie l'adresse
							if (!m_Kernel.CheckEMailAddress(addr, lineIdx, out itemString))
								throw new EGtCliDataInvalidEMailFromCA(itemString);
						}

						// Each recipient gets its own sequence id, used both as the mail item id
						// and as the Id of its GeneratedFiles entry, while FileId still points to
						// the shared produced file.
						long newFileId = dbCal.GetNextSequenceVal(GTDBConsts.GTSequence.Id);

						SMTPSender.Item item =
							m_MsgXLSSend.CreateItem(
								cols,
								m_Kernel.Lines[lineIdx],
								varList,
								false);

						item.Id = (newFileId).ToString();
						item.Entity = m_Kernel.GetEntityString(lineIdx);
						item.To = addr;
						item.AddAttachment(
							srcFilePath,
							genFileName
							);

						sender.Items.Add(item);

						// Update AttachName
						GeneratedFile newGenFile = new GeneratedFile();
						newGenFile.Id = newFileId;
						newGenFile.FileId = fileId;
						newGenFile.DestFileName = genFile.DestFileName;
                        newGenFile.DisplayName = genFile.DisplayName;
                        newGenFile.EMail = addr;

						// When files are not written, only the file name of the destination is
						// kept for display in the entry.
						if (!m_DoWriteFiles)
							newGenFile.DestFileName = IOUtils.GetFileName(newGenFile.DestFileName);
						// Per-recipient values come from the full kernel line rather than the
						// cutting key alone.
						newGenFile.Values = m_Kernel.LineToAxesValues(lineIdx, false);
						newGenFiles.Add(newGenFile.Id, newGenFile);
					}
				}

				sender.TestAddresses();

				sender.SaveItemsToXml(ATmpLocation + @"\Sending.xml");

				// In mailing mode this file replaces the per-file list with per-recipient entries,
				// which Commit deduplicates by FileId before copying.
				newGenFiles.SaveToXml(ATmpLocation + @"\" + GENERATEDFILES_FILENAME, (m_Format == RestitFormat.PDF));

				if (!m_Preview)
					Commit(false);
			}
			finally
			{
				dbCli.RollbackTransaction();
				dbCal.RollbackTransaction();

				AddEndToLog();
			}
		}

        #endregion


        #region Commit
		/// <summary>
		/// Finishes an execution from the files left in the temporary directory, either straight
		/// after Execute or later from a preview. It needs GeneratedFiles.xml, and Sending.xml when
		/// mails are enabled. It copies each produced file once to its destination, sends the
		/// mails, and deletes the directory only when every copy and every mail succeeded.
		/// </summary>
		public override void Commit(bool AFromPreview)
		{
			if (AFromPreview)
				AddStartToLog(true);

			try
			{
				string tmpLoc;
				int status;
				GetTmpLocationAndStatus(out tmpLoc, out status);

				if (string.IsNullOrEmpty(tmpLoc))
					throw new EGtCalDataNotFound("Empty TmpLocation for ACS_ID = {0}", this.AcsId);


				string genFile = tmpLoc + @"\" + GENERATEDFILES_FILENAME;
				string sendFile = tmpLoc + @"\Sending.xml";


				if (!Directory.Exists(tmpLoc))
					throw new EGtCalDataNotFound("Directory '{0}' does not exists", tmpLoc);

				if (!File.Exists(genFile))
					throw new EGtCalDataCantFindFile(genFile);

				if (m_DoSendMails && !File.Exists(sendFile))
					throw new EGtCalDataCantFindFile(sendFile);

				GeneratedFileList genFileList = new GeneratedFileList();

				genFileList.LoadFromXml(genFile);

				// Copie des fichiers
				int copiesSuccessfull = 0;
				int copiesTotal = 0;
				if (m_DoWriteFiles)
				{
					// Several entries can share one FileId in the mailing case, so each produced
					// file is copied only once.
					HashSet<long> hstAlreadyCopied = new HashSet<long>();
					foreach (GeneratedFile file in genFileList.Values)
					{
						if (hstAlreadyCopied.Contains(file.FileId))
							continue;
						hstAlreadyCopied.Add(file.FileId);

						copiesTotal++;
						// The source name is rebuilt as <FileId> plus the destination's extension,
						// or .zip when copied files are zipped, in which case the destination is
						// also renamed to .zip.
						string srcName = tmpLoc + @"\" + file.FileId.ToString() + Path.GetExtension(file.DestFileName);
						if (m_DoZipCopiedFiles)
						{
                            srcName = Path.ChangeExtension(srcName, ZIP_EXT);
                            file.DestFileName = Path.ChangeExtension(file.DestFileName, ZIP_EXT);
						}
						try
						{
							string dir = IOUtils.GetDirectory(file.DestFileName);
							if (!Directory.Exists(dir))
								IOUtils.CreateDirectory(dir, false);
							File.Copy(srcName, file.DestFileName, true);
							copiesSuccessfull++;
							GTEnvironment.Instance.AddToLog(LogLevel.Info, "File {0} copied to {1}", IOUtils.GetFileName(file.DestFileName), file.DestFileName);
						}
						catch
						{
							GTEnvironment.Instance.AddToLog(LogLevel.Warning, "Cannot copy file {0} to {1}", IOUtils.GetFileName(file.DestFileName), file.DestFileName);
						}
					}
					GTEnvironment.Instance.AddToLog(LogLevel.Info, "{0}/{1} files copied.", copiesSuccessfull, copiesTotal);
				}

				// Envoi des mails
				SMTPSender sender = new SMTPSender();
				int mailsSended = 0;

				if (m_DoSendMails)
				{
					sender.LoadItemsFromXml(sendFile);

                    Dictionary<long, bool> sendResults;
					mailsSended = sender.Send(out sendResults);
					GTEnvironment.Instance.AddToLog(LogLevel.Info, "{0}/{1} mails sent.", mailsSended, sender.Items.Count);
				}


				// Suppression
				if ((copiesSuccessfull == copiesTotal) && (mailsSended == sender.Items.Count))
				{
					this.DoDeleteTmpDirectory(tmpLoc);
				}

			}
			finally
			{
				if (AFromPreview)
					AddEndToLog(true);
			}
		}

		public override string GetPreviewXml(string ATmpLocation)
		{
			string genFile = ATmpLocation + @"\" + GENERATEDFILES_FILENAME;
			if (!File.Exists(genFile))
				throw new EGtCalDataCantFindFile(genFile);

			return StringUtils.FileToString(genFile);
		}

		/// <summary>
		/// Returns a root element with the entry's display name and the produced file, base64
		/// encoded in a CDATA block; AId is an entry Id, which in the mailing case is a
		/// per-recipient id, and the file read is the one named by its FileId.
		/// </summary>
		public override string GetPreviewItemXml(string ATmpLocation, long AId)
		{
			string genFile = ATmpLocation + @"\" + GENERATEDFILES_FILENAME;
			if (!File.Exists(genFile))
				throw new EGtCalDataCantFindFile(genFile);

			GeneratedFileList list = new GeneratedFileList();
			list.LoadFromXml(genFile);


			GeneratedFile item;
			if (!list.TryGetValue(AId, out item))
				throw new EGtCalDataNotFound("Id = {0} not found", AId);

            // Always reads the unzipped output, using the extension stored in the destination
            // name.
            string fileToRead = ATmpLocation + @"\" + item.FileId.ToString() + Path.GetExtension(item.DestFileName);

			MemoryStream stream;
			using (XmlWriter writer = XmlUtils.GetNewWriter(out stream, false))
			{
				writer.WriteStartElement("root");
				// Blob name
				XmlUtils.WriteStringToXml(
                    writer, 
                    "BlobName", 
                    item.DisplayName);

                writer.WriteStartElement("Data");
				writer.WriteCData(Convert.ToBase64String(File.ReadAllBytes(fileToRead)));
				writer.WriteFullEndElement();

				writer.WriteFullEndElement();
				writer.Close();

				return StringUtils.StreamToString(stream);
			}
		}
		#endregion

        protected override Type ModelClass()
        {
            return typeof(ModeleXLS);
        }

		/// <summary>
		/// Builds the kernel from the same XML, then reads the path template and flags and checks
		/// them in order. The cutting axes must parse and be a subset of the diffusion axes, at
		/// least one of writing or mailing must be on, and writing requires a tagged path.
		/// Afterwards an empty path falls back to the model's blob name, a relative path is placed
		/// under the default restitution directory, and zip flags for a disabled output are turned
		/// off with a warning.
		/// </summary>
		protected override void LoadFromXml(XElement rootNode)
		{
			base.LoadFromXml(rootNode);

			this.m_Tables = new List<TableData>();

            m_MsgXLSSend = null;

            m_AuthEMailRedirecting = XmlUtils.ReadXmlEltBool(rootNode, "AuthEMailRedirecting");

            // Charge du modèle
            m_Kernel = new DiffusionKernel(dbCli, new AddressBook(dbCli, rootNode), new RelationAffectation(dbCli, rootNode), this.Model);
            m_Kernel.Init();

            XElement paramsNode = rootNode.Element("Params");
            
            m_FullGeneratedFilesPath = XmlUtils.ReadXmlEltStr(paramsNode, "FullGeneratedFilesPath", true);

            // Axes are taken from the path as written, before any fallback or prefixing, so an
            // empty path gives all diffusion axes and an untagged state.
            m_AxeDecoupeXLS = GetAxesDecoupeXLSFromPath(m_FullGeneratedFilesPath, out m_Tagged);
            m_DoSendMails = XmlUtils.ReadXmlEltBool(paramsNode, "DoSendMails", true);
            m_DoWriteFiles = XmlUtils.ReadXmlEltBool(paramsNode, "DoWriteFiles");
            m_DoZipMailFiles = XmlUtils.ReadXmlEltBool(paramsNode, "DoZipFiles", true);
            m_DoZipCopiedFiles = XmlUtils.ReadXmlEltBool(paramsNode, "DoZipCopiedFiles");
            m_Format = (RestitFormat)XmlUtils.ReadXmlEltInt32(paramsNode, "Format", (int)RestitFormat.XLS);

            if (m_AxeDecoupeXLS == null)
                throw new EGtActionInvalidConfig("Invalid path: {0}", m_FullGeneratedFilesPath);

            // Intersect yields distinct names compared exactly, so an equal count means every
            // cutting axis is one of the diffusion axes.
            if (m_AxeDecoupeXLS.Intersect(m_Kernel.RelAff.AxesDiffusions).Count() != m_AxeDecoupeXLS.Length)
                throw new EGtActionInvalidConfig("Invalid cutting axes: not a subset of diffusion axes.");

            if (!m_DoWriteFiles && !m_DoSendMails)
                throw new EGtActionInvalidConfig("DoWriteFiles and DoSendMails both false");

            if (m_DoWriteFiles && !m_Tagged)
                throw new EGtActionInvalidConfig("Cannot write to files without a tagged filename.");

            if (String.IsNullOrEmpty(m_FullGeneratedFilesPath))
            {
                m_FullGeneratedFilesPath = Model.BlobName;
            }
            if (!Path.IsPathRooted(m_FullGeneratedFilesPath))
            {
                string localPath = IOUtils.GetDirectory(m_FullGeneratedFilesPath);
                string fileName = IOUtils.GetFileName(m_FullGeneratedFilesPath);

                // For example, with a default directory "D:\Restit" and a path
                // "Sales\[[Region]].xls", the path becomes "D:\Restit\Sales\[[Region]].xls".
                m_FullGeneratedFilesPath = GTEnvironment.Instance.Config.Dirs.DefRestitDir + '\\' + localPath + '\\' + fileName;
            }
            if (m_DoZipMailFiles && !m_DoSendMails)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning, "Compression for mails set but DoSendMails = false");
                m_DoZipMailFiles = false;
            }
            if (m_DoZipCopiedFiles && !m_DoWriteFiles)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning, "Compression for files set but DoWriteFiles = false");
                m_DoZipCopiedFiles = false;
            }

			XElement tablesNode = rootNode.Element("Tables");
			if (tablesNode == null)
				throw new EGtActionInvalidConfig("No Tables in XML");

			// Each Table node gives a sheet name, a client table whose columns are fetched at
			// once, and its sort order.
			foreach (XElement tableNode in tablesNode.Elements("Table"))
			{
				TableData res = new TableData();

				res.SheetName = XmlUtils.ReadXmlEltStr(tableNode, "SheetName", true);
				res.SrcTable = new DBTable(dbCli, tableNode.Element("Name").Value);
				res.SrcTable.FetchColumns(true);
                res.Order = GTActionWithModel.SortingFromXml( res.SrcTable, tableNode);
				m_Tables.Add(res);
			}
		}

        /// <summary>
        /// Wraps the preparation output in a root element and returns the XML as a string.
        /// </summary>
        public override string Prepare(string AParams)
        {
            MemoryStream stream;
            using (XmlWriter writer = XmlUtils.GetNewWriter(out stream, false))
            {
                writer.WriteStartElement("root");
                this.Prepare(AParams, writer);
                writer.WriteFullEndElement();
                writer.Close();

                return StringUtils.StreamToString(stream);
            }
        }

        /// <summary>
        /// Writes the kernel description for the current user, or for no user without a session,
        /// followed by the model's XLSSend messages, inside transactions on both databases.
        /// </summary>
        public override void Prepare(string AParams, XmlWriter AWriter)
        {
            dbCli.BeginTransaction();
            dbCal.BeginTransaction();

            m_Kernel.RelAff.CheckKey();

            if (this.Session != null)
                m_Kernel.ToXml(AWriter, dbCal, this.Session.User, this.ActionBit(), true);
            else
                m_Kernel.ToXml(AWriter, dbCal, null, this.ActionBit(), true);

            Model.Messages.SubList(MessageType.XLSSend).ToXml(AWriter, "Messages");

            dbCal.CommitTransaction();
            dbCli.CommitTransaction();
        }

        /// <summary>
        /// Parses the execution parameters from XML text. Preview is on for any non-zero value, a
        /// Message element replaces the mail template, a Kernel element restricts the lines through
        /// GetSelectedKeyAxesValues, and GlobalRedirAddr is read only when redirecting was
        /// authorised in the configuration. Every field is reset when its element is absent, so
        /// values from an earlier call do not carry over.
        /// </summary>
        protected override void SetExecutionParams(string AString)
        {
            using (MemoryStream loadStream = new MemoryStream(Encoding.UTF8.GetBytes(AString)))
            using (XmlReader reader = XmlReader.Create(loadStream))
            {
                XElement rootNode = XElement.Load(reader);

                const string KNL = "Kernel";
                const string MSG = "Message";
                const string PRE = "Preview";

                m_Preview = XmlUtils.ReadXmlEltInt32(rootNode, PRE, 0) != 0;

                XElement msgNode = rootNode.Element(MSG);
                if (msgNode != null)
                    m_MsgXLSSend = Message.FromXml(msgNode, -1);
                else
                    m_MsgXLSSend = null;

                XElement kernelNode = rootNode.Element(KNL);
                if (kernelNode != null)
                    m_SelectedValues = GetSelectedKeyAxesValues(kernelNode, m_Kernel.RelAff.AxeLinkAddrbook);
                else
                    m_SelectedValues = null;
                if (m_AuthEMailRedirecting)
                    m_GlobalRedirAddr = XmlUtils.ReadXmlEltStr(rootNode, "GlobalRedirAddr");
                else
                    m_GlobalRedirAddr = null;
            }
        }
	}
}
