using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using Soldebex.GT;
using Soldebex.GT.Database;
using Xunit;

namespace GT.Tests
{
    /// <summary>Issue 14 job 9: export (1073) and import (1045, 1074) of models and default messages.</summary>
    [Collection("server")]
    public class ExportImportTests
    {
        const string Password = "Arch1ve#Pwd";
        readonly ServerFixture m_Server;
        public ExportImportTests(ServerFixture server) { m_Server = server; }

        /// <summary>The export request's parameters: the client's key, then what to export with the password cyphered.</summary>
        string Request(bool models, params long[] ids)
        {
            string[] c = m_Server.Cyphered(Password).Split('\t');
            var x = new XElement("Export", new XElement("CypheredPwd", c[0]), new XElement("CypheredInit", c[1]),
                new XElement("DefaultMessages", 1), new XElement("Models", models ? 1 : 0), new XElement("ModelActions", 1),
                new XElement("ModelMessages", 1), new XElement("ModelTriggers", 1), new XElement("List", ids.Select(i => new XElement("MId", i))));
            return c[2] + "\t" + x.ToString(SaveOptions.DisableFormatting);
        }

        static XElement Open(byte[] archive, string password)
        {
            using (var zip = ZipFile.Read(new MemoryStream(archive)))
            using (var ms = new MemoryStream())
            {
                zip.Password = password;
                zip["export.xml"].Extract(ms);
                return XElement.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        /// <summary>
        /// A trigger row of the model, set up by SQL since Trigger.InsertDB is licence-gated; gives its config as
        /// TriggerConfig writes it, under 256 bytes (a MemoryStream's first capacity, which GetBuffer gave whole).
        /// </summary>
        byte[] InsertTrigger(long model, string name)
            => m_Server.WithDB(db =>
            {
                var cfg = new TriggerConfig { FilteringValuesTable = "answers" };
                cfg.SelectedDiffusionAxis.Add(Models.Entity);
                MemoryStream ms;
                using (var w = XmlUtils.GetNewWriter(out ms, false))
                {
                    w.WriteStartElement("root");
                    cfg.ToXml(w, db);
                    w.WriteEndElement();
                    w.Close();
                }
                using (var cmd = db.CreateInsertCommand(GTDBConsts.GTTable.Trigger, "TGG_ID", "MDL_ID", "TGG_NAME", "TGG_TYPE", "TGG_ACTIVATED", "TGG_CONFIG"))
                {
                    cmd.Parameters[0].Value = db.GetNextSequenceVal(GTDBConsts.GTSequence.Trigger);
                    cmd.Parameters[1].Value = model;
                    cmd.Parameters[2].Value = name;
                    cmd.Parameters[3].Value = (int)TriggerType.ON_ALL_ANSWER;
                    cmd.Parameters[4].Value = false;
                    cmd.Parameters[5].Value = ms.ToArray();
                    cmd.ExecuteNonQuery();
                }
                return ms.ToArray();
            });

        [Fact]
        public void ExportGivesAnArchiveThatOpensWithItsPasswordOnly()
        {
            string session = m_Server.AdminSession();
            string u = Guid.NewGuid().ToString("N").Substring(0, 8);
            string project = "ExpPrj" + u;
            long projectId = Models.Project(m_Server, session, project);
            long qst = Models.InsertQst(m_Server, "ExpQst" + u, projectId);
            long xls = Models.InsertXls(m_Server, "ExpXls" + u, projectId);
            byte[] config = InsertTrigger(qst, "ExpTgg" + u);

            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1073\t" + session + "\t" + Request(true, qst).Split('\t')[1]));
            string reply = m_Server.Send("1073\t" + session + "\t" + Request(true, qst, xls));
            Assert.StartsWith("OK\t", reply);
            byte[] archive = Convert.FromBase64String(XElement.Parse(reply.Split('\t')[1]).Element("Data").Value);

            Assert.Throws<BadPasswordException>(() => Open(archive, "wrong"));
            Assert.Throws<BadPasswordException>(() => Open(archive, null));
            XElement datas = Open(archive, Password).Element("Datas");
            Assert.NotEmpty(datas.Element("DefaultMessages").Elements());
            Assert.Equal(new[] { "ExpQst" + u, "ExpXls" + u }, datas.Element("Models").Elements("Model").Select(m => m.Element("Name").Value));
            XElement model = datas.Element("Models").Elements("Model").First();
            Assert.Equal((byte[])m_Server.Sql($"SELECT MDL_BLOB FROM T_MODELE_MDL WHERE MDL_ID = {qst}"), Convert.FromBase64String(model.Element("Data").Value));
            Assert.Equal(new[] { "3", "4" }, model.Element("ModelActions").Elements("Action").Select(a => a.Element("Type").Value).OrderBy(t => t));
            Assert.Contains(project, datas.Element("Projects").Elements("Project").Select(p => p.Element("Name").Value));
            // The trigger's config is exported as stored (issue 12 item 5: it carried the writer buffer's trailing NULs).
            byte[] exported = Convert.FromBase64String(model.Element("ModelTriggers").Element("Trigger").Element("Config").Value);
            Assert.Equal(config, exported);
            Assert.Equal("answers", XElement.Parse(Encoding.UTF8.GetString(exported)).Element("Source").Element("Table").Value);
        }
    }
}
