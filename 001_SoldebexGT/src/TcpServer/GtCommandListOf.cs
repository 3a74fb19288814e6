/*
 * Serves one page of a list. Execute checks rights, parses the offset and count, and runs the
 * subclass's SQL with its ordering and a limit on one connection. It turns the rows into List/Item
 * XML, then runs a count version of the same SQL so the reply carries the total beside the page.
 * Subclasses supply the SQL, the closing-date column and optional XML settings.
 */
using System;
using System.Collections.Generic;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer
{
    internal abstract class GtCommandListOf : GtCommand
    {
        // Contains decoded params
        protected class CmdParams
        {
            public int Offset;
            public int Count;
        }

        protected abstract string GetSQLCommand(DB ADB, out string AOrderBy);
        protected abstract string GetColumnDateArrete();

        /// <summary>
        /// Expects exactly two tab-separated integers after the session part, offset then count.
        /// For example, "20\t10" gives Offset 20 and Count 10, and any other shape returns null.
        /// </summary>
        protected CmdParams ParseParams(string AParams)
        {
            CmdParams res = new CmdParams();
            string[] ss = RemoveSession(AParams).Split('\t');
            if (ss.Length != 2)
                return null;
            if (!Int32.TryParse(ss[0], out res.Offset))
                return null;
            if (!Int32.TryParse(ss[1], out res.Count))
                return null;
            return res;
        }

        /// <summary>
        /// The default check uses only the command bit, and subclasses can override it to check
        /// more.
        /// </summary>
        protected virtual void DoCheckRights()
        {
            CheckRights(GetCommandBit());
        }

        protected virtual bool SkipXmlEmptyElt()
        {
            return false;
        }

        protected virtual List<XmlUtils.AdditionalAttribute> GetAdditionalAttributes()
        {
            return null;
        }

        public override string Execute(string AParams)
        {
            // Rights are checked before the parameters are parsed or a connection is opened.
            DoCheckRights();
            CmdParams @params = ParseParams(AParams);
            if (@params == null)
                throw new EGtInvalidParams();
            DB calDB = GetCalConnection();
            try
            {
                calDB.BeginTransaction();
                string orderBy;
                string sql = GetSQLCommand(calDB, out orderBy);
                string xml;
                using (DBCommand cmd = calDB.CreateCommand(calDB.SQLAddOrderByAndLimit(sql, orderBy, @params.Offset, @params.Count)))
                {
                    using (System.Data.Common.DbDataReader rec = cmd.ExecuteReader())
                    {
                        xml = XmlUtils.ReaderToXml(rec, "List", "Item", GetColumnDateArrete(), false, SkipXmlEmptyElt(), GetAdditionalAttributes());
                    }
                }
                int count;
                // The count runs on the SQL before ordering and limits are added, so it gives the
                // total number of rows rather than the page size.
                using (DBCommand cmd = calDB.CreateCommand(DB.SQLTransformToCount(sql)))
                {
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }
                calDB.CommitTransaction();
                // The reply holds OK, the total count, then the page XML.
                return BuildResponse("OK", count.ToString(), xml);
            }
            finally
            {
                calDB.Disconnect();
            }
        }
    }
}
