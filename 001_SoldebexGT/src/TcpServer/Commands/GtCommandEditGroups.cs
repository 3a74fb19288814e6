/*
 * Deletes, inserts and updates groups in a single call for users of MANAGER privilege or above.
 * The XML carries a ToDelete list and a ToAddOrUpdate list, which are applied together. The
 * current environment's licence then rechecks users against the new groups before the one
 * transaction commits.
 */
using System.Collections.Generic;

using System.Xml.Linq;

using Soldebex.GT.Database;
using Soldebex.GT.TcpServer;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandEditGroups : GtCommand
    {
        public override string Execute(string AParams)
        {
            // Check Rights
            if (Session.User.Privilege < UserPrivilege.MANAGER)
            {
                throw new EGtCommandInsufficientRights();
            }

            DB vCalDB = GetCalConnection();
            try
            {
                vCalDB.BeginTransaction();
                XElement vGroupsListElt = StringToXml(RemoveSession(AParams));
                List<Group> vGrpListForDelete = Group.LoadFromXml(vGroupsListElt.Element("ToDelete"), true);
                List<Group> vGrpListForUpdateOrInsert = Group.LoadFromXml(vGroupsListElt.Element("ToAddOrUpdate"), false);

                // The licence is fetched before the group changes but checked after them, inside
                // the transaction, so a licence failure prevents the commit.
                var vLic = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                Group.InsertDeleteUpdateGroups(vCalDB, vGrpListForDelete, vGrpListForUpdateOrInsert);
                //On peut modifier le n° de licence, on revérifie les droits des utilisateurs
                vLic.CheckUsersVsLicence(vCalDB);
                vCalDB.CommitTransaction();

                return "OK";
            }
            finally
            {
                vCalDB.Disconnect();
            }
        }
    }
}
