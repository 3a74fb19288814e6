using System;
using System.Globalization;
using System.Threading;
using netDumbster.smtp;
using Xunit;

namespace GT.Tests
{
    /// <summary>
    /// Actions over TCP as the GT client drives them: 1033 inserts an action (its config as the
    /// Action element of the XML field), 1026 runs it (the server answers ACK and the status id, runs
    /// it in the background, 1053 tells the status), 1056 commits a prepared (preview) run.
    /// </summary>
    static class Campaigns
    {
        /// <summary>What <see cref="Launch"/> made: the model, its launch action, the run's status id, the
        /// statement date, the recipients' table and the campaign row's id.</summary>
        public class Campaign
        {
            public long ModelId, ActionId, AcsId, CampaignId;
            public DateTime StatementDate;
            public string Table;
            /// <summary>The statement date as the run parameters and the campaign row hold it.</summary>
            public string Date => StatementDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The launch mail: its subject names the recipient's entity, its body the recipient.</summary>
        public static readonly string LaunchMessage = Message(0, $"Survey [[{Models.Entity}]]", $"Hello [[{Models.Name}]]");

        /// <summary>
        /// A campaign of a new questionnaire model <paramref name="AName"/> (package version <paramref name="AVersion"/>)
        /// to <see cref="Models.People"/> (two entities, client table <paramref name="AName"/>_rcp): a type-0 launch
        /// action inserted by 1033, run by 1026 as a preview (prepared) and committed by 1056; each recipient gets
        /// one sent questionnaire and one mail with the personalised package. <paramref name="AType"/> 7 launches a
        /// restitution the same way.
        /// </summary>
        public static Campaign Launch(ServerFixture AServer, string ASession, string AName, DateTime AStatementDate, int AVersion = 1, int AType = 0)
        {
            var c = new Campaign { StatementDate = AStatementDate.Date, Table = AName.ToLowerInvariant() + "_rcp" };
            c.ModelId = Models.InsertQst(AServer, AName, -1, AVersion);
            c.ActionId = InsertAction(AServer, ASession, AType, AName, c.ModelId, LaunchAction(AServer, c.Table));
            string[] prepared = Run(AServer, ASession, c.ActionId, $"<Root><DateArrete>{c.Date}</DateArrete><Preview>1</Preview>{LaunchMessage}</Root>");
            Assert.Equal("4", prepared[1]);
            c.AcsId = long.Parse(prepared[0]);
            Assert.Equal("2", Commit(AServer, ASession, c.AcsId, LaunchMessage)[1]);
            c.CampaignId = Convert.ToInt64(AServer.Sql($"SELECT csnt_id FROM t_campagne_lance_csnt WHERE act_id = {c.ActionId}"));
            return c;
        }

        /// <summary>A launch action's config: the recipients' table (made here) as address book and rule table, no compartments.</summary>
        public static string LaunchAction(ServerFixture AServer, string ATable)
            => "<Action>" + Models.Recipients(AServer, ATable) + "<Compartments/></Action>";

        /// <summary>1033: the new action's id; the server's own refusal fails the test with its answer.</summary>
        public static long InsertAction(ServerFixture AServer, string ASession, int AType, string AName, long AModelId, string AActionXml)
        {
            string reply = AServer.Send($"1033\t{ASession}\t{AType}\t{AName}\t\t{AModelId}\t0\t1\t<Root>{AActionXml}</Root>");
            Assert.StartsWith("OK\t", reply);
            return long.Parse(reply.Split('\t')[1]);
        }

        /// <summary>1026 with its run parameters, then 1053 until the run ends: status id, status, error code, warning flag, error text.</summary>
        public static string[] Run(ServerFixture AServer, string ASession, long AActId, string AParams)
            => WaitEnd(AServer, ASession, AServer.Send($"1026\t{ASession}\t{AActId}\t{AParams}"), "0");

        /// <summary>1056 of a prepared run with the message to send, then 1053 until it ends (same answer as Run).</summary>
        public static string[] Commit(ServerFixture AServer, string ASession, long AAcsId, string AMessageXml)
            => WaitEnd(AServer, ASession, AServer.Send($"1056\t{ASession}\t{AAcsId}\t{AMessageXml}"), "4");

        /// <summary>1053 until the status is neither in progress nor <paramref name="AStartStatus"/>, the one the run starts from.</summary>
        public static string[] WaitEnd(ServerFixture AServer, string ASession, string AAck, string AStartStatus)
        {
            Assert.StartsWith("ACK\t", AAck);
            string acsId = AAck.Split('\t')[1];
            for (int i = 0; i < 600; i++)
            {
                string[] status = AServer.Send($"1053\t{ASession}\t{acsId}").Split('\t');
                Assert.Equal("OK", status[0]);
                if (status[1] != AStartStatus && status[1] != "1")
                    return new[] { acsId, status[1], status[2], status[3], status.Length > 4 ? status[4] : "" };
                Thread.Sleep(100);
            }
            throw new TimeoutException("Action run " + acsId + " did not end");
        }

        /// <summary>The bytes of a mail's attachment whose file name ends with <paramref name="AExtension"/>
        /// (netDumbster's parts give it as text): its base64 part of the raw mail, decoded.</summary>
        public static byte[] Attachment(SmtpMessage AMail, string AExtension)
        {
            foreach (string part in AMail.Data.Split(new[] { "--" + AMail.Data.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Split('\r', '\n')[0] }, StringSplitOptions.None))
            {
                int body = part.IndexOf("\r\n\r\n");
                if (body > 0 && part.Substring(0, body).Contains(AExtension + "\r\n") && part.Substring(0, body).Contains("attachment"))
                    return Convert.FromBase64String(part.Substring(body).Trim());
            }
            throw new Exception("No attachment *" + AExtension);
        }

        /// <summary>A message element as Message.FromXml reads it.</summary>
        public static string Message(int AType, string ASubject, string ABody)
            => $"<Message Type=\"{AType}\" Name=\"m{AType}\"><Subject>{ASubject}</Subject><BodyText>{ABody}</BodyText></Message>";
    }
}
