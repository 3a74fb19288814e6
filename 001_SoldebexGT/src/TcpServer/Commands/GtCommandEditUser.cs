/*
 * Updates or creates a user from XML on behalf of an administrator. The parameters are three
 * tab-separated fields: a Base64 UTF-8 public key, the user id and the user XML. The key yields an
 * ECDH shared secret that is passed to User.LoadFromXml along with the XML. Inside one
 * transaction, login and email are checked for duplicates, the user is written and the licence
 * rechecks users before the commit. The user id, plus any created id, then go to
 * MigrationRequest.MigrateNewUsers.
 */
using System;
using System.Text;

using Soldebex.GT.Database;
using Soldebex.GT.TcpServer;
using static Soldebex.GT.Logs;
using Soldebex.GT.GtOnline;

using System.Data;
using System.Data.Common;
using System.Security.Cryptography;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandEditUser : GtCommand
    {
        class CmdParams
        {
            public long Id;
            public string DataXml;
            public byte[] EcdhSecret;

            public static CmdParams FromParams(string AParams)
            {
                CmdParams vCmdParams = new CmdParams();
                // Exactly three fields are required; two or four fields return null.
                var vParams = AParams.Split('\t');
                if (vParams.Length != 3)
                {
                    return null;
                }

                // Invalid Base64 throws a FormatException here instead of returning null, and the
                // secret is derived before the id is validated.
                string vClientPubKeyXml = Encoding.UTF8.GetString(Convert.FromBase64String(vParams[0]));
                vCmdParams.EcdhSecret = EncryptionHelper.ECDHDeriveSecret(vClientPubKeyXml);

                if (!long.TryParse(vParams[1], out vCmdParams.Id))
                {
                    return null;
                }

                vCmdParams.DataXml = vParams[2]; // Fin des params d'entrée (pas de passage de password en clair. Le mdp doit deja avoir été chiffré)
                return vCmdParams;
            }
        }

        public override string Execute(string AParams)
        {
            // The parameters, including the key derivation, are processed before the ADMIN check.
            CmdParams vCommandParams = CmdParams.FromParams(RemoveSession(AParams));
            if (vCommandParams == null)
            {
                throw new EGtInvalidParams();
            }

            // Check Rights
            if (Session.User.Privilege != UserPrivilege.ADMIN)
            {
                throw new EGtCommandInsufficientRights();
            }

            DB vCalDB = GetCalConnection();
            try
            {
                vCalDB.BeginTransaction();

                User vUser = User.LoadFromXml(StringToXml(vCommandParams.DataXml), vCommandParams.EcdhSecret); 
                vUser.CheckDuplicateLoginForUpdate(vCalDB);
                vUser.CheckDuplicateEmailForUpdate(vCalDB);

                // On peut changer de licence !!!!
                var vLic = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);

                long vUserIdCreated; // reste à 0 s'il n'y a pas eu de création d'utilisateur
                vUser.UpdateDB(vCalDB, null, out vUserIdCreated);

                // The licence check sees the updated user inside the transaction, so a failed
                // check prevents the commit.
                vLic.CheckUsersVsLicence(vCalDB);
                vCalDB.CommitTransaction();

                // Online update
                long[] vIdsCreated = vUserIdCreated>0 ? new[] { vUserIdCreated } : null;
                // vIdsCreated is null unless a user was created; for example, a created id of 17
                // gives [17]. The edited user's id is sent in every case.
                MigrationRequest.MigrateNewUsers(new[] { vUser.Id }, vIdsCreated, null);


                return "OK";
            }
            finally
            {
                vCalDB.Disconnect();
            }
        }
    }
}
