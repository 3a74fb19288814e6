/*
 * Stores a photo for the session user. The base64 text after the session is decoded and written to
 * the user's USR_PHOTO in a transaction. A user migration is then requested for that user id and
 * OK is returned.
 */
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandUploadPicture: GtCommand
  {
    public override string Execute(string AParams)
    {
      DB calDB = GetCalConnection();

      try
      {
        calDB.BeginTransaction();

        string base64 = RemoveSession(AParams);
        byte[] bytes = System.Convert.FromBase64String(base64);

        using (DBCommand cmd = calDB.CreateUpdateCommand(GTDBConsts.GTTable.User, "USR_ID", Session.User.Id, "USR_PHOTO"))
        {
          cmd.Parameters[0].Value = bytes;
          cmd.ExecuteNonQuery();
        }

        calDB.CommitTransaction();
        MigrationRequest.MigrateNewUsers(new long[] { Session.User.Id }, null, null);
        return BuildResponse("OK");
      }
      finally
      {
        calDB.Disconnect();
      }
    }
  }
}
