/*
 * Checks the automation library's commands against the test server, with the library referenced
 * under its own alias. Every command connects through one ConnectionInfo, which targets the
 * fixture's port on loopback with the fixture's login. Entry points that log on must fail with the
 * licence error code. Commands that need no licence must answer with the instance's data,
 * including the two models inserted straight into the database. Session commands then run with a
 * session from logon 100.
 */
extern alias Automation;

using System;
using System.Linq;
using Soldebex.GT;
using Xunit;
using A = Automation::Soldebex.Automation;

namespace GT.Tests
{
    /// <summary>SoldebexAutomation's entry points against the instance started behind the licence check.</summary>
    [Collection("server")]
    public class AutomationTests
    {
        readonly ServerFixture m_Server;
        readonly A.ConnectionInfo m_Info;

        public AutomationTests(ServerFixture server)
        {
            m_Server = server;
            m_Info = new A.ConnectionInfo("127.0.0.1", server.Port, ServerFixture.Login, ServerFixture.Password);
        }

        [Fact]
        public void EntryPointsThatLogOnAnswerTheLicenceError()
        {
            // Logon 103 checks the automation licence before anything else.
            int licenceError = new EGtNoLicenceInstalled().ErrCode();
            // Every entry point here logs on, so each one is expected to throw ECommandException
            // carrying the licence error code.
            var calls = new Action[]
            {
                () => A.CmdListUser.Execute(m_Info), () => A.CmdListModel.Execute(m_Info),
                () => A.CmdListProject.Execute(m_Info), () => A.CmdListCampaign.Execute(m_Info),
                () => A.CmdEditUser.Execute(m_Info, null), () => A.CmdDoPolling.ExecuteEx(m_Info, false, 0),
                () => A.CmdGetPollingLog.Execute(m_Info, 1),
                () => new A.CmdActionOpenCloseQst().Execute(m_Info, "action", false, 0),
            };
            foreach (var call in calls)
                Assert.Equal(licenceError, Assert.Throws<A.ECommandException>(call).ErrorCode);
        }

        [Fact]
        public void CommandsWithoutLicenceReturnTheInstanceData()
        {
            long[] ids = m_Server.WithDB(db =>
            {
                User admin = User.FromEmail(db, "tadmin@example.org");
                // The models go straight into the database as the admin, so their ids are known
                // without any command: ids[1] belongs to AutoForecast.
                return new[] { "Budget", "Forecast" }.Select(n => new Modele(0, Modele.MODELE_XL) { Name = "Auto" + n }.InsertDB(db, admin, false)).ToArray();
            });

            Assert.False(A.CmdIsPolling.Execute(m_Info));
            // No answers exist under this name, so the last answer date comes back as
            // DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, A.CmdLastAnswerDateForCampaign.Execute(m_Info, "AutoBudget", new DateTime(2026, 1, 31)));
            var getId = new A.CommandGetModelIdFromName { ModelName = "AutoForecast" };
            // These two commands are given an empty session and still answer.
            Assert.Equal(ids[1], getId.GetIdFromResponse(getId.Execute(m_Info, "")));
            var getActions = new A.CommandGetActionsForModelName { ModelName = "AutoBudget" };
            Assert.Empty(getActions.GetListFromResponse(getActions.Execute(m_Info, "")));

            // Session commands, with a session of logon 100.
            string session = m_Server.Logon(100, ServerFixture.Login, ServerFixture.Password).Split('\t')[1];
            // CommandListModel needs the logon 100 session, and its list must include both
            // inserted models.
            var list = new A.CommandListModel();
            var names = list.GetListFromResponse(list.Execute(m_Info, session)).Select(m => m.Name).ToList();
            Assert.Contains("AutoBudget", names);
            Assert.Contains("AutoForecast", names);
            // Logout must report NoError for that same session.
            Assert.Equal(A.Status.NoError, new A.CommandLogout().Execute(m_Info, session).Status);
        }
    }
}
