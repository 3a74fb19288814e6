// Part of the stand-ins for the Soldebex GT companion programs Transpo.exe and QstTools.exe (this
// file is compiled into both): reads and writes CSV files in the form SoldebexGT's Csv classes
// (001_SoldebexGT/src/CsvUtils.cs) save and load them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Soldebex.Stubs
{
    /// <summary>
    /// A CSV file held as a header and rows of strings. The form is SoldebexGT's: the current
    /// culture's list separator (';' or ',' instead when it equals the decimal separator), '"' as
    /// quote, one record a line (line breaks allowed inside quotes), UTF-8 with a BOM and CRLF line ends when saving,
    /// the BOM or the ANSI code page when loading; empty lines are skipped.
    /// </summary>
    internal sealed class CsvTable
    {
        public const char QUOTE = '"';

        public readonly List<string> Header = new List<string>();
        public readonly List<string[]> Rows = new List<string[]>();

        public CsvTable() { }

        public CsvTable(IEnumerable<string> AHeader)
        {
            Header.AddRange(AHeader);
        }

        /// <summary>Index of a column, case ignored as SoldebexGT's line-organized CSVs do; -1 when absent.</summary>
        public int IndexOf(string AName)
        {
            for (int i = 0; i < Header.Count; i++)
                if (string.Equals(Header[i], AName, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        public static char ListSeparator()
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            string ls = ci.TextInfo.ListSeparator;
            string ds = ci.NumberFormat.NumberDecimalSeparator;
            char sep = ls.Length == 1 ? ls[0] : ',';
            if (ds.Length == 1 && ds[0] == sep)
                sep = ds[0] != ';' ? ';' : ',';
            return sep;
        }

        public static CsvTable Load(string AFile)
        {
            char sep = ListSeparator();
            string text;
            using (var reader = new StreamReader(AFile, Encoding.Default, true))
                text = reader.ReadToEnd();
            var table = new CsvTable();
            bool first = true;
            foreach (List<string> record in ParseRecords(text, sep))
            {
                if (first)
                {
                    table.Header.AddRange(record);
                    first = false;
                    continue;
                }
                var row = new string[table.Header.Count];
                for (int i = 0; i < row.Length; i++)
                    row[i] = i < record.Count ? record[i] : "";
                table.Rows.Add(row);
            }
            if (first)
                throw new InvalidDataException("Empty CSV file " + AFile);
            return table;
        }

        private static IEnumerable<List<string>> ParseRecords(string AText, char ASep)
        {
            var record = new List<string>();
            var field = new StringBuilder();
            bool inQuote = false, fieldStart = true, any = false;
            for (int i = 0; i < AText.Length; i++)
            {
                char c = AText[i];
                if (inQuote)
                {
                    if (c == QUOTE)
                    {
                        if (i + 1 < AText.Length && AText[i + 1] == QUOTE) { field.Append(QUOTE); i++; }
                        else inQuote = false;
                    }
                    else if (c != '\r')
                    {
                        field.Append(c);
                    }
                    continue;
                }
                if (c == QUOTE && fieldStart)
                {
                    inQuote = true;
                    fieldStart = false;
                    any = true;
                }
                else if (c == ASep)
                {
                    record.Add(field.ToString());
                    field.Length = 0;
                    fieldStart = true;
                    any = true;
                }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < AText.Length && AText[i + 1] == '\n') i++;
                    if (any || field.Length > 0)
                    {
                        record.Add(field.ToString());
                        yield return record;
                    }
                    record = new List<string>();
                    field.Length = 0;
                    fieldStart = true;
                    any = false;
                }
                else
                {
                    field.Append(c);
                    fieldStart = false;
                    any = true;
                }
            }
            if (any || field.Length > 0)
            {
                record.Add(field.ToString());
                yield return record;
            }
        }

        public void Save(string AFile)
        {
            char sep = ListSeparator();
            using (var writer = new StreamWriter(AFile, false, new UTF8Encoding(true)))
            {
                // CRLF as on Windows: SoldebexGT's reader swallows an LF that follows a closing quote,
                // so a quoted last field would join two records with bare LF line ends.
                writer.NewLine = "\r\n";
                writer.WriteLine(ToLine(Header, sep));
                foreach (string[] row in Rows)
                    writer.WriteLine(ToLine(row, sep));
            }
        }

        private static string ToLine(IList<string> AValues, char ASep)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < AValues.Count; i++)
            {
                if (i > 0) sb.Append(ASep);
                sb.Append(ToField(AValues[i] ?? "", ASep));
            }
            return sb.ToString();
        }

        /// <summary>As CsvUtils.ToCsvString: quoted only when needed, CR and CRLF turned into LF.</summary>
        private static string ToField(string AValue, char ASep)
        {
            bool quote = false;
            foreach (char c in AValue)
                if (c == ASep || c == QUOTE || char.IsControl(c)) { quote = true; break; }
            if (!quote) return AValue;
            string v = AValue.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\"", "\"\"");
            return QUOTE + v + QUOTE;
        }
    }

    /// <summary>Paths and option values as the server's ExternProcess writes them.</summary>
    internal static class Args
    {
        /// <summary>The server builds paths with backslashes; under Mono on Unix they become slashes.</summary>
        public static string LocalPath(string APath)
        {
            if (APath == null || Path.DirectorySeparatorChar == '\\') return APath;
            return APath.Replace('\\', '/');
        }

        /// <summary>Value after APrefix (case ignored), quotes the shell left in place removed; null when the prefix differs.</summary>
        public static string After(string AArg, string APrefix)
        {
            if (!AArg.StartsWith(APrefix, StringComparison.OrdinalIgnoreCase)) return null;
            string v = AArg.Substring(APrefix.Length).Trim();
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"') v = v.Substring(1, v.Length - 2);
            return v;
        }

        public static void UseCallerEncoding()
        {
            // ExternProcess reads the child's standard output as code page 1252.
            try { Console.OutputEncoding = Encoding.GetEncoding(1252); } catch { }
        }
    }
}
