/*
 * Describes two Firebird flavours for the GT database layer by overriding DBServer hooks.
 * DBServerFireBird supplies Firebird SQL fragments and reads and builds server connection strings.
 * DBServerEmbFireBird derives from it for a file-based embedded database: it creates, drops, backs
 * up and restores the file through the FirebirdSql client with matching settings, and compacting
 * is a backup followed by a restore over the original. The embedded class borrows its init and
 * upgrade scripts from a fresh DBServerFireBird, so both flavours get the same schema scripts.
 */
using FirebirdSql.Data.FirebirdClient;
using Soldebex.GT;
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using FirebirdSql.Data.Services;
using System.Windows.Forms;

namespace Brarora
{
    public class DBServerFireBird : DBServer
    {
        protected override string GTDropDomain(string ADomain)
        {
            return string.Format("DROP DOMAIN {0}", ADomain);
        }

        protected override string GTCharFunc()
        {
            return "ASCII_CHAR";
        }

        /// <summary>
        /// Builds one script statement ending in a ";" line. The id comes from the group sequence,
        /// single quotes in the name are doubled (O'Neil becomes 'O''Neil'), a null name becomes
        /// '', and the privilege is written as its integer value.
        /// </summary>
        protected override string GTGroupInsert(string AName, Rights ARights)
        {
            return string.Format(
                        "INSERT INTO {0}(GRP_ID, GRP_NAME, GRP_RIGHTS, GRP_PRIVILEGE) VALUES (NEXT VALUE FOR {1}, '{2}', '{3}', {4})\r\n;\r\n",
                                   GTDBConsts.GetTableName(GTDBConsts.GTTable.Group),
                                   GTDBConsts.GetSequenceName(GTDBConsts.GTSequence.Group),
                                   (AName ?? "").Replace("'", "''"),
                                   ARights.ToString(),
                                   (int)ARights.Privilege());
        }

        public DBServerFireBird()
            : base()
        {
            // Hides the port, database and database-list inputs in the base class; the default
            // port value matches the one ParseConString falls back to.
            m_DefaultPort = 1;
            m_DoShowPort = false;
            m_DoShowdatabase = false;
            m_DoShowListdatabase = false;
        }

        public override string Name()
        {
            return "FIREBIRD";
        }

        public override string PrettyName()
        {
            return "Firebird";
        }

        public override bool ClientBaseCompatible()
        {
            return false;
        }

        /// <summary>
        /// Key names are compared in upper case, so "user id" and "User ID" both fill ALogin. A
        /// malformed string or a non-numeric port returns false; outputs read before the failure
        /// keep their values and the rest keep the defaults set first.
        /// </summary>
        public override bool ParseConString(string AConString, out string AServer, out int APortNum, out string ALogin, out string APwd, out string ADatabase)
        {
            System.Data.Common.DbConnectionStringBuilder lConBuilder = new();
            AServer = "";
            ALogin = "";
            APwd = "";
            ADatabase = "";
            APortNum = 1;

            try
            {
                lConBuilder.ConnectionString = AConString;
                foreach (string k in lConBuilder.Keys)
                {
                    if (k.ToUpper() == "SERVER")
                        AServer = lConBuilder[k].ToString();
                    if (k.ToUpper() == "USER ID") ALogin = lConBuilder[k].ToString();
                    if (k.ToUpper() == "PASSWORD") APwd = lConBuilder[k].ToString();
                    if (k.ToUpper() == "DATABASE") ADatabase = lConBuilder[k].ToString();
                    if (k.ToUpper() == "PORT") APortNum = int.Parse(lConBuilder[k].ToString());
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from the base parameters, then replaces their connection string. With integrated
        /// security only "Integrated Security=SSPI" is added; otherwise the login goes into the
        /// string and the password is stored, encrypted, in lParams.Password rather than in the
        /// string.
        /// </summary>
        public override DB.DBParams BuildParams(string AServer, string AsPortNum, bool AUseSSPI, string ALogin, string APwd, string ADatabase, string ASchema, string AAddConnectionString)
        {
            System.Data.Common.DbConnectionStringBuilder lConBuilder = new();
            DB.DBParams lParams = base.BuildParams(AServer, AsPortNum, AUseSSPI, ALogin, APwd, ADatabase, ASchema, AAddConnectionString);

            lConBuilder.Add("Server", AServer);
            lConBuilder.Add("Port", AsPortNum);

            if (lParams.IntegratedSecurity)
            {
                lConBuilder.Add("Integrated Security", "SSPI");
            }
            else
            {
                lConBuilder.Add("User Id", ALogin);
                lParams.Password = EncryptionHelper.Encrypt(APwd);
            }
            lConBuilder.Add("Database", ADatabase);

            lParams.ConnectionString = lConBuilder.ConnectionString;

            return lParams;
        }

        /// <summary>
        /// Returns an empty list with no error, in line with the hidden database-list input set in
        /// the constructor.
        /// </summary>
        public override List<string> ListDatabase(string AServer, string AsPortNum, bool AUseSSPI, string ALogin, string APwd, string ADatabase, out string ErrMsg)
        {
            ErrMsg = "";
            return new List<string>();
        }
    }

    public class DBServerEmbFireBird : DBServerFireBird
    {
        public DBServerEmbFireBird()
            : base()
        {
            m_DefaultPort = 1;
            m_DoShowPort = false;
            m_DoShowdatabase = false;
            m_DoShowListdatabase = false;
        }

        public override string Name()
        {
            return "EMBFIREBIRD";
        }

        public override string PrettyName()
        {
            return "Embedded FireBird";
        }

        public override bool IsEmbededServer()
        {
            return true;
        }


        /// <summary>
        /// Builds the parameters itself without calling the base: AServer is used as the database
        /// file path, ServerType=1 selects the embedded server type, and UTF8 is passed as the
        /// additional connection string.
        /// </summary>
        public override DB.DBParams BuildParams(string AServer, string AsPortNum, bool AUseSSPI, string ALogin, string APwd, string ADatabase, string ASchema, string AAddConnectionString)
        {
            return new DB.DBParams
            {
                TypeName = Name(),
                ConnectionString =
                    "Database=" + AServer + ";ServerType=1;UserID=SYSDBA",
                    AddConnectionString = "Charset=UTF8"
            };

        }

        /// <summary>
        /// Creates a dialect 3, UTF8 database file with 8192-byte pages; the last argument false
        /// means an existing file is not overwritten, and that failure, like any other, is returned
        /// as the exception message in Errmsg.
        /// </summary>
        public override void CreateDatabase(string aFileName, out string Errmsg)
        {
            Errmsg = "";
            FbConnectionStringBuilder lConBuilder = new();
            lConBuilder.ServerType = FbServerType.Embedded;
            lConBuilder.UserID = "SYSDBA";
            lConBuilder.Password = "<FIREBIRD_PASSWORD>";
            lConBuilder.Database = aFileName;
            lConBuilder.Dialect = 3;
            lConBuilder.Charset = "UTF8";

            try
            {
                FbConnection.CreateDatabase(lConBuilder.ToString(), 8192, true, false);
            }
            catch (Exception E)
            {
                Errmsg = E.Message;
            }
        }

        public override void DropDatabase(string aFileName, out string Errmsg)
        {
            Errmsg = "";
            FbConnectionStringBuilder lConBuilder = new();
            lConBuilder.ServerType = FbServerType.Embedded;
            lConBuilder.UserID = "SYSDBA";
            lConBuilder.Password = "<FIREBIRD_PASSWORD>";
            lConBuilder.Database = aFileName;
            lConBuilder.Dialect = 3;
            lConBuilder.Charset = "UTF8";

            try
            {
                // Pooled connections can still hold the database file open, so the pools are
                // cleared before dropping it.
                FbConnection.ClearAllPools();
                FbConnection.DropDatabase(lConBuilder.ToString());
            }
            catch (Exception E)
            {
                Errmsg = E.Message;
            }
        }

        /// <summary>
        /// Backs up aFileName into bFileName, then restores it over aFileName only if the backup
        /// reported no error; Errmsg holds the message of whichever step failed.
        /// </summary>
        public override void Compact(string aFileName, string bFileName, out string Errmsg)
        {
            Errmsg = "";
            Bacukp(aFileName, bFileName, out Errmsg);
            if (Errmsg == "")
            {
                Restore(aFileName, bFileName, out Errmsg);
            }
        }
        public override void Bacukp(string aFileName, string bFileName, out string Errmsg)
        {
            Errmsg = "";
            FbConnectionStringBuilder lConBuilder = new();
            lConBuilder.ServerType = FbServerType.Embedded;
            lConBuilder.UserID = "SYSDBA";
            lConBuilder.Password = "<FIREBIRD_PASSWORD>";
            lConBuilder.Database = aFileName;
            lConBuilder.Dialect = 3;
            lConBuilder.Charset = "UTF8";

            try
            {
                // Clears pooled connections before the backup service reads the database file.
                FbConnection.ClearAllPools();
                FbBackup backup = new()
                {
                    Verbose = true,
                };

                // The second constructor argument, 2 * 1024 = 2048, is the size given for the
                // backup file.
                FbBackupFile backupFile = new(bFileName, 2 * 1024);
                backup.BackupFiles.Add(backupFile);

                backup.ConnectionString = lConBuilder.ToString();
                backup.Execute();
            }
            catch (Exception E)
            {
                Errmsg = E.Message;
            }
        }
        /// <summary>
        /// Rebuilds aFileName from the backup in bFileName; the Replace flag lets it overwrite an
        /// existing database file, as Compact requires, and the page size matches the 8192 used by
        /// CreateDatabase.
        /// </summary>
        public override void Restore(string aFileName, string bFileName, out string Errmsg)
        {
            Errmsg = "";
            FbConnectionStringBuilder lConBuilder = new();
            lConBuilder.ServerType = FbServerType.Embedded;
            lConBuilder.UserID = "SYSDBA";
            lConBuilder.Password = "<FIREBIRD_PASSWORD>";
            lConBuilder.Database = aFileName;
            lConBuilder.Dialect = 3;
            lConBuilder.Charset = "UTF8";

            try
            {
                FbConnection.ClearAllPools();
                FbRestore restore = new()
                {
                    Verbose = true,
                };

                FbBackupFile backupFile = new(bFileName, 2 * 1024);

                restore.ConnectionString = lConBuilder.ToString();
                restore.BackupFiles.Add(backupFile);
                restore.PageSize = 8192;
                restore.Options = FbRestoreFlags.Replace;
                restore.Execute();

            }
            catch (Exception E)
            {
                Errmsg = E.Message;
            }

        }

        /// <summary>
        /// Uses a plain DBServerFireBird so the embedded database is initialised with the same
        /// script as a Firebird server.
        /// </summary>
        public override string GetInitGTBaseScript(DB.DBParams AParams)
        {
            return new DBServerFireBird().GetInitGTBaseScript(AParams);
        }

        /// <summary>
        /// Likewise takes the server upgrade script for the given version range.
        /// </summary>
        public override string GetUpgradeGTBaseScript(DB.DBParams AParams, int ifrom, int ito)
        {
            return new DBServerFireBird().GetUpgradeGTBaseScript(AParams, ifrom, ito);
        }
    }
}
