using System;
using System.IO;
using Brarora;
using Npgsql;
using Soldebex.GT;
using Soldebex.GT.Database;
using Soldebex.GT.Processes;
using DBFactory = Soldebex.GT.Database.DBFactory;

namespace GT.Tests
{
    /// <summary>
    /// A repository database on the local PostgreSQL (user postgres/postgres, as .ci/run sets it),
    /// created through BraroRa's own DBServer code, and an instance folder whose Env.xml points at it.
    /// </summary>
    static class TestInstance
    {
        public const string PgHost = "127.0.0.1", PgPort = "5432", PgUser = "postgres", PgPassword = "postgres";

        /// <summary>An empty database of that name, dropped first if it exists.</summary>
        public static void CreateDatabase(string name)
        {
            Scalar("postgres", $"DROP DATABASE IF EXISTS {name}");
            Scalar("postgres", $"CREATE DATABASE {name}");
        }

        /// <summary>One SQL statement on a database of the local server, as the test's own check or setup.</summary>
        public static object Scalar(string database, string sql)
        {
            using (var conn = new NpgsqlConnection($"Host={PgHost};Port={PgPort};Username={PgUser};Password={PgPassword};Database={database}"))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn)) return cmd.ExecuteScalar();
            }
        }

        public static DB.DBParams Params(string database)
            => DBServerFactory.CreateDBServer(DBFactory.POSTGRESQL).BuildParams(PgHost, PgPort, false, PgUser, PgPassword, database, null, null);

        /// <summary>A fresh database holding the repository, made as the "Init repository" button does.</summary>
        public static DB.DBParams CreateRepository(string database)
        {
            CreateDatabase(database);
            var p = Params(database);
            DBServerFactory.CreateDBServer(DBFactory.POSTGRESQL).ReinitGTBase(p, out string err);
            if (err != "") throw new Exception(err);
            return p;
        }

        /// <summary>Writes &lt;instance&gt;/Env.xml with both databases on the given repository (and its mail sender on an SMTP port of 127.0.0.1).</summary>
        public static string WriteInstance(string instance, DB.DBParams repo, int port, int smtpPort = 0)
        {
            string dir = GTEnvironment.GetDefaultEnvDir(instance);
            Directory.CreateDirectory(dir);
            var cfg = new GTEnvConfig();
            repo.CopyTo(cfg.calDBParams);
            repo.CopyTo(cfg.cliDBParams);
            cfg.ServerPort = port;
            cfg.ServerInterface = "127.0.0.1";
            if (smtpPort != 0)
                cfg.Mails.Sender = new GTMailSMTP { Server = "127.0.0.1", Port = smtpPort, TimeOut = 10, EMailAddr = "gt@test.local" };
            string file = Path.Combine(dir, "Env.xml");
            cfg.SaveToXml(file);
            return file;
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
