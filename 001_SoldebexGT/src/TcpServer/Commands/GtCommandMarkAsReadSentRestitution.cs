/*
 * Marks one sent questionnaire as read. The parameter after the session is parsed as its QSNT_ID,
 * and the row's read flag is set with the current UTC time as its seen date, inside a transaction.
 * The answer is a plain OK.
 */
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandMarkAsReadSentRestitution: GtCommand
  {
    public override string Execute(string AParams)
    {
      DB calDB = GetCalConnection();

      try
      {
        calDB.BeginTransaction();

        long v = System.Convert.ToInt64(RemoveSession(AParams));

        string strRead     = calDB.SQLMakeParam("BOOLEANPARAM");		// BOOLEAN
        string strDateSeen = calDB.SQLMakeParam("DATESEENPARAM");		// DATETIME

        using (DBCommand cmd = calDB.CreateCommand($"UPDATE {calDB.GTTableName(GTDBConsts.GTTable.QstSent)} SET QSNT_READ = {strRead}, QSNT_DATESEEN = {strDateSeen} WHERE QSNT_ID = {v}"))
        {
          cmd.AddParameter(strRead, true);
          cmd.AddParameter(strDateSeen, System.DateTime.UtcNow);		// now as UTC

          cmd.ExecuteNonQuery();
        }

        calDB.CommitTransaction();
        return "OK";
      }
      finally
      {
        // RollbackTransaction and Disconnect run on every exit, including after the commit.
        calDB.RollbackTransaction();
        calDB.Disconnect();
      }
    }
  }
}
