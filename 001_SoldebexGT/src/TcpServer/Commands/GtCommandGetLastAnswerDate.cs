/*
 * Returns the latest QANS_SENT among answers to a named model's campaigns at a given
 * CSNT_DATEARRETE, joining Answer to QstSent, CampagneSent and Modele. ParseParams turns the
 * tab-separated input into a model name and a date. Execute then runs one parameterized MAX query
 * and replies with a default value when nothing matches.
 */
using System;

using Soldebex.GT.Database;
using Soldebex.GT.Actions;
using System.Data.Common;


namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandGetLastAnswerDate : GtCommandNoSessionCheck
    {
        private class CmdParams
        {
            public String MdlName;
            public DateTime DateArrete;
        }

        /// <summary>
        /// Returns null unless the input has exactly two tab-separated fields and the second parses
        /// as a date. The time of day is then dropped, so any time on the same day yields the same
        /// query.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            string[] Fields = AParams.Split('\t');
            if (Fields.Length != 2)
                return null;

            CmdParams ret = new CmdParams();
            ret.MdlName = Fields[0];
            if (!DateTime.TryParse(Fields[1], out ret.DateArrete))
                return null;
            ret.DateArrete = ret.DateArrete.Date;
            return ret;
        }
        
        public override string Execute(string AParams) {
            CmdParams cmdParams = ParseParams(AParams);
            if (cmdParams == null)
                throw new EGtInvalidParams ();

            DB calDB = GetCalConnection();
            try {
                string paramMdlName = calDB.SQLMakeParam("MDL_NAME");
                string paramDateArrete = calDB.SQLMakeParam("CSNT_DATEARRETE");
                // Default reply when no answer matches: DateTime.MinValue in the sortable "s"
                // format, not the Zulu form used for found values.
                String ret = (new DateTime()).ToString("s");
                String sql = @"SELECT MAX(QANS_SENT) FROM {0} A
                                INNER JOIN {1} Q ON A.QSNT_ID = Q.QSNT_ID
                                INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID
                                INNER JOIN {3} M ON M.MDL_ID = C.MDL_ID
                                WHERE M.MDL_NAME = {4} AND C.CSNT_DATEARRETE = {5}";
                using (DBCommand cmdGetLastDate = calDB.CreateCommand(sql,
                                                                new object[] { calDB.GTTableName(GTDBConsts.GTTable.Answer), calDB.GTTableName(GTDBConsts.GTTable.QstSent),
                                                                               calDB.GTTableName(GTDBConsts.GTTable.CampagneSent), calDB.GTTableName(GTDBConsts.GTTable.Modele),
                                                                               paramMdlName, paramDateArrete})) {
                    cmdGetLastDate.AddParameter(paramMdlName, cmdParams.MdlName);
                    cmdGetLastDate.AddParameter(paramDateArrete , cmdParams.DateArrete);

                    object data = cmdGetLastDate.ExecuteScalar();
                    // MAX over no rows yields DBNull, which keeps the default. A found value is
                    // converted with AsZuluStr.
                    if ((data != null) && !Convert.IsDBNull(data) && (data is DateTime)) {
                        ret = ConvertUtils.AsZuluStr((DateTime)data);
                    }
                }
                return BuildResponse ("OK", ret);
            } finally {
                calDB.Disconnect();
            }
        }
    }
}
