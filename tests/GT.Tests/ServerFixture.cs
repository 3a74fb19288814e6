extern alias Automation;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Soldebex.GT;
using Soldebex.GT.Database;
using netDumbster.smtp;
using Xunit;

namespace GT.Tests
{
    /// <summary>
    /// The instance GTTEST on a fresh PostgreSQL repository, started the way GTServer's StartUp does
    /// after its licence check (LoadConfig, then Start), with one administrator created through
    /// 001's User code. GTEnvironment is one per process, so every test that needs it shares this.
    /// Its mail sender is an SMTP server (netDumbster) on 127.0.0.1: tests clear Smtp before they look at what was sent.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Instance = "GTTEST", Database = "gt_server", Login = "tadmin", Password = "Secret#Pwd1";
        public readonly int Port = TestInstance.FreePort();
        public readonly DB.DBParams Repo;
        public readonly SimpleSmtpServer Smtp = SimpleSmtpServer.Start(TestInstance.FreePort());

        public ServerFixture()
        {
            Repo = TestInstance.CreateRepository(Database);
            TestInstance.WriteInstance(Instance, Repo, Port, Smtp.Configuration.Port);
            string err = "";
            if (!GTEnvironment.Instance.LoadConfig(Instance, null, true, false, ref err))
                throw new Exception(err);
            WithDB(db => User.InsertDB(db, Login, Password, UserPrivilege.ADMIN, "", "", "tadmin@example.org", false, "T", "Admin",
                GTEnvironment.Instance.Config.PasswordPolicy));
            GTEnvironment.Instance.Start();
        }

        /// <summary>A new user with the fixture's password (e-mail login@example.org unless given), inserted through 001's User code: its id.</summary>
        public long NewUser(string login, UserPrivilege privilege, string email = null)
            => WithDB(db => User.InsertDB(db, login, Password, privilege, "", "", email ?? login + "@example.org", false, "T", login,
                GTEnvironment.Instance.Config.PasswordPolicy));

        /// <summary>A logon-100 session of the administrator.</summary>
        public string AdminSession() => Logon(100, Login, Password).Split('\t')[1];

        /// <summary>One SQL statement on the repository, as the test's own setup or check.</summary>
        public object Sql(string sql) => TestInstance.Scalar(Database, sql);

        /// <summary>One SQL statement on the repository with its values as parameters @V0, @V1 ...: the first column of its first row (DBNull if none).</summary>
        public object Sql(string sql, params object[] values) => WithDB(db =>
        {
            for (int i = values.Length - 1; i >= 0; i--) sql = sql.Replace("@V" + i, db.SQLMakeParam("V" + i));
            using (var cmd = db.CreateCommand(sql))
            {
                for (int i = 0; i < values.Length; i++) cmd.AddParameter(db.SQLMakeParam("V" + i), values[i]);
                return cmd.ExecuteScalar();
            }
        });

        /// <summary>The repository's open connections (the pool keeps the idle ones).</summary>
        public long Connections() => Convert.ToInt64(Sql($"SELECT COUNT(*) FROM pg_stat_activity WHERE datname = '{Database}'"));

        /// <summary>A row of the test's own in a repository table, its id from the table's sequence, values as parameters.</summary>
        public long Row(GTDBConsts.GTTable table, GTDBConsts.GTSequence sequence, string idColumn, params (string col, object val)[] values)
            => WithDB(db =>
            {
                long id = db.GetNextSequenceVal(sequence);
                using (DBCommand cmd = db.CreateInsertCommand(table, new[] { idColumn }.Concat(values.Select(v => v.col)).ToArray()))
                {
                    cmd.Parameters[0].Value = id;
                    for (int i = 0; i < values.Length; i++) cmd.Parameters[i + 1].Value = values[i].val;
                    cmd.ExecuteNonQuery();
                }
                return id;
            });

        public T WithDB<T>(Func<DB, T> f)
        {
            DB db = DB.CreateAndConnectDB(Repo, true, out string err);
            try
            {
                db.BeginTransaction();
                T r = f(db);
                db.CommitTransaction();
                return r;
            }
            finally { db.Disconnect(); }
        }

        /// <summary>GtTcpServer listens from its producer thread, which Start only starts: a first request may come before it.</summary>
        TcpClient Connect()
        {
            for (int i = 0; ; i++)
            {
                try { return new TcpClient("127.0.0.1", Port); }
                catch (SocketException) when (i < 50) { System.Threading.Thread.Sleep(100); }
            }
        }

        /// <summary>One request on its own connection, framed as GtTcpServer reads it: int32 little-endian length, then UTF-8.</summary>
        public string Send(string request)
        {
            using (var client = Connect())
            using (var stream = client.GetStream())
            {
                byte[] body = Encoding.UTF8.GetBytes(request);
                var frame = new MemoryStream();
                frame.Write(BitConverter.GetBytes(body.Length), 0, 4);
                frame.Write(body, 0, body.Length);
                stream.Write(frame.ToArray(), 0, (int)frame.Length);
                var r = new BinaryReader(stream);
                int len = r.ReadInt32();
                return Encoding.UTF8.GetString(r.ReadBytes(len));
            }
        }

        /// <summary>
        /// Texts AES-encrypted as the clients send passwords: with the ECDH secret agreed on the server's key of 1142,
        /// each text's cypher and IV, then the client's public key, tab-separated.
        /// </summary>
        public string Cyphered(params string[] texts)
        {
            string[] info = Send("1142").Split('\t');
            string serverPem = Encoding.UTF8.GetString(Convert.FromBase64String(info[2]));
            var secret = Automation::Soldebex.Automation.EncryptionHelper.ECDHDeriveSecret(serverPem);
            var fields = new System.Collections.Generic.List<string>();
            foreach (string text in texts)
            {
                Automation::Soldebex.Automation.Command.cypher(text, secret.secret, out string cyphered, out string iv);
                fields.Add(cyphered);
                fields.Add(iv);
            }
            fields.Add(Automation::Soldebex.Automation.EncryptionHelper.ECDHPublicKeyToBase64(secret.privateKey));
            return string.Join("\t", fields);
        }

        /// <summary>
        /// Logon request of a client code (100 GT client, 103 automation): protocol version 17, login,
        /// the password cyphered and its IV, the kill-previous-session flag (set unless told) and the
        /// client's public key, as Commands.ClientCommands reads them.
        /// </summary>
        public string Logon(int code, string login, string password, bool kill = true)
        {
            string[] pwd = Cyphered(password).Split('\t');
            return Send($"{code}\t17\t{login}\t{pwd[0]}\t{pwd[1]}\t{(kill ? 1 : 0)}\t{pwd[2]}");
        }

        public void Dispose()
        {
            GTEnvironment.Instance.Stop();
            Smtp.Stop();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
