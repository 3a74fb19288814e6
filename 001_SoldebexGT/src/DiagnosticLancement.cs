/*
 * Runs launch-time diagnostics that compare a diffusion kernel, its address book and relation
 * tables, and a questionnaire against each other and against the source database. Each check is an
 * independent static method. Most log their findings through the Diag-level helpers of Diagnostic;
 * the additional-validation-axis check logs warnings instead. A few checks throw EGtException when
 * the kernel and the questionnaire disagree in a way the check cannot go on from. Kernel columns
 * and their usage flags are read by a shared index, and kernel columns are matched to
 * questionnaire components by header through GetFirstComponentFromHeader.
 */
using Soldebex.GT.Database;
using Soldebex.GT.QstX;
using Soldebex.GT.Actions;
using static Soldebex.GT.Logs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Soldebex.GT
{
    internal sealed class DiagnosticLancement : Diagnostic
    {
        /// <summary>
        /// Pairs the joined diffusion-axis values of a kernel line with that line's index, so
        /// entries can be sorted by value and still be traced back to their entity.
        /// </summary>
        private class StringWithIndex
        {
            public string axesvalues;
            public int row;
        }

        public static void CheckAddValAxesFormOrEdit(DiffusionKernel AKernel, Questionnaire AQst)
        {
            for (int i = 0; i < AKernel.TableColumns.Count; ++i)
            {
                // ColumnsUsage is indexed in step with TableColumns, and each entry is a flag set
                // tested bit by bit.
                if ((AKernel.ColumnsUsage[i] & ColumnUsage.cuAddValidationAxis) != 0)
                {
                    var kernCol = AKernel.TableColumns[i];
                    Component qstComp;
                    // Kernel columns with no component of the same header are skipped.
                    if (AQst.GetFirstComponentFromHeader(kernCol.Name, out qstComp))
                    {
                        // Only controls without a formula are flagged; other component types pass.
                        if (!qstComp.HasFormula && qstComp.Typ == ComponentType.control)
                        {
                            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Additional validation axis {0} is a {1}, without formula.", qstComp.Header, qstComp.Typ);
                        }
                    }
                }
            }
        }

        public static void CheckDiffusionCase(DiffusionKernel AKernel, Dictionary<AxesValues, String> ASelected)
        {
            List<StringWithIndex> lList = new List<StringWithIndex>();
            for (int i = 0; i < AKernel.Lines.Count; ++i)
            {
                var lAxesValues = AKernel.LineToKeyAxesValues(i);
                // A null ASelected means every kernel line is checked; otherwise only lines whose
                // key axis values appear in it are checked.
                if (ASelected == null || ASelected.ContainsKey(lAxesValues))
                {
                    StringWithIndex lSWI = new StringWithIndex();

                    var lFirst = true;
                    lSWI.row = i;
                    lSWI.axesvalues = "";
                    for (int axeInx = 0; axeInx < lAxesValues.Count; ++axeInx)
                    {
                        // Only axes flagged as diffusion axes enter the key string; null and
                        // DBNull both become "null", so values 5 and null give "5;null".
                        if ((lAxesValues[axeInx].ColUsage & ColumnUsage.cuAxeDiffusion) != 0)
                        {
                            if (!lFirst) lSWI.axesvalues += ";";
                            object o = lAxesValues[axeInx].Value;
                            if (o == null || System.Convert.IsDBNull(o))
                            {
                                lSWI.axesvalues += "null";
                            }
                            else
                            {
                                lSWI.axesvalues += o.ToString();
                            }
                            lFirst = false;
                        }
                    }
                    lList.Add(lSWI);
                }
            }
            // Sorting with the insensitive comparer puts strings it treats as equal next to each
            // other, so comparing neighbours is enough.
            lList.Sort((StringWithIndex L, StringWithIndex R) => { return Compare_Invariant_AI_CI(L.axesvalues, R.axesvalues); });
            for (int i = 1; i < lList.Count; ++i)
            {
                if (Compare_Invariant_AI_CI(lList[i - 1].axesvalues, lList[i].axesvalues) == 0)
                {
                    // Only pairs that differ in case or accents are reported, such as "Paris;2"
                    // and "PARIS;2"; exactly identical keys are not reported here, and a group of
                    // three variants yields two messages.
                    if (lList[i - 1].axesvalues != lList[i].axesvalues)
                    {
                        AddToLog("Possible duplicate entities {0} and {1}", AKernel.GetEntityString(lList[i - 1].row), AKernel.GetEntityString(lList[i].row));
                    }
                }
            }
        }

        public static void CheckCAKeys(DB ADB, DiffusionKernel AKernel)
        {
            // The special case where the abook and the rel aff table are the same (one to many rel)
            if (AKernel.AddrBook.Name == AKernel.RelAff.Name)
            {
                return;
            }

            // check email key 
            String lErrorString;
            List<String> lKeyAxes = new List<string>();
            lKeyAxes.Add(AKernel.AddrBook.AxeEMail);
            // The email axis must be a key of the address book table; the reason text from
            // IsTablePrimaryKey is appended to the log line.
            if (!ADB.IsTablePrimaryKey(AKernel.AddrBook.Name, lKeyAxes, true, out lErrorString))
            {
                AddToLog("EMail axis {0} is not a key for adress book {1}\n{2}", AKernel.AddrBook.AxeEMail, AKernel.AddrBook.Name, lErrorString);
            }

            // check linking key
            lKeyAxes.Clear();
            // The same list is cleared and reused; the linking axis named by the relation table is
            // tested against the address book table.
            lKeyAxes.Add(AKernel.RelAff.AxeLinkAddrbook);
            if (!ADB.IsTablePrimaryKey(AKernel.AddrBook.Name, lKeyAxes, true, out lErrorString))
            {
                AddToLog("Linking axis {0} is not a key for adress book {1}\n{2}", AKernel.RelAff.AxeLinkAddrbook, AKernel.AddrBook.Name, lErrorString);
            }
        }

        public static void CheckDataKeys(DB ADB, Compartment AComp, DBTable ASrcTable, List<String> ADiffusionAxes)
        {
            var lTableAxes = ASrcTable.GetListColumns();
            // Only diffusion axes present in the table are analysed, and they are matched without
            // regard to case.
            List<String> lAnalyzedAxes = lTableAxes.Intersect(ADiffusionAxes, StringComparer.InvariantCultureIgnoreCase).ToList();

            if (lAnalyzedAxes.Count == 0)
            {
                AddToLog("Compartment \"{0}\": table \"{1}\" no common axis with diffusion axes \"{2}\"", AComp.ToString(), ASrcTable.Name, StringUtils.ListToString(ADiffusionAxes, ','));
                return;
            }

            List<string> lColumns;
            // A compartment whose key cannot be established is reported with its KeyStatus text,
            // and the duplicate scan is skipped.
            Compartment.KeyStatus lKS = AComp.GetKey(out lColumns);
            if (lKS != Compartment.KeyStatus.Ok)
            {
                AddToLog("Compartment \"{0}\": {1}", AComp.ToString(), KeyStatusToString(lKS));
                return;
            }

            lAnalyzedAxes.AddRange(lColumns);

            var lIntersection = lTableAxes.Intersect(lAnalyzedAxes, StringComparer.InvariantCultureIgnoreCase);
            // The table must contain every diffusion axis kept above plus every key column; with
            // key columns Year and Site and a table that has no Site column, the check logs and
            // stops here.
            if (lIntersection.Count() != lAnalyzedAxes.Count)
            {
                AddToLog("Compartment \"{0}\": table \"{1}\" does not contains all columns \"{2}\"", AComp.ToString(), ASrcTable.Name, StringUtils.ListToString(lAnalyzedAxes, ','));
                return;
            }
            // Intersect yields elements of the first sequence, so the query uses the table's own
            // spelling of each column name.
            lAnalyzedAxes = lIntersection.ToList();

            HashSet<string[]> lKeyHashSet = new HashSet<string[]>(ComparerUtils.StringArrayComparer);

            using (DBCommand lCmd = ADB.CreateCommand("SELECT {0} FROM {1}", ADB.DDLColNameList(lAnalyzedAxes), ASrcTable.DDLTableName()))
            using (System.Data.Common.DbDataReader lReader = lCmd.ExecuteReader())
            {
                while (lReader.Read())
                {
                    string[] lKey = new string[(lAnalyzedAxes.Count)];
                    for (int i = 0; i < lAnalyzedAxes.Count; ++i)
                    {
                        // Convert.ToString turns DBNull into an empty string, so a null value and
                        // an empty value give the same key part.
                        lKey[i] = Convert.ToString(lReader.GetValue(i));
                    }
                    // Each repeat after the first occurrence of a key is logged, so a key found
                    // three times produces two lines.
                    if (lKeyHashSet.Contains(lKey))
                    {
                        AddToLog("Compartment \"{0}\"; table \"{1}\"; key \"{2}\" => duplicate value \"{3}\"",
                                 AComp.ToString(), ASrcTable.Name, StringUtils.ListToString(lAnalyzedAxes, ','),
                                 StringUtils.ListToString(lKey.ToList(), ','));
                    }
                    else
                    {
                        lKeyHashSet.Add(lKey);
                    }
                }
            }
        }

        public static void CheckDiffusionAndDANumberFormat(DiffusionKernel AKernel, Questionnaire AQst)
        {
            // for diffusion axes
            for (int i = 0; i < AKernel.RelAff.AxesDiffusions.Count; ++i)
            {
                // Every diffusion axis name must resolve to a column of the relation table;
                // otherwise the check throws.
                DBColumn dbCol = AKernel.RelAff.GetFromName(AKernel.RelAff.AxesDiffusions[i]);
                if (dbCol == null)
                    throw new EGtException("Internal error: dbCol == null");

                Component qstComp;
                if (AQst.GetFirstComponentFromHeader(dbCol.Name, out qstComp))
                {
                    // A matching component that is not a control stops the whole check with an
                    // exception.
                    if (qstComp.Typ != ComponentType.control)
                        throw new EGtException("Internal error: Abst for {0} is not a control", dbCol.Name);

                    // Each pair of tests checks both directions between column type and component
                    // format; a DateTime column whose component has a text format logs both the
                    // missing standard-or-date format and the expected string type.
                    if (STRING_DOTNET_TYPES.Contains(dbCol.Type) && !qstComp.HasTextFormat)
                        AddToLog("Diffusion axis component {0} should have a text number format in the questionnaire", dbCol.Name);
                    if (qstComp.HasTextFormat && !STRING_DOTNET_TYPES.Contains(dbCol.Type))
                        AddToLog("Data type of diffusion axis {0} from table {1} should be string", dbCol.Name, AKernel.RelAff.Name);

                    if (DATETIME_DOTNET_TYPES.Contains(dbCol.Type) && !qstComp.HasStdOrDateTimeFormat)
                        AddToLog("Diffusion axis component {0} should have a standard or date number format in the questionnaire", dbCol.Name);
                    if (qstComp.HasDateTimeFormat && !DATETIME_DOTNET_TYPES.Contains(dbCol.Type))
                        AddToLog("Data type of diffusion axis {0} from table {1} should be date", dbCol.Name, AKernel.RelAff.Name);

                    if (NUMERICS_DOTNET_TYPES.Contains(dbCol.Type) && !qstComp.HasStdOrNumericFormat)
                        AddToLog("Diffusion axis component {0} should have a standard or numeric number format in the questionnaire", dbCol.Name);
                    if (qstComp.HasNumericFormat && !NUMERICS_DOTNET_TYPES.Contains(dbCol.Type))
                        AddToLog("Data type of diffusion axis {0} from table {1} should be numeric", dbCol.Name, AKernel.RelAff.Name);
                }
            }

            // for DA
            Component lDTComp;
            // The statement date component is looked up by the fixed header Date_Arrete and must
            // have a standard or date format; if it is absent, nothing is reported.
            if (AQst.GetFirstComponentFromHeader("Date_Arrete", out lDTComp))
            {
                if (lDTComp.Typ != ComponentType.control)
                    throw new EGtException("Internal error: Abst for DA is not a control");

                if (!lDTComp.HasStdOrDateTimeFormat)
                    AddToLog("Component {0} should have a standard or date number format in the questionnaire", lDTComp.Header);
            }
        }

        public static void CheckKernelCustomizable(DiffusionKernel AKernel, Questionnaire AQst)
        {
            for (int i = 0; i < AKernel.TableColumns.Count; ++i)
            {
                var lUsage = AKernel.ColumnsUsage[i];
                // Diffusion axes and the email column are exempt; every other kernel column that
                // has a matching component must be customizable.
                if ((lUsage & ColumnUsage.cuAxeDiffusion) == 0 && (lUsage & ColumnUsage.cuEMail) == 0)
                {
                    var lKernCol = AKernel.TableColumns[i];
                    Component lQstComp;
                    if (AQst.GetFirstComponentFromHeader(lKernCol.Name, out lQstComp))
                    {
                        if (!lQstComp.Customizable)
                            AddToLog("Kernel component {0} is not customizable", lQstComp.Header);
                    }
                }
            }
        }

        public static void CheckAnonDateArrete(Questionnaire AQst, DateTime ADateArrete)
        {
            // Path.GetTempFileName creates an empty file on disk, and the finally block deletes it
            // whatever the try block does.
            string lTempFilePath = Path.GetTempFileName();


            try
            {
            }
            finally
            {
                IOUtils.DeleteFile(lTempFilePath);
            }
        }

        public static void CheckQstConstraintVsDB(Compartment AComp, DBTable ASrcTable)
        {

            Dictionary<String, DBColumn> lColumns = new Dictionary<string, DBColumn>();
            // Keyed by DB column name with the default case-sensitive comparer; Dictionary.Add
            // throws if the table reports the same name twice.
            foreach (DBColumn lDBCol in ASrcTable.Columns)
            {
                lColumns.Add(lDBCol.Name, lDBCol);
            }

            foreach (Column lCol in AComp.Columns)
            {
                DBColumn lDBCol;
                // Compartment columns without a table column of the same name are skipped.
                if (lColumns.TryGetValue(lCol.Name, out lDBCol))
                {
                    // A column whose own types disagree is reported once and is not compared with
                    // the table.
                    if (!lCol.TypeOK)
                    {
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Diag, "Column '{0}' in transposition '{1}' has incoherent data types",
                                                                   lCol.Name, AComp.ToString());

                        continue;
                    }
                    bool lOk = true;
                    // Column types not listed here leave lOk true and are never reported;
                    // ctInteger accepts any numeric type, including double, while ctDouble accepts
                    // only double, float or decimal, so an int table column under ctDouble is
                    // reported.
                    switch (lCol.ColType)
                    {
                        case ColumnType.ctInteger:

                            lOk = NUMERICS_DOTNET_TYPES.Contains(lDBCol.Type);
                            break;
                        case ColumnType.ctDouble:

                            lOk = FLOAT_DOTNET_TYPES.Contains(lDBCol.Type);
                            break;
                        case ColumnType.ctDate:
                        case ColumnType.ctTime:
                        case ColumnType.ctDateTime:
                            lOk = DATETIME_DOTNET_TYPES.Contains(lDBCol.Type);
                            break;
                    }
                    if (!lOk)
                    {
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Diag, "Column '{0}' in compartment '{1}': incoherent data type between QST ({2}) and table '{3}' ({4})",
                                                                   lCol.Name, AComp.ToString(), lCol.ColType.ToString(), ASrcTable.Name, lDBCol.DBType);
                    }
                }
            }
        }
    }
}
