/*
 * Creates a user account for an admin caller: decodes the request, inserts the user inside a
 * transaction, checks the licensed user count, e-mails the account-created message built from the
 * default template, commits, then requests migration of the new user.
 */
namespace Soldebex.GT.TcpServer.Commands
{
    using Soldebex.GT.Database;
    using Soldebex.GT.GtOnline;
    using Soldebex.GT.SMTP;
    using System;
    using System.Linq;
    using System.Text;

    internal class GtCommandInsertUser : GtCommand
    {
        private class CmdParams
        {
            public string DataXml;
            public byte[] EcdhSecret;

            /// <summary>
            /// Two tab-separated fields: a Base64 UTF-8 ECDH public key and the user XML; the
            /// derived secret is passed with the XML to User.LoadFromXml.
            /// </summary>
            public static CmdParams FromParams(string AParams)
            {
                CmdParams lRes = new CmdParams();
                string[] lSplited = AParams.Split('\t');
                if (lSplited.Count() != 2)
                {
                    return null;
                }

                string lEcdhPubKeyStr = Encoding.UTF8.GetString(Convert.FromBase64String(lSplited[0]));
                lRes.EcdhSecret = EncryptionHelper.ECDHDeriveSecret(lEcdhPubKeyStr);
                lRes.DataXml = lSplited[1];
                return lRes;
            }
        }

        public override string Execute(string AParams)
        {
            CmdParams lCmd = CmdParams.FromParams(RemoveSession(AParams));
            if (lCmd == null)
            {
                throw new EGtInvalidParams();
            }

            // Parameters are parsed before the rights check, so a malformed request gets
            // EGtInvalidParams whatever the caller's privilege.
            if (Session.User.Privilege != UserPrivilege.ADMIN)
            {
                throw new EGtCommandInsufficientRights();
            }

            DB lDB = GetCalConnection();
            try
            {
                lDB.BeginTransaction();
                User lUser = User.LoadFromXml(StringToXml(lCmd.DataXml), lCmd.EcdhSecret);

                User.CheckDuplicateLogin(lDB, lUser.Login);

                Licence lLice = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                long lGtAuthId;
                lUser.Id = lUser.InsertDB(lDB, null, out lGtAuthId, false);
                lUser.AddAsReplierToMatchingSentQstModels(lDB);
                // The licence is checked after the insert, so the count includes the new user; a
                // failure here throws before commit.
                lLice.CheckUsersVsLicence(lDB);

                SMTPSender lSender = new SMTPSender();
                SMTPSender.Item lItem = new SMTPSender.Item();

                // Only the first AccountCreated template is used; login, password and instance URL
                // tags are replaced in the body, the subject is kept as is. With no such template
                // Send is still called with no items.
                foreach (DefaultMessage lMsg in DefaultMessage.GetDefaultMessages(lDB))
                {
                    if (lMsg.Type == MessageType.AccountCreated)
                    {
                        lItem.To = lUser.EMail;
                        lItem.Subject = lMsg.Subject;
                        lItem.BodyText = lMsg.BodyText;
                        bool lDummy;
                        lItem.BodyText = TagUtils.UnTagOne(lItem.BodyText, new SysVarUserLogin(lUser.Login), out lDummy);
                        lItem.BodyText = TagUtils.UnTagOne(lItem.BodyText, new SysVarUserPassword(lUser.Password), out lDummy);
                        lItem.BodyText = TagUtils.UnTagOne(lItem.BodyText, new SysVarUrlInstanceParams(null, null), out lDummy);
                        lSender.Items.Add(lItem);
                        break;
                    }
                }
                // Mail is sent before the commit and the send result is discarded.
                lSender.Send(out _);
                lDB.CommitTransaction();
                // The auth id is passed only when InsertDB returned a positive one; otherwise null
                // is passed.
                var lUsers = lGtAuthId > 0 ? new[] { lGtAuthId } : null;
                MigrationRequest.MigrateNewUsers(new[] { lUser.Id }, lUsers, null);
                return BuildResponse("OK", lUser.Id.ToString());
            }
            finally
            {
                lDB.Disconnect();
            }
        }


    }

}
