// Stand-in for Transpo.exe, the Soldebex GT companion program that transposes CSV files between the
// questionnaire form (one column per header such as "Sales__France__N") and the table form (axis
// columns Country, Period and value columns Sales, Costs). Written for this checkout from what its
// callers need: ExternProcess.RunTranspo / RunTranspoDiagAnonDA, Transposition.CmdLine and
// SaveHeadersToCsv (001_SoldebexGT/src/QstX/Transposition.cs), and the actions that load the result
// (GTActionQstOrXLSX, GTActionLancementPublication, GTActionIntegrationCampagne, GtCommandQstSyncFull).
//
// Command line (argument values may be quoted):
//   Transpo.exe -trName"T" -trTr"SPEC" [-trTr"SPEC" ...] -trCsvIn"IN.csv" -trCsvOut"OUT.csv"
//               [-trCsvQst"HEADERS.csv"] [-trComponentDetermination]
//   Transpo.exe -trName"T" -trTr"SPEC" ... -trCsvIn"IN.csv" -trDiagAnonDateArrete
// SPEC is one header shape: "i=V1|V2" for the value part, "i:AXIS" for an axis, "i:AXIS@REF" for an
// anonymous date axis whose labels (N, N-1, M+2, Q-1, W, D...) are relative to the date in column REF.
// CSV files are in SoldebexGT's form (see Csv.cs).
//   Without -trCsvQst (answers to table): every IN column whose name splits on "__" into a shape's
//     parts, with a value name at the value position, is a header column; the other columns are kept.
//     OUT has the kept columns, the axis columns and the value columns, and one row per IN row and
//     distinct axis values among its header columns; anonymous dates are resolved against the row's
//     REF column and written as short dates of the current culture.
//   With -trCsvQst (table to questionnaire): HEADERS.csv is SaveHeadersToCsv's file (##header##, one
//     column per axis, ##value##, maybe ##component##). IN rows are grouped by their columns other than
//     axes and values; OUT has those columns, then one column per header, and one row per group; a
//     header's cell takes the value column ##value## of the group's first row whose axis values equal
//     the header's (dates compared as dates for anonymous date axes).
//   -trComponentDetermination is accepted; the ##component## column is not needed for the above.
//   -trDiagAnonDateArrete writes no file: it checks, for each IN row, the anonymous date labels found
//     in the header columns against the row's REF date, prints WARNING lines and exits with 1000 when
//     two labels of an axis give the same date, 2000 when a reference date's day is above 28 and a
//     month, quarter or year label lands on a shorter month's end, 3000 for both. No caller of
//     RunTranspoDiagAnonDA exists in this checkout; on Unix an exit code is taken modulo 256, so
//     these codes only reach the caller unchanged on Windows.
// Lines with "WARNING: " on standard output are logged by the server. Exit codes: 0 success, 1 bad
// command line, 2 unreadable input file, 3 output file not written, 1000/2000/3000 diagnostics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Soldebex.Stubs.Transpo
{
    internal sealed class Shape
    {
        public sealed class Axis
        {
            public int Index;
            public string Name;
            public string RefHeader; // null when not an anonymous date axis
        }

        public int Depth;
        public int ValueIndex = -1;
        public readonly List<string> Values = new List<string>();
        public readonly List<Axis> Axes = new List<Axis>();

        /// <summary>Parses "0=Sales|Costs;1:Country;2:Period@Date_Arrete".</summary>
        public static Shape Parse(string ASpec)
        {
            var shape = new Shape();
            foreach (string raw in ASpec.Split(';'))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                int eq = part.IndexOf('='), colon = part.IndexOf(':');
                int cut = eq >= 0 && (colon < 0 || eq < colon) ? eq : colon;
                int index;
                if (cut <= 0 || !int.TryParse(part.Substring(0, cut), NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0)
                    throw new FormatException("Invalid part '" + part + "' in -trTr" + ASpec);
                string rest = part.Substring(cut + 1);
                if (cut == eq)
                {
                    shape.ValueIndex = index;
                    shape.Values.AddRange(rest.Split('|').Where(v => v.Length > 0));
                }
                else
                {
                    int at = rest.IndexOf('@');
                    shape.Axes.Add(new Axis
                    {
                        Index = index,
                        Name = at >= 0 ? rest.Substring(0, at) : rest,
                        RefHeader = at >= 0 ? rest.Substring(at + 1) : null,
                    });
                }
                shape.Depth = Math.Max(shape.Depth, index + 1);
            }
            if (shape.ValueIndex < 0 || shape.Values.Count == 0)
                throw new FormatException("No value part in -trTr" + ASpec);
            return shape;
        }

        /// <summary>True when AHeader is a header of this shape; AParts gets its parts.</summary>
        public bool Matches(string AHeader, out string[] AParts)
        {
            AParts = AHeader.Split(new[] { Program.HEADER_SEPARATOR }, StringSplitOptions.None);
            if (AParts.Length != Depth) return false;
            string value = AParts[ValueIndex];
            return Values.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class Program
    {
        public const string HEADER_SEPARATOR = "__";
        private const string COL_HEADER = "##header##", COL_VALUE = "##value##", COL_COMPONENT = "##component##";
        private const int EXIT_USAGE = 1, EXIT_INPUT = 2, EXIT_OUTPUT = 3;
        private const int DIAG_COLLISION = 1000, DIAG_BELOW28 = 2000;

        private static readonly Regex ANON_DATE = new Regex(@"^\s*([DWMQYN])\s*(?:([+-])\s*(\d+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static int Main(string[] args)
        {
            Args.UseCallerEncoding();
            string name = null, csvIn = null, csvOut = null, csvQst = null;
            bool diag = false;
            var shapes = new List<Shape>();
            try
            {
                foreach (string arg in args)
                {
                    string v;
                    if (string.Equals(arg, "-trComponentDetermination", StringComparison.OrdinalIgnoreCase)) { }
                    else if (string.Equals(arg, "-trDiagAnonDateArrete", StringComparison.OrdinalIgnoreCase)) diag = true;
                    else if ((v = Args.After(arg, "-trCsvIn")) != null) csvIn = Args.LocalPath(v);
                    else if ((v = Args.After(arg, "-trCsvOut")) != null) csvOut = Args.LocalPath(v);
                    else if ((v = Args.After(arg, "-trCsvQst")) != null) csvQst = Args.LocalPath(v);
                    else if ((v = Args.After(arg, "-trName")) != null) name = v;
                    else if ((v = Args.After(arg, "-trTr")) != null) shapes.Add(Shape.Parse(v));
                    else throw new FormatException("Unknown argument " + arg);
                }
                if (shapes.Count == 0 || string.IsNullOrEmpty(csvIn) || (!diag && string.IsNullOrEmpty(csvOut)))
                    throw new FormatException("Usage: Transpo.exe -trName\"T\" -trTr\"SPEC\"... -trCsvIn\"IN\" (-trCsvOut\"OUT\" [-trCsvQst\"HEADERS\"] [-trComponentDetermination] | -trDiagAnonDateArrete)");
            }
            catch (FormatException e)
            {
                Console.WriteLine("ERROR: " + e.Message);
                return EXIT_USAGE;
            }

            CsvTable input, headers = null;
            try
            {
                input = CsvTable.Load(csvIn);
                if (!diag && !string.IsNullOrEmpty(csvQst)) headers = CsvTable.Load(csvQst);
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: cannot read input: " + e.Message);
                return EXIT_INPUT;
            }

            if (diag)
                return Diagnose(name, shapes, input);

            CsvTable output = headers == null ? ToTable(shapes, input) : ToQuestionnaire(shapes, input, headers);
            try
            {
                output.Save(csvOut);
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: cannot write {0}: {1}", csvOut, e.Message);
                return EXIT_OUTPUT;
            }
            Console.WriteLine("Transposition {0}: {1} row(s) in, {2} row(s) out", name, input.Rows.Count, output.Rows.Count);
            return 0;
        }

        private static List<string> AxisNames(List<Shape> AShapes)
        {
            var res = new List<string>();
            foreach (Shape s in AShapes)
                foreach (Shape.Axis a in s.Axes)
                    if (!res.Contains(a.Name, StringComparer.OrdinalIgnoreCase)) res.Add(a.Name);
            return res;
        }

        private static List<string> ValueNames(List<Shape> AShapes)
        {
            var res = new List<string>();
            foreach (Shape s in AShapes)
                foreach (string v in s.Values)
                    if (!res.Contains(v, StringComparer.OrdinalIgnoreCase)) res.Add(v);
            return res;
        }

        private static bool TryResolve(string ALabel, DateTime ARef, out DateTime ADate, out char AUnit, out int ACount)
        {
            ADate = ARef;
            AUnit = ' ';
            ACount = 0;
            Match m = ANON_DATE.Match(ALabel ?? "");
            if (!m.Success) return false;
            if (m.Groups[3].Success)
            {
                ACount = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                if (m.Groups[2].Value == "-") ACount = -ACount;
            }
            AUnit = char.ToUpperInvariant(m.Groups[1].Value[0]);
            switch (AUnit)
            {
                case 'D': ADate = ARef.AddDays(ACount); break;
                case 'W': ADate = ARef.AddDays(7 * ACount); break;
                case 'M': ADate = ARef.AddMonths(ACount); break;
                case 'Q': ADate = ARef.AddMonths(3 * ACount); break;
                default: ADate = ARef.AddYears(ACount); break;
            }
            return true;
        }

        private static bool TryDate(string AText, out DateTime ADate)
        {
            return DateTime.TryParse(AText, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out ADate);
        }

        /// <summary>Header column of the input and the shape it belongs to.</summary>
        private sealed class HeaderCol
        {
            public int Col;
            public Shape Shape;
            public string[] Parts;
            public string Key; // shape number and axis parts, identifying the output row
        }

        private static List<HeaderCol> FindHeaderCols(List<Shape> AShapes, CsvTable AInput)
        {
            var res = new List<HeaderCol>();
            for (int c = 0; c < AInput.Header.Count; c++)
            {
                for (int s = 0; s < AShapes.Count; s++)
                {
                    string[] parts;
                    if (!AShapes[s].Matches(AInput.Header[c], out parts)) continue;
                    string key = s.ToString(CultureInfo.InvariantCulture);
                    foreach (Shape.Axis a in AShapes[s].Axes)
                        key += "\u0001" + parts[a.Index].ToUpperInvariant();
                    res.Add(new HeaderCol { Col = c, Shape = AShapes[s], Parts = parts, Key = key });
                    break;
                }
            }
            return res;
        }

        /// <summary>Questionnaire form to table form.</summary>
        private static CsvTable ToTable(List<Shape> AShapes, CsvTable AInput)
        {
            List<string> axes = AxisNames(AShapes), values = ValueNames(AShapes);
            List<HeaderCol> headerCols = FindHeaderCols(AShapes, AInput);
            var isHeader = new HashSet<int>(headerCols.Select(h => h.Col));
            var kept = new List<int>();
            for (int c = 0; c < AInput.Header.Count; c++)
            {
                string h = AInput.Header[c];
                if (isHeader.Contains(c) || axes.Contains(h, StringComparer.OrdinalIgnoreCase) || values.Contains(h, StringComparer.OrdinalIgnoreCase))
                    continue;
                kept.Add(c);
            }
            var output = new CsvTable(kept.Select(c => AInput.Header[c]).Concat(axes).Concat(values));
            // Output rows in the order their first header column appears.
            var groups = headerCols.GroupBy(h => h.Key).ToList();
            var warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] row in AInput.Rows)
            {
                foreach (var group in groups)
                {
                    HeaderCol first = group.First();
                    var outRow = new string[output.Header.Count];
                    for (int i = 0; i < kept.Count; i++) outRow[i] = row[kept[i]];
                    foreach (Shape.Axis a in first.Shape.Axes)
                    {
                        string label = first.Parts[a.Index];
                        string val = label;
                        if (a.RefHeader != null)
                        {
                            int refCol = AInput.IndexOf(a.RefHeader);
                            DateTime refDate, date;
                            char unit;
                            int count;
                            if (refCol < 0 || !TryDate(row[refCol], out refDate))
                            {
                                if (warned.Add(a.RefHeader))
                                    Console.WriteLine("WARNING: no date in column {0} for the anonymous date axis {1}, labels kept as they are", a.RefHeader, a.Name);
                            }
                            else if (TryResolve(label, refDate, out date, out unit, out count))
                            {
                                val = date.ToString("d", CultureInfo.CurrentCulture);
                            }
                        }
                        outRow[kept.Count + axes.FindIndex(n => string.Equals(n, a.Name, StringComparison.OrdinalIgnoreCase))] = val;
                    }
                    foreach (HeaderCol hc in group)
                    {
                        string valueName = hc.Parts[hc.Shape.ValueIndex];
                        int vi = values.FindIndex(n => string.Equals(n, valueName, StringComparison.OrdinalIgnoreCase));
                        outRow[kept.Count + axes.Count + vi] = row[hc.Col];
                    }
                    for (int i = 0; i < outRow.Length; i++) if (outRow[i] == null) outRow[i] = "";
                    output.Rows.Add(outRow);
                }
            }
            if (headerCols.Count == 0)
                Console.WriteLine("WARNING: no column of {0} matches the transposition", "the input");
            return output;
        }

        /// <summary>Table form to questionnaire form, with the headers listed by SaveHeadersToCsv.</summary>
        private static CsvTable ToQuestionnaire(List<Shape> AShapes, CsvTable AInput, CsvTable AHeaders)
        {
            List<string> axes = AxisNames(AShapes), values = ValueNames(AShapes);
            var dateAxes = new HashSet<string>(AShapes.SelectMany(s => s.Axes).Where(a => a.RefHeader != null).Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
            int hHeader = AHeaders.IndexOf(COL_HEADER), hValue = AHeaders.IndexOf(COL_VALUE);
            if (hHeader < 0 || hValue < 0)
            {
                Console.WriteLine("WARNING: the headers file has no {0} or {1} column", COL_HEADER, COL_VALUE);
                hHeader = hHeader < 0 ? 0 : hHeader;
            }
            // Axis columns of the headers file: every column but the reserved ones.
            var hAxes = new List<int>();
            for (int c = 0; c < AHeaders.Header.Count; c++)
            {
                string h = AHeaders.Header[c];
                if (h != COL_HEADER && h != COL_VALUE && h != COL_COMPONENT) hAxes.Add(c);
            }
            var inAxis = hAxes.ToDictionary(c => c, c => AInput.IndexOf(AHeaders.Header[c]));
            foreach (var kv in inAxis.Where(kv => kv.Value < 0))
                Console.WriteLine("WARNING: column {0} is missing from the data", AHeaders.Header[kv.Key]);

            var groupCols = new List<int>();
            for (int c = 0; c < AInput.Header.Count; c++)
            {
                string h = AInput.Header[c];
                if (!axes.Contains(h, StringComparer.OrdinalIgnoreCase) && !values.Contains(h, StringComparer.OrdinalIgnoreCase))
                    groupCols.Add(c);
            }
            var headerNames = new List<string>();
            var headerRows = new List<string[]>();
            foreach (string[] hr in AHeaders.Rows)
            {
                if (headerNames.Contains(hr[hHeader])) continue;
                headerNames.Add(hr[hHeader]);
                headerRows.Add(hr);
            }
            var output = new CsvTable(groupCols.Select(c => AInput.Header[c]).Concat(headerNames));

            var groups = new List<KeyValuePair<string, List<string[]>>>();
            var byKey = new Dictionary<string, List<string[]>>();
            foreach (string[] row in AInput.Rows)
            {
                string key = string.Join("\u0001", groupCols.Select(c => row[c]));
                List<string[]> list;
                if (!byKey.TryGetValue(key, out list))
                {
                    list = new List<string[]>();
                    byKey.Add(key, list);
                    groups.Add(new KeyValuePair<string, List<string[]>>(key, list));
                }
                list.Add(row);
            }

            var missingValue = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                var outRow = new string[output.Header.Count];
                string[] firstRow = group.Value[0];
                for (int i = 0; i < groupCols.Count; i++) outRow[i] = firstRow[groupCols[i]];
                for (int h = 0; h < headerRows.Count; h++)
                {
                    string[] hr = headerRows[h];
                    string valueName = hValue >= 0 ? hr[hValue] : "";
                    int vCol = AInput.IndexOf(valueName);
                    string cell = "";
                    if (vCol < 0)
                    {
                        if (missingValue.Add(valueName))
                            Console.WriteLine("WARNING: value column {0} is missing from the data", valueName);
                    }
                    else
                    {
                        foreach (string[] row in group.Value)
                        {
                            if (SameAxes(hr, hAxes, inAxis, row, AHeaders, dateAxes))
                            {
                                cell = row[vCol];
                                break;
                            }
                        }
                    }
                    outRow[groupCols.Count + h] = cell;
                }
                output.Rows.Add(outRow);
            }
            return output;
        }

        private static bool SameAxes(string[] AHeaderRow, List<int> AHAxes, Dictionary<int, int> AInAxis, string[] ARow, CsvTable AHeaders, HashSet<string> ADateAxes)
        {
            foreach (int hc in AHAxes)
            {
                string want = AHeaderRow[hc];
                if (string.IsNullOrEmpty(want)) continue; // axis the header's shape does not have
                int ic = AInAxis[hc];
                if (ic < 0) return false;
                string have = ARow[ic];
                if (string.Equals(want.Trim(), have.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                DateTime d1, d2;
                if (ADateAxes.Contains(AHeaders.Header[hc]) && TryDate(want, out d1) && TryDate(have, out d2) && d1.Date == d2.Date) continue;
                return false;
            }
            return true;
        }

        private static int Diagnose(string AName, List<Shape> AShapes, CsvTable AInput)
        {
            List<HeaderCol> headerCols = FindHeaderCols(AShapes, AInput);
            bool collision = false, below28 = false;
            // Labels of each anonymous date axis, with the reference column they use.
            var labels = new Dictionary<string, KeyValuePair<string, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (HeaderCol hc in headerCols)
            {
                foreach (Shape.Axis a in hc.Shape.Axes.Where(x => x.RefHeader != null))
                {
                    KeyValuePair<string, HashSet<string>> entry;
                    if (!labels.TryGetValue(a.Name, out entry))
                    {
                        entry = new KeyValuePair<string, HashSet<string>>(a.RefHeader, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                        labels.Add(a.Name, entry);
                    }
                    entry.Value.Add(hc.Parts[a.Index]);
                }
            }
            for (int r = 0; r < AInput.Rows.Count; r++)
            {
                string[] row = AInput.Rows[r];
                foreach (var axis in labels)
                {
                    int refCol = AInput.IndexOf(axis.Value.Key);
                    DateTime refDate;
                    if (refCol < 0 || !TryDate(row[refCol], out refDate))
                    {
                        Console.WriteLine("WARNING: row {0}: no date in column {1}", r + 1, axis.Value.Key);
                        continue;
                    }
                    var seen = new Dictionary<DateTime, string>();
                    foreach (string label in axis.Value.Value)
                    {
                        DateTime date;
                        char unit;
                        int count;
                        if (!TryResolve(label, refDate, out date, out unit, out count)) continue;
                        string other;
                        if (seen.TryGetValue(date.Date, out other))
                        {
                            collision = true;
                            Console.WriteLine("WARNING: row {0}: axis {1}, labels {2} and {3} both give {4:d}", r + 1, axis.Key, other, label, date);
                        }
                        else
                        {
                            seen.Add(date.Date, label);
                        }
                        if (refDate.Day > 28 && count != 0 && unit != 'D' && unit != 'W' && date.Day != refDate.Day)
                        {
                            below28 = true;
                            Console.WriteLine("WARNING: row {0}: reference date {1:d} is after the 28th, label {2} of axis {3} gives the month end {4:d}", r + 1, refDate, label, axis.Key, date);
                        }
                    }
                }
            }
            int code = (collision ? DIAG_COLLISION : 0) + (below28 ? DIAG_BELOW28 : 0);
            Console.WriteLine("Transposition {0}: anonymous date diagnostic {1}", AName, code);
            return code;
        }
    }
}
