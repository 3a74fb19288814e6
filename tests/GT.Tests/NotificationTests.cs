/*
 * Drives the running server over its tab-separated command protocol to check a user's
 * notifications and the restitutions sent to questionnaire recipients, and compares each reply
 * with rows read straight from the database through the shared server fixture. The first test
 * inserts four notifications split between two users, then lists, marks and deletes them from each
 * user's session to show that every command acts only on rows the session user owns. The second
 * launches a campaign, lists what was sent for its model and statement date, previews one sent
 * package, and marks it read.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>A user's notifications (1108, 1110, 1109, 1152) and sent restitutions (1132, 1133, 1134).</summary>
    [Collection("server")]
    public class NotificationTests
    {
        /// <summary>
        /// The fixture is shared across the "server" collection, so these tests run one after
        /// another against the same server and database rather than in parallel.
        /// </summary>
        readonly ServerFixture m_Server;
        public NotificationTests(ServerFixture server) { m_Server = server; }

        [Fact]
        public void NotificationsAreListedMarkedAndDeletedByTheirOwnerOnly()
        {
            // The tick count makes the login new on every run, so NewUser never meets an existing
            // account.
            string other = "tntf" + DateTime.UtcNow.Ticks;
            // The fixture's own login is looked up to get its id, because the notifications are
            // inserted directly and need user ids, not sessions.
            long adminId = Convert.ToInt64(m_Server.Sql("SELECT USR_ID FROM T_USER_USR WHERE USR_LOGIN = @V0", ServerFixture.Login));
            // The first id given to each Notification is the user it belongs to; the other user's
            // listing returns only ids[2] and ids[3], which bears this out.
            long otherId = m_Server.NewUser(other, UserPrivilege.MANAGER);
            // Rows as a closed campaign or a posted answer leaves them (Notification.InsertDB).
            long[] ids = m_Server.WithDB(db => new[] {
                new Notification(NotificationType.NEW_ANSWER, adminId, otherId, 0, 0).InsertDB(db),
                new Notification(NotificationType.CLOSED_PUBLICATION, adminId, otherId, 0, 0).InsertDB(db),
                new Notification(NotificationType.NEW_ANSWER, otherId, adminId, 0, 0).InsertDB(db),
                new Notification(NotificationType.NEW_DRAFT, otherId, adminId, 0, 0).InsertDB(db) });
            // Logon answers with tab-separated fields and the session token in the second one;
            // AdminSession gives a session for the fixture's login.
            string admin = m_Server.AdminSession(), session = m_Server.Logon(100, other, ServerFixture.Password).Split('\t')[1];
            // Reads the read flag straight from the table, so each mark can be checked without
            // another command round trip.
            bool Read(long id) => Convert.ToBoolean(m_Server.Sql("SELECT NTF_READ FROM T_NOTIFICATION_NTF WHERE NTF_ID = @V0", id));

            // The command needs both trailing fields after the session; the refusal below shows
            // that one field alone gives EGtInvalidParams.
            string[] list = m_Server.Send("1108\t" + session + "\t0\t10").Split('\t');
            Assert.Equal("OK", list[0]);
            // The count is 2 and not 4: the two rows that belong to the fixture's login are not
            // counted for the other user.
            Assert.Equal("2", list[1]);
            // Ids are sorted before comparing, so the test does not depend on the order the server
            // lists them in.
            var listed = XDocument.Parse(list[2]).Root.Elements("Item").Select(i => Convert.ToInt64(i.Element("Id").Value)).OrderBy(i => i);
            Assert.Equal(new[] { ids[2], ids[3] }, listed);
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("1108\t" + session + "\t0"));  // EGtInvalidParams: one field of two

            // 1110 marks one of the user's own; another's id changes nothing.
            Assert.Equal("OK", m_Server.Send("1110\t" + admin + "\t" + ids[0]));
            // ids[2] belongs to the other user: the server still answers OK, but the three reads
            // below show that only ids[0] changed.
            Assert.Equal("OK", m_Server.Send("1110\t" + admin + "\t" + ids[2]));
            Assert.True(Read(ids[0]));
            Assert.False(Read(ids[1]));
            Assert.False(Read(ids[2]));
            // 1109 marks all of the session user's.
            Assert.Equal("OK", m_Server.Send("1109\t" + session));
            Assert.True(Read(ids[2]) && Read(ids[3]));
            // ids[1] belongs to the fixture's login and stays unread, which shows mark-all does
            // not cross users.
            Assert.False(Read(ids[1]));

            // 1152: another's is refused (EGtCommandInsufficientRights), an unknown one not found (EGtCalDataNotFound), an own one deleted.
            Assert.StartsWith("ERR\t10008\t", m_Server.Send("1152\t" + admin + "\t" + ids[2]));
            // Adding 1000 to the highest inserted id gives an id expected to have no row.
            Assert.StartsWith("ERR\t3001\t", m_Server.Send("1152\t" + admin + "\t" + (ids[3] + 1000)));
            Assert.Equal("OK", m_Server.Send("1152\t" + admin + "\t" + ids[1]));
            // The fixture's Sql yields DBNull.Value when the query finds no row, so this checks
            // the deleted row is gone.
            Assert.Equal(DBNull.Value, m_Server.Sql("SELECT NTF_ID FROM T_NOTIFICATION_NTF WHERE NTF_ID = @V0", ids[1]));
            // The refused delete of another user's notification left its row in place.
            Assert.Equal(ids[2], Convert.ToInt64(m_Server.Sql("SELECT NTF_ID FROM T_NOTIFICATION_NTF WHERE NTF_ID = @V0", ids[2])));
        }

        [Fact]
        public void SentRestitutionsAreListedViewedAndMarkedRead()
        {
            // The tick suffix makes the campaign name unique, so the name field of the 1132 reply
            // can be matched exactly.
            string admin = m_Server.AdminSession(), name = "SentRest" + DateTime.UtcNow.Ticks;
            // A restitution launched by a type-7 action to the three recipients.
            var c = Campaigns.Launch(m_Server, admin, name, new DateTime(2026, 2, 28), AType: 7);
            // The model id and the statement date the campaign was launched with are the key 1132
            // lists by.
            long model = c.ModelId;
            string[] list = m_Server.Send($"1132\t{admin}\t{model}\t2026-02-28").Split('\t');
            // Reply fields are OK, the number of sent items, the campaign name, then the item XML.
            Assert.Equal(new[] { "OK", "3", name }, list.Take(3));
            // The byte order mark at the start of the XML field is stripped before parsing; items
            // are keyed by e-mail so one recipient can be picked out later.
            var items = XElement.Parse(list[3].TrimStart('\uFEFF')).Elements("Item").ToDictionary(i => i.Element("EMail").Value, i => long.Parse(i.Element("Id").Value));
            // Each person's first field is the address, so every recipient appears exactly once.
            Assert.Equal(Models.People.Select(p => p[0]).OrderBy(m => m), items.Keys.OrderBy(m => m));
            Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1132\t{admin}\t{model}"));  // EGtInvalidParams: no statement date
            // Another statement date of the same model matches nothing and gives a count of 0.
            Assert.Equal(new[] { "OK", "0" }, m_Server.Send($"1132\t{admin}\t{model}\t2026-01-31").Split('\t').Take(2));
            // A user whose address is part of Ann's is not made a replier of her model, nor listed what was sent to her.
            string login = "nn" + DateTime.UtcNow.Ticks;
            // The new user's address is a tail of a recipient's address, to check matching is not
            // done on part of an address.
            long user = m_Server.NewUser(login, UserPrivilege.REPLIER, "nn@north.example.org");
            // No model-user link was created for the new replier.
            Assert.Equal(0L, m_Server.Sql("SELECT COUNT(*) FROM T_L_MGU WHERE USR_ID = @V0", user));
            string replier = m_Server.Logon(100, login, ServerFixture.Password).Split('\t')[1];
            // The replier's session lists nothing for the model, even with the right statement
            // date.
            Assert.Equal(new[] { "OK", "0" }, m_Server.Send($"1132\t{replier}\t{model}\t2026-02-28").Split('\t').Take(2));

            // 1133 gives the sent package as a preview.
            long ann = items[Models.People[0][0]];
            // The second field of the 1133 reply is the preview XML.
            string[] viewed = m_Server.Send($"1133\t{admin}\t{ann}").Split('\t');
            var view = XElement.Parse(viewed[1].TrimStart('\uFEFF'));
            // BlobName carries the attachment file name stored with the sent questionnaire.
            Assert.Equal(m_Server.Sql("SELECT QSNT_ATTACHFILENAME FROM T_QST_ENVOYE_QSNT WHERE QSNT_ID = @V0", ann), view.Element("BlobName").Value);
            // Data is a base64 zip; the preview must hold both preview.xml and components.xml.
            using (var zip = Ionic.Zip.ZipFile.Read(new MemoryStream(Convert.FromBase64String(view.Element("Data").Value))))
                Assert.True(zip.ContainsEntry("preview.xml") && zip.ContainsEntry("components.xml"));
            // An id past the largest listed one is reported as not found.
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1133\t{admin}\t{items.Values.Max() + 1000}"));  // EGtCalDataNotFound

            // 1134 marks one read, with the time it was seen.
            Assert.Equal("OK", m_Server.Send($"1134\t{admin}\t{ann}"));
            // The list is read again after the mark and turned into a map from id to Read flag.
            var read = XElement.Parse(m_Server.Send($"1132\t{admin}\t{model}\t2026-02-28").Split('\t')[3]).Elements("Item")
                .ToDictionary(i => long.Parse(i.Element("Id").Value), i => i.Element("Read").Value);
            // Both sides are sorted, so only the flag counts are compared; with three items they
            // must be one "1" and two "0", the "1" being the marked item.
            Assert.Equal(items.Values.Select(id => id == ann ? "1" : "0").OrderBy(r => r), items.Values.Select(id => read[id]).OrderBy(r => r));
            // Marking read also stores the time it was seen.
            Assert.NotEqual(DBNull.Value, m_Server.Sql("SELECT QSNT_DATESEEN FROM T_QST_ENVOYE_QSNT WHERE QSNT_ID = @V0", ann));
        }
    }
}
