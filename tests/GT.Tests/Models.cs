using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using NPOI.XSSF.UserModel;
using Soldebex.GT;

namespace GT.Tests
{
    /// <summary>
    /// Test data of the model jobs, shared by the tests of models, campaigns and answers: a questionnaire
    /// package as QstX reads it, an .xlsx written with NPOI, models inserted as 1025 does after its licence
    /// check, and a client table of recipients in two entities.
    /// </summary>
    static class Models
    {
        // The server runs QstTools.exe (a questionnaire model's upgrade, a launch's personalisation) from its
        // entry assembly's folder, which the test host has none of: BraroRa's folder has it beside GTUtils.exe.
        static Models() => BraroRaUi.EnsureEntryAssembly();

        /// <summary>Headers of the package's root controls, named as the client table's columns (lower case:
        /// PostgreSQL folds the unquoted names the client database uses, and headers are matched case-sensitively).</summary>
        public const string Entity = "entity", EMail = "email", Name = "name";

        /// <summary>Component indexes, by position in components.xml (answers refer to them): the customizable
        /// controls filled per recipient, then the edits a recipient answers; version 2 adds Line in the pattern "Lines".</summary>
        public const int CompEntity = 0, CompEMail = 1, CompName = 2, CompDateArrete = 3, CompAmount = 4, CompComment = 5, CompLine = 6;

        /// <summary>
        /// A questionnaire package (.qstx): sheet "Main" with the customizable controls entity, email, name and
        /// Date_Arrete (which a launch action requires to be customizable controls), the edits "amount" (a number)
        /// and "comment"; version 2 adds the edit "line" in the pattern "Lines" on B8, so its compartments are the
        /// root's and the pattern's.
        /// </summary>
        public static byte[] QstPackage(int version = 1)
        {
            string comps =
                "<c t=\"o\" h=\"entity\" s=\"0\" r=\"B1\" c=\"1\"/>" +
                "<c t=\"o\" h=\"email\" s=\"0\" r=\"B2\" c=\"1\"/>" +
                "<c t=\"o\" h=\"name\" s=\"0\" r=\"B3\" c=\"1\"/>" +
                "<c t=\"o\" h=\"Date_Arrete\" s=\"0\" r=\"B4\" c=\"1\" format=\"2\"/>" +
                "<c t=\"e\" h=\"amount\" s=\"0\" r=\"B5\" format=\"16\"><constraint type=\"2\" maxlength=\"20\"/></c>" +
                "<c t=\"e\" h=\"comment\" s=\"0\" r=\"B6\"/>";
            var entries = new Dictionary<string, string>
            {
                ["workbook.xml"] = "<workbook><sheets><sheet name=\"Main\"/></sheets></workbook>",
                ["components.xml"] = "<components>" + comps + (version > 1 ? "<c t=\"e\" h=\"line\" s=\"0\" r=\"B8\"/>" : "") + "</components>",
                ["containers.xml"] = version > 1 ? "<containers><patterns><pattern s=\"0\" name=\"Lines\" range=\"B8:B8\"/></patterns></containers>" : "<containers/>",
            };
            using (var zip = new ZipFile())
            using (var ms = new MemoryStream())
            {
                foreach (var e in entries)
                    zip.AddEntry(e.Key, Encoding.UTF8.GetBytes(e.Value));
                zip.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>An .xlsx written with NPOI: sheet "Data" with the header entity, amount and one row.</summary>
        public static byte[] Workbook()
        {
            var wb = new XSSFWorkbook();
            var sheet = wb.CreateSheet("Data");
            var head = sheet.CreateRow(0);
            head.CreateCell(0).SetCellValue(Entity);
            head.CreateCell(1).SetCellValue("amount");
            var row = sheet.CreateRow(1);
            row.CreateCell(0).SetCellValue("North");
            row.CreateCell(1).SetCellValue(12.5);
            using (var ms = new MemoryStream())
            {
                wb.Write(ms, true);
                wb.Close();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The model XML that 1025 (insert), 1035 (edit) and Modele.FromXml read: the type follows the blob's
        /// extension (.qstx questionnaire, .xlsx Excel). Address validation is on, as a restricted licence wants it.
        /// </summary>
        public static string ModelXml(string name, string blobName, byte[] blob, long projectId = -1)
            => new XElement("Model",
                new XElement("Name", name),
                new XElement("BlobName", blobName),
                new XElement("Data", Convert.ToBase64String(blob)),
                new XElement("ProjectId", projectId),
                new XElement("UseAddrValidation", 1),
                new XElement("Description", "model " + name)).ToString();

        /// <summary>Inserts a model from its XML as 1025 does after its licence check (Modele.FromXml,
        /// duplicate name check, InsertDB with the default actions) as the administrator; gives its id.</summary>
        public static long Insert(ServerFixture server, string xml)
            => server.WithDB(db =>
            {
                Modele modele = Modele.FromXml(XElement.Parse(xml), -1L, true);
                modele.CheckDuplicateName(db, modele.Name);
                return modele.InsertDB(db, User.FromEmail(db, "tadmin@example.org"), true);
            });

        public static long InsertQst(ServerFixture server, string name, long projectId = -1, int version = 1)
            => Insert(server, ModelXml(name, name + ".qstx", QstPackage(version), projectId));

        public static long InsertXls(ServerFixture server, string name, long projectId = -1)
            => Insert(server, ModelXml(name, name + ".xlsx", Workbook(), projectId));

        /// <summary>A project inserted through 1116 on the caller's administrator session (a new logon would end it); gives its id.</summary>
        public static long Project(ServerFixture server, string session, string name)
        {
            string reply = server.Send("1116\t" + session + "\t" + new XElement("Project", new XElement("Name", name)));
            if (!reply.StartsWith("OK\t"))
                throw new Exception(reply);
            return long.Parse(reply.Split('\t')[1]);
        }

        /// <summary>The same on a new administrator session: it ends the administrator's earlier sessions.</summary>
        public static long Project(ServerFixture server, string name) => Project(server, server.AdminSession(), name);

        /// <summary>The recipients of <see cref="Recipients"/>: e-mail, entity, name.</summary>
        public static readonly string[][] People =
        {
            new[] { "ann@north.example.org", "North", "Ann" },
            new[] { "bob@north.example.org", "North", "Bob" },
            new[] { "eve@south.example.org", "South", "Eve" },
        };

        /// <summary>
        /// A client table (the instance's client database is its repository) named <paramref name="table"/>
        /// with the columns email (primary key, one line per recipient), entity and name, holding
        /// <see cref="People"/>: two recipients in the entity North, one in South. Gives the launch
        /// configuration's elements for it: the table is both the address book (e-mail axis email) and the
        /// affectation rule table (linked on email, diffusion axis entity).
        /// </summary>
        public static string Recipients(ServerFixture server, string table)
        {
            table = table.ToLowerInvariant();
            server.Sql($"CREATE TABLE {table} (email VARCHAR(100) PRIMARY KEY, entity VARCHAR(50) NOT NULL, name VARCHAR(50))");
            server.WithDB(db =>
            {
                using (var cmd = db.CreateInsertCommand(table, EMail, Entity, Name))
                    foreach (string[] p in People)
                    {
                        for (int i = 0; i < 3; i++)
                            cmd.Parameters[i].Value = p[i];
                        cmd.ExecuteNonQuery();
                    }
                return 0;
            });
            return new XElement("AddressBook", new XElement("TableName", table), new XElement("AxeEMail", EMail)).ToString()
                + new XElement("AffectationRuleTable", new XElement("TableName", table), new XElement("AxeLinkAddrBook", EMail),
                    new XElement("DiffusionAxis", Entity)).ToString();
        }
    }
}
