/*
 * Exercises the server's model commands over its tab-separated protocol, inserting most models
 * directly with the Models helpers because 1025 itself stops at the licence check. Each test
 * builds unique names so the shared database can hold earlier runs. The tests cover insertion with
 * its default actions and messages, listing by project and moving between projects, viewing with
 * or without the file, editing with a new package version and rebuilding compartments, and copying
 * and deleting. Checks read T_MODELE_MDL, T_ACTION_ACT and T_MESSAGE_MSG with PostgreSQL SQL (||,
 * string_agg, convert_from).
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The models' commands, through the instance as GTServer joins it.</summary>
    [Collection("server")]
    public class ModelTests
    {
        readonly ServerFixture m_Server;
        public ModelTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// Appends eight GUID hex characters, so "Qst" becomes e.g. Qst followed by eight hex
        /// digits, unique per call.
        /// </summary>
        static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void InsertModelAnswersLicenceErrorThenInsertsBothKinds()
        {
            string session = m_Server.AdminSession();
            string qst = Unique("Qst"), xls = Unique("Xls");
            // A model without its file is refused before the licence is read; a whole one meets the licence check.
            Assert.StartsWith("ERR\t10005\t", // EGtInvalidParams
                m_Server.Send("1025\t" + session + "\t<Model><Name>" + qst + "</Name><BlobName>a.qstx</BlobName></Model>"));
            Assert.StartsWith("ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t",
                m_Server.Send("1025\t" + session + "\t" + Models.ModelXml(qst, "a.qstx", Models.QstPackage())));

            // Inserted directly through the database since 1025 answers the licence error.
            long project = Models.Project(m_Server, session, Unique("Prj"));
            long qstId = Models.InsertQst(m_Server, qst, project);
            long xlsId = Models.InsertXls(m_Server, xls);

            // Type 0 is the questionnaire, stored with its project and a blob name of model name
            // plus .qstx.
            Assert.Equal($"0 {project} {qst}.qstx", m_Server.Sql($"SELECT MDL_TYPE || ' ' || PJT_ID || ' ' || MDL_BLOBNAME FROM T_MODELE_MDL WHERE MDL_ID = {qstId}"));
            // The Excel model is type 1 and keeps the default project id -1.
            Assert.Equal($"1 -1 {xls}.xlsx", m_Server.Sql($"SELECT MDL_TYPE || ' ' || PJT_ID || ' ' || MDL_BLOBNAME FROM T_MODELE_MDL WHERE MDL_ID = {xlsId}"));
            // Compartments are stored as bytes; convert_from decodes them, and the edit "amount"
            // becomes an axis.
            Assert.Contains("<Axis Name=\"amount\" />", (string)m_Server.Sql($"SELECT convert_from(MDL_COMPARTMENTS, 'UTF8') FROM T_MODELE_MDL WHERE MDL_ID = {qstId}"));
            // An Excel model gets no compartments.
            Assert.Equal(true, m_Server.Sql($"SELECT MDL_COMPARTMENTS IS NULL FROM T_MODELE_MDL WHERE MDL_ID = {xlsId}"));
            // The questionnaire gets its follow-up and closing actions and a message of each of its 11 types; the workbook one message.
            Assert.Equal("3,4", m_Server.Sql($"SELECT string_agg(ACT_TYPE::text, ',' ORDER BY ACT_TYPE) FROM T_ACTION_ACT WHERE MDL_ID = {qstId}"));
            Assert.Equal(0L, m_Server.Sql($"SELECT COUNT(*) FROM T_ACTION_ACT WHERE MDL_ID = {xlsId}"));
            Assert.Equal(11L, m_Server.Sql($"SELECT COUNT(DISTINCT MSG_TYPE) FROM T_MESSAGE_MSG WHERE MDL_ID = {qstId}"));
            Assert.Equal(1L, m_Server.Sql($"SELECT COUNT(*) FROM T_MESSAGE_MSG WHERE MDL_ID = {xlsId}"));

            // The duplicate name check spans both kinds: an Excel model cannot take a
            // questionnaire's name.
            Assert.Throws<EGtCalDataDuplicateName>(() => Models.InsertXls(m_Server, qst));
        }
    
        /// <summary>
        /// Sends a request, fails the test unless the reply starts with OK, and gives the whole
        /// reply for the caller to split.
        /// </summary>
        string Reply(string request)
        {
            string reply = m_Server.Send(request);
            Assert.StartsWith("OK", reply);
            return reply;
        }

        [Fact]
        public void ModelsAreListedViewedFoundAndMovedBetweenProjects()
        {
            string session = m_Server.AdminSession();
            string qst = Unique("Qst"), xls = Unique("Xls");
            long p1 = Models.Project(m_Server, session, Unique("Prj")), p2 = Models.Project(m_Server, session, Unique("Prj"));
            long qstId = Models.InsertQst(m_Server, qst, p1);
            long xlsId = Models.InsertXls(m_Server, xls);

            // With offset and count 0, 1028 still lists both new models.
            string all = Reply("1028\t" + session + "\t0\t0");
            // Wrapping the name in > and < matches it as whole element text.
            Assert.Contains(">" + qst + "<", all);
            Assert.Contains(">" + xls + "<", all);
            string inP1 = Reply("1122\t" + session + "\t" + p1);
            Assert.Contains(">" + qst + "<", inP1);
            // The Excel model has no project, so it is absent from p1's list.
            Assert.DoesNotContain(xls, inP1);
            Assert.Contains("<Name>" + qst + "</Name>", Reply("1126\t" + session + "\t" + p1));
            // A project id that is no number is refused with 10005.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1122\t" + session + "\tP1"));

            // 1139 moves the model: the wrong field count is refused.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1139\t" + session + "\t" + qstId));
            Reply("1139\t" + session + "\t" + qstId + "\t" + p2);
            Assert.Equal(p2, Convert.ToInt64(m_Server.Sql($"SELECT PJT_ID FROM T_MODELE_MDL WHERE MDL_ID = {qstId}")));
            Assert.Contains(">" + qst + "<", Reply("1122\t" + session + "\t" + p2));
            // After the move p1 no longer lists the model.
            Assert.DoesNotContain(qst, Reply("1126\t" + session + "\t" + p1));

            // 1030 gives the model with its file and messages, 1097 with or without the file.
            byte[] blob = (byte[])m_Server.Sql($"SELECT MDL_BLOB FROM T_MODELE_MDL WHERE MDL_ID = {qstId}");
            // The model XML is the third tab field of 1030's reply.
            string[] view = Reply("1030\t" + session + "\t" + qstId).Split('\t');
            XElement model = XElement.Parse(view[2]);
            Assert.Equal(blob, Convert.FromBase64String(model.Element("Data").Value));
            Assert.Equal(p2.ToString(), model.Element("ProjectId").Value);
            // One message per type, as given at insertion.
            Assert.Equal(11, model.Element("Messages").Elements().Count());
            Assert.StartsWith("ERR\t3001\t", m_Server.Send("1030\t" + session + "\t999999999")); // EGtCalDataNotFound
            // A first flag of 0 leaves Data out and 1 puts it in; the reply's XML is its second
            // field.
            XElement xlsModel = XElement.Parse(Reply("1097\t" + session + "\t" + xlsId + "\t0\t0").Split('\t')[1]);
            Assert.Equal(xls + ".xlsx", xlsModel.Element("BlobName").Value);
            Assert.Null(xlsModel.Element("Data"));
            Assert.NotNull(XElement.Parse(Reply("1097\t" + session + "\t" + xlsId + "\t1\t0").Split('\t')[1]).Element("Data"));
            // Both flags are required; one alone is refused.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1097\t" + session + "\t" + xlsId + "\t1"));

            // 13 (no session) finds a model's id by its name.
            Assert.Equal("OK\t" + xlsId, m_Server.Send("13\t" + xls));
            Assert.StartsWith("ERR\t3001\t", m_Server.Send("13\t" + Unique("None")));
        }

        /// <summary>
        /// Reads a model's compartments decoded from UTF-8 bytes.
        /// </summary>
        static string Compartments(ServerFixture server, long id)
            => (string)server.Sql($"SELECT convert_from(MDL_COMPARTMENTS, 'UTF8') FROM T_MODELE_MDL WHERE MDL_ID = {id}");

        [Fact]
        public void EditWithNewPackageVersionThenRegenerateCompartments()
        {
            string session = m_Server.AdminSession();
            string name = Unique("Qst"), other = Unique("Qst");
            long id = Models.InsertQst(m_Server, name);
            // A second model whose name the edit below tries to take.
            Models.InsertQst(m_Server, other);
            // Version 1 has no Lines pattern.
            Assert.DoesNotContain("<PB>Lines</PB>", Compartments(m_Server, id));

            // Version 2 of the package adds the pattern Lines: the compartments follow it.
            byte[] v2 = Models.QstPackage(2);
            // 1035 replaces name and file in place; the id stays the same.
            Assert.Equal("OK", m_Server.Send("1035\t" + session + "\t" + id + "\t" + Models.ModelXml(name + " v2", name + ".qstx", v2)));
            Assert.Equal(name + " v2", m_Server.Sql($"SELECT MDL_NAME FROM T_MODELE_MDL WHERE MDL_ID = {id}"));
            Assert.Equal(v2, (byte[])m_Server.Sql($"SELECT MDL_BLOB FROM T_MODELE_MDL WHERE MDL_ID = {id}"));
            // The edit rebuilt the compartments from the new package: the pattern Lines with its
            // axis line.
            Assert.Contains("<PB>Lines</PB><Axes><Axis Name=\"line\" />", Compartments(m_Server, id));
            // Another model's name, and an id that is no number, are refused.
            Assert.StartsWith("ERR\t3002\t", m_Server.Send("1035\t" + session + "\t" + id + "\t" + Models.ModelXml(other, name + ".qstx", v2)));
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1035\t" + session + "\tx" + id + "\t" + Models.ModelXml(name, name + ".qstx", v2)));

            // 9 (no session) rebuilds every questionnaire model's compartments from its file.
            m_Server.Sql($"UPDATE T_MODELE_MDL SET MDL_COMPARTMENTS = NULL WHERE MDL_ID = {id}");
            Assert.Equal("OK", m_Server.Send("9"));
            Assert.Contains("<PB>Lines</PB><Axes><Axis Name=\"line\" />", Compartments(m_Server, id));
        }

        [Fact]
        public void CopyWithActionsThenDeleteRefusedForActionsBeyondDefaults()
        {
            string session = m_Server.AdminSession();
            string name = Unique("Qst");
            long id = Models.InsertQst(m_Server, name);
            // Adds an action of type 5 besides the default actions 3 and 4, which both the copy
            // and the deletion check below depend on.
            m_Server.WithDB(db => Soldebex.GT.Actions.GTAction.InsertDB(db, User.FromEmail(db, "tadmin@example.org"), "Sql " + name, "", id, 5,
                Encoding.UTF8.GetBytes("<root/>"), 0, false, true));

            // 1107 answers the copy's new id as the second field.
            long copy = long.Parse(Reply("1107\t" + session + "\t" + id).Split('\t')[1]);
            // The copy takes the name with " (1)" appended.
            Assert.Equal(name + " (1)", m_Server.Sql($"SELECT MDL_NAME FROM T_MODELE_MDL WHERE MDL_ID = {copy}"));
            // Every action is copied, the extra type 5 included, each named after the copy: the
            // default ones as Relance and Fermeture plus its name, the others with " (1)"
            // appended.
            Assert.Equal($"3 Relance {name} (1)|4 Fermeture {name} (1)|5 Sql {name} (1)",
                m_Server.Sql($"SELECT string_agg(ACT_TYPE || ' ' || ACT_NAME, '|' ORDER BY ACT_TYPE) FROM T_ACTION_ACT WHERE MDL_ID = {copy}"));
            Assert.Equal(11L, m_Server.Sql($"SELECT COUNT(DISTINCT MSG_TYPE) FROM T_MESSAGE_MSG WHERE MDL_ID = {copy}"));
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1107\t" + session + "\tx"));

            // The model keeps its action of type 5: its deletion is refused and nothing is removed.
            Assert.StartsWith("ERR\t3003\t", m_Server.Send("1031\t" + session + "\t" + id)); // EGtCalDataDependencies
            // All three actions remain.
            Assert.Equal(3L, m_Server.Sql($"SELECT COUNT(*) FROM T_ACTION_ACT WHERE MDL_ID = {id}"));
            Assert.Equal(11L, m_Server.Sql($"SELECT COUNT(DISTINCT MSG_TYPE) FROM T_MESSAGE_MSG WHERE MDL_ID = {id}"));

            // With its default actions only, a model goes with them and its messages.
            long plain = Models.InsertQst(m_Server, Unique("Qst"));
            Assert.Equal("OK", m_Server.Send("1031\t" + session + "\t" + plain));
            // The model, its actions and its messages are all gone, so the sum of the three counts
            // is zero.
            Assert.Equal(0L, m_Server.Sql($"SELECT (SELECT COUNT(*) FROM T_MODELE_MDL WHERE MDL_ID = {plain}) + (SELECT COUNT(*) FROM T_ACTION_ACT WHERE MDL_ID = {plain}) + (SELECT COUNT(*) FROM T_MESSAGE_MSG WHERE MDL_ID = {plain})"));
        }
    }
}
