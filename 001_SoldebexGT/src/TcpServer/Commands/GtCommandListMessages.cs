/*
 * Supplies the query for the message list: each message row joined to its model, with columns
 * aliased as Type, Id, Name and so on. Rows are restricted by the user's model filter and ordered
 * by project id and then model id, newest first. GetCommandBit reports BIT_LIST_MESSAGES.
 */
using System;

using Soldebex.GT.Database;
using Soldebex.GT.Actions;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandListMessages : GtCommandListOf
    {
        protected override string GetColumnDateArrete()
        {
            return null;
        }
        protected override string GetSQLCommand(DB ADB, out string AOrderBy)
        {
            string sql;
            // The alias strings fill placeholders 0 to 10 and the two table names fill 11 and 12,
            // so adding a column means shifting the table indexes.
            sql = string.Format("SELECT   G.MSG_TYPE AS \"{0}\", G.MSG_ID AS \"{1}\", G.MSG_NAME AS \"{2}\", G.MSG_SUBJECT AS \"{3}\", G.MSG_CC AS \"{4}\", G.MSG_BCC AS \"{5}\", G.MSG_REPLYTO AS \"{6}\", M.MDL_ID AS \"{7}\", M.MDL_NAME AS \"{8}\" , M.MDL_TYPE AS \"{9}\" , M.PJT_ID AS \"{10}\" FROM {11} G INNER JOIN {12} M ON M.MDL_ID = G.MDL_ID ",
                                new object[] {
                "Type", "Id", "Name", "Subject", "CC", "BCC", "ReplyTo", "ModelId", "ModelName", "ModelType", "ProjectId",
                ADB.GTTableName(GTDBConsts.GTTable.Message), ADB.GTTableName(GTDBConsts.GTTable.Modele)});
            string filter = GetSQLModelFilter(ADB, "M", false, false);
            if (!string.IsNullOrEmpty(filter))
                sql += " WHERE " + filter;
            AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "M", "PJT_ID", DB.OrderDirection.Desc),
                                            new DB.OrderInfo(null, "M", "MDL_ID", DB.OrderDirection.Desc));
            return sql;
        }
        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_LIST_MESSAGES;
        }
    }
}
