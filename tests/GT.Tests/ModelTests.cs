using System;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>Issue 14 job 7: the models' commands, through the instance as GTServer joins it.</summary>
    [Collection("server")]
    public class ModelTests
    {
        readonly ServerFixture m_Server;
        public ModelTests(ServerFixture server) { m_Server = server; }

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

            long project = Models.Project(m_Server, Unique("Prj"));
            long qstId = Models.InsertQst(m_Server, qst, project);
            long xlsId = Models.InsertXls(m_Server, xls);

            Assert.Equal($"0 {project} {qst}.qstx", m_Server.Sql($"SELECT MDL_TYPE || ' ' || PJT_ID || ' ' || MDL_BLOBNAME FROM T_MODELE_MDL WHERE MDL_ID = {qstId}"));
            Assert.Equal($"1 -1 {xls}.xlsx", m_Server.Sql($"SELECT MDL_TYPE || ' ' || PJT_ID || ' ' || MDL_BLOBNAME FROM T_MODELE_MDL WHERE MDL_ID = {xlsId}"));
            Assert.Contains("<Axis Name=\"amount\" />", (string)m_Server.Sql($"SELECT convert_from(MDL_COMPARTMENTS, 'UTF8') FROM T_MODELE_MDL WHERE MDL_ID = {qstId}"));
            Assert.Equal(true, m_Server.Sql($"SELECT MDL_COMPARTMENTS IS NULL FROM T_MODELE_MDL WHERE MDL_ID = {xlsId}"));
            // The questionnaire gets its follow-up and closing actions and a message of each of its 11 types; the workbook one message.
            Assert.Equal("3,4", m_Server.Sql($"SELECT string_agg(ACT_TYPE::text, ',' ORDER BY ACT_TYPE) FROM T_ACTION_ACT WHERE MDL_ID = {qstId}"));
            Assert.Equal(0L, m_Server.Sql($"SELECT COUNT(*) FROM T_ACTION_ACT WHERE MDL_ID = {xlsId}"));
            Assert.Equal(11L, m_Server.Sql($"SELECT COUNT(DISTINCT MSG_TYPE) FROM T_MESSAGE_MSG WHERE MDL_ID = {qstId}"));
            Assert.Equal(1L, m_Server.Sql($"SELECT COUNT(*) FROM T_MESSAGE_MSG WHERE MDL_ID = {xlsId}"));

            Assert.Throws<EGtCalDataDuplicateName>(() => Models.InsertXls(m_Server, qst));
        }
    }
}
