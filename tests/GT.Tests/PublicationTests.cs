using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GT.Tests
{
    /// <summary>
    /// A campaign's publication jobs over TCP: 1124 / 1127 list by model, 1082 closes and 1151 opens a
    /// questionnaire, 1071 reopens a closed campaign, 1069 deletes a closed publication.
    /// </summary>
    [Collection("server")]
    public class PublicationTests
    {
        readonly ServerFixture m_Server;
        public PublicationTests(ServerFixture server) { m_Server = server; }

        string Sql(string ASql) => Convert.ToString(m_Server.Sql(ASql));

        XElement Publication(int ACommand, string ASession, long AModel)
        {
            string[] reply = m_Server.Send($"{ACommand}\t{ASession}\t0\t0\t{AModel}").Split('\t');
            Assert.Equal(new[] { "OK", "1" }, reply.Take(2));
            return XElement.Parse(reply[2]).Elements("Item").Single();
        }

        /// <summary>The model's default close action (type 4) run for the statement date: the campaign is closed.</summary>
        void Close(string ASession, Campaigns.Campaign ACampaign)
        {
            long close = Convert.ToInt64(m_Server.Sql($"SELECT ACT_ID FROM T_ACTION_ACT WHERE MDL_ID = {ACampaign.ModelId} AND ACT_TYPE = 4"));
            Assert.Equal("2", Campaigns.Run(m_Server, ASession, close, $"<Root><DateArrete>{ACampaign.Date}</DateArrete></Root>")[1]);
            Assert.Equal("1", Sql($"SELECT CSNT_STATUS FROM T_CAMPAGNE_LANCE_CSNT WHERE CSNT_ID = {ACampaign.CampaignId}"));
        }

        [Fact]
        public void PublicationsOfAModelListCloseOpenReopenAndDelete()
        {
            string session = m_Server.AdminSession();
            var c = Campaigns.Launch(m_Server, session, "i_pub_" + Guid.NewGuid().ToString("N").Substring(0, 8), DateTime.UtcNow.AddDays(-3));

            foreach (int command in new[] { 1124, 1127 })
            {
                XElement item = Publication(command, session, c.ModelId);
                Assert.Equal(c.CampaignId, (long)item.Element("Id"));
                // Sent questionnaires are counted by entity (the diffusion axis): North and South.
                Assert.Equal(2, (int)item.Element("NbQstSent"));
                Assert.Equal("0", (string)item.Element("Status"));
            }
            Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1124\t{session}\t0"));

            // A questionnaire closed then opened again; each refused a second time (EGtCalDataQstAlreadyClosed 3020, EGtCalDataQstAlreadyOpen 3037).
            // With the flag 1 its answers are refused (AnswerRefused.QstClosed, 2) then accepted again (0).
            long qId = Convert.ToInt64(m_Server.Sql($"SELECT MIN(QSNT_ID) FROM T_QST_ENVOYE_QSNT WHERE CSNT_ID = {c.CampaignId}"));
            string address = Sql($"SELECT QSNT_EMAIL FROM T_QST_ENVOYE_QSNT WHERE QSNT_ID = {qId}");
            long answer = Answers.Answer(m_Server, qId, address, new Dictionary<string, string> { ["amount"] = "7" });
            Assert.Equal("OK", m_Server.Send($"1082\t{session}\t{qId}\t1"));
            Assert.Equal("1", Sql($"SELECT QSNT_REFUSREPONSE FROM T_QST_ENVOYE_QSNT WHERE QSNT_ID = {qId}"));
            Assert.Equal("2", Sql($"SELECT QANS_REFUSSTATUS FROM T_QST_REPONSE_QANS WHERE QANS_ID = {answer}"));
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM T_QST_ENVOYE_QSNT WHERE CSNT_ID = {c.CampaignId} AND QSNT_REFUSREPONSE <> 0 AND QSNT_ID <> {qId}"));
            Assert.StartsWith("ERR\t3020\t", m_Server.Send($"1082\t{session}\t{qId}\t1"));
            Assert.Equal("OK", m_Server.Send($"1151\t{session}\t{qId}\t1"));
            Assert.Equal("0", Sql($"SELECT QSNT_REFUSREPONSE FROM T_QST_ENVOYE_QSNT WHERE QSNT_ID = {qId}"));
            Assert.Equal("0", Sql($"SELECT QANS_REFUSSTATUS FROM T_QST_REPONSE_QANS WHERE QANS_ID = {answer}"));
            Assert.StartsWith("ERR\t3037\t", m_Server.Send($"1151\t{session}\t{qId}\t1"));

            // An open campaign is neither reopened nor deleted (EGtCalDataCampaignNotClosed, 3012).
            Assert.StartsWith("ERR\t3012\t", m_Server.Send($"1071\t{session}\t{c.ModelId}\t{c.Date}"));
            Assert.StartsWith("ERR\t3012\t", m_Server.Send($"1069\t{session}\t{c.ModelId}\t{c.Date}\t1"));

            Close(session, c);
            Assert.Equal("1", (string)Publication(1124, session, c.ModelId).Element("Status"));
            Assert.Equal("OK", m_Server.Send($"1071\t{session}\t{c.ModelId}\t{c.Date}"));
            Assert.Equal("0", Sql($"SELECT CSNT_STATUS FROM T_CAMPAGNE_LANCE_CSNT WHERE CSNT_ID = {c.CampaignId}"));

            // Deleted with its history: the campaign, its questionnaires and the statement date's action lines are gone.
            Close(session, c);
            Assert.NotEqual("0", Sql($"SELECT COUNT(*) FROM T_ACTIONSTATUS_ACS WHERE MDL_ID = {c.ModelId}"));
            Assert.Equal("OK", m_Server.Send($"1069\t{session}\t{c.ModelId}\t{c.Date}\t1"));
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM T_CAMPAGNE_LANCE_CSNT WHERE MDL_ID = {c.ModelId}"));
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM T_QST_ENVOYE_QSNT WHERE CSNT_ID = {c.CampaignId}"));
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM T_ACTIONSTATUS_ACS WHERE MDL_ID = {c.ModelId}"));
            Assert.Equal(new[] { "OK", "0" }, m_Server.Send($"1124\t{session}\t0\t0\t{c.ModelId}").Split('\t').Take(2));
        }
    }
}
