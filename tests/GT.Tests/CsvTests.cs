/*
 * Round-trips a two-column CSV through SaveToFile and LoadFromFile with ';' as separator and '"'
 * as quote, checking that a field holding the separator and one holding quotes come back
 * unchanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    public class CsvTests
    {
        [Fact]
        public void SavedCsvWithQuotedLastFieldsReadsBack()
        {
            string file = Path.GetTempFileName();
            var csv = new StringCsvLineOrganized(new List<string> { "Entity", "Comment" }, true);
            csv.AddLine(new List<string> { "North", "a;b" }, "");
            csv.AddLine(new List<string> { "South", "say \"hi\"" }, "");
            csv.SaveToFile(file, CultureInfo.InvariantCulture, Encoding.UTF8, ';', '"');

            var read = new StringCsvLineOrganized(true);
            read.LoadFromFile(file, ';', '"');
            // A count of 2 for two added lines means the header line is not counted as a record.
            Assert.Equal(2, read.RecordCount);
            Assert.Equal("a;b", read.GetValueAt(1, 0));
            // GetValueAt takes the column, then the record: (0, 1) is the Entity of the second
            // line.
            Assert.Equal("South", read.GetValueAt(0, 1));
            Assert.Equal("say \"hi\"", read.GetValueAt(1, 1));
        }
    }
}
