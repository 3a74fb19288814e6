/*
 * Lists the session log table for administrators on top of the GtCommandListOf base. It supplies
 * three things to that base: a SELECT that renames each session column to a short client-side
 * alias, an order clause putting the newest logon first, and no date column. A rights check admits
 * only the ADMIN privilege.
 */
using System;
using System.Data.Common;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandListSessionHisto : GtCommandListOf
    {
        protected override String GetColumnDateArrete()
        {
            // Null means this listing declares no date column.
            return null;
        }

        protected override string GetSQLCommand(Database.DB ADB, out string AOrderBy)
        {
            // The order clause is returned through the out parameter and sorts on alias S, so the
            // FROM clause below must keep the alias S.
            AOrderBy = ADB.SQLGetOrderBy(new Database.DB.OrderInfo(null, "S", "SEL_LOGON_TIME", 
                Database.DB.OrderDirection.Desc));
            return string.Format("SELECT " +
                                 "S.SES_ID AS \"{0}\" , " +
                                 "S.USR_LOGIN AS \"{1}\" , " +
                                 "S.USR_PRIVILEGE AS \"{2}\" , " +
                                 "S.SEL_LOGON_TIME AS \"{3}\" , " +
                                 "S.SEL_LOGOUT_TIME AS \"{4}\" , " +
                                 "S.SEL_HOSTIP AS \"{5}\" , " +
                                 "S.SEL_HOSTNAME AS \"{6}\" , " +
                                 "S.SEL_AUTOLOGOUT AS \"{7}\" , " +
                                 "S.SEL_CLIENTCODE AS \"{8}\" FROM {9} S",
                "Id", "Login", "Privilege", "On", "Out", "IP", "HName", "ALO", "ClientCode", 
                ADB.GTTableName(GTDBConsts.GTTable.SessionLog));
        }

        protected override void DoCheckRights()
        {
            // Only the exact ADMIN level passes. Any other privilege value is refused.
            if (Session.User.Privilege != UserPrivilege.ADMIN)
                throw new EGtCommandInsufficientRights();
        }
    }
}
