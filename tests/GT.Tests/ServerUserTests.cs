extern alias Automation;
using System;
using System.Linq;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The server's user, group and rights jobs over TCP (1060-1067, 1121, 1141); the licence-gated
    /// ones answer the licence error, then their logic runs through the classes they call after the check.</summary>
    [Collection("server")]
    public class ServerUserTests
    {
        readonly ServerFixture m_Server;
        public ServerUserTests(ServerFixture server) { m_Server = server; }

        static readonly string LicenceError = "ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t";

        static string GroupXml(long id, string name, Rights rights)
            => new XElement("Group", new XAttribute("GId", id), new XAttribute("Rights", rights), new XElement("Name", name)).ToString();

        static string Groups(string toDelete, string toAddOrUpdate)
            => $"<Groups><ToDelete>{toDelete}</ToDelete><ToAddOrUpdate>{toAddOrUpdate}</ToAddOrUpdate></Groups>";

        /// <summary>1067 after its licence check: the groups to delete, then those to add or update.</summary>
        void EditGroups(string xml) => m_Server.WithDB(db =>
        {
            XElement root = XElement.Parse(xml);
            Group.InsertDeleteUpdateGroups(db, Group.LoadFromXml(root.Element("ToDelete"), true), Group.LoadFromXml(root.Element("ToAddOrUpdate"), false));
            return 0;
        });

        [Fact]
        public void GroupEditsAnswerLicenceErrorThenRunThroughGroupCode()
        {
            string add = Groups("", GroupXml(0, "d1.Auditeurs", new RightsViewOnly()));
            Assert.StartsWith(LicenceError, m_Server.Send($"1067\t{m_Server.AdminSession()}\t{add}"));
            Assert.Equal(0L, m_Server.Sql("SELECT COUNT(*) FROM t_group_grp WHERE grp_name = 'd1.Auditeurs'"));

            EditGroups(add);
            long id = Convert.ToInt64(m_Server.Sql("SELECT grp_id FROM t_group_grp WHERE grp_name = 'd1.Auditeurs'"));
            // The update renames the group and stores its rights and privilege.
            var manager = new RightsDefaultGestionnaire();
            EditGroups(Groups("", GroupXml(id, "d1.Reviewers", manager)));
            Assert.Equal("d1.Reviewers", m_Server.Sql($"SELECT grp_name FROM t_group_grp WHERE grp_id = {id}"));
            Assert.Equal(manager.ToString(), m_Server.Sql($"SELECT grp_rights FROM t_group_grp WHERE grp_id = {id}"));
            Assert.Equal((int)UserPrivilege.MANAGER, Convert.ToInt32(m_Server.Sql($"SELECT grp_privilege FROM t_group_grp WHERE grp_id = {id}")));

            // A default group stays when asked to go; the new one goes.
            long gestionnaire = Convert.ToInt64(m_Server.Sql($"SELECT grp_id FROM t_group_grp WHERE grp_name = '{Soldebex.GT.Group.DEF_GESTIONNAIRE}'"));
            EditGroups(Groups(GroupXml(gestionnaire, "", manager) + GroupXml(id, "", manager), ""));
            Assert.Equal(1L, m_Server.Sql($"SELECT COUNT(*) FROM t_group_grp WHERE grp_id IN ({gestionnaire}, {id})"));
        }

        /// <summary>A user as 1062 and 1064 read it, with the manager group's rights on the model d1.UserModel.</summary>
        static string UserXml(long id, string login, string mail, string cyphered, string iv, UserPrivilege privilege = UserPrivilege.MANAGER)
            => new XElement("User", new XElement("UId", id), new XElement("Login", login), new XElement("CypheredPwd", cyphered),
                new XElement("CypheredInit", iv), new XElement("MustChangePwd", 1), new XElement("Privilege", (int)privilege),
                new XElement("EMail", mail), new XElement("Firstname", "Created"), new XElement("Lastname", "User"),
                new XElement("UserRights", new XElement("Right", new XAttribute("Model", "d1.UserModel"), new XAttribute("Group", Soldebex.GT.Group.DEF_GESTIONNAIRE))))
                .ToString(SaveOptions.DisableFormatting);

        [Fact]
        public void UserEditsAnswerLicenceErrorThenRunThroughUserCode()
        {
            const string login = "d1.created", mail = "d1.created@example.org", edited = "d1.edited@example.org", pwd = "Created#Pwd1";
            string admin = m_Server.AdminSession(), taken = ServerFixture.Login + "@example.org";
            long model = Models.InsertQst(m_Server, "d1.UserModel");
            string rights = $"SELECT COUNT(*) FROM t_l_mgu l JOIN t_user_usr u ON u.usr_id = l.usr_id WHERE usr_login = '{login}' AND mdl_id = {model}";

            // 1062: a login already taken is refused before the licence check, a new one gets the licence error.
            string[] tcp = m_Server.Cyphered(pwd).Split('\t');
            Assert.StartsWith("ERR\t" + new EGtCalDataDuplicateName(GTDBConsts.GTTable.User, "").ErrCode() + "\t",
                m_Server.Send($"1062\t{admin}\t{tcp[2]}\t{UserXml(0, ServerFixture.Login, mail, tcp[0], tcp[1])}"));
            Assert.StartsWith(LicenceError, m_Server.Send($"1062\t{admin}\t{tcp[2]}\t{UserXml(0, login, mail, tcp[0], tcp[1])}"));
            Assert.Equal(0L, m_Server.Sql($"SELECT COUNT(*) FROM t_user_usr WHERE usr_login = '{login}'"));

            // After it: the user with its password and rights, who then logs on and must change the password.
            byte[] secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            Automation::Soldebex.Automation.Command.cypher(pwd, secret, out string cyphered, out string iv);
            long id = m_Server.WithDB(db =>
            {
                User user = User.LoadFromXml(XElement.Parse(UserXml(0, login, mail, cyphered, iv)), secret);
                return user.InsertDB(db, null, out _, false);
            });
            Assert.Equal(1L, m_Server.Sql(rights));
            string[] logon = m_Server.Logon(100, login, pwd).Split('\t');
            Assert.Equal("1", logon[4]);

            // 1065 replaces the rights before its licence check: the error rolls them back.
            Assert.StartsWith(LicenceError, m_Server.Send($"1065\t{admin}\t{id}\t<Rights><Model MId=\"{model}\"/></Rights>"));
            Assert.Equal(1L, m_Server.Sql(rights));

            // 1064: another user's address is refused before the check; after it, the update (down to replier: rights dropped).
            Assert.StartsWith("ERR\t" + new EGtCalDataDuplicateEmail(GTDBConsts.GTTable.User, "").ErrCode() + "\t",
                m_Server.Send($"1064\t{admin}\t{tcp[2]}\t{id}\t{UserXml(id, login, taken, "", "")}"));
            Assert.StartsWith(LicenceError, m_Server.Send($"1064\t{admin}\t{tcp[2]}\t{id}\t{UserXml(id, login, edited, "", "")}"));
            m_Server.WithDB(db =>
            {
                User user = User.LoadFromXml(XElement.Parse(UserXml(id, login, edited, "", "", UserPrivilege.REPLIER)), secret);
                user.CheckDuplicateLoginForUpdate(db);
                user.CheckDuplicateEmailForUpdate(db);
                user.UpdateDB(db, null, out _);
                return 0;
            });
            Assert.Equal(edited, m_Server.Sql($"SELECT usr_email FROM t_user_usr WHERE usr_id = {id}"));
            Assert.Equal(0L, m_Server.Sql(rights));

            // 1063: neither the administrator himself nor a user still logged on; once logged out, deleted.
            object adminId = m_Server.Sql($"SELECT usr_id FROM t_user_usr WHERE usr_login = '{ServerFixture.Login}'");
            Assert.StartsWith("ERR\t3008\t", m_Server.Send($"1063\t{admin}\t{adminId}")); // EGtCalDataCannotDeleteCurrentUser
            Assert.StartsWith("ERR\t3030\t", m_Server.Send($"1063\t{admin}\t{id}")); // EGtCalDataSessionExist
            Assert.Equal("OK", m_Server.Send("1\t" + logon[1]));
            Assert.Equal("OK", m_Server.Send($"1063\t{admin}\t{id}"));
            Assert.Equal(0L, m_Server.Sql($"SELECT COUNT(*) FROM t_user_usr WHERE usr_id = {id}"));
        }

        /// <summary>1061 and 1066 list the models when one of them has no project.</summary>
        [Fact]
        public void RightsAndGroupsListModelsWithAndWithoutProject()
        {
            long project = Models.Project(m_Server, "d1.Project");
            string inProject = Models.InsertQst(m_Server, "d1.InProject", project).ToString(), alone = Models.InsertQst(m_Server, "d1.NoProject").ToString();
            long user = m_Server.NewUser("d1.rights", UserPrivilege.MANAGER);
            m_Server.Sql($"INSERT INTO t_l_mgu (usr_id, mdl_id, grp_id) SELECT {user}, mdl_id, grp_id FROM t_modele_mdl, t_group_grp " +
                $"WHERE mdl_id IN ({inProject}, {alone}) AND grp_name = '{Soldebex.GT.Group.DEF_GESTIONNAIRE}'");
            string admin = m_Server.AdminSession();

            XElement groups = XElement.Parse(m_Server.Send("1066\t" + admin).Substring(3));
            string ProjectOf(XElement root, string id) => root.Element("Models").Elements().Single(m => m.Attribute("MId").Value == id).Attribute("ProjectName").Value;
            Assert.Equal("d1.Project", ProjectOf(groups, inProject));
            Assert.Equal("", ProjectOf(groups, alone));
            Assert.Contains(groups.Element("Groups").Elements(), g => g.Element("Name").Value == Soldebex.GT.Group.DEF_GESTIONNAIRE);

            Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1061\t{admin}\td1.rights")); // EGtInvalidParams: an id is expected
            XElement rights = XElement.Parse(m_Server.Send($"1061\t{admin}\t{user}").Substring(3));
            Assert.Equal("", ProjectOf(rights, alone));
            Assert.Equal(new[] { inProject, alone }.OrderBy(long.Parse), rights.Element("UserRights").Elements().Select(m => m.Attribute("MId").Value));
        }

        [Fact]
        public void EntityMembershipOfSentQuestionnaires()
        {
            var campaign = Campaigns.Launch(m_Server, m_Server.AdminSession(), "D1Entity", DateTime.Today);
            string ann = Models.People[0][0], bob = Models.People[1][0], eve = Models.People[2][0];
            // A user of Ann's address (a replier of every campaign sent to her): removed at the end, as other tests launch to her too.
            long annId = m_Server.NewUser("d1.ann", UserPrivilege.REPLIER, ann);
            try
            {
                string Qst(string mail) => m_Server.Sql($"SELECT qsnt_id FROM t_qst_envoye_qsnt WHERE csnt_id = {campaign.CampaignId} AND qsnt_email = '{mail}'").ToString();
                string session = m_Server.Logon(100, "d1.ann", ServerFixture.Password).Split('\t')[1];

                // 1121: Ann is in the entity of Bob's questionnaire (North), not of Eve's (South).
                Assert.Equal($"OK\t1\t1\t{campaign.ModelId}\t{campaign.Date}", m_Server.Send($"1121\t{session}\t{Qst(bob)}"));
                Assert.Equal($"OK\t0\t0\t{campaign.ModelId}\t{campaign.Date}", m_Server.Send($"1121\t{session}\t{Qst(eve)}"));
                Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1121\t{session}\t-1")); // EGtInvalidParams: no such questionnaire

                // 1141: the users of the entity, Ann by her login, Bob (no user) by his address.
                string[] list = m_Server.Send($"1141\t{session}\t{Qst(bob)}").Split('\t');
                Assert.Equal("2", list[1]);
                Assert.Equal(new[] { bob, "d1.ann" }, XElement.Parse(list[2]).Elements("Item").Select(i => i.Element("Login").Value).OrderBy(l => l));
                Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1141\t{session}\t{Qst(bob)}\t1")); // EGtInvalidParams: one field expected
            }
            finally
            {
                m_Server.WithDB(db => { Session.DeleteUserSessions(db, annId, 100); User.DeleteMGUDB(db, annId); User.DeleteDB(db, annId); return 0; });
            }
        }
    }
}
