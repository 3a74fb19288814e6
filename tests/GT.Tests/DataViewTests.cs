using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace GT.Tests
{
    /// <summary>The data views of the client database and a model's compartments.</summary>
    [Collection("server")]
    public class DataViewTests
    {
        readonly ServerFixture m_Server;
        public DataViewTests(ServerFixture server) { m_Server = server; }

        [Fact]
        public void ClientTablesTheirDataAndACompartmentsSql()
        {
            string u = Guid.NewGuid().ToString("N").Substring(0, 8);
            string table = "dv_" + u;
            Models.Recipients(m_Server, table);
            // A fourth recipient without a name, whose cell the view flags as NULL.
            m_Server.WithDB(db =>
            {
                using (var cmd = db.CreateInsertCommand(table, Models.EMail, Models.Entity))
                {
                    cmd.Parameters[0].Value = "zoe@south.example.org";
                    cmd.Parameters[1].Value = "South";
                    return cmd.ExecuteNonQuery();
                }
            });
            long id = Models.InsertQst(m_Server, "Dv" + u, -1, 2);
            string session = m_Server.AdminSession();

            // 1135 lists the client tables with their columns.
            string list = m_Server.Send("1135\t" + session);
            Assert.StartsWith("OK\t", list);
            XElement mine = XElement.Parse(list.Split('\t')[1]).Elements().Single(t => t.Element("Name").Value == table);
            Assert.Equal(new[] { "email", "entity", "name" }, mine.Elements("Column").Select(c => c.Attribute("Name").Value));

            // 1032: the same tables and the model (without its file); an unknown model is refused.
            string[] meta = m_Server.Send("1032\t" + session + "\t" + id).Split('\t');
            Assert.Equal("OK", meta[0]);
            XElement metaData = XElement.Parse(meta[1]);
            Assert.Contains(metaData.Element("ClientDatabase").Elements(), t => t.Element("Name").Value == table);
            Assert.Equal("Dv" + u, metaData.Element("Model").Element("Name").Value);
            Assert.Null(metaData.Element("Model").Element("Data"));
            Assert.StartsWith("ERR\t3001\t", m_Server.Send("1032\t" + session + "\t999999999"));

            // 1049 gives the first lines asked for and the table's count; a NULL cell is flagged.
            string[] data = m_Server.Send("1049\t" + session + "\t2\t" + table).Split('\t');
            Assert.Equal(new[] { "OK", "4" }, data.Take(2));
            Assert.Equal(2, XElement.Parse(data[2]).Element("Lines").Elements("L").Count());
            XElement all = XElement.Parse(m_Server.Send("1049\t" + session + "\t10\t" + table).Split('\t')[2]);
            XElement zoe = all.Element("Lines").Elements("L").Single(l => l.Elements("V").First().Value == "zoe@south.example.org");
            Assert.Equal(new[] { null, null, "1" }, zoe.Elements("V").Select(v => (string)v.Attribute("N")));
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1049\t" + session + "\t0\t" + table));
            Assert.StartsWith("ERR\t4004\t", m_Server.Send("1049\t" + session + "\t2\tno_such_" + u)); // EGtCliDataCantFindTable

            // 1048: the CREATE TABLE of a compartment of the model; an unknown compartment is refused.
            string[] sql = m_Server.Send("1048\t" + session + "\t<C><MId>" + id + "</MId><PB>Lines</PB></C>").Split('\t');
            Assert.Equal("OK", sql[0]);
            string ddl = Encoding.UTF8.GetString(Convert.FromBase64String(XElement.Parse(sql[1]).Value));
            // The pattern's table holds the root's columns (a number is DOUBLE PRECISION) and its own.
            Assert.StartsWith("CREATE TABLE \"Lines\"", ddl);
            Assert.Contains("\"amount\"         DOUBLE PRECISION, -- source: Root", ddl);
            Assert.Contains("\"line\"           TEXT -- source: Lines", ddl);
            Assert.StartsWith("ERR\t3001\t", m_Server.Send("1048\t" + session + "\t<C><MId>" + id + "</MId><PB>None</PB></C>"));
        }
    }
}
