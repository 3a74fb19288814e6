using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using Soldebex.GT;
using Soldebex.GT.Database;

namespace GT.Tests
{
    /// <summary>
    /// Answers as the questionnaire client sends them and the poller loads them. The client answers the
    /// package it was sent (T_QST_ENVOYE_QSNT.QSNT_BLOB) with its answer files added and posts it (8, or 10
    /// with the repository id and campaign); the poller's StartThread reads the licence, then inserts its
    /// poll row and runs ThreadProc: Load runs those lines. Its per-answer trigger call reads the licence
    /// again and ends the poll after the answer it stored, so post and load one answer at a time. That poll
    /// queues the mails it builds for the answer (acknowledgements), and the next poll sends them first.
    /// </summary>
    static class Answers
    {
        static readonly Type PollingType = typeof(GTEnvironment).Assembly.GetType("Soldebex.GT.Polling.Polling");

        /// <summary>
        /// The sent package of questionnaire QId with answers/##infos##.xml (effective address, comment,
        /// draft flag, the time stamp given or now) and answers/##root##.xml holding the values given by
        /// header (a number typed as one).
        /// </summary>
        public static byte[] Package(ServerFixture AServer, long AQId, string AAddress, IDictionary<string, string> AValues,
            string AComment = "", bool ADraft = false, DateTime? ASentUtc = null)
        {
            var sent = (byte[])AServer.Sql($"SELECT QSNT_BLOB FROM T_QST_ENVOYE_QSNT WHERE QSNT_ID = {AQId}");
            using (var zip = ZipFile.Read(new MemoryStream(sent)))
            {
                List<string> headers;
                using (var components = new MemoryStream())
                {
                    zip["components.xml"].Extract(components);
                    headers = XElement.Parse(Encoding.UTF8.GetString(components.ToArray()).TrimStart('\uFEFF'))
                        .Elements("c").Select(c => (string)c.Attribute("h")).ToList();
                }
                string root = string.Concat(AValues.Select(v =>
                    $"<c i=\"{headers.IndexOf(v.Key)}\"><r><v{(double.TryParse(v.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? " t=\"1\"" : "")}>" +
                    $"{SecurityElement.Escape(v.Value)}</v></r></c>"));
                zip.AddEntry("answers/##infos##.xml", Encoding.UTF8.GetBytes(
                    $"<infos version=\"3.2\" SendMode=\"1\" TimeStampGMT=\"{(ASentUtc ?? DateTime.UtcNow):o}\" Draft=\"{(ADraft ? 1 : 0)}\">" +
                    $"<EffectiveAddress>{SecurityElement.Escape(AAddress)}</EffectiveAddress><Comment>{SecurityElement.Escape(AComment)}</Comment></infos>"));
                zip.AddEntry("answers/##root##.xml", Encoding.UTF8.GetBytes("<answers>" + root + "</answers>"));
                var result = new MemoryStream();
                zip.Save(result);
                return result.ToArray();
            }
        }

        /// <summary>
        /// Posts a package as the client does: 8 with its data, 10 with the repository id and campaign of
        /// the package's gtserverinfo.xml too (ARepoId replaces the repository id when given).
        /// </summary>
        public static string Post(ServerFixture AServer, byte[] APackage, int ACommand = 8, string ARepoId = null)
        {
            var qst = new Soldebex.GT.QstX.Questionnaire();
            if (!qst.LoadFromBytes(APackage, Soldebex.GT.QstX.AnswerMode.None, out string err))
                throw new Exception(err);
            var request = new XElement("Answer",
                new XElement("RepoID", ARepoId ?? qst.QstSentInfo.RepoName),
                new XElement("CId", qst.QstSentInfo.CId),
                new XElement("AnswerFile", "answer.xdat"),
                new XElement("Data", Convert.ToBase64String(APackage)));
            return AServer.Send(ACommand + "\t" + request);
        }

        /// <summary>One poll as StartThread runs it after its licence read: its poll row, then ThreadProc on this thread.</summary>
        public static long Load(ServerFixture AServer)
        {
            object poll = Activator.CreateInstance(PollingType, new object[] { null });
            long pollId = AServer.Row(GTDBConsts.GTTable.Poller, GTDBConsts.GTSequence.Poller, "POL_ID",
                ("POL_START", DateTime.UtcNow), ("POL_STATUS", 4)); // PollerStatus.Running
            PollingType.GetField("m_PollId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(poll, pollId);
            PollingType.GetMethod("ThreadProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(poll, null);
            return pollId;
        }

        /// <summary>The questionnaires sent by a campaign, by address.</summary>
        public static Dictionary<string, long> Sent(ServerFixture AServer, long ACampaignId)
            => Models.People.ToDictionary(p => p[0], p => Convert.ToInt64(AServer.Sql(
                $"SELECT qsnt_id FROM t_qst_envoye_qsnt WHERE csnt_id = {ACampaignId} AND qsnt_email = @V0", p[0])));

        /// <summary>An answer to questionnaire QId posted through 8 and loaded by one poll: its QANS_ID.</summary>
        public static long Answer(ServerFixture AServer, long AQId, string AAddress, IDictionary<string, string> AValues,
            string AComment = "", bool ADraft = false, DateTime? ASentUtc = null)
        {
            string reply = Post(AServer, Package(AServer, AQId, AAddress, AValues, AComment, ADraft, ASentUtc));
            if (reply != "OK")
                throw new Exception("8 answered " + reply);
            Load(AServer);
            return Convert.ToInt64(AServer.Sql($"SELECT MAX(QANS_ID) FROM T_QST_REPONSE_QANS WHERE QSNT_ID = {AQId}"));
        }
    }
}
