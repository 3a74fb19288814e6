using System;
using System.Collections.Generic;
using System.Linq;

namespace Soldebex.GT.Actions {
    internal sealed class DiagnosticIntegration : Diagnostic 
    {
        /// <summary>
        /// Logs, for each column found in both the CSV and the table, the value types the database
        /// column type cannot take. Columns on only one side are ignored, and AMessage prefixes
        /// each log line.
        /// </summary>
        public static void CheckCsvColumnsTypeVsDB(string AMessage, CsvColumnOrganized<Object> ACsv, Database.DBTable ATable)
        {
            // Compatibility between the .Net columns and the DB table columns
            var dotNetTypesCompatibility = new Dictionary<Type, Type[]>();
            dotNetTypesCompatibility.Add(typeof(Double), new Type[3] { typeof(Single), typeof(Double), typeof(Decimal) });
            dotNetTypesCompatibility.Add(typeof(Int32), Diagnostic.NUMERICS_DOTNET_TYPES);
            dotNetTypesCompatibility.Add(typeof(Int64), new Type[4] { typeof(Double), typeof(Single), typeof(Decimal), typeof(Int64) });
            dotNetTypesCompatibility.Add(typeof(String), Diagnostic.STRING_DOTNET_TYPES);
            dotNetTypesCompatibility.Add(typeof(Boolean), new Type[1] { typeof(Boolean) });
            dotNetTypesCompatibility.Add(typeof(DateTime), Diagnostic.DATETIME_DOTNET_TYPES);


            var headersFile = new List<String>();
            foreach (var col in ACsv.Columns)
            {
                headersFile.Add(col.Header);
            }

            // Headers are matched to table column names with plain string equality, so a header
            // that differs only in case is not checked.
            var intersect = headersFile.Intersect(ATable.Columns.ToStrings()).ToList();
            foreach (var colName in intersect)
            {
                var col = ACsv.GetColumn(colName);
                var colDB = ATable.GetFromName(colName);

                // Sets, so a repeated value or type is only recorded once.
                var lvalues = new HashSet<Object>();
                var ltypes = new HashSet<Type>();

                for (Int32 i = 0; i < col.Height; i++)
                {
                    Object val = col.GetValue(i);
                    if (val == null || Convert.IsDBNull(val)) continue;  // null are compatible with each database columns
                    Type tp = val.GetType();
                    if (colDB.Type == tp) continue;    // same type is obviously compatible

                    // check compatibility
                    Type[] comp;
                    if (!dotNetTypesCompatibility.TryGetValue(tp, out comp)) continue;  // values not in dictionary will be catch by the implicit conversion
                    if (comp.Contains(colDB.Type)) continue;  // the database column has a type got by the current type in comp

                    // for a column we add to lvalues only values with a different type from all those already added
                    if (!ltypes.Contains(tp)) {
                        ltypes.Add(tp);
                        lvalues.Add(val);
                    } else if (lvalues.Count<10) { // we keep up to 10 values for diagnostic
                        lvalues.Add(val);
                    }
                }

                // Nothing is logged for a column whose values all fit.
                if (ltypes.Count > 0) {
                    bool first = true;
                    var b = new System.Text.StringBuilder("");
                    foreach (Type tp in ltypes){
                        String tpName = tp.ToString();
                        // Cuts at the first dot only, e.g. "System.Int64" becomes "Int64".
                        var p = tpName.IndexOf('.');
                        if (p > 0) tpName = tpName.Substring(p + 1);  // keep class name without namespace
                        if (!first) b.Append(";");
                        b.Append(tpName);
                        first = false;
                    }
                    first = true;
                    var b2 = new System.Text.StringBuilder("");
                    foreach (Object val in lvalues) {
                        if (!first) b2.Append("; ");
                        b2.Append(val.ToString());
                        first = false;
                    }
                    AddToLog("{5}: trying to put values of type(s) '{0}' in database column '{1}' of type '{2}' (first {3} values: {4})",
                        b.ToString(), colDB.Name, colDB.DBType, lvalues.Count>10 ? lvalues.Count : 10, b2.ToString(), AMessage);
                }
            }
        }
    }
}
