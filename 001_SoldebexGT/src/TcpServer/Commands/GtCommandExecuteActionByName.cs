/*
 * Runs an action identified by its name instead of its id, reusing the whole execution flow of
 * GtCommandExecuteAction. The request is parsed into a CmdParamsByName carrying the name.
 * SetParamsId then looks the name up in the action table and fills AId before the base class
 * queues or runs the action.
 */
using System;
using System.Data.Common;
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandExecuteActionByName : GtCommandExecuteAction
    {
        protected override GtCommandExecuteAction.CmdParams ParseParams(string AParams)
        {
            GtCommandExecuteActionByName.CmdParamsByName cmdParamsByName = new GtCommandExecuteActionByName.CmdParamsByName();
            // Splits "name\tparams" at the first tab: "Daily export\tx=1" gives Name "Daily
            // export" and Params "x=1". Without a tab the request is invalid. AId stays 0 until
            // SetParamsId fills it.
            int index = AParams.IndexOf('\t');
            if (index < 0)
                return null;
            cmdParamsByName.Name = AParams.Remove(index);
            cmdParamsByName.Params = AParams.Substring(index + 1);
            return (GtCommandExecuteAction.CmdParams)cmdParamsByName;
        }

        protected override void SetParamsId(GtCommandExecuteAction.CmdParams AParams, Soldebex.GT.Database.DB ACalDB)
        {
            if (!(AParams is GtCommandExecuteActionByName.CmdParamsByName))
                throw new EGtException("Internal error: AParams of type {0}", AParams.GetType().ToString());
            GtCommandExecuteActionByName.CmdParamsByName cmdParamsByName = (GtCommandExecuteActionByName.CmdParamsByName)AParams;
            if (string.IsNullOrEmpty(cmdParamsByName.Name))
                throw new EGtCalDataNotFound("Empty action name");
            // Uses the caller's connection, and so its transaction, when one is given; otherwise
            // it opens one and closes it in the finally block.
            Soldebex.GT.Database.DB calConnection = ACalDB;
            if (ACalDB == null)
                calConnection = this.GetCalConnection();
            try
            {
                string sqlParam = calConnection.SQLMakeParam("ACT_NAME");
                using (DBCommand dbCommand = calConnection.CreateCommand("SELECT ACT_ID FROM {0} WHERE ACT_NAME = {1}", calConnection.GTTableName(GTDBConsts.GTTable.Action), sqlParam))
                {
                    dbCommand.AddParameter(sqlParam, cmdParamsByName.Name);
                    object actionId = dbCommand.ExecuteScalar();
                    // No matching row gives null and a null ACT_ID gives DBNull; both are reported
                    // as not found.
                    if (actionId == null || Convert.IsDBNull(actionId))
                        throw new EGtCalDataNotFound("Cannot find action {0}", cmdParamsByName.Name);
                    AParams.AId = Convert.ToInt64(actionId);
                }
            }
            finally
            {
                if (ACalDB == null)
                    calConnection.Disconnect();
            }
        }

        protected class CmdParamsByName : GtCommandExecuteAction.CmdParams
        {
            public string Name;
        }
    }
}
