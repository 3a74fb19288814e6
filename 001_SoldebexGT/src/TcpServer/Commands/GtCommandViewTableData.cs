/*
 * Previews a table from the client database. The parameters give a positive row limit and a table
 * name. The table's columns are fetched, and the response holds the table description, up to that
 * many rows of values, and the table's total row count. Each row is an L element with one V per
 * column. Null values are written empty with attribute N="1", so they can be told apart from empty
 * strings.
 */
using System;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands {

    internal class GtCommandViewTableData : GtCommand {
        class CmdParams {
            public int nLines;
            public string TableName;
        }

        /// <summary>
        /// Splits at the first tab, and the limit must be a positive Int32. For example,
        /// "50\tORDERS" gives 50 rows of ORDERS, while "0\tORDERS" or "ORDERS" return null. The
        /// table name is taken as given and may be empty.
        /// </summary>
        CmdParams ParseParams(string AParams) {
            CmdParams parsedParams = new CmdParams();
            int tabIndex = AParams.IndexOf('\t');
            if (tabIndex < 0) {
                return null;
            }
            if (!Int32.TryParse(AParams.Remove(tabIndex), out parsedParams.nLines)) {
                return null;
            }
            if (parsedParams.nLines <= 0) {
                return null;
            }
            parsedParams.TableName = AParams.Substring(tabIndex + 1);
            return parsedParams;
        }

        public override int GetCommandBit() {
            return 22;
        }

        public override string Execute(string AParams) {
            CmdParams cmdParams = ParseParams(RemoveSession(AParams));
            if (cmdParams == null) {
                throw new EGtInvalidParams();
            }
            // Parsing comes before the rights check at bit 22, so malformed input yields
            // EGtInvalidParams first.
            CheckRights(GetCommandBit());
            DB cliDb = GetCliConnection();
            try {
                // Any failure in FetchColumns, whatever its cause, is reported as a missing table.
                DBTable tbl = new DBTable(cliDb, cmdParams.TableName);
                try {
                    tbl.FetchColumns(true);
                }
                catch {
                    throw new EGtCliDataCantFindTable(cmdParams.TableName);
                }
                
                MemoryStream output;
                using (XmlWriter xw = XmlUtils.GetNewWriter(out output)) {
                    xw.WriteStartElement("root");
                    tbl.ToXml(xw);
                    xw.WriteStartElement("Lines");
                    string cmd = string.Format("SELECT {0} FROM {1}", tbl.DDLColNames(), tbl.DDLTableName());
                    // SQLTransformToFirstRows rewrites the query in the database's own syntax for
                    // limiting the result to nLines rows.
                    using (var cmdDb = cliDb.CreateCommand(cliDb.SQLTransformToFirstRows(cmd, cmdParams.nLines))) {
                        using (var dr = cmdDb.ExecuteReader())
                        {
                            while (dr.Read()) {
                                xw.WriteStartElement("L");
                                for (int i = 0; i < dr.FieldCount; i++) {
                                    object fld = dr.GetValue(i);
                                    xw.WriteStartElement("V");
                                    string value = "";
                                    if (fld == null || Convert.IsDBNull(fld)) {
                                        xw.WriteAttributeString("N", "1");
                                    }
                                    else {
                                        // Formatted with the environment's IO culture, so numbers
                                        // and dates do not depend on the server's locale.
                                        value = Convert.ToString(fld, GTEnvironment.Instance.IOCultureInfo);
                                    }
                                    xw.WriteString(value);
                                    xw.WriteFullEndElement();
                                }
                                xw.WriteFullEndElement();
                            }
                        }
                    }
                    // These two calls close Lines and root, and Close then flushes the writer
                    // before the stream is read.
                    xw.WriteFullEndElement();
                    xw.WriteFullEndElement();
                    xw.Close();

                    // Counted separately from the preview so the client knows how many rows exist
                    // in total. A DBNull result leaves the count at 0.
                    int nTotalLines = 0;
                    using (DBCommand cmdTbl = cliDb.CreateCommand("SELECT COUNT(*) FROM {0}", tbl.DDLTableName())) {
                        object value = cmdTbl.ExecuteScalar();
                        if (!Convert.IsDBNull(value)) {
                            nTotalLines = Convert.ToInt32(value);
                        }
                    }
                    return BuildResponse("OK", nTotalLines.ToString(), StringUtils.StreamToString(output));
                }
            }
            finally {
                cliDb.Disconnect();
            }
        }
    }
}
