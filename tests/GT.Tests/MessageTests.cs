/*
 * Edits the default messages and one Excel model's messages through the server's tab-separated
 * commands, checking replies and T_MESSAGE_MSG rows by SQL. The single test runs in order: it
 * changes the default restitution message (type 6), inserts a model that copies it, and restores
 * the default in a finally block. It then inserts, lists, views, finds, edits and deletes messages
 * of that model. Later steps rely on earlier ones: the model id, the ids a and b, and the model's
 * three messages.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>Default messages (1050, 1047) and a model's messages (1096, 1092, 1094, 1100, 1093, 1095).</summary>
    [Collection("server")]
    public class MessageTests
    {
        readonly ServerFixture m_Server;
        public MessageTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// Builds the root/Message XML that 1096 and 1093 read; the type defaults to 6, the
        /// restitution type, and the body is derived from the name.
        /// </summary>
        static string MessageXml(string name, string subject, int type = 6)
            => new XElement("root", new XElement("Message", new XAttribute("Type", type), new XAttribute("Name", name),
                new XElement("Subject", subject), new XElement("BodyText", "Body of " + name), new XElement("Auto", new XAttribute("To", 0), new XAttribute("CC", 0), new XAttribute("BCC", 0)))).ToString();

        [Fact]
        public void DefaultMessagesAndAModelsMessagesAreEditedOverTcp()
        {
            // UTC ticks make the tag, hence the subject and model name, unique across runs on the
            // shared database.
            string admin = m_Server.AdminSession(), tag = DateTime.UtcNow.Ticks.ToString();

            // 1050 lists one default message a type; 1047 edits them (the restitution one here, restored after).
            string[] defaults = m_Server.Send("1050\t" + admin).Split('\t');
            Assert.Equal("OK", defaults[0]);
            var list = XElement.Parse(defaults[1]);
            // One Message element per MessageType value.
            Assert.Equal(Enum.GetValues(typeof(MessageType)).Length, list.Elements("Message").Count());
            // Single fails the test if the list holds no type 6 message or more than one.
            var xls = list.Elements("Message").Single(m => m.Attribute("Type").Value == "6");
            string subject = xls.Element("Subject").Value;
            xls.Element("Subject").Value = "Restitution " + tag;
            string model = "Msgs" + tag;
            // Declared outside try so the steps after the finally can use the model id.
            long mdl;
            try
            {
                Assert.Equal("OK", m_Server.Send("1047\t" + admin + "\t" + new XElement("Messages", xls)));
                Assert.Contains("Restitution " + tag, m_Server.Send("1050\t" + admin));
                // A new Excel model takes its restitution message from the defaults.
                mdl = Models.InsertXls(m_Server, model);
                // The model's restitution subject is the edited default, copied when the model was
                // inserted.
                Assert.Equal("Restitution " + tag, m_Server.Sql("SELECT MSG_SUBJECT FROM T_MESSAGE_MSG WHERE MDL_ID = @V0 AND MSG_TYPE = 6", mdl));
            }
            finally
            {
                // Restores the original subject even when an assertion above failed, so other
                // tests see the defaults unchanged.
                xls.Element("Subject").Value = subject;
                Assert.Equal("OK", m_Server.Send("1047\t" + admin + "\t" + new XElement("Messages", xls)));
            }

            // 1096 inserts, a duplicate name in the model refused.
            string[] first = m_Server.Send($"1096\t{admin}\t{mdl}\t{MessageXml("First", "Subject one")}").Split('\t');
            Assert.Equal("OK", first[0]);
            // Second is of type 0, the launch type; it is the model's only one, which matters for
            // the deletion at the end.
            long a = long.Parse(first[1]), b = long.Parse(m_Server.Send($"1096\t{admin}\t{mdl}\t{MessageXml("Second", "Subject two", 0)}").Split('\t')[1]);
            Assert.StartsWith("ERR\t" + new EGtCalDataDuplicateName(GTDBConsts.GTTable.Message, "First").ErrCode() + "\t",
                m_Server.Send($"1096\t{admin}\t{mdl}\t{MessageXml("First", "Again")}"));
            // Three rows: the restitution message copied from the defaults, First and Second; the
            // refused duplicate added none.
            Assert.Equal(3L, Convert.ToInt64(m_Server.Sql("SELECT COUNT(*) FROM T_MESSAGE_MSG WHERE MDL_ID = @V0", mdl)));

            // 1092 lists them with their model.
            string[] listed = m_Server.Send("1092\t" + admin + "\t0\t100000").Split('\t');
            Assert.Equal("OK", listed[0]);
            // The list spans all models, so only items of this model are kept.
            var ours = XElement.Parse(listed[2]).Elements("Item").Where(i => i.Element("ModelId").Value == mdl.ToString());
            Assert.Equal(new[] { "First", "Restitution", "Second" }, ours.Select(i => i.Element("Name").Value).OrderBy(n => n));

            // 1094 views one with its model, 1100 finds one by model and message names.
            var view = XElement.Parse(m_Server.Send($"1094\t{admin}\t{a}").Split('\t')[1]);
            Assert.Equal("First", view.Element("Message").Attribute("Name").Value);
            Assert.Equal("Subject one", view.Element("Message").Element("Subject").Value);
            Assert.Equal(model, view.Element("Model").Element("Name").Value);
            var byName = XElement.Parse(m_Server.Send($"1100\t{admin}\t{model}\tSecond").Split('\t')[1]);
            Assert.Equal(b.ToString(), byName.Element("Message").Attribute("Id").Value);
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1100\t{admin}\t{model}\tNone"));  // EGtCalDataNotFound

            // 1093 edits one; the other's name is refused.
            Assert.Equal("OK", m_Server.Send($"1093\t{admin}\t{a}\t{MessageXml("First bis", "Subject one bis")}"));
            // Matching on both id and new name shows the name and subject were both changed.
            Assert.Equal("Subject one bis", m_Server.Sql("SELECT MSG_SUBJECT FROM T_MESSAGE_MSG WHERE MSG_ID = @V0 AND MSG_NAME = @V1", a, "First bis"));
            // Renaming First to the existing Second is refused with 3002.
            Assert.StartsWith("ERR\t3002\t", m_Server.Send($"1093\t{admin}\t{a}\t{MessageXml("Second", "Subject")}"));

            // 1095 deletes one of the two restitution messages; the only launch message stays (EGtCalDataCannotDeleteUniqueMessage).
            Assert.Equal("OK", m_Server.Send($"1095\t{admin}\t{a}"));
            // b is the model's only type 0 message, so 3021 refuses it.
            Assert.StartsWith("ERR\t3021\t", m_Server.Send($"1095\t{admin}\t{b}"));
            // The restitution message and Second remain.
            Assert.Equal(2L, Convert.ToInt64(m_Server.Sql("SELECT COUNT(*) FROM T_MESSAGE_MSG WHERE MDL_ID = @V0 AND MSG_ID <> @V1", mdl, a)));
        }
    }
}
