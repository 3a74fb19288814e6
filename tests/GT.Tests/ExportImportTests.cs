/*
 * Drives model export (1073) and import (1045, 1074) against the shared test server. Request and
 * Import build the tab-separated parameters from the fixture's encrypted password; Export decodes
 * the reply's archive, and Open reads export.xml out of that password-protected zip. InsertTrigger
 * writes a trigger row straight into the repository. The tests check the archive's contents and
 * password, that repeated export and import steps leave the server's connection count unchanged,
 * and that import answers the licence error yet restores default messages, then update or reinsert
 * a model by invoking the import logic that follows the licence check.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using Soldebex.GT;
using Soldebex.GT.Database;
using Xunit;

namespace GT.Tests
{
    /// <summary>Export (1073) and import (1045, 1074) of models and default messages.</summary>
    [Collection("server")]
    public class ExportImportTests
    {
        /// <summary>
        /// One password both encrypts every request and opens every archive; any other value makes
        /// Open throw BadPasswordException.
        /// </summary>
        const string Password = "Arch1ve#Pwd";
        readonly ServerFixture m_Server;
        public ExportImportTests(ServerFixture server) { m_Server = server; }

        /// <summary>The export request's parameters: the client's key, then what to export with the password cyphered.</summary>
        string Request(bool models, params long[] ids) => Request(models, true, ids);

        /// <summary>
        /// Cyphered gives three tab-separated fields: c[0] and c[1] go into the XML as the password
        /// and its init vector, c[2] leads the parameters ahead of the XML.
        /// </summary>
        string Request(bool models, bool actions, params long[] ids)
        {
            string[] c = m_Server.Cyphered(Password).Split('\t');
            var x = new XElement("Export", new XElement("CypheredPwd", c[0]), new XElement("CypheredInit", c[1]),
                new XElement("DefaultMessages", 1), new XElement("Models", models ? 1 : 0), new XElement("ModelActions", actions ? 1 : 0),
                new XElement("ModelMessages", 1), new XElement("ModelTriggers", 1), new XElement("List", ids.Select(i => new XElement("MId", i))));
            return c[2] + "\t" + x.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The password is set before Extract, because the entry is decrypted while it is
        /// extracted; a wrong or null password throws there.
        /// </summary>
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
        {
            // WithDB runs the lambda on a repository connection and hands back its result, here
            // the written config bytes.
            byte[] config = m_Server.WithDB(db =>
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
                return ms.ToArray();
            });
            // Row inserts the trigger with TGG_ID taken from the trigger sequence; the trigger is
            // stored deactivated.
            m_Server.Row(GTDBConsts.GTTable.Trigger, GTDBConsts.GTSequence.Trigger, "TGG_ID", ("MDL_ID", model), ("TGG_NAME", name),
                ("TGG_TYPE", (int)TriggerType.ON_ALL_ANSWER), ("TGG_ACTIVATED", false), ("TGG_CONFIG", config));
            return config;
        }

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

            // Dropping the leading c[2] field leaves only the Export XML as parameter, which the
            // server refuses with 10005.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1073\t" + session + "\t" + Request(true, qst).Split('\t')[1]));
            byte[] archive = Export(session, true, true, qst, xls);

            Assert.Throws<BadPasswordException>(() => Open(archive, "wrong"));
            Assert.Throws<BadPasswordException>(() => Open(archive, null));
            // Only the right password gets past Extract, so the export.xml content is readable
            // here alone.
            XElement datas = Open(archive, Password).Element("Datas");
            Assert.NotEmpty(datas.Element("DefaultMessages").Elements());
            // Models come back in the order their ids were asked for: questionnaire first, then
            // the spreadsheet.
            Assert.Equal(new[] { "ExpQst" + u, "ExpXls" + u }, datas.Element("Models").Elements("Model").Select(m => m.Element("Name").Value));
            XElement model = datas.Element("Models").Elements("Model").First();
            // The exported Data is the model's MDL_BLOB, byte for byte, once decoded from base64.
            Assert.Equal((byte[])m_Server.Sql($"SELECT MDL_BLOB FROM T_MODELE_MDL WHERE MDL_ID = {qst}"), Convert.FromBase64String(model.Element("Data").Value));
            // The questionnaire carries two actions, of types 3 and 4; sorting makes the check
            // independent of export order.
            Assert.Equal(new[] { "3", "4" }, model.Element("ModelActions").Elements("Action").Select(a => a.Element("Type").Value).OrderBy(t => t));
            Assert.Contains(project, datas.Element("Projects").Elements("Project").Select(p => p.Element("Name").Value));
            // The trigger's config is exported as stored, without the writer buffer's trailing NULs.
            byte[] exported = Convert.FromBase64String(model.Element("ModelTriggers").Element("Trigger").Element("Config").Value);
            Assert.Equal(config, exported);
            Assert.Equal("answers", XElement.Parse(Encoding.UTF8.GetString(exported)).Element("Source").Element("Table").Value);
        }
    
        /// <summary>
        /// The reply is OK, a tab, then XML whose Data element holds the zip in base64.
        /// </summary>
        byte[] Export(string session, bool models, bool actions, params long[] ids)
        {
            string reply = m_Server.Send("1073\t" + session + "\t" + Request(models, actions, ids));
            Assert.StartsWith("OK\t", reply);
            return Convert.FromBase64String(XElement.Parse(reply.Split('\t')[1]).Element("Data").Value);
        }

        /// <summary>1045 or 1074's parameters: the client's key, then the archive with its password cyphered.</summary>
        string Import(string session, int code, byte[] archive)
        {
            // A fresh Cyphered call for every import gives a new encrypted password and its c[2]
            // field.
            string[] c = m_Server.Cyphered(Password).Split('\t');
            return m_Server.Send(code + "\t" + session + "\t" + c[2] + "\t" + new XElement("Import", new XElement("Data", Convert.ToBase64String(archive)),
                new XElement("CypheredPwd", c[0]), new XElement("CypheredInit", c[1])).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// A model's combined action and trigger: each export, and each run of the import logic that follows 1045/1074's
        /// licence check (the combined action's config updated, then the trigger's, up to its licence-gated UpdateDB),
        /// closes the connections that they open.
        /// </summary>
        [Fact]
        public void ExportAndImportOfCombinedActionsAndTriggersKeepNoConnection()
        {
            string session = m_Server.AdminSession();
            string u = Guid.NewGuid().ToString("N").Substring(0, 8);
            long qst = Models.InsertQst(m_Server, "ConQst" + u, Models.Project(m_Server, session, "ConPrj" + u));
            // A type-8 action with an empty List config, executable and visible, so the export has
            // a combined action to carry.
            long combined = m_Server.Row(GTDBConsts.GTTable.Action, GTDBConsts.GTSequence.Action, "ACT_ID", ("ACT_NAME", "ConComb" + u), ("MDL_ID", qst),
                ("ACT_TYPE", 8), ("ACT_CONFIG", Encoding.UTF8.GetBytes("<Action><List/></Action>")), ("ACT_NONEXEC", 0), ("ACT_VISIBLE", 1));
            InsertTrigger(qst, "ConTgg" + u);

            byte[] archive = null;
            long connections = 0;
            // The count is taken after the first export, so connections that only the first call
            // opens form the baseline; the three later exports must not raise it.
            for (int i = 0; i < 4; i++)
            {
                archive = Export(session, true, true, qst);
                if (i == 0) connections = m_Server.Connections();
            }
            Assert.Equal(connections, m_Server.Connections());

            XElement model = Open(archive, Password).Element("Datas").Element("Models").Element("Model");
            // The single type-8 action's config is what UpdateCombined re-applies on each pass
            // below.
            byte[] config = Convert.FromBase64String(model.Element("ModelActions").Elements("Action").Single(a => a.Element("Type").Value == "8").Element("Config").Value);
            var assembly = typeof(Modele).Assembly;
            Type importType = assembly.GetType("Soldebex.GT.TcpServer.Commands.GtCommandImport");
            // The true argument lets Activator use a non-public constructor.
            object import = Activator.CreateInstance(importType, true);
            // The session must be set before the non-public methods run, as 1045 and 1074 would
            // set it.
            importType.GetMethod("SetAndCheckSession").Invoke(import, new object[] { session });
            // TriggerData, nested in the export command, parses the archive's ModelTriggers
            // element for ProcessUpdateTriggers.
            object triggers = assembly.GetType("Soldebex.GT.TcpServer.Commands.GtCommandExport+TriggerData").GetMethod("LoadFromXml").Invoke(null, new object[] { model.Element("ModelTriggers") });
            Modele existing = Modele.FromXml(model, qst, true);
            object Run(string method, params object[] args) => importType.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(import, args);
            m_Server.WithDB(db =>
            {
                for (int i = 0; i < 4; i++)
                {
                    Run("UpdateCombined", db, combined, config);
                    // Invoke wraps what the method throws in TargetInvocationException, so the
                    // licence error is read from InnerException.
                    var refused = Assert.Throws<TargetInvocationException>(() => Run("ProcessUpdateTriggers", db, existing, triggers));
                    Assert.IsType<EGtNoLicenceInstalled>(refused.InnerException);
                    // The same baseline rule as the export loop applies: the first pass sets it,
                    // and three more passes must keep it.
                    if (i == 0) connections = m_Server.Connections();
                }
                Assert.Equal(connections, m_Server.Connections());
                // WithDB needs a value back; 0 is returned only to satisfy it.
                return 0;
            });
        }

        [Fact]
        public void ImportAnswersLicenceErrorThenReinsertsOrUpdatesModelsAndRestoresDefaultMessages()
        {
            string session = m_Server.AdminSession();
            string u = Guid.NewGuid().ToString("N").Substring(0, 8), name = "ImpQst" + u;
            long project = Models.Project(m_Server, session, "ImpPrj" + u);
            long id = Models.InsertQst(m_Server, name, project);
            byte[] blob = (byte[])m_Server.Sql($"SELECT MDL_BLOB FROM T_MODELE_MDL WHERE MDL_ID = {id}");
            // withModel holds the model without its actions, while defaultsOnly asks for no model
            // and holds only the default messages.
            byte[] withModel = Export(session, true, false, id), defaultsOnly = Export(session, false, false);
            string subject = (string)m_Server.Sql("SELECT DMSG_SUBJECT FROM T_DEFAULTMESSAGE_DMSG WHERE DMSG_TYPE = 4");
            // Changing the type-4 subject makes any restore of the default messages visible.
            m_Server.Sql("UPDATE T_DEFAULTMESSAGE_DMSG SET DMSG_SUBJECT = 'changed' WHERE DMSG_TYPE = 4");

            // An archive with models meets the licence check (1074 rolls back the default messages it had restored first).
            string licenceError = "ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t";
            Assert.StartsWith(licenceError, Import(session, 1045, withModel));
            Assert.StartsWith(licenceError, Import(session, 1074, withModel));
            // The subject is still changed, so neither refused import left a restored default
            // message behind.
            Assert.Equal("changed", m_Server.Sql("SELECT DMSG_SUBJECT FROM T_DEFAULTMESSAGE_DMSG WHERE DMSG_TYPE = 4"));
            // Without the leading c[2] field, 1074 refuses with 10005 as 1073 does.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1074\t" + session + "\t" + Request(false).Split('\t')[1]));
            // Default messages alone: 1045 finds no model to update, 1074 restores them.
            string prepared = Import(session, 1045, defaultsOnly);
            Assert.StartsWith("OK\t0\t", prepared);
            // With no model in the archive, the reply's XML ends in an empty Models element.
            Assert.EndsWith("?><Models></Models>", prepared);
            Assert.Equal("OK", Import(session, 1074, defaultsOnly));
            // 1074 put back the subject read before the change.
            Assert.Equal(subject, m_Server.Sql("SELECT DMSG_SUBJECT FROM T_DEFAULTMESSAGE_DMSG WHERE DMSG_TYPE = 4"));

            XElement model = Open(withModel, Password).Element("Datas").Element("Models").Element("Model");
            m_Server.WithDB(db =>
            {
                // 1045 after its licence check: the archive's models already in the repository are to be updated.
                var current = SmallModel.GetModelList(db);
                // The archive's model, read with id -1 and IMPORT_GT as default project, is
                // matched against the repository's list; only this model's name may be in common.
                Assert.Equal(new[] { name }, current.Intersect(new[] { Modele.GetSmallFromXml(model, -1, "IMPORT_GT") }).Select(m => m.Name));
                // 1074 after its licence check updates a model selected for update from the archive: its edited file goes back.
                Assert.Equal("OK", m_Server.Send("1035\t" + session + "\t" + id + "\t" + Models.ModelXml(name, name + ".qstx", Models.QstPackage(2))));
                SmallModel found = current.Single(m => m.Name == name);
                Modele updated = Modele.FromXml(model, found.MId, true);
                updated.ProjectId = found.ProjectId;
                for (int i = 0; i < updated.Messages.Count; i++)
                    typeof(GTObject).GetProperty("Id").SetValue(updated.Messages[i], -1L); // its setter is internal
                updated.UpdateDB(db, User.FromEmail(db, "tadmin@example.org"), true);
                return 0;
            });
            Assert.Equal(blob, (byte[])m_Server.Sql($"SELECT MDL_BLOB FROM T_MODELE_MDL WHERE MDL_ID = {id}"));
            Assert.Equal(project, Convert.ToInt64(m_Server.Sql($"SELECT PJT_ID FROM T_MODELE_MDL WHERE MDL_ID = {id}")));
            Assert.Equal(11L, m_Server.Sql($"SELECT COUNT(*) FROM T_MESSAGE_MSG WHERE MDL_ID = {id}"));

            // A model no longer there is inserted again in the project of its name, with its default actions.
            Assert.Equal("OK", m_Server.Send("1031\t" + session + "\t" + id));
            long again = m_Server.WithDB(db =>
            {
                Modele inserted = Modele.FromXml(model, -1, true);
                object prj = typeof(Modele).Assembly.GetType("Soldebex.GT.Project").GetMethod("CreateOrGet")
                    .Invoke(null, new object[] { db, XmlUtils.ReadXmlEltStr(model, "ProjectName", "IMPORT_GT"), "Import" });
                inserted.ProjectId = ((GTObject)prj).Id;
                // InsertDB returns the new MDL_ID, which the checks below query.
                return inserted.InsertDB(db, User.FromEmail(db, "tadmin@example.org"), true);
            });
            // One query checks both the name and the project by joining them with a space.
            Assert.Equal($"{name} {project}", m_Server.Sql($"SELECT MDL_NAME || ' ' || PJT_ID FROM T_MODELE_MDL WHERE MDL_ID = {again}"));
            Assert.Equal(blob, (byte[])m_Server.Sql($"SELECT MDL_BLOB FROM T_MODELE_MDL WHERE MDL_ID = {again}"));
            // The reinserted model gets two action rows, its default actions.
            Assert.Equal(2L, m_Server.Sql($"SELECT COUNT(*) FROM T_ACTION_ACT WHERE MDL_ID = {again}"));
        }
    }
}
