/*
 * Lists users for managers one page at a time, ordered by login, along with a total count. For
 * each user the query adds whether they belong to a manager group, how many group links they have,
 * their latest login time and how many logins they have made in the last month. The licence's
 * per-role seat counts are attached as extra attributes on the list. Execute builds the SQL
 * through a three-argument overload, because the one-month cutoff is a bound query parameter.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandListUser : GtCommandListOf
    {
        protected override string GetColumnDateArrete()
        { return null; }

        /// <summary>
        /// These values come from the licence of the current environment and describe the seat
        /// limits, not the users in the list.
        /// </summary>
        protected override List<XmlUtils.AdditionalAttribute> GetAdditionalAttributes()
        {
            Licence lCurrent = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
            List<XmlUtils.AdditionalAttribute> lstAttributes = new List<XmlUtils.AdditionalAttribute>();

            lstAttributes.Add(new XmlUtils.AdditionalAttribute("nAdmin", lCurrent.nAdmin.ToString()));
            lstAttributes.Add(new XmlUtils.AdditionalAttribute("nDev", lCurrent.nDev.ToString()));
            lstAttributes.Add(new XmlUtils.AdditionalAttribute("nGest", lCurrent.nGest.ToString()));
            lstAttributes.Add(new XmlUtils.AdditionalAttribute("nVal", lCurrent.nVal.ToString()));

            return lstAttributes;
        }

        /// <summary>
        /// Execute does not call this override; it calls the overload below, which takes the cutoff
        /// parameter.
        /// </summary>
        protected override string GetSQLCommand(DB ADB, out string AOrderBy)
        {
            AOrderBy = null;
            return null;
        }

        /// <summary>
        /// sDATE is the parameter placeholder text from SQLMakeParam, not a date value. The same
        /// placeholder appears in the SQL, so every command built from this SQL has to bind it.
        /// </summary>
        protected string GetSQLCommand(DB ADB, out string AOrderBy, string sDATE)
        {
            AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "U", "USR_LOGIN", DB.OrderDirection.Asc));

            // IsGest counts the user's links to groups that match SQLUserIsaGest, so any value
            // above 0 means a manager group. RightsCount counts all of the user's links.
            // DateLastLogin is the newest session log entry for the login, and NbLogins counts
            // entries after the cutoff. Both subqueries group by login, so users with no session
            // log entries get NULL.
            string sSQL = string.Format(
                   "SELECT   U.USR_ID AS \"{0}\", U.USR_LOGIN AS \"{1}\", U.USR_IDENTIFIER AS \"{2}\", U.USR_PRIVILEGE AS \"{3}\", U.USR_EMAIL AS \"{4}\", " +
                   " U.USR_FIRSTNAME AS \"{13}\", U.USR_LASTNAME AS \"{14}\", U.USR_PHOTO AS \"{15}\", G.GRP_RIGHTS AS \"{16}\", " +
                   " (SELECT COUNT(*) FROM {5} L WHERE U.USR_ID = L.USR_ID AND L.GRP_ID IN (SELECT G.GRP_ID FROM {6} G WHERE {7})) AS \"{8}\", " +
                   " (SELECT COUNT(*) FROM {5} LL WHERE U.USR_ID = LL.USR_ID) AS \"{9}\", U.USR_LOCKED AS \"{10}\" , U.USR_MUSTCHANGE_PWD AS \"{11}\""+
                   ", U.USR_EMAILNOTIFICATIONS AS \"{18}\" " +
                   " , S.SEL_LOGON_TIME AS \"{20}\" " +
                   " , C.NB_LOGINS AS \"{21}\" " +
                   " FROM {12} U " +
                   " LEFT JOIN {17} G ON U.GRP_ID = G.GRP_ID " +
                   // DateLastLogin
                   " LEFT JOIN (SELECT USR_LOGIN, MAX(SEL_LOGON_TIME) AS SEL_LOGON_TIME FROM {19} GROUP BY USR_LOGIN) S ON S.USR_LOGIN = U.USR_LOGIN " +
                   // NbLogins
                   " LEFT JOIN (SELECT USR_LOGIN, COUNT(*) AS NB_LOGINS FROM {19} WHERE SEL_LOGON_TIME > {22} GROUP BY USR_LOGIN ) C ON C.USR_LOGIN = U.USR_LOGIN "
                   , "UId", "Login", "Identifier", "Privilege", "EMail", ADB.GTTableName(GTDBConsts.GTTable.LMGU),
                   ADB.GTTableName(GTDBConsts.GTTable.Group), ADB.SQLUserIsaGest("G"), "IsGest", "RightsCount", "Locked", "MustChangePwd",
                   ADB.GTTableName(GTDBConsts.GTTable.User), "Firstname", "Lastname", "Photo", "Rights",
                   ADB.GTTableName(GTDBConsts.GTTable.Group), "EmailNotifications", ADB.GTTableName(GTDBConsts.GTTable.SessionLog), "DateLastLogin",
                   "NbLogins", sDATE);

            return sSQL;
        }

        protected override void DoCheckRights()
        {
            // nothing to do here because user privileges are checked in Execute
        }

        public override string Execute(string AParams)
        {
            // Parameters are parsed before the privilege check, so bad input from any user gets an
            // invalid-params error rather than a rights error.
            CmdParams cmdParams = ParseParams(AParams);
            if (cmdParams == null)
                throw new EGtInvalidParams();
            if (Session.User.Privilege < UserPrivilege.MANAGER)
                throw new EGtCommandInsufficientRights();
            DB db = GetCalConnection();

            try
            {
                db.BeginTransaction();

                string sOrderBy;
                string dateLastLogin = db.SQLMakeParam("DATELASTLOGIN");
                // The cutoff is one month back in UTC. The .Date below truncates it to midnight,
                // so a call at any hour gives the same day's midnight one month earlier.
                var DateLimit = DateTime.UtcNow.AddMonths(-1);
                String sSQL = GetSQLCommand(db, out sOrderBy, dateLastLogin);
                string sResult;
                using (DBCommand command = db.CreateCommand(db.SQLAddOrderByAndLimit(sSQL, sOrderBy, cmdParams.Offset, cmdParams.Count)))
                {
                    command.AddParameter(dateLastLogin, DateLimit.Date);
                    using (DbDataReader reader = command.ExecuteReader())
                        sResult = XmlUtils.ReaderToXml(reader, "List", "Item", GetColumnDateArrete(), false, SkipXmlEmptyElt(), GetAdditionalAttributes());
                }

                int nCount;
                using (DBCommand command = db.CreateCommand(DB.SQLTransformToCount(sSQL)))
                {
                    // The count SQL still contains the placeholder, so it needs the same value
                    // bound; without it the count query would fail.
                    command.AddParameter(dateLastLogin, DateLimit.Date);
                    nCount = Convert.ToInt32(command.ExecuteScalar());
                }

                db.CommitTransaction();

                // The response holds the total count first, then the XML page.
                return BuildResponse("OK", nCount.ToString(), sResult);
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
