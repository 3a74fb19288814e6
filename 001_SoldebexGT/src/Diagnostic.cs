/*
 * Base class for configuration diagnostics that report problems as log lines at the Diag level
 * instead of throwing. It supplies shared logging helpers, a case- and accent-insensitive string
 * comparison, a lazily filled table of texts for Compartment.KeyStatus values, and type lists that
 * subclasses use to match database column types against questionnaire formats. Its own checks test
 * three things: that a table shares a column with a compartment's specific axes, that the
 * statement date source holds at most one row, and that the components behind each value axis of a
 * transposition agree on one kind of number format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using static Soldebex.GT.Logs;
using Soldebex.GT.QstX;
using Soldebex.GT.Database;

namespace Soldebex.GT
{
    internal class Diagnostic
    {
        /// <summary>
        /// Every message sent through the AddToLog helpers below uses this level.
        /// </summary>
        private const Logs.LogLevel DIAG_LEVEL = Logs.LogLevel.Diag;

        private const string KSTATUS_OK = "Ok";
        private const string KSTATUS_NOKEY = "Cannot determine the key";
        private const string KSTATUS_PBFORMULA = "A  key component of the pattern contains a formula";
        private const string KSTATUS_PBNOTALLSAMETRANSPOS = "All key components of the pattern must be in the same transposition";
        private const string KSTATUS_PBNOTALLOUTSIDETRANS = "All key components of the pattern must be outside transpositions";
        private const string KSTATUS_PBCHECKCOMBIITEMSNONVALUEFAILED = "Only one combination of items is allowed for the transposition.";
        private const string KSTATUS_PBINVALID = "Invalid pattern key";

        /// <summary>
        /// Filled on the first KeyStatusToString call; the code here never changes it afterwards.
        /// </summary>
        private static readonly Dictionary<Compartment.KeyStatus, string> m_KeyStatusStrDic = new Dictionary<Compartment.KeyStatus, string>();

        /// <summary>
        /// Subclasses use these to check a DBColumn.Type against a questionnaire format;
        /// FLOAT_DOTNET_TYPES is a subset of the numeric list, and char counts as a string type.
        /// </summary>
        protected static readonly Type[] NUMERICS_DOTNET_TYPES = new Type[] { typeof(sbyte), typeof(short), typeof(int), typeof(long), typeof(double), typeof(float), typeof(decimal), typeof(byte) };
        protected static readonly Type[] FLOAT_DOTNET_TYPES = new Type[] { typeof(double), typeof(float), typeof(decimal) };
        protected static readonly Type[] DATETIME_DOTNET_TYPES = new Type[] { typeof(DateTime) };
        protected static readonly Type[] STRING_DOTNET_TYPES = new Type[] { typeof(string), typeof(char) };

        /// <summary>
        /// Both overloads send their text to the environment log at DIAG_LEVEL; the format overload
        /// passes args on for formatting.
        /// </summary>
        protected static void AddToLog(string ALine)
        {
            GTEnvironment.Instance.AddToLog(DIAG_LEVEL, ALine);
        }

        protected static void AddToLog(string format, params object[] args)
        {
            GTEnvironment.Instance.AddToLog(DIAG_LEVEL, format, args);
        }

        /// <summary>
        /// Joins component headers with ';', so headers A and B give "A;B"; an empty list gives an
        /// empty string.
        /// </summary>
        private static string ComponentsListToString(List<Component> AList)
        {
            StringBuilder lResult = new StringBuilder("");
            for (int i = 0; i < AList.Count; ++i)
            {
                if (i > 0) lResult.Append(";");
                lResult.Append(AList[i].Header);
            }
            return lResult.ToString();

        }

        /// <summary>
        /// Under the invariant culture, IgnoreNonSpace drops diacritics and IgnoreCase drops case,
        /// so "Élan" and "elan" compare as 0.
        /// </summary>
        protected static Int32 Compare_Invariant_AI_CI(String L, String R)
        {
            return String.Compare(L, R, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace);
        }

        protected static String KeyStatusToString(Compartment.KeyStatus AStatus)
        {
            // The count test makes the fill run once; a status without an entry maps to an empty
            // string.
            if (m_KeyStatusStrDic.Count == 0)
            {
                m_KeyStatusStrDic.Add(Compartment.KeyStatus.Ok, KSTATUS_OK);
                m_KeyStatusStrDic.Add(Compartment.KeyStatus.NoKey, KSTATUS_NOKEY);
                m_KeyStatusStrDic.Add(Compartment.KeyStatus.PBFormula, KSTATUS_PBFORMULA);
                m_KeyStatusStrDic.Add(Compartment.KeyStatus.PBCheckCombiItemsNonValueFailed, KSTATUS_PBCHECKCOMBIITEMSNONVALUEFAILED);
                m_KeyStatusStrDic.Add(Compartment.KeyStatus.PBInvalid, KSTATUS_PBINVALID);
                m_KeyStatusStrDic.Add(Compartment.KeyStatus.PBNotAllOutsideTrans, KSTATUS_PBNOTALLOUTSIDETRANS);
                m_KeyStatusStrDic.Add(Compartment.KeyStatus.PBNotAllSameTranspos, KSTATUS_PBNOTALLSAMETRANSPOS);
            }
            string res;
            return m_KeyStatusStrDic.TryGetValue(AStatus, out res) ? res : "";
        }

        public static void CheckTableContainsAtLeastOneSpecificAxis(Compartment AComp, DBTable ATable)
        {
            List<Column> lSpecColumns = AComp.GetSpecificColumns();
            List<String> lColumns = new List<string>();
            foreach (Column col in lSpecColumns)
            {
                lColumns.Add(col.Name);
            }

            // Intersect uses default string equality here, which is ordinal and case-sensitive, so
            // a table column must match a specific column's name exactly.
            if (ATable.GetListColumns().Intersect(lColumns).Count() == 0)
            {
                AddToLog("Table '{0}' should have at least one specific axis from compartment '{1}'", ATable.Name, AComp.ToString());
            }
        }

        public static void CheckDateArreteOneRow(DBTable ATable)
        {
            using (DBCommand lComm = ATable.DB.CreateCommand("SELECT COUNT(*) FROM {0}", ATable.DDLTableName()))
            {
                // ExecuteScalar returns the single COUNT(*) value; a DBNull result is ignored.
                Object lObj = lComm.ExecuteScalar();
                if (!Convert.IsDBNull(lObj))
                {
                    int lRowCount = Convert.ToInt32(lObj);
                    // A count of 0 or 1 passes silently; only more than one row is reported.
                    if (lRowCount > 1)
                    {
                        AddToLog("The statement date source should contain a single line, actual count {0}", lRowCount);
                    }
                }
            }
        }

        public static void CheckTranspoNumberFormatToAxeValeur(Questionnaire AQst)
        {
            for (int TP = 0; TP < AQst.TranspoCount; ++TP)
            {
                Transposition lTransp = AQst.GetTransposition(TP);

                // list all axes valeurs
                List<Column> lAxes = new List<Column>();
                foreach (Column lcol in lTransp.Columns)
                {
                    // Columns that carry TranspoComponents are treated as value axes; all other
                    // columns are skipped.
                    if (lcol.TranspoComponents != null)
                    {
                        lAxes.Add(lcol);
                    }
                }

                // for each axe
                foreach (Column lCol in lAxes)
                {
                    List<Component> lTextsFormat = new List<Component>();
                    List<Component> lNumericsFormat = new List<Component>();
                    List<Component> lDateTimesFormat = new List<Component>();
                    foreach (Component lCompo in lCol.TranspoComponents)
                    {
                        // Each component goes into the first matching bucket, in the order date,
                        // text, numeric; a component with none of these formats is not counted.
                        if (lCompo.HasDateTimeFormat)
                        {
                            lDateTimesFormat.Add(lCompo);
                        }
                        else if (lCompo.HasTextFormat)
                        {
                            lTextsFormat.Add(lCompo);
                        }
                        else if (lCompo.HasNumericFormat)
                        {
                            lNumericsFormat.Add(lCompo);
                        }
                    }

                    // Counts how many of the three kinds occur, not how many components; two text
                    // components and one numeric give 2, which is reported, while five text
                    // components give 1, which is not.
                    int lCountIncoherence = 0;
                    if (lTextsFormat.Count > 0) ++lCountIncoherence;
                    if (lNumericsFormat.Count > 0) ++lCountIncoherence;
                    if (lDateTimesFormat.Count > 0) ++lCountIncoherence;

                    if (lCountIncoherence >= 2)
                    {
                        // The message puts each non-empty bucket on its own line, with the headers
                        // of its components.
                        StringBuilder lSB = new StringBuilder(string.Format("Incoherent number formats for value axis '{0}' in transposition '{1}':", lCol.Name, lTransp.Name));
                        if (lTextsFormat.Count > 0)
                        {
                            lSB.AppendFormat("\nText formats for components: {0}", ComponentsListToString(lTextsFormat));
                        }
                        if (lNumericsFormat.Count > 0)
                        {
                            lSB.AppendFormat("\nNumeric formats for components: {0}", ComponentsListToString(lNumericsFormat));
                        }
                        if (lDateTimesFormat.Count > 0)
                        {
                            lSB.AppendFormat("\nDate/Time formats for components: {0}", ComponentsListToString(lDateTimesFormat));
                        }
                        AddToLog(lSB.ToString());
                    }
                }
            }
        }

    }
}
