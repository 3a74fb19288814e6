using System;
using System.Linq;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>Projects: 1116 insert (and its migration request to GT Online), 1115 list, 1117 edit, 1118 delete, 1125 my projects.</summary>
    [Collection("server")]
    public class ProjectTests
    {
        /// <summary>
        /// Shared server fixture; the project table holds rows from other runs, so counts are read
        /// from it rather than fixed.
        /// </summary>
        readonly ServerFixture m_Server;
        public ProjectTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// Name and description are put into the XML as they are, so they must not hold markup;
        /// ImageIndex 2 is checked back in the listing.
        /// </summary>
        static string ProjectXml(string name, string description) => $"<root><Name>{name}</Name><Description>{description}</Description><ImageIndex>2</ImageIndex></root>";

        /// <summary>The project items of a 1115 / 1125 answer, by id.</summary>
        static XElement[] Items(string reply) => XElement.Parse(reply.Split('\t')[2]).Elements("Item").ToArray();

        [Fact]
        public void ProjectsAreInsertedListedEditedAndDeletedAndGtOnlineHearsOfNewOnes()
        {
            // Eight hex characters of a new Guid keep project names unique, which the
            // duplicate-name check relies on.
            string s = m_Server.AdminSession(), u = Guid.NewGuid().ToString("N").Substring(0, 8);
            string nameA = "Project A " + u, nameB = "Project B " + u;
            string a, b;
            using (var services = new OnlineServicesProcess())
            {
                // The second field of the insert reply is the new project's id.
                a = m_Server.Send($"1116\t{s}\t{ProjectXml(nameA, "First")}").Split('\t')[1];
                string migration = services.NextLine();
                Assert.StartsWith($"MIGRATION {OnlineServicesProcess.Organization} ", migration);
                // The JSON names the request type and the new id; the doubled braces are escaped
                // literal braces.
                Assert.Contains($"\"request-type\":\"NEW_PROJECT\",\"parameters\":{{\"project-pjt-id\":{a}}}", migration);
                // No GT Online URL: nothing is sent.
                GTEnvironment.Instance.Config.GtOnline.gtOnlineUrl = null;
                b = m_Server.Send($"1116\t{s}\t{ProjectXml(nameB, "")}").Split('\t')[1];
                // Waiting two seconds with no line shows that no request was sent for the second
                // project.
                Assert.Null(services.NextLine(2000));
            }
            // Name and description are read as one string joined by "|".
            Assert.Equal(nameA + "|First", m_Server.Sql($"SELECT PJT_NAME || '|' || PJT_DESC FROM T_PROJECT_PJT WHERE PJT_ID = {a}"));
            // The expected code comes from the exception type itself, so the test follows it if
            // the number changes.
            Assert.StartsWith("ERR\t" + new EGtCalDataDuplicateName(GTDBConsts.GTTable.Project, nameA).ErrCode() + "\t", m_Server.Send($"1116\t{s}\t{ProjectXml(nameA, "")}"));
            Assert.StartsWith("ERR\t3017\t", m_Server.Send($"1116\t{s}\t{ProjectXml("", "")}"));  // EGtCalDataEmptyName

            // Giving project A a model makes NbTemplates 1 and makes its later delete fail on
            // dependencies.
            Models.InsertXls(m_Server, "Project model " + u, long.Parse(a));
            // A count of 100000 is large enough for the list to hold every project.
            string list = m_Server.Send($"1115\t{s}\t0\t100000");
            // The count field equals every project in the table, not just this run's.
            Assert.Equal(Convert.ToInt32(m_Server.Sql("SELECT COUNT(*) FROM T_PROJECT_PJT")), int.Parse(list.Split('\t')[1]));
            XElement itemA = Items(list).Single(i => (string)i.Element("Id") == a);
            Assert.Equal((nameA, "First", "2", "1"), ((string)itemA.Element("Name"), (string)itemA.Element("Description"), (string)itemA.Element("ImageIndex"), (string)itemA.Element("NbTemplates")));
            Assert.Contains(Items(list), i => (string)i.Element("Id") == b);

            // Edit takes the id and a further field before the XML body.
            Assert.Equal("OK", m_Server.Send($"1117\t{s}\t{a}\t1\t{ProjectXml(nameA + " renamed", "Second")}"));
            Assert.Equal(nameA + " renamed|Second", m_Server.Sql($"SELECT PJT_NAME || '|' || PJT_DESC FROM T_PROJECT_PJT WHERE PJT_ID = {a}"));
            // -5 names no project, so the edit fails as not found.
            Assert.StartsWith("ERR\t" + new EGtCalDataNotFound("", "").ErrCode() + "\t", m_Server.Send($"1117\t{s}\t-5\t1\t{ProjectXml("Nowhere " + u, "")}"));

            Assert.StartsWith("ERR\t3003\t", m_Server.Send($"1118\t{s}\t{a}"));  // EGtCalDataDependencies: A has a model
            Assert.Equal("OK", m_Server.Send($"1118\t{s}\t{b}"));
            // A survives its refused delete and B is gone, leaving one of the two.
            Assert.Equal(1L, m_Server.Sql($"SELECT COUNT(*) FROM T_PROJECT_PJT WHERE PJT_ID IN ({a}, {b})"));

            // The administrator's own projects are all of them; a manager's only those with a model it has rights on.
            Assert.Contains(Items(m_Server.Send($"1125\t{s}\t0\t100000")), i => (string)i.Element("Id") == a);
            string manager = "pjtmanager" + u;
            // The manager is inserted directly with no rights on any model, so it owns no project.
            m_Server.WithDB(db => User.InsertDB(db, manager, ServerFixture.Password, UserPrivilege.MANAGER, "", "", manager + "@example.org", false, "P", "Manager",
                GTEnvironment.Instance.Config.PasswordPolicy));
            string managerSession = m_Server.Logon(100, manager, ServerFixture.Password).Split('\t')[1];
            // A has a model, but not one the manager has rights on, so it is left out.
            Assert.DoesNotContain(Items(m_Server.Send($"1125\t{managerSession}\t0\t100000")), i => (string)i.Element("Id") == a);
        }
    }
}
