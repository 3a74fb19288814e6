using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Ionic.Zip;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>Issue 16 job 1: the questionnaire client's commands (no session: post, sync, last answer date, address mail; 1129 with one).</summary>
    [Collection("server")]
    public class AnswerClientTests
    {
        // EGtInvalidParams and EGtInvalidRepoGUID (internal to SoldebexGT).
        const string InvalidParams = "ERR\t10005\t", InvalidRepo = "ERR\t10011\t";

        static string Unique(string APrefix) => APrefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        readonly ServerFixture m_Server;
        public AnswerClientTests(ServerFixture server) { m_Server = server; }

        /// <summary>12: the client's Answer.checkmail file (sentinel, version 2, date, language, RC4 address) is mailed back to its address.</summary>
        [Fact]
        public void ValidationAddressMailGoesToTheFilesAddress()
        {
            var file = new MemoryStream();
            using (var w = new BinaryWriter(file))
            {
                byte[] to = RC4.CryptStringBytes("check@client.example.org");
                w.Write(1080863906273951744L);
                w.Write(2);
                w.Write(DateTime.UtcNow.Ticks);
                w.Write(1);
                w.Write(to.Length);
                w.Write(to);
            }
            string Request(string ARepo) => $"12\t<Check><RepoID>{ARepo}</RepoID><CId>1</CId><Data>{Convert.ToBase64String(file.ToArray())}</Data></Check>";

            m_Server.Smtp.ClearReceivedEmail();
            Assert.StartsWith(InvalidRepo, m_Server.Send(Request("other-repository")));
            // The refused request has given the repository its GUID if it had none.
            Assert.Equal("OK", m_Server.Send(Request((string)m_Server.Sql("SELECT VER_REPO_GUID FROM T_VERSION_VER"))));
            for (int i = 0; i < 100 && m_Server.Smtp.ReceivedEmailCount == 0; i++) Thread.Sleep(50);
            var mail = m_Server.Smtp.ReceivedEmail.Single();
            Assert.Equal("check@client.example.org", mail.ToAddresses.Single().Address);
            Assert.Equal("Gathering Tools: settings test", mail.Subject);
            Assert.Contains("Answer.checkmail", mail.Data);
        }

        /// <summary>1129: the picture goes to the session's user only.</summary>
        [Fact]
        public void UploadPictureSetsTheSessionUsersPhoto()
        {
            string login = "pic" + Guid.NewGuid().ToString("N").Substring(0, 8);
            m_Server.NewUser(login, UserPrivilege.ADMIN);
            string session = m_Server.Logon(100, login, ServerFixture.Password).Split('\t')[1];
            byte[] photo = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

            Assert.Equal("OK", m_Server.Send($"1129\t{session}\t{Convert.ToBase64String(photo)}"));
            Assert.Equal(photo, (byte[])m_Server.Sql($"SELECT USR_PHOTO FROM T_USER_USR WHERE USR_LOGIN = '{login}'"));
        }
    }
}
