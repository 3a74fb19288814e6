/*
 * Returns the stored status of a single poll run, chosen by the numeric id given as the whole
 * parameter string, without a session check.
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandPollStatusEx : GtCommandNoSessionCheck
    {
        public override string Execute(string AParams)
        {
            long lPollId;
            // Only a plain long is accepted, which also keeps the value that is formatted into the
            // SQL numeric.
            if (!long.TryParse(AParams, out lPollId))
                throw new EGtInvalidParams();
            DB db = GetCalConnection();
            try
            {
                string sSQL = string.Format("SELECT POL_STATUS FROM {0} WHERE POL_ID = {1}", db.GTTableName(GTDBConsts.GTTable.Poller), lPollId);
                using (DBCommand command = db.CreateCommand(sSQL))
                using (var dr = command.ExecuteReader())
                {
                    // Only the first row is read; the value is converted to int before it is
                    // returned.
                    if (dr.Read())
                    {
                        int nStatus = Convert.ToInt32(dr.GetValue(0));
                        return BuildResponse("OK", nStatus.ToString());
                    }

                }

                // Reached only when no row exists for the id, after the reader has been disposed.
                throw new EGtCalDataNotFound("Cannot find PollId = {0}", lPollId);
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
