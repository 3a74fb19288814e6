using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

using static Soldebex.GT.Logs;

namespace Soldebex.GT.XLCal
{
	/// <summary>
	/// Fills a copy of an Excel template (.xls, .xlsx or .xlsm) with tables, one table per sheet,
	/// and saves it in the template's own format. In PDF mode the saved workbook is then converted
	/// to a .pdf beside it by LibreOffice (soffice --headless --convert-to pdf), which must be on
	/// the PATH. The template file itself is only read, so one template serves many productions.
	/// </summary>
	public class XlsProducer : IDisposable
	{
		/// <summary>
		/// One table to write into the workbook.
		/// </summary>
		public class XLProdItem
		{
			/// <summary>
			/// Name of the source table: names the sheet when Sheet is empty, and the messages.
			/// </summary>
			internal readonly string Table;
			/// <summary>
			/// Name of the target sheet; a sheet missing from the template is added at the end.
			/// </summary>
			internal readonly string Sheet;
			/// <summary>
			/// The rows to write, with their column names.
			/// </summary>
			internal readonly CsvLineOrganized<object> CsvLine;

			public XLProdItem(string ATable, string ASheet, CsvLineOrganized<object> ACsvLine)
			{
				Table = ATable;
				Sheet = ASheet;
				CsvLine = ACsvLine;
			}

			/// <summary>
			/// The sheet's name when given, the table's otherwise.
			/// </summary>
			internal string SheetName
			{
				get { return string.IsNullOrEmpty(Sheet) ? Table : Sheet; }
			}
		}

		private const string PDF_EXT = ".pdf";
		/// <summary>
		/// 10 minutes for one conversion; a soffice still running then is killed.
		/// </summary>
		private const int PDF_TIMEOUT_MS = 600000;
		/// <summary>
		/// Excel's builtin formats "m/d/yy" and "m/d/yy h:mm", which Excel and LibreOffice both show
		/// in the reader's short date format.
		/// </summary>
		private const short BUILTIN_DATE_FORMAT = 14;
		private const short BUILTIN_DATETIME_FORMAT = 22;

		/// <summary>
		/// soffice runs one conversion at a time per user profile, so the conversions of this process
		/// share one profile, taken in turn.
		/// </summary>
		private static readonly object s_PdfLock = new object();
		private static string s_PdfProfileDir;

		private IWorkbook m_Workbook;
		/// <summary>
		/// Date styles made from a cell's style, keyed by that style's index and by whether the
		/// time is shown, so each source style gets at most two copies.
		/// </summary>
		private Dictionary<string, ICellStyle> m_DateStyles = new Dictionary<string, ICellStyle>();

		/// <summary>
		/// True when LibreOffice's soffice is on the PATH, the one PDF renderer Produce uses.
		/// </summary>
		public static bool IsPDFAvailable()
		{
			return FindSoffice() != null;
		}

		/// <summary>
		/// Opens ATemplate, writes each item's table into its sheet from A1 (the column names first
		/// when AWithColumnNames, then one row per line), recomputes the formulas and saves the
		/// workbook to AOutFile, whose extension should be the template's. With RestitFormat.PDF the
		/// workbook is also converted to AOutFile with the .pdf extension. Cells left below a table
		/// in its columns are emptied, so no template data remains under the new rows; cells
		/// written keep their template style. Two items on the same sheet throw
		/// EGtXlsDuplicateSheetName, and PDF without soffice throws EGtXlsNoPDFAvailable before
		/// anything is written.
		/// </summary>
		public void Produce(string ATemplate, string AOutFile, List<XLProdItem> AItems, bool AWithColumnNames, RestitFormat AFormat)
		{
			string soffice = null;
			if (AFormat == RestitFormat.PDF)
			{
				soffice = FindSoffice();
				if (soffice == null)
					throw new EGtXlsNoPDFAvailable("Cannot produce {0}: no PDF export available (LibreOffice's soffice is not on the PATH)", Path.ChangeExtension(AOutFile, PDF_EXT));
			}

			CloseWorkbook();
			m_Workbook = OpenWorkbook(ATemplate);

			// Sheet names are compared as Excel does, without regard to case.
			Dictionary<string, XLProdItem> filledSheets = new Dictionary<string, XLProdItem>(StringComparer.OrdinalIgnoreCase);
			foreach (XLProdItem item in AItems)
			{
				ISheet sheet = GetOrCreateSheet(item.SheetName);
				XLProdItem other;
				if (filledSheets.TryGetValue(sheet.SheetName, out other))
					throw new EGtXlsDuplicateSheetName("Tables {0} and {1} both go to sheet {2}", other.Table, item.Table, sheet.SheetName);
				filledSheets.Add(sheet.SheetName, item);

				FillSheet(sheet, item, AWithColumnNames);
			}

			Recalculate();
			SaveWorkbook(AOutFile);

			if (soffice != null)
				ConvertToPDF(soffice, AOutFile, Path.ChangeExtension(AOutFile, PDF_EXT));
		}

		public void Dispose()
		{
			CloseWorkbook();
		}

		#region Workbook
		private static IWorkbook OpenWorkbook(string ATemplate)
		{
			try
			{
				// The whole file is read here, so the template is neither locked nor changed
				// afterwards.
				using (FileStream stream = new FileStream(ATemplate, FileMode.Open, FileAccess.Read, FileShare.Read))
					return WorkbookFactory.Create(stream);
			}
			catch (Exception e)
			{
				throw new EGtXlsOpenWorkbook("Cannot open workbook {0}: {1}", ATemplate, e.Message);
			}
		}

		private void SaveWorkbook(string AOutFile)
		{
			try
			{
				using (FileStream stream = new FileStream(AOutFile, FileMode.Create, FileAccess.Write))
					m_Workbook.Write(stream, false);
			}
			catch (Exception e)
			{
				throw new EGtXlsSaveWorkbook("Cannot save workbook {0}: {1}", AOutFile, e.Message);
			}
		}

		private void CloseWorkbook()
		{
			if (m_Workbook == null)
				return;
			m_Workbook.Close();
			m_Workbook = null;
			m_DateStyles.Clear();
		}

		/// <summary>
		/// The template's sheet of that name, or a new last sheet under the name made valid for
		/// Excel (at most 31 characters, none of []:*?/\).
		/// </summary>
		private ISheet GetOrCreateSheet(string AName)
		{
			ISheet sheet = m_Workbook.GetSheet(AName);
			if (sheet != null)
				return sheet;

			string safeName = WorkbookUtil.CreateSafeSheetName(AName);
			sheet = m_Workbook.GetSheet(safeName);
			if (sheet == null)
				sheet = m_Workbook.CreateSheet(safeName);
			return sheet;
		}

		/// <summary>
		/// Evaluates every formula so the file holds the new results (a PDF shows the cached ones),
		/// and asks Excel to compute them again on opening. A formula NPOI cannot evaluate keeps
		/// its old result and is counted in a warning.
		/// </summary>
		private void Recalculate()
		{
			IFormulaEvaluator evaluator = m_Workbook.GetCreationHelper().CreateFormulaEvaluator();
			int failures = 0;
			string firstFailure = null;
			for (int i = 0; i < m_Workbook.NumberOfSheets; ++i)
			{
				ISheet sheet = m_Workbook.GetSheetAt(i);
				foreach (IRow row in sheet)
				{
					foreach (ICell cell in row)
					{
						if (cell.CellType != CellType.Formula)
							continue;
						try
						{
							evaluator.EvaluateFormulaCell(cell);
						}
						catch (Exception e)
						{
							if (failures == 0)
								firstFailure = string.Format("{0}!{1}: {2}", sheet.SheetName, new CellReference(cell).FormatAsString(), e.Message);
							failures++;
						}
					}
				}
				sheet.ForceFormulaRecalculation = true;
			}

			if (failures > 0)
				GTEnvironment.Instance.AddToLog(LogLevel.Warning, "{0} formula(s) could not be computed, first {1}", failures, firstFailure);
		}
		#endregion

		#region Cells
		private void FillSheet(ISheet ASheet, XLProdItem AItem, bool AWithColumnNames)
		{
			CsvLineOrganized<object> csv = AItem.CsvLine;
			int colCount = csv.ColCount;
			int firstDataRow = AWithColumnNames ? 1 : 0;
			int rowCount = firstDataRow + csv.RecordCount;

			SpreadsheetVersion version = m_Workbook.SpreadsheetVersion;
			if ((rowCount > version.MaxRows) || (colCount > version.MaxColumns))
				throw new EGtXlsTooManyRowsOrCols("Table {0} has {1} rows and {2} columns, sheet {3} takes {4} rows and {5} columns at most",
					AItem.Table, rowCount, colCount, ASheet.SheetName, version.MaxRows, version.MaxColumns);

			if (AWithColumnNames)
			{
				for (int c = 0; c < colCount; ++c)
					SetValue(GetCell(ASheet, 0, c), csv.ColumnNames[c], version);
			}

			for (int r = 0; r < csv.RecordCount; ++r)
			{
				List<object> line = csv.GetLine(r);
				for (int c = 0; c < colCount; ++c)
					SetValue(GetCell(ASheet, firstDataRow + r, c), c < line.Count ? line[c] : null, version);
			}

			// Whatever the template held below the table in its columns is removed.
			for (int r = rowCount; r <= ASheet.LastRowNum; ++r)
			{
				IRow row = ASheet.GetRow(r);
				if (row == null)
					continue;
				for (int c = 0; c < colCount; ++c)
				{
					ICell cell = row.GetCell(c);
					if (cell != null)
						row.RemoveCell(cell);
				}
			}
		}

		/// <summary>
		/// The existing cell, or a new one with its column's default style if the template gives one.
		/// </summary>
		private static ICell GetCell(ISheet ASheet, int ARow, int ACol)
		{
			IRow row = ASheet.GetRow(ARow);
			if (row == null)
				row = ASheet.CreateRow(ARow);

			ICell cell = row.GetCell(ACol);
			if (cell == null)
			{
				cell = row.CreateCell(ACol);
				ICellStyle colStyle = ASheet.GetColumnStyle(ACol);
				if (colStyle != null)
					cell.CellStyle = colStyle;
			}
			return cell;
		}

		/// <summary>
		/// Numbers, booleans and dates are written as such, anything else as text; null, DBNull and
		/// "" leave the cell empty. A formula found in the cell is replaced by the value.
		/// </summary>
		private void SetValue(ICell ACell, object AValue, SpreadsheetVersion AVersion)
		{
			ACell.SetBlank();
			if ((AValue == null) || Convert.IsDBNull(AValue))
				return;

			switch (Type.GetTypeCode(AValue.GetType()))
			{
				case TypeCode.String:
					string s = (string)AValue;
					if (s.Length == 0)
						return;
					if (s.Length > AVersion.MaxTextLength)
						s = s.Substring(0, AVersion.MaxTextLength);
					ACell.SetCellValue(s);
					return;

				case TypeCode.Boolean:
					ACell.SetCellValue((bool)AValue);
					return;

				case TypeCode.DateTime:
					DateTime d = (DateTime)AValue;
					// Excel has no date before 1900: those are written as text.
					if (d.Year < 1900)
					{
						ACell.SetCellValue(d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
						return;
					}
					ACell.SetCellValue(d);
					ICellStyle style = ACell.CellStyle;
					if (!DateUtil.IsADateFormat(style.DataFormat, style.GetDataFormatString()))
						ACell.CellStyle = GetDateStyle(style, d.TimeOfDay != TimeSpan.Zero);
					return;

				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					ACell.SetCellValue(Convert.ToDouble(AValue, CultureInfo.InvariantCulture));
					return;

				default:
					ACell.SetCellValue(Convert.ToString(AValue, CultureInfo.InvariantCulture));
					return;
			}
		}

		/// <summary>
		/// A copy of AStyle that shows dates, with the time when AWithTime.
		/// </summary>
		private ICellStyle GetDateStyle(ICellStyle AStyle, bool AWithTime)
		{
			string key = AStyle.Index.ToString() + (AWithTime ? "T" : "D");
			ICellStyle res;
			if (!m_DateStyles.TryGetValue(key, out res))
			{
				res = m_Workbook.CreateCellStyle();
				res.CloneStyleFrom(AStyle);
				res.DataFormat = AWithTime ? BUILTIN_DATETIME_FORMAT : BUILTIN_DATE_FORMAT;
				m_DateStyles.Add(key, res);
			}
			return res;
		}
		#endregion

		#region PDF
		/// <summary>
		/// Full path of soffice (soffice.exe on Windows) in the first PATH directory holding it, or
		/// null.
		/// </summary>
		private static string FindSoffice()
		{
			string path = Environment.GetEnvironmentVariable("PATH");
			if (string.IsNullOrEmpty(path))
				return null;

			string exeName = Path.DirectorySeparatorChar == '\\' ? "soffice.exe" : "soffice";
			foreach (string dir in path.Split(Path.PathSeparator))
			{
				string d = dir.Trim().Trim('"');
				if (d.Length == 0)
					continue;
				try
				{
					string file = Path.Combine(d, exeName);
					if (File.Exists(file))
						return file;
				}
				catch (ArgumentException)
				{
					// Invalid characters in a PATH entry: skipped.
				}
			}
			return null;
		}

		/// <summary>
		/// The profile directory of this process's conversions, made on first use and deleted when
		/// the process ends. Its own profile keeps soffice apart from a LibreOffice the user runs
		/// and from other GT processes.
		/// </summary>
		private static string GetPdfProfileDir()
		{
			if (s_PdfProfileDir == null)
			{
				string dir = Path.Combine(Path.GetTempPath(), "GTSoffice" + Process.GetCurrentProcess().Id.ToString());
				Directory.CreateDirectory(dir);
				AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
				{
					try { Directory.Delete(dir, true); } catch { }
				};
				s_PdfProfileDir = dir;
			}
			return s_PdfProfileDir;
		}

		/// <summary>
		/// Converts AWorkbookFile to APdfFile with soffice. The conversion works on a copy in a
		/// directory of its own, so soffice only ever sees plain native paths and its output name
		/// is known; the result is then copied to APdfFile. Failure throws EGtXlsPDFExport with
		/// soffice's output.
		/// </summary>
		private static void ConvertToPDF(string ASoffice, string AWorkbookFile, string APdfFile)
		{
			string workDir = Path.Combine(Path.GetTempPath(), "GTPdf" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(workDir);
			try
			{
				string srcFile = Path.Combine(workDir, "book" + Path.GetExtension(AWorkbookFile));
				string pdfFile = Path.Combine(workDir, "book" + PDF_EXT);
				File.Copy(AWorkbookFile, srcFile);

				int exitCode;
				string output;
				lock (s_PdfLock)
				{
					string args = string.Format(
						"--headless --invisible --nologo --norestore --nolockcheck \"-env:UserInstallation={0}\" --convert-to pdf --outdir \"{1}\" \"{2}\"",
						new Uri(GetPdfProfileDir()).AbsoluteUri, workDir, srcFile);
					exitCode = RunProcess(ASoffice, args, PDF_TIMEOUT_MS, out output);
				}

				if ((exitCode != 0) || !File.Exists(pdfFile))
					throw new EGtXlsPDFExport("LibreOffice could not convert {0} to PDF (exit code {1}): {2}", AWorkbookFile, exitCode, output);

				File.Copy(pdfFile, APdfFile, true);
			}
			finally
			{
				try { Directory.Delete(workDir, true); } catch { }
			}
		}

		/// <summary>
		/// Runs AExe and returns its exit code, with its standard output and error in AOutput.
		/// Past ATimeoutMs the process is killed and EGtXlsPDFExport is thrown.
		/// </summary>
		private static int RunProcess(string AExe, string AArgs, int ATimeoutMs, out string AOutput)
		{
			ProcessStartInfo psi = new ProcessStartInfo(AExe, AArgs);
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;

			StringBuilder output = new StringBuilder();
			using (Process proc = new Process())
			{
				proc.StartInfo = psi;
				DataReceivedEventHandler handler = (sender, e) =>
				{
					if (e.Data != null)
						lock (output)
							output.AppendLine(e.Data);
				};
				proc.OutputDataReceived += handler;
				proc.ErrorDataReceived += handler;

				try
				{
					proc.Start();
				}
				catch (Exception e)
				{
					throw new EGtXlsPDFExport("Cannot start {0}: {1}", AExe, e.Message);
				}
				proc.BeginOutputReadLine();
				proc.BeginErrorReadLine();

				if (!proc.WaitForExit(ATimeoutMs))
				{
					try { proc.Kill(); } catch { }
					throw new EGtXlsPDFExport("{0} did not end within {1} s", AExe, ATimeoutMs / 1000);
				}
				// Waits for the end of the redirected streams.
				proc.WaitForExit();

				lock (output)
					AOutput = output.ToString().Trim();
				return proc.ExitCode;
			}
		}
		#endregion
	}
}
