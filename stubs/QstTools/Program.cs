// Stand-in for QstTools.exe, the Soldebex GT companion program that upgrades and personalises
// questionnaire packages (.qstx, zip archives of XML entries). Written for this checkout from what its
// callers need: ExternProcess.RunQstTools, QstPerso.SaveToXml (the -c file), ModeleQST
// (-upgrade, output loaded back as a questionnaire), GTActionLancementPublication (-perso, output mailed
// or published) and GTActionRestitutionQst (-perso -xlsx, output zipped, copied or mailed).
// The real personalisation renders the CSV data into the questionnaire's cells, and -xlsx renders the
// questionnaire as an Excel workbook; neither is reproduced. This stand-in produces the plainest files
// those callers accept:
//   QstTools.exe -i="IN" -o="OUT" [-upgrade]
//       OUT = a copy of IN (nothing to do when they are the same file): the package is taken as being
//       in the current format already.
//   QstTools.exe -i="IN.qstx" -o="OUT.qstx" -perso -c="PERSO.xml"
//       OUT = IN with its entry gtserverinfo.xml replaced from PERSO.xml's ManagerID (CampID and UID
//       as hexadecimal csntId and qsntId, RepoGUID as repo, SentAddress as sentaddress,
//       UseAddrValidation as RequiresValidationAddress, ForcePreview as ForcePreview) and DOCUMENTNAME,
//       ConsoAddr, URLPublication (no entry preview.xml: the server adds that one itself when it shows a
//       package as a preview, 1133/1059). These are what the server reads back from an answer
//       (GTServerSentQstInfo). The Csv files listed are read and counted only.
//   QstTools.exe -i="IN.qstx" -o="OUT.xlsx" -perso -c="PERSO.xml" -xlsx
//       OUT = an Excel workbook with one sheet per Csv element of PERSO.xml (named MO-PB, or Data),
//       holding that CSV file's header and rows as text.
// Standard output gets a few informative lines (the server logs them as personalisation messages).
// This stand-in reports no personalisation error, so it never exits with 500. Exit codes: 0 success,
// 1 bad command line, 2 an input file (package, PERSO.xml or a CSV file) is missing or unreadable,
// 3 the output file cannot be written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.Stubs.QstTools
{
    internal sealed class ExitException : Exception
    {
        public readonly int Code;
        public ExitException(int ACode, string AMessage) : base(AMessage) { Code = ACode; }
    }

    internal static class Program
    {
        private const int EXIT_USAGE = 1, EXIT_INPUT = 2, EXIT_OUTPUT = 3;

        private static int Main(string[] args)
        {
            Args.UseCallerEncoding();
            string inPath = null, outPath = null, xmlPath = null;
            bool perso = false, xlsx = false;
            try
            {
                foreach (string arg in args)
                {
                    string v;
                    // The -upgrade switch is accepted and ignored, so no format conversion is
                    // done: the input is copied byte for byte, or left as it is when -i and -o
                    // name the same file.
                    if (string.Equals(arg, "-upgrade", StringComparison.OrdinalIgnoreCase)) { }
                    else if (string.Equals(arg, "-perso", StringComparison.OrdinalIgnoreCase)) perso = true;
                    else if (string.Equals(arg, "-xlsx", StringComparison.OrdinalIgnoreCase)) xlsx = true;
                    else if ((v = Args.After(arg, "-i=")) != null) inPath = Args.LocalPath(v);
                    else if ((v = Args.After(arg, "-o=")) != null) outPath = Args.LocalPath(v);
                    else if ((v = Args.After(arg, "-c=")) != null) xmlPath = Args.LocalPath(v);
                    else if (arg.Trim().Length > 0) throw new ExitException(EXIT_USAGE, "Unknown argument " + arg);
                }
                if (string.IsNullOrEmpty(inPath) || string.IsNullOrEmpty(outPath) || (perso && string.IsNullOrEmpty(xmlPath)))
                    throw new ExitException(EXIT_USAGE, "Usage: QstTools.exe -i=\"in\" -o=\"out\" [-upgrade | -perso -c=\"perso.xml\" [-xlsx]]");
                if (!File.Exists(inPath))
                    throw new ExitException(EXIT_INPUT, "Questionnaire not found: " + inPath);

                if (!perso)
                {
                    CopyPackage(inPath, outPath);
                    Console.WriteLine("Questionnaire {0} is in the current format", Path.GetFileName(inPath));
                    return 0;
                }
                PersoParams prm = PersoParams.Load(xmlPath);
                List<KeyValuePair<string, CsvTable>> tables = prm.LoadCsvs();
                // For -xlsx the input package is only checked for existence and is never opened:
                // the workbook is built from the CSV files alone, one sheet of plain text cells
                // per file, with no content from the questionnaire.
                if (xlsx)
                {
                    WriteXlsx(outPath, tables);
                    Console.WriteLine("Workbook {0} written with {1} sheet(s)", Path.GetFileName(outPath), Math.Max(1, tables.Count));
                }
                else
                {
                    // Without -xlsx the CSV rows are parsed but not written into the package; only
                    // their row counts reach standard output, and the copy differs from the input
                    // only in its gtserverinfo.xml entry.
                    CopyPackage(inPath, outPath);
                    StampPackage(outPath, prm);
                    Console.WriteLine("Questionnaire {0} personalised for campaign {1}, questionnaire {2}", prm.DocumentName, prm.CampId, prm.QId);
                }
                foreach (var t in tables)
                    Console.WriteLine("Data {0}: {1} row(s)", t.Key, t.Value.Rows.Count);
                return 0;
            }
            catch (ExitException e)
            {
                // Errors are reported on standard output with codes 1, 2 or 3 only; no
                // personalisation error is ever raised, so no other exit code comes back.
                Console.WriteLine("ERROR: " + e.Message);
                return e.Code;
            }
        }

        private static void CopyPackage(string AIn, string AOut)
        {
            try
            {
                if (string.Equals(Path.GetFullPath(AIn), Path.GetFullPath(AOut), StringComparison.OrdinalIgnoreCase)) return;
                string dir = Path.GetDirectoryName(Path.GetFullPath(AOut));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.Copy(AIn, AOut, true);
            }
            catch (Exception e)
            {
                throw new ExitException(EXIT_OUTPUT, string.Format("Cannot write {0}: {1}", AOut, e.Message));
            }
        }

        private static void StampPackage(string APackage, PersoParams APrm)
        {
            // The gtserverinfo.xml written here holds only these attributes and elements, filled
            // from PERSO.xml; any other content of an existing gtserverinfo.xml entry is lost,
            // because WriteEntry deletes that entry before writing this one.
            var info = new XElement("gtserverinfo",
                new XAttribute("csntId", APrm.CampId.ToString("X", CultureInfo.InvariantCulture)),
                new XAttribute("qsntId", APrm.QId.ToString("X", CultureInfo.InvariantCulture)),
                new XAttribute("RequiresValidationAddress", APrm.UseAddrValidation ? "1" : "0"),
                new XAttribute("ForcePreview", APrm.ForcePreview ? "1" : "0"),
                new XElement("repo", APrm.RepoGUID ?? ""),
                new XElement("sentaddress", APrm.SentAddress ?? ""),
                new XElement("DocumentName", APrm.DocumentName ?? ""),
                new XElement("ConsoAddr", APrm.ConsoAddr ?? ""),
                new XElement("URLPublication", APrm.URLPublication ?? ""));
            try
            {
                using (ZipArchive zip = ZipFile.Open(APackage, ZipArchiveMode.Update))
                {
                    WriteEntry(zip, "gtserverinfo.xml", Encoding.UTF8.GetBytes(info.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (InvalidDataException e)
            {
                throw new ExitException(EXIT_INPUT, "The questionnaire is not a package: " + e.Message);
            }
            catch (IOException e)
            {
                throw new ExitException(EXIT_OUTPUT, string.Format("Cannot write {0}: {1}", APackage, e.Message));
            }
        }

        private static void WriteEntry(ZipArchive AZip, string AName, byte[] AContent)
        {
            foreach (ZipArchiveEntry old in AZip.Entries.Where(e => string.Equals(e.FullName, AName, StringComparison.OrdinalIgnoreCase)).ToList())
                old.Delete();
            ZipArchiveEntry entry = AZip.CreateEntry(AName);
            using (Stream s = entry.Open())
                s.Write(AContent, 0, AContent.Length);
        }

        // ----- Minimal SpreadsheetML package: inline strings only, no styles. -----

        private const string NS_MAIN = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string NS_REL = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string NS_PKGREL = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string NS_TYPES = "http://schemas.openxmlformats.org/package/2006/content-types";

        private static void WriteXlsx(string AOut, List<KeyValuePair<string, CsvTable>> ATables)
        {
            var sheets = new List<KeyValuePair<string, CsvTable>>(ATables);
            if (sheets.Count == 0) sheets.Add(new KeyValuePair<string, CsvTable>("Data", new CsvTable()));
            var names = new List<string>();
            foreach (var s in sheets) names.Add(SheetName(s.Key, names));
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(AOut));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (File.Exists(AOut)) File.Delete(AOut);
                using (ZipArchive zip = ZipFile.Open(AOut, ZipArchiveMode.Create))
                {
                    XNamespace ct = NS_TYPES, pr = NS_PKGREL, m = NS_MAIN, r = NS_REL;
                    var types = new XElement(ct + "Types",
                        new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                        new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                        new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")));
                    for (int i = 0; i < sheets.Count; i++)
                        types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/worksheets/sheet" + (i + 1) + ".xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
                    Put(zip, "[Content_Types].xml", types);
                    Put(zip, "_rels/.rels", new XElement(pr + "Relationships",
                        new XElement(pr + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", NS_REL + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
                    var wbSheets = new XElement(m + "sheets");
                    var wbRels = new XElement(pr + "Relationships");
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        wbSheets.Add(new XElement(m + "sheet", new XAttribute("name", names[i]), new XAttribute("sheetId", i + 1), new XAttribute(r + "id", "rId" + (i + 1))));
                        wbRels.Add(new XElement(pr + "Relationship", new XAttribute("Id", "rId" + (i + 1)), new XAttribute("Type", NS_REL + "/worksheet"), new XAttribute("Target", "worksheets/sheet" + (i + 1) + ".xml")));
                    }
                    Put(zip, "xl/workbook.xml", new XElement(m + "workbook", new XAttribute(XNamespace.Xmlns + "r", NS_REL), wbSheets));
                    Put(zip, "xl/_rels/workbook.xml.rels", wbRels);
                    for (int i = 0; i < sheets.Count; i++)
                        Put(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", Sheet(sheets[i].Value));
                }
            }
            catch (Exception e)
            {
                throw new ExitException(EXIT_OUTPUT, string.Format("Cannot write {0}: {1}", AOut, e.Message));
            }
        }

        private static XElement Sheet(CsvTable ATable)
        {
            XNamespace m = NS_MAIN;
            var data = new XElement(m + "sheetData");
            var lines = new List<IList<string>>();
            if (ATable.Header.Count > 0) lines.Add(ATable.Header);
            lines.AddRange(ATable.Rows);
            for (int r = 0; r < lines.Count; r++)
            {
                var row = new XElement(m + "row", new XAttribute("r", r + 1));
                for (int c = 0; c < lines[r].Count; c++)
                {
                    string v = XmlText(lines[r][c]);
                    if (v.Length == 0) continue;
                    row.Add(new XElement(m + "c", new XAttribute("r", ColumnName(c) + (r + 1)), new XAttribute("t", "inlineStr"),
                        new XElement(m + "is", new XElement(m + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), v))));
                }
                data.Add(row);
            }
            return new XElement(m + "worksheet", data);
        }

        private static void Put(ZipArchive AZip, string AName, XElement ARoot)
        {
            ZipArchiveEntry entry = AZip.CreateEntry(AName);
            using (Stream s = entry.Open())
            using (XmlWriter w = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), ARoot).Save(w);
        }

        private static string ColumnName(int AIndex)
        {
            string s = "";
            for (int n = AIndex + 1; n > 0; n = (n - 1) / 26)
                s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        /// <summary>Excel sheet names: at most 31 characters, none of []:*?/\, unique case ignored.</summary>
        private static string SheetName(string AName, List<string> AUsed)
        {
            var sb = new StringBuilder();
            foreach (char c in AName ?? "")
                sb.Append("[]:*?/\\".IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c);
            string name = sb.ToString().Trim('\'', ' ');
            if (name.Length == 0) name = "Data";
            if (name.Length > 31) name = name.Substring(0, 31);
            string baseName = name;
            for (int n = 2; AUsed.Contains(name, StringComparer.OrdinalIgnoreCase); n++)
            {
                string suffix = " (" + n + ")";
                name = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
            }
            return name;
        }

        private static string XmlText(string AValue)
        {
            if (string.IsNullOrEmpty(AValue)) return "";
            var sb = new StringBuilder(AValue.Length);
            for (int i = 0; i < AValue.Length; i++)
            {
                char c = AValue[i];
                if (char.IsHighSurrogate(c) && i + 1 < AValue.Length && char.IsLowSurrogate(AValue[i + 1])) sb.Append(c).Append(AValue[++i]);
                else if (XmlConvert.IsXmlChar(c)) sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>The parts of QstPerso.SaveToXml's file that this stand-in uses.</summary>
    internal sealed class PersoParams
    {
        public long CampId, QId;
        public string RepoGUID, SentAddress, ConsoAddr, DocumentName, URLPublication;
        public bool UseAddrValidation, ForcePreview;
        public readonly List<KeyValuePair<string, string>> Csvs = new List<KeyValuePair<string, string>>(); // sheet name, file

        public static PersoParams Load(string AFile)
        {
            XElement root;
            try
            {
                root = XElement.Load(AFile);
            }
            catch (Exception e)
            {
                throw new ExitException(2, string.Format("Cannot read {0}: {1}", AFile, e.Message));
            }
            var p = new PersoParams();
            XElement manager = root.Element("ManagerID");
            if (manager != null)
            {
                p.CampId = Long((string)manager.Attribute("CampID"));
                p.QId = Long((string)manager.Attribute("UID"));
                p.RepoGUID = (string)manager.Attribute("RepoGUID");
                p.SentAddress = (string)manager.Attribute("SentAddress");
            }
            p.ConsoAddr = (string)root.Element("ConsoAddr");
            p.DocumentName = (string)root.Element("DOCUMENTNAME");
            p.URLPublication = (string)root.Element("URLPublication");
            p.UseAddrValidation = Long((string)root.Element("UseAddrValidation")) != 0;
            p.ForcePreview = Long((string)root.Element("ForcePreview")) != 0;
            foreach (XElement csv in root.Elements("Csv"))
            {
                string mo = (string)csv.Element("MO"), pb = (string)csv.Element("PB");
                string name = string.Join("-", new[] { mo, pb }.Where(s => !string.IsNullOrEmpty(s)));
                p.Csvs.Add(new KeyValuePair<string, string>(name.Length == 0 ? "Data" : name, Args.LocalPath((string)csv.Element("FileName"))));
            }
            return p;
        }

        private static long Long(string AValue)
        {
            long v;
            return long.TryParse(AValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        public List<KeyValuePair<string, CsvTable>> LoadCsvs()
        {
            var res = new List<KeyValuePair<string, CsvTable>>();
            foreach (var csv in Csvs)
            {
                try
                {
                    // A compartment without columns is saved as an empty file (a BOM at most).
                    bool empty = File.Exists(csv.Value) && new FileInfo(csv.Value).Length <= 5 && File.ReadAllText(csv.Value).Trim().Length == 0;
                    res.Add(new KeyValuePair<string, CsvTable>(csv.Key, empty ? new CsvTable() : CsvTable.Load(csv.Value)));
                }
                catch (Exception e)
                {
                    throw new ExitException(2, string.Format("Cannot read data file {0}: {1}", csv.Value, e.Message));
                }
            }
            return res;
        }
    }
}
