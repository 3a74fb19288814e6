/*
 * Lets the user recorded as an answer's validator replace that answer's validation comment. Both
 * connections get a transaction, and Init must find the answer's campaign. The QANS_VALIDATOR
 * column must equal the session login before the sanitized comment is written. The migration
 * request runs only after both transactions commit.
 */
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;
using System;
using System.Data.Common;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandEditValidationComment : GtCommandAnswerValidationStatus
  {
    /// <summary>
    /// Any call throws, because this command edits a comment and has no validation status to give.
    /// </summary>
    protected override AnswerValidationStatus Status()
    {
      throw new InvalidOperationException();
    }

    public override string Execute(string AParams)
    {
      // ParseParams returns null for malformed input, which is reported as invalid parameters.
      GtCommandAnswerValidationStatus.CmdParams lParams = ParseParams(RemoveSession(AParams));
      if (lParams == null)
        throw new EGtInvalidParams();

      DB lCalDB, lCliDB;
      GetBothConnection(out lCalDB, out lCliDB);
      try
      {
        lCalDB.BeginTransaction();
        lCliDB.BeginTransaction();

        if (!Init(lCalDB, lParams.AId))
          throw new EGtCalDataNotFound("Cannot find campagne sent for answer {0}", lParams.AId);

        using (DBCommand lQueryCommand = lCalDB.CreateCommand(string.Format("SELECT A.QANS_VALIDATOR FROM {0} A WHERE A.QANS_ID = {1}",
                  lCalDB.GTTableName(GTDBConsts.GTTable.Answer), lParams.AId)))
        {
          using (DbDataReader lReader = lQueryCommand.ExecuteReader())
          {
            if (!lReader.Read())
              throw new EGtCalDataNotFound("Cannot find answer {0}", lParams.AId);

            string lValidator = lReader.GetString(0);

            // This is exact, case-sensitive string equality, so only the exact validator login
            // passes.
            if (lValidator != Session.User.Login)
              throw new EGtException("Cannot change comment: it is not yours");
          }
        }

        using (DBCommand lUpdateQueryCommand = lCalDB.CreateUpdateCommand(GTDBConsts.GTTable.Answer, "QANS_ID", lParams.AId, new string[] { "QANS_VALIDATIONCOMMENT" }))
        {
          // The update lists only QANS_VALIDATIONCOMMENT, so parameter 0 is that column.
          lUpdateQueryCommand.Parameters[0].Value = HTMLSanitizer.Sanitize(lParams.Comment);
          lUpdateQueryCommand.ExecuteNonQuery();
        }

        lCalDB.CommitTransaction();
        lCliDB.CommitTransaction();
        // If migration throws here, the database changes above are already committed.
        MigrationRequest.MigrateEditReplyComment(lParams.AId, null);

        return "OK";
      }
      finally
      {
        // Both connections are disconnected on every exit path, including exceptions.
        DisconnectBoth(lCalDB, lCliDB);
      }
    }
  }
}
