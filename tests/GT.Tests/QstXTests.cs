/*
 * Builds a small questionnaire package in a temporary directory for each test and loads it back
 * through Questionnaire in different answer modes. The constructor writes the zip through
 * WritePackage and Dispose removes the directory; Load and the branch tests read it, while
 * RootAnswers and AnswersFor reach the answer store's internal lookups through reflection. Other
 * tests cover a package without its workbook, the format-suffix round trip of single values, and
 * transposition columns with their CSV header export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Soldebex.GT;
using Soldebex.GT.QstX;
using Xunit;

namespace GT.Tests
{
    /// <summary>
    /// A small questionnaire package, written here in the form QstX's Reader reads, is loaded back
    /// through Questionnaire with its structure, server data, answer data and answers.
    /// </summary>
    public class QstXTests : IDisposable
    {
        // Component indexes, by position in components.xml.
        const int CompName = 0, CompAmount = 1, CompSigned = 2, CompDoc = 4;
        /// <summary>
        /// The three components the transposition reads; their headers join the axis items with
        /// "__".
        /// </summary>
        const int CompSalesN = 6, CompSalesN1 = 7, CompCostsN = 8;

        /// <summary>
        /// Stored in the answers as an OLE Automation date number with a date format, and read back
        /// as this midnight value.
        /// </summary>
        static readonly DateTime Signed = new DateTime(2024, 3, 31);
        static readonly byte[] DocBytes = Encoding.UTF8.GetBytes("attached file content");

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own directory and
        /// package.
        /// </summary>
        readonly string m_Dir;
        readonly string m_File;

        public QstXTests()
        {
            // A Guid in the name keeps concurrent runs from sharing a directory.
            m_Dir = Path.Combine(Path.GetTempPath(), "QstXTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_Dir);
            m_File = Path.Combine(m_Dir, "answer.qstx");
            // The package is written before any test runs, so every test starts from the same
            // file.
            WritePackage(m_File);
        }

        public void Dispose()
        {
            // Errors are swallowed so a failed cleanup never fails a test.
            try { Directory.Delete(m_Dir, true); } catch { }
        }

        /// <summary>
        /// Sheet 0 "Main" holds root questions, an attachment, the pattern "Lines" on B6 and three
        /// transposed questions; sheet 1 "Site" is the master of the multitab group "Site", answered
        /// for the items Paris and Lyon.
        /// </summary>
        static void WritePackage(string AFile)
        {
            // Keys are paths inside the zip; in components.xml s is the sheet index and r the
            // cell, and the i of each answer is the component's position, so i="5" is Line and
            // i="9" is City.
            var entries = new Dictionary<string, string>
            {
                ["workbook.xml"] = "<workbook><sheets><sheet name=\"Main\"/><sheet name=\"Site\"/></sheets></workbook>",
                ["components.xml"] =
                    "<components>" +
                    "<c t=\"e\" h=\"Name\" s=\"0\" r=\"A1\"/>" +
                    "<c t=\"e\" h=\"Amount\" s=\"0\" r=\"A2\" format=\"16\"><constraint type=\"2\" maxlength=\"20\"/></c>" +
                    "<c t=\"d\" h=\"Signed\" s=\"0\" r=\"A3\" format=\"2\"/>" +
                    "<c t=\"o\" h=\"Date_Arrete\" s=\"0\" r=\"A4\" format=\"2\"/>" +
                    "<c t=\"a\" h=\"Doc\" s=\"0\" r=\"A5\" send=\"1\"/>" +
                    "<c t=\"e\" h=\"Line\" s=\"0\" r=\"B6\"/>" +
                    "<c t=\"e\" h=\"Sales__France__N\" s=\"0\" r=\"D1\"><constraint type=\"2\"/></c>" +
                    "<c t=\"e\" h=\"Sales__France__N-1\" s=\"0\" r=\"D2\"><constraint type=\"2\"/></c>" +
                    "<c t=\"e\" h=\"Costs__Spain__N\" s=\"0\" r=\"D3\"><constraint type=\"1\"/></c>" +
                    "<c t=\"e\" h=\"City\" s=\"1\" r=\"A1\"/>" +
                    "</components>",
                ["containers.xml"] =
                    "<containers>" +
                    "<multitabs><multitab name=\"Site\"><sheets><sheet i=\"1\"/></sheets><item>Paris</item><item>Lyon</item></multitab></multitabs>" +
                    "<patterns><pattern s=\"0\" name=\"Lines\" range=\"B6:B6\"/></patterns>" +
                    "</containers>",
                ["tables.xml"] =
                    "<tables><transpos><transpo name=\"Figures\"><t>" +
                    "<a i=\"0\" v=\"1\"><item>Sales</item><item>Costs</item></a>" +
                    "<a i=\"1\" name=\"Country\"><item>France</item><item>Spain</item></a>" +
                    "<a i=\"2\" name=\"Period\" d=\"1\"><item>N</item><item>N-1</item></a>" +
                    "</t></transpo></transpos></tables>",
                ["gtserverinfo.xml"] =
                    "<gtserverinfo csntId=\"1A\" qsntId=\"2B\" RequiresValidationAddress=\"1\">" +
                    "<repo>REPO-GUID</repo><sentaddress>to@example.org</sentaddress></gtserverinfo>",
                ["answers/##infos##.xml"] =
                    "<infos version=\"3.2\" SendMode=\"1\" TimeStampGMT=\"2024-04-02T08:30:00Z\" WinUser=\"bob\" WinDomain=\"ACME\" WinVersion=\"10.0\" Draft=\"1\" UserConnected=\"0\">" +
                    "<EffectiveAddress>bob@example.org</EffectiveAddress><Comment>see attachment</Comment></infos>",
                ["answers/##root##.xml"] =
                    "<answers>" +
                    "<c i=\"0\"><r><v>Alice</v></r></c>" +
                    "<c i=\"1\"><r><v t=\"1\">12.5</v></r></c>" +
                    "<c i=\"2\"><r><v t=\"1\" f=\"2\">" + Signed.ToOADate().ToString(CultureInfo.InvariantCulture) + "</v></r></c>" +
                    "<c i=\"4\"><r a=\"0\"><v>report.txt</v></r></c>" +
                    "</answers>",
                ["answers/Lines.xml"] = "<answers><c i=\"5\"><r><v>first</v></r><r><v>second</v></r></c></answers>",
                ["answers/Site/items.xml"] = "<items><item>Paris</item><item>Lyon</item></items>",
                ["answers/Site/item0/##root##.xml"] = "<answers><c i=\"9\"><r><v>P</v></r></c></answers>",
                ["answers/Site/item1/##root##.xml"] = "<answers><c i=\"9\"><r><v>L</v></r></c></answers>",
            };
            // Ionic.Zip writes the entries as UTF-8 bytes under their paths.
            using (var zip = new ZipFile())
            {
                foreach (var e in entries)
                    zip.AddEntry(e.Key, Encoding.UTF8.GetBytes(e.Value));
                // The attachment's bytes; the Doc answer row's a="0" and the entry name 0.bin
                // share the number.
                zip.AddEntry("answers/medias/0.bin", DocBytes);
                zip.Save(AFile);
            }
        }

        // The answer store's and the transpositions' entry points are internal to SoldebexGT.
        static object CallInternal(object ATarget, string AMethod, params object[] AArgs)
        {
            // Looks up an instance method whether public or not; a missing name makes m null and
            // Invoke then throws.
            MethodInfo m = ATarget.GetType().GetMethod(AMethod, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return m.Invoke(ATarget, AArgs);
        }

        static Dictionary<string, Answer> RootAnswers(Questionnaire AQst)
        {
            // Gives null when no answers were loaded, as in the None test.
            return (Dictionary<string, Answer>)CallInternal(AQst.Answers, "GetRootContainerAnswers");
        }

        static List<List<Answer>> AnswersFor(Questionnaire AQst, string AMO, string APB, string AHeader)
        {
            // Container takes the multitab name and the pattern name, empty for root; the result
            // holds one list of rows per group item.
            return (List<List<Answer>>)CallInternal(AQst.Answers, "GetAnswersForContainerAndHeader", new Container(AMO, APB), AHeader);
        }

        Questionnaire Load(AnswerMode AMode)
        {
            var qst = new Questionnaire();
            string err;
            // The error text becomes the assertion message when loading fails.
            Assert.True(qst.LoadFromFile(m_File, AMode, out err), err);
            return qst;
        }

        [Fact]
        public void CompleteLoadReadsStructureAndServerData()
        {
            Questionnaire qst = Load(AnswerMode.Complete);

            // Two sheets and ten components, as in workbook.xml and components.xml.
            Assert.Equal(2, qst.SheetCount);
            Assert.Equal(10, qst.ComponentCount);
            Assert.Equal(1, qst.MultitabGroupCount);
            Assert.Equal(1, qst.TranspoCount);
            Assert.Equal("Amount", qst.GetComponent(CompAmount).Header);
            // The numeric constraint on Amount makes its column a double.
            Assert.Equal(ColumnType.ctDouble, qst.GetComponent(CompAmount).ColumnType);
            Assert.True(qst.GetComponent(CompAmount).HasNumericFormat);
            Assert.Same(qst.GetSheet(0), qst.GetComponent(CompName).Sheet);
            // GetComponentAt counts rows and columns from 1, so (1, 1) is A1, where Name sits.
            Assert.Same(qst.GetComponent(CompName), qst.GetSheet(0).GetComponentAt(1, 1));
            Assert.Same(qst.GetMultitabGroup(0), qst.GetSheet(1).MultitabGroup);
            Assert.Null(qst.GetSheet(0).MultitabGroup);
            Assert.Equal(1, qst.GetSheet(0).PatternBuildersCount);
            // Component 5 sits on B6, inside the range of the pattern Lines.
            Assert.Equal("Lines", qst.GetComponent(5).PB.Name);
            // City sits on sheet 1, the master of the multitab Site, so its container is Site with
            // no pattern.
            Assert.Equal(Tuple.Create("Site", ""), Tuple.Create(qst.GetComponent(9).container.MOname, qst.GetComponent(9).container.PBname));

            // csntId "1A" and qsntId "2B" are read as hexadecimal, giving 26 and 43.
            Assert.Equal(0x1AL, qst.QstSentInfo.CId);
            Assert.Equal(0x2BL, qst.QstSentInfo.QId);
            Assert.Equal("REPO-GUID", qst.QstSentInfo.RepoName);
            Assert.True(qst.QstSentInfo.RequiresValidationAddress);

            AnswerInfo info = qst.AnswerInfo;
            Assert.Equal("3.2", info.AnswerVersion);
            // SendMode="1" in the infos maps to HTTP.
            Assert.Equal(QstSendMode.HTTP, info.SendMode);
            Assert.Equal(new DateTime(2024, 4, 2, 8, 30, 0), info.TimeStampGMT);
            // The trailing Z in TimeStampGMT gives a UTC kind.
            Assert.Equal(DateTimeKind.Utc, info.TimeStampGMT.Kind);
            Assert.Equal("bob", info.WinUser);
            Assert.Equal("ACME", info.WinDomain);
            Assert.Equal("10.0", info.WinVersion);
            Assert.Equal("bob@example.org", info.EffectiveAddress);
            Assert.Equal("see attachment", info.AnswerComment);
            Assert.True(info.Draft);
            // Draft="1" reads as true and UserConnected="0" as false.
            Assert.False(info.UserConnected);
        }

        [Fact]
        public void CompleteLoadReadsEveryAnswer()
        {
            Questionnaire qst = Load(AnswerMode.Complete);

            Dictionary<string, Answer> root = RootAnswers(qst);
            // Only the four answered root components appear: Date_Arrete has no answer, and Line
            // and City belong to a pattern and a group; keys are sorted ordinally for a fixed
            // order.
            Assert.Equal(new[] { "Amount", "Doc", "Name", "Signed" }, root.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("Alice", root["Name"].Value);
            Assert.Equal(Answer.ValueType.String, root["Name"].Type);
            // t="1" makes the value a number, so ObjectValue gives the double 12.5.
            Assert.Equal(12.5, root["Amount"].ObjectValue());
            // t="1" with f="2" turns the stored date number back into a DateTime.
            Assert.Equal(Signed, root["Signed"].ObjectValue());
            Assert.Equal("report.txt", root["Doc"].Value);
            // Ressource holds the bytes of answers/medias/0.bin.
            Assert.Equal(DocBytes, root["Doc"].Ressource.ToArray());

            List<List<Answer>> lines = AnswersFor(qst, "", "Lines", "Line");
            // The root pattern gives one list, holding its two rows in order.
            Assert.Single(lines);
            Assert.Equal(new[] { "first", "second" }, lines[0].Select(a => a.Value));

            List<List<Answer>> cities = AnswersFor(qst, "Site", "", "City");
            // The group gives one list per item, in item order, each holding one City row.
            Assert.Equal(new[] { "P", "L" }, cities.Select(item => item.Single().Value));
        }

        [Fact]
        public void RootNoAttachReadsRootAnswersOnly()
        {
            // RootNoAttach reads root values and the infos, but no attachments and no other
            // containers.
            Questionnaire qst = Load(AnswerMode.RootNoAttach);

            Dictionary<string, Answer> root = RootAnswers(qst);
            Assert.Equal("Alice", root["Name"].Value);
            Assert.Equal("report.txt", root["Doc"].Value);
            // Without attachments the Doc answer keeps its file name but has no Ressource.
            Assert.Null(root["Doc"].Ressource);
            Assert.Null(AnswersFor(qst, "", "Lines", "Line"));
            Assert.Null(AnswersFor(qst, "Site", "", "City"));
            Assert.Equal("bob@example.org", qst.AnswerInfo.EffectiveAddress);
        }

        [Fact]
        public void NoneReadsNoAnswers()
        {
            Questionnaire qst = Load(AnswerMode.None);

            // None loads no answer store and no infos, yet the server data is still read.
            Assert.Null(RootAnswers(qst));
            Assert.Null(qst.AnswerInfo.EffectiveAddress);
            Assert.Equal(0x2BL, qst.QstSentInfo.QId);
        }

        [Fact]
        public void BranchReadsRootAndGroupWithItems()
        {
            var qst = new Questionnaire();
            List<string> items;
            string err;
            // Branch on Site loads that group and the root answers with attachments, and returns
            // the group's item names.
            Assert.True(qst.LoadFromFile(m_File, AnswerMode.Branch, new Container("Site", ""), out items, out err), err);

            Assert.Equal(new[] { "Paris", "Lyon" }, items);
            // One list for each of the two items, Paris and Lyon.
            Assert.Equal(2, AnswersFor(qst, "Site", "", "City").Count);
            Assert.Equal(DocBytes, RootAnswers(qst)["Doc"].Ressource.ToArray());
            Assert.Null(AnswersFor(qst, "", "Lines", "Line"));
        }

        [Fact]
        public void BranchOnRootPatternHasNoItems()
        {
            var qst = new Questionnaire();
            List<string> items;
            string err;
            // Branch on a root pattern loads the pattern's rows but not the multitab group.
            Assert.True(qst.LoadFromFile(m_File, AnswerMode.Branch, new Container("", "Lines"), out items, out err), err);

            // A pattern has no items, so items stays null.
            Assert.Null(items);
            Assert.Equal(2, AnswersFor(qst, "", "Lines", "Line")[0].Count);
            Assert.Null(AnswersFor(qst, "Site", "", "City"));
        }

        [Fact]
        public void MissingWorkbookFailsTheLoad()
        {
            string bad = Path.Combine(m_Dir, "bad.qstx");
            using (var zip = new ZipFile())
            {
                // The package has only components.xml.
                zip.AddEntry("components.xml", Encoding.UTF8.GetBytes("<components/>"));
                zip.Save(bad);
            }
            var qst = new Questionnaire();
            string err;
            // The load fails and its error names the missing entry.
            Assert.False(qst.LoadFromFile(bad, AnswerMode.None, out err));
            Assert.Contains("workbook.xml", err);
        }

        [Fact]
        public void FormatSuffixKeepsTheKindOfValue()
        {
            // A number with the Number format gets the ##N suffix and unformats back to the double
            // 12.5.
            Assert.Equal("12.5##N", Answer.AppendFormatSuffix("12.5", Answer.ValueType.Number, Answer.ValueNumberFormat.Number));
            Assert.Equal(12.5, Answer.UnFormatValue("12.5##N", ExportErrorFormat.eefNull, null));
            // A string that itself holds "##" survives the round trip unchanged.
            Assert.Equal("a##b", Answer.UnFormatValue(Answer.AppendFormatSuffix("a##b", Answer.ValueType.String, Answer.ValueNumberFormat.None), ExportErrorFormat.eefNull, null));
            var sent = new DateTime(2024, 5, 6, 7, 8, 9);
            Assert.Equal(sent, Answer.UnFormatValue(Answer.AppendFormatSuffix(sent), ExportErrorFormat.eefNull, null));
            // The date format drops the 0.75 day (18:00) of the number, leaving the midnight value
            // Signed.
            Assert.Equal(Signed, Answer.UnFormatValue(Answer.AppendFormatSuffix("45382.75", Answer.ValueType.Number, Answer.ValueNumberFormat.Date), ExportErrorFormat.eefNull, null));
            // A null string value formats to an empty string.
            Assert.Equal("", Answer.AppendFormatSuffix(null, Answer.ValueType.String, Answer.ValueNumberFormat.None));
            // An empty value unformats to null even when error text is asked for.
            Assert.Null(Answer.UnFormatValue("", ExportErrorFormat.eefString, null));
            // A cell the transposition wrote, with no suffix, stays as it is.
            Assert.Equal("France", Answer.UnFormatValue("France", ExportErrorFormat.eefNull, null));

            // An error value with code 7; the export mode decides how it comes back.
            string err = Answer.AppendFormatSuffix("7", Answer.ValueType.Error, Answer.ValueNumberFormat.None);
            Assert.Null(Answer.UnFormatValue(err, ExportErrorFormat.eefNull, "x"));
            Assert.Equal("#DIV/0!", Answer.UnFormatValue(err, ExportErrorFormat.eefString, "x"));
            // eefNull gives null, eefString the error text, eefCode the code 7, and
            // eefStringOverride the string passed in.
            Assert.Equal(7, Answer.UnFormatValue(err, ExportErrorFormat.eefCode, "x"));
            Assert.Equal("x", Answer.UnFormatValue(err, ExportErrorFormat.eefStringOverride, "x"));
        }

        [Fact]
        public void TranspositionBuildsColumnsAndWritesItsHeaders()
        {
            // None is enough: transpositions need only the structure, and are built only when
            // ProcessTranspositions is called.
            Questionnaire qst = Load(AnswerMode.None);
            CallInternal(qst, "ProcessTranspositions");
            Transposition tr = qst.GetTransposition(0);

            Assert.Equal("Figures", tr.Name);
            // Non-value axes come first, then one column per item of the value axis.
            Assert.Equal(new[] { "Country", "Period", "Sales", "Costs" }, tr.Columns.Select(c => c.Name));
            // Compared by name: xunit takes an enum array for an int array and reports a difference.
            Assert.Equal(new[] { "ctVarChar", "ctDate", "ctDouble", "ctInteger" }, tr.Columns.Select(c => c.ColType.ToString()));
            // The Country column's length is 6, the length of its longest item, France.
            Assert.Equal(6, tr.Columns[0].Length);
            // Axis columns take their values from the headers, so they have no components.
            Assert.Null(tr.Columns[0].TranspoComponents);
            // Components are split by the value item their header starts with: Sales gets 6 and 7,
            // Costs gets 8.
            Assert.Equal(new[] { CompSalesN, CompSalesN1 }, tr.Columns[2].TranspoComponents.Select(c => c.Index));
            Assert.Equal(new[] { CompCostsN }, tr.Columns[3].TranspoComponents.Select(c => c.Index));
            // Period, marked d="1", is the date axis and takes its date from the Date_Arrete
            // component.
            Assert.Equal(new[] { "Country", "Period" }, tr.GetAxesHorsValeur());
            Assert.Equal(new[] { "Period" }, tr.GetAxesDateAnon());
            Assert.Equal(new[] { "Date_Arrete" }, tr.GetHeadersDateAnon());
            // The command line lists each axis by index: the value axis with its items, then
            // Country, then Period with its date header.
            Assert.Equal("-trName\"Figures\" -trTr\"0=Sales|Costs;1:Country;2:Period@Date_Arrete\"", tr.CmdLine);

            // One shape of three axes; each value item reports index 0, the value axis.
            Transposition.TranpoTr shape = tr.ListTrs.Single();
            Assert.Equal(3, shape.Depth);
            Assert.Equal(new[] { "Sales", "Costs" }, shape.Where(a => a.IsAxeValeur).Select(a => a.Axe));
            Assert.All(shape.Where(a => a.IsAxeValeur), a => Assert.Equal(0, a.Index));

            // Running it again gives the same columns: the questionnaire clears the links first.
            CallInternal(qst, "ProcessTranspositions");
            // Still four columns, not eight, after the second run.
            Assert.Equal(4, tr.Columns.Count);

            // The invariant culture fixes the month/day/year format in the CSV; the old culture is
            // put back in finally.
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                string csv = Path.Combine(m_Dir, "headers.csv");
                // Period N gets the date passed in and N-1 the same date one year earlier; the
                // true flag adds the component index column.
                tr.SaveHeadersToCsv(csv, new DateTime(2024, 3, 31), CultureInfo.InvariantCulture, true);
                Assert.Equal(new[]
                {
                    "##header##,Country,Period,##value##,##component##",
                    "Sales__France__N,France,03/31/2024,Sales,6",
                    "Sales__France__N-1,France,03/31/2023,Sales,7",
                    "Costs__Spain__N,Spain,03/31/2024,Costs,8",
                }, File.ReadAllLines(csv));

                // With the flag false and no culture, the header row ends at ##value##.
                tr.SaveHeadersToCsv(csv, new DateTime(2024, 3, 31), null, false);
                Assert.Equal("##header##,Country,Period,##value##", File.ReadAllLines(csv)[0]);
            }
            finally
            {
                // Restoring the culture keeps it from leaking into later tests on this thread.
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }
    }
}
