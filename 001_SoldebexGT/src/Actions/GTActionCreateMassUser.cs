/*
 * Creates platform user accounts in bulk from the rows of a table in the client database, then
 * emails each new user their login details. LoadConfig reads the action's model id and name from
 * the calendar database. The XML overload then fills m_userCreationConfig from the UserCreation
 * element, which it requires. Execute runs CreateUsers only when that config is not empty.
 * CreateUsers reads and validates every row first, then inserts each user in its own transaction
 * on dbCal and queues one templated email per user. At the end it hands the collected ids to
 * MigrationRequest.MigrateNewUsers and sends the queued emails in one batch.
 */
using Soldebex.GT.GtOnline;
using Soldebex.GT.SMTP;
using Soldebex.GT.TcpServer.Commands;
using static Soldebex.GT.Logs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Xml;
using System.Xml.Linq;


namespace Soldebex.GT.Actions
{
    internal class GTActionCreateMassUser : GTActionWithModel
    {
        /// <summary>
        /// Filled by the XML LoadConfig overload from the UserCreation element; holds the source
        /// table, column names and message template that CreateUsers reads.
        /// </summary>
        private UserCreationConfig m_userCreationConfig;

        public GTActionCreateMassUser(Database.DB.DBParams calParams, Database.DB.DBParams cliParams, long AId) : base(calParams, cliParams, AId)
        {
        }

        public override int ActionBit()
        {
            return GtCommandConsts.BIT_EXECUTE_ACTION_CREATE_MASS_USER;
        }

        public override int ActionType()
        {
            return ACT_CREATE_USER;
        }

        public override void Execute(string ATmpLocation, string AAddParams, DateTime startTime)
        {
            AddStartToLog();
            try
            {
                // With an empty configuration, Execute does nothing but write the start and end
                // log entries.
                if (!m_userCreationConfig.isEmpty())
                    CreateUsers();
            }
            finally
            {
                // AddEndToLog sits in finally, so the end entry is written even when CreateUsers
                // throws, for example when every row has an invalid email.
                AddEndToLog();
            }
        }

        public override void LoadConfig(long AId, byte[] AConfig)
        {
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "GTActionCreateMassUser start LoadConfig");
            string actname;
            long mdlId;
            // The action id is formatted straight into the SQL as a long; when no row exists for
            // it, EGtCalDataNotFound is thrown before any field is changed.
            using (var cmd = dbCal.CreateCommand(string.Format("SELECT MDL_ID, ACT_NAME FROM {0} WHERE ACT_ID={1}", dbCal.GTTableName(GTDBConsts.GTTable.Action), AId)))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new EGtCalDataNotFound("Not action with Id = {0}", AId);
                    mdlId = Convert.ToInt64(reader.GetValue(0));
                    actname = reader.GetString(1);
                }
            }
            // m_Id is assigned only after the row is found, so a missing action leaves it
            // unchanged.
            m_Id = AId;
            LoadConfig(actname, mdlId, AConfig);
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "GTActionCreateMassUser end LoadConfig");
        }

        /// <summary>
        /// Load config, plus read specific properties
        /// </summary>
        /// <param name="name"></param>
        /// <param name="mdlId"></param>
        /// <param name="rootNode"></param>
        public override void LoadConfig(string name, long mdlId, XElement rootNode)
        {
            base.LoadConfig(name, mdlId, rootNode);
            // A configuration without a UserCreation child is rejected with
            // EGtActionInvalidConfig, after the base settings above have already been loaded.
            var userCreationNode = rootNode.Element(XName.Get("UserCreation"));
            if (userCreationNode != null)
            {
                m_userCreationConfig.fromXml(userCreationNode);
            }
            else
                throw new EGtActionInvalidConfig("Invalid configuration");
        }

        public override string Prepare(string AParams)
        {
            MemoryStream stream;
            using (XmlWriter writer = XmlUtils.GetNewWriter(out stream, false))
            {
                writer.WriteStartElement("root");
                Prepare(AParams, writer);
                // WriteFullEndElement forces an explicit closing tag, and the Prepare overload
                // below writes nothing, so the result is a root element with separate start and
                // end tags and no content.
                writer.WriteFullEndElement();
                writer.Close();
                return StringUtils.StreamToString(stream);
            }
        }

        public override void Prepare(string AParams, XmlWriter AWriter)
        {

        }

        protected override void SetExecutionParams(string AString)
        {
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Doubles embedded double quotes so a name can sit inside a quoted SQL identifier; a"b
        /// becomes a""b, giving "a""b" in the query.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name == null ? null : name.Replace("\"", "\"\"");
        }

        #region User Creation

        private void CreateUsers()
        {
            string rejectMsg = "";

            List<User> users = new List<User>();

            // When no user name column is configured, the email column is selected twice, so the
            // email also becomes the login.
            var sql = string.Format("SELECT \"{0}\", \"{1}\", \"{2}\", \"{3}\" FROM \"{4}\"", EscapeIdentifier(string.IsNullOrEmpty(m_userCreationConfig.m_userNameCol) ? m_userCreationConfig.m_emailCol : m_userCreationConfig.m_userNameCol), 
                EscapeIdentifier(m_userCreationConfig.m_emailCol), EscapeIdentifier(m_userCreationConfig.m_firstNameCol), EscapeIdentifier(m_userCreationConfig.m_lastNameCol), EscapeIdentifier(m_userCreationConfig.m_sourceTable));
            using (var cmd = this.dbCli.CreateCommand(sql))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while(reader.Read())
                    {
                        var user = new User();
                        user.Id = 0;
                        user.Login = reader.GetString(0);
                        user.EMail = reader.GetString(1);

                        // A row with an invalid email is skipped before its first and last names
                        // are read; it only adds a line to rejectMsg.
                        if (!IsValidEmail(user.EMail))
                        {
                            string mes = string.Format("Fail to create User {0}, invalid email {1}", user.Login, user.EMail);
                            rejectMsg += mes + "\n";
                            continue;
                        }

                        user.FirstName = reader.GetString(2);
                        user.LastName = reader.GetString(3);

                        // Each user must change the generated password at first login; the plain
                        // password stays on the object so the email's password variable can show
                        // it.
                        user.MustChangePwd = true;
                        user.Identifier = string.Empty;
                        user.Password = GtCommandForgotPassword.GenerateRandomPassword(user.Privilege, user.Login);
                        users.Add(user);
                    }
                }
            }

            if(rejectMsg != "")
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning, rejectMsg);

                // The action fails only when every row was rejected; an empty source table leaves
                // rejectMsg empty and passes through with nothing to create.
                if(users.Count == 0)
                {
                    throw new EGtActionInvalidConfig(rejectMsg);
                }
            }

            SMTPSender sender = new SMTPSender();
            long itemId = 0;
            List<long> userIds = new List<long>();
            List<long> entityIds = new List<long>();
            foreach(var user in users)
            {
                try
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "Try to create User {0}", user.Login);
                    // Both duplicate checks run before the transaction opens and before any
                    // insert.
                    user.CheckDuplicateEmailForUpdate(this.dbCal);
                    user.CheckDuplicateLoginForUpdate(this.dbCal);

                    // Each user gets its own transaction, so a failure for one user does not undo
                    // users committed before it.
                    this.dbCal.BeginTransaction();
                    long entityId;
                    user.Id = user.InsertDB(this.dbCal, null, out entityId, false);
                    // Ids are collected as soon as InsertDB returns; entity ids are kept only when
                    // positive.
                    userIds.Add(user.Id);
                    if(entityId > 0)
                        entityIds.Add(entityId);
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "Succed to create User {0}", user.Login);
                    user.AddAsReplierToMatchingSentQstModels(this.dbCal);

                    var replacementVariables = new List<SysVar>
                    {
                        new SysVarUrlInstanceParams(null, null),
                        new SysVarUserPassword(user.Password),
                        new SysVarUserLogin(user.Login),
                        new SysVarUserPrivilegeFr(user.Privilege),
                        new SysVarUserPrivilegeEn(user.Privilege)
                    };

                    SMTPSender.Item item = new SMTPSender.Item();
                    // itemId grows only when an item is queued, so item ids run 0, 1, 2 without
                    // gaps.
                    item.Id = itemId.ToString();
                    item.To = user.EMail;
                    bool failedToParseSysvar;
                    item.Subject = TagUtils.UnTag(m_userCreationConfig.m_message.Subject, null, null, replacementVariables, out failedToParseSysvar);
                    // The body is sanitized after variable substitution, so the inserted login and
                    // password also pass through HTMLSanitizer.
                    item.BodyText = HTMLSanitizer.Sanitize(TagUtils.UnTag(m_userCreationConfig.m_message.BodyText, null, null, replacementVariables, out failedToParseSysvar));
                    sender.Items.Add(item);
                    ++itemId;

                    this.dbCal.CommitTransaction();
                }
                catch(EGtCalDataDuplicateName)
                {
                    string mes = string.Format("Fail to create User {0}, duplicate login", user.Login);
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning, mes);
                }
                catch (EGtCalDataDuplicateEmail)
                {
                    string mes = string.Format("Fail to create User {0}, duplicate email {1}", user.Login, user.EMail);
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning, mes);
                }
                catch (Exception e)
                {
                    string mes = string.Format("Fail to create User {0}: {1}", user.Login, e.Message);
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning, mes);
                    // Only this general handler rolls back; the two duplicate handlers above log a
                    // warning and move on to the next user.
                    this.dbCal.RollbackTransaction();
                }
            }

            // Called even when no user was created, in which case both arrays are empty.
            MigrationRequest.MigrateNewUsers(userIds.ToArray(), entityIds.ToArray(), null);

            if(sender.Items.Count > 0)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Info, "Send Email to new Users");

                Dictionary<long, bool> itemResult;
                sender.Send(out itemResult);
            }
            else
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Info, "No Email to send");
            }

            // sender.Items gains one item per user who reached the message step, so 10 valid rows
            // with 3 duplicates log "7 / 10" and 3 already existing; rows rejected for their email
            // are not part of users at all.
            if(users.Count != sender.Items.Count)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning, string.Format("{0} / {1} user accounts created.\n{2} were already existing.", sender.Items.Count, users.Count, users.Count - sender.Items.Count));
            }
        }
        #endregion
    }
}
