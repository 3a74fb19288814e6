/*
 * Turns email notifications on or off for the session user by updating USR_EMAILNOTIFICATIONS in a
 * transaction, and returns OK.
 */
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandUserEmailNotificationsUpdate: GtCommand
  {
    public override string Execute(string AParams)
    {
      DB calDB = GetCalConnection();

      try
      {
        calDB.BeginTransaction();

        int v = System.Convert.ToInt32(RemoveSession(AParams));

        string strEnabled = calDB.SQLMakeParam("BOOLEANPARAM");		// BOOLEAN
        using (DBCommand cmd = calDB.CreateCommand($"UPDATE {calDB.GTTableName(GTDBConsts.GTTable.User)} SET USR_EMAILNOTIFICATIONS = {strEnabled} WHERE USR_ID = {Session.User.Id}"))
        {
          // Only the value 1 enables notifications; 0, 2 or any other integer disables them. A
          // non-integer parameter throws from Convert.ToInt32 before the update.
          cmd.AddParameter(strEnabled, v==1);

          cmd.ExecuteNonQuery();
        }

        calDB.CommitTransaction();
        return "OK";
      }
      finally
      {
        calDB.RollbackTransaction();
        calDB.Disconnect();
      }
    }
  }
}
