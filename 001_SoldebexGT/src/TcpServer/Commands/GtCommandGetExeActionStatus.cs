/*
 * Looks up one action-status row by the numeric id that follows the session in the parameters. It
 * returns the status, error code, warning flag and error text, in that order, in an OK response,
 * and the connection is released in the finally block.
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetExeActionStatus : GtCommand
    {
        public override string Execute(string AParams)
        {
            // The whole remainder must parse as a long, and an empty string is rejected too,
            // before any connection is opened.
            if (!long.TryParse(RemoveSession(AParams), out long AcsId))
                throw new EGtInvalidParams();
            DB Db = GetCalConnection();
            try
            {
                using (DBCommand cmd = Db.CreateCommand(string.Format("SELECT ACS_STATUS, ACS_ERRORTEXT, ACS_ERRORCODE, ACS_HASWARNING FROM {0} WHERE ACS_ID = {1}", Db.GTTableName(GTDBConsts.GTTable.ActionStatus), AcsId)))
                using (System.Data.Common.DbDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        int Status = Convert.ToInt32(dr.GetValue(0));
                        string ErrorText = Convert.ToString(dr.GetValue(1));
                        int ErrorCode = 0;
                        // Only the error code is checked for NULL, and a NULL code is reported as
                        // 0.
                        if (!Convert.IsDBNull(dr.GetValue(2)))
                            ErrorCode = Convert.ToInt32(dr.GetValue(2));
                        int HasWarning = Convert.ToInt32(dr.GetValue(3));
                        return BuildResponse("OK", Status.ToString(), ErrorCode.ToString(), HasWarning.ToString(), ErrorText);
                    }
                    else throw new EGtCalDataNotFound("Cannot find AcsId = {0}", AcsId);
                }
            }
            finally
            {
                Db.Disconnect();
            }
        }
    }
}
