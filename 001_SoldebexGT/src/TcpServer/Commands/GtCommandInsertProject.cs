/*
 * Creates a project for an admin session. It parses the project XML from the parameters, rejects a
 * duplicate name, inserts the project inside one transaction, then requests its migration and
 * answers OK with the new id.
 */
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandInsertProject: GtCommand
  {
    public override string Execute(string AParams)
    {
      DB calDB = GetCalConnection();

      try
      {
        if (Session.User.Privilege < UserPrivilege.ADMIN) throw new EGtCommandInsufficientRights();

        calDB.BeginTransaction();

        Project project = Project.FromXml(StringToXml(RemoveSession(AParams)), -1L);

        project.CheckDuplicateName(calDB, project.Name);

        long prjID      = project.InsertDB(calDB);

        calDB.CommitTransaction();
        // The migration is requested only after the commit, so it runs only once the project row
        // is stored.
        MigrationRequest.MigrateNewProject(prjID, null);
        return BuildResponse("OK", prjID.ToString());
      }
      finally
      {
        calDB.Disconnect();
      }
    }
  }
}
