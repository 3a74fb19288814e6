/*
 * Resolves a model name to its id, and inherits from GtCommandNoSessionCheck, so the whole
 * parameter string is taken as the name. The name is bound as a parameter through the placeholder
 * that Db.SQLMakeParam builds, and a missing or NULL result raises not-found.
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetModelIdFromName : GtCommandNoSessionCheck
    {
        public override string Execute(string AParams)
        {
            string MdlName = AParams;
            DB Db = GetCalConnection();
            try
            {
                string SqlParam = Db.SQLMakeParam("MDL_NAME");
                using (DBCommand cmd = Db.CreateCommand("SELECT MDL_ID FROM {0} WHERE MDL_NAME = {1}", Db.GTTableName(GTDBConsts.GTTable.Modele), SqlParam))
                {
                    cmd.AddParameter(SqlParam, MdlName);
                    object obj = cmd.ExecuteScalar();
                    if (obj == null || Convert.IsDBNull(obj))
                        throw new EGtCalDataNotFound("Cannot find model {0}", MdlName);
                    return BuildResponse("OK", Convert.ToInt64(obj).ToString());
                }
            }
            finally
            {
                Db.Disconnect();
            }
        }
    }
}
