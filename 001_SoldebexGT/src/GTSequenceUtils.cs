
/*
 * Serializes sequence steps and their execution results to XML, builds the XML parameter strings
 * handed to actions at prepare and execute time, and checks whether a set of axis values is
 * allowed by a table-based filter. Entry carries the shared step header. SequenceEntry and
 * SequenceEntryResult each wrap one Entry and add their own payload. The ActionHelper builders
 * create a writer over an in-memory stream, write a "root" element, close the writer and return
 * the stream as a string. ItemFilter reads distinct rows of its filter columns for one identifier
 * and compares a given set of axis values against them.
 */
using static Soldebex.GT.Logs;
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace Soldebex.GT
{
    /// <summary>
    /// Step header shared by step definitions and step results. It is written as attributes, so it
    /// must be serialized onto an element that is already open.
    /// </summary>
    public class Entry
    {
        public int ExecutionOrder;
        public EntryType Type;
        /// <summary>
        /// Read through the 32-bit attribute reader, so an id loaded from XML fits the int range
        /// even though the field is long.
        /// </summary>
        public long ActionId;
        public int ActionType;
        public bool Filtered;

        /// <summary>
        /// Only "Filters" gets an explicit default of 0 when absent. Filtered is true only for the
        /// exact value 1, so "2" gives false.
        /// </summary>
        public void FromXml(XElement root)
        {
            ExecutionOrder = XmlUtils.ReadXmlAttrInt32(root, "Idx");
            Type = (EntryType)XmlUtils.ReadXmlAttrInt32(root, "Type");
            ActionId = XmlUtils.ReadXmlAttrInt32(root, "AId");
            ActionType = XmlUtils.ReadXmlAttrInt32(root, "ActType");
            Filtered = XmlUtils.ReadXmlAttrInt32(root, "Filters", 0) == 1 ? true : false;

        }

        /// <summary>
        /// Writes attributes only. XmlWriter accepts attributes only before any child content, so
        /// this must run right after the caller's WriteStartElement.
        /// </summary>
        public void ToXml(XmlWriter AWriter)
        {

            AWriter.WriteAttributeString("Idx", ExecutionOrder.ToString());
            AWriter.WriteAttributeString("Type", ((int)Type).ToString());
            AWriter.WriteAttributeString("AId", ActionId.ToString());
            AWriter.WriteAttributeString("ActType", ActionType.ToString());
            AWriter.WriteAttributeString("Filters", Filtered ? "1" : "0");
        }


    }
    public class SequenceEntry
    {
        public Entry Entry = new Entry();
        public string ActionName;
        public EntryParams ActionParams = new EntryParams();

        /// <summary>
        /// Name and Params are child elements of root, while the header fields are attributes on
        /// root itself.
        /// </summary>
        public void FromXml(XElement root)
        {

            ActionName = XmlUtils.ReadXmlEltStr(root, "Name", "");
            Entry.FromXml(root);

            var actParam = root.Element("Params");
            ActionParams.FromXML(actParam);

        }

        /// <summary>
        /// The header attributes go first because the Params child element would close the
        /// attribute section of the current element.
        /// </summary>
        public void ToXml(XmlWriter AWriter)
        {

            Entry.ToXml(AWriter);

            AWriter.WriteStartElement("Params");
            this.ActionParams.ToXml(AWriter);
            AWriter.WriteEndElement();

        }


    }

    /// <summary>
    /// Outcome of running one step: the step header plus status id, status, error code and text,
    /// and a warning flag.
    /// </summary>
    public class SequenceEntryResult
    {
        public Entry Entry = new Entry();
        public long StatusId;
        public GTAction.Status Status;
        public int ErrCode;
        public string ErrMessage;
        public bool HasWarning;

        /// <summary>
        /// Entry.ToXml runs before the WriteElementString calls so that its attributes land on the
        /// still-open parent element.
        /// </summary>
        public void ToXml(XmlWriter AWriter)
        {

            Entry.ToXml(AWriter);
            AWriter.WriteElementString("ACSId", StatusId.ToString());
            AWriter.WriteElementString("Status", ((int)Status).ToString());
            AWriter.WriteElementString("ErrorCode", ErrCode.ToString());
            AWriter.WriteElementString("ErrorText", ErrMessage);
            AWriter.WriteElementString("HasWarning", HasWarning ? "1" : "0");
        }
    }

    /// <summary>
    /// Stateless static builders. Each returns a self-contained XML string whose top element is
    /// "root".
    /// </summary>
    public struct ActionHelper
    {

        //=======================================
        //	Paramètres d'activation !
        //=======================================
        public static string StatementDatePrepareParams(DateTime StatementDate)
        {

            // The writer targets the returned MemoryStream. Close flushes it before StreamToString
            // reads the stream, and the finally block disposes the writer even when a write
            // throws.
            XmlWriter xw = XmlUtils.GetNewWriter(out MemoryStream stream, false);
            try
            {
                xw.WriteStartElement("root");

                // The statement date is the only value this prepare payload carries.
                XmlUtils.WriteStringToXml(xw, "DateArrete", ConvertUtils.ToDateArreteFmt(StatementDate, false));

                xw.WriteFullEndElement();
                xw.Close();

                return StringUtils.StreamToString(stream);
            }
            finally
            {
                if (xw != null) xw.Dispose();
            }
        }

        /// <summary>
        /// Only camp launch, questionnaire restitution and RST launch receive a DateArrete payload;
        /// every other action type is prepared with an empty string. When no date is given,
        /// StatementDate defaults to DateTime's default value, 0001-01-01.
        /// </summary>
        public static string PrepareAction(ref GTAction act, DateTime StatementDate = new DateTime())
        {

            string prepareParams = "";

            switch (act.ActionType())
            {
                case GTAction.ACT_LAUNCH_CAMP:
                case GTAction.ACT_RESTITUTION_QST:
                case GTAction.ACT_LAUNCH_RST: prepareParams = StatementDatePrepareParams(StatementDate); break;
            }

            return act.Prepare(prepareParams);
        }

        /// <summary>
        /// Produces the same shape as StatementDatePrepareParams: a root element holding only
        /// DateArrete.
        /// </summary>
        public static string CloseCampExecutionParams(DateTime StatementDate)
        {
            XmlWriter xw = XmlUtils.GetNewWriter(out MemoryStream stream, false);
            try {
                xw.WriteStartElement("root");

                XmlUtils.WriteStringToXml(xw, "DateArrete", ConvertUtils.ToDateArreteFmt(StatementDate, false));

                xw.WriteFullEndElement();
                xw.Close();

                return StringUtils.StreamToString(stream);
            }
            finally
            {
                if (xw != null) xw.Dispose();
            }
        }

        /// <summary>
        /// Adds DiagMode to the date and, optionally, a list of ids. Each id is narrowed to int by
        /// the cast before it is written.
        /// </summary>
        public static string IntegrateCampExecutionParams(DateTime StatementDate, List<long> qstIdList = null, bool filtered = false, bool diagnostic = false)
        {
            XmlWriter xw = XmlUtils.GetNewWriter(out MemoryStream stream, false);
            try
            {
                xw.WriteStartElement("root");

                XmlUtils.WriteStringToXml(xw, "DateArrete", ConvertUtils.ToDateArreteFmt(StatementDate, false));
                XmlUtils.WriteBoolToXml(xw, "DiagMode", diagnostic);

                // Entities is written only when both conditions hold. With filtered true and an
                // empty list, an empty Entities element is still emitted, which differs from
                // omitting it.
                if (filtered && qstIdList != null)
                {
                    xw.WriteStartElement("Entities");
                    foreach (long qstId in qstIdList)
                        XmlUtils.WriteIntToXml(xw, "Item", (int)qstId);
                    xw.WriteEndElement();
                }

                xw.WriteFullEndElement();
                xw.Close();

                return StringUtils.StreamToString(stream);
            }
            finally
            {
                if (xw != null) xw.Dispose();
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException before any writer is created if act is not a
        /// GTActionRelance. AutoSelect is fixed to true, and because SelectMode is a single value
        /// compared against three modes, at most one of the three AutoSelect flags is true.
        /// </summary>
        public static string RelanceExecutionParams(SequenceEntry entry, GTAction act, DateTime StatementDate, long qstId = -1, List<AxesValues> entities = null)
        {
            GTActionRelance relance = (GTActionRelance)act;
            XmlWriter xw = XmlUtils.GetNewWriter(out MemoryStream stream, false);
            try
            {
                xw.WriteStartElement("root");

                XmlUtils.WriteStringToXml(xw, "DateArrete", ConvertUtils.ToDateArreteFmt(StatementDate, false));
                XmlUtils.WriteBoolToXml(xw, "AutoSelect", true);
                XmlUtils.WriteBoolToXml(xw, "AutoSelectNoAnswers", entry.ActionParams.SelectMode == AutoSelectMode.NoAnswers);
                XmlUtils.WriteBoolToXml(xw, "AutoSelectPending", entry.ActionParams.SelectMode == AutoSelectMode.Pending);
                XmlUtils.WriteBoolToXml(xw, "AutoSelectInvalidated", entry.ActionParams.SelectMode == AutoSelectMode.Invalidated);

                // The entity list is written only for filtered steps that were given entities.
                // Each entity becomes a VS element containing one V per diffusion column, carrying
                // the name in C, the type in T, the usage as an int in U, and the value as text.
                if (entry.Entry.Filtered && entities != null)
                {
                    xw.WriteStartElement("List");
                    foreach (AxesValues values in entities)
                    {
                        xw.WriteStartElement("VS");
                        foreach (AxisValue axis in values)
                        {
                            // Columns whose usage lacks the diffusion flag are skipped, so an
                            // entity with no diffusion columns yields an empty VS.
                            if ((axis.ColUsage & ColumnUsage.cuAxeDiffusion) == ColumnUsage.cuAxeDiffusion)
                            {
                                xw.WriteStartElement("V");
                                xw.WriteAttributeString("C", axis.ColName);
                                xw.WriteAttributeString("T", axis.ColType.ToString());
                                xw.WriteAttributeString("U", ((int)axis.ColUsage).ToString());
                                xw.WriteString(axis.Value.ToString());
                                xw.WriteEndElement();
                            }
                        }
                        xw.WriteEndElement();
                    }
                    xw.WriteEndElement();
                }

                // Message settings are serialized by the step's own params between the entity list
                // and the Params block.
                entry.ActionParams.SendMsg.ToXml(xw);

                // The attachment flags come from the relance action itself, not from the step
                // parameters.
                xw.WriteStartElement("Params");
                XmlUtils.WriteBoolToXml(xw, "AttachQst", relance.AttachQst());
                XmlUtils.WriteBoolToXml(xw, "AttachHisto", relance.AttachHisto());
                xw.WriteFullEndElement();

                xw.WriteFullEndElement();
                xw.Close();

                return StringUtils.StreamToString(stream);
            }
            finally
            {
                if (xw != null) xw.Dispose();
            }
        }

        /// <summary>
        /// Produces a root element with no content.
        /// </summary>
        public static string SQLExecutionParams()
        {
            XmlWriter xw = XmlUtils.GetNewWriter(out MemoryStream stream, false);
            try
            {
                xw.WriteStartElement("root");
                xw.WriteFullEndElement();
                xw.Close();

                return StringUtils.StreamToString(stream);
            }
            finally
            {
                if (xw != null) xw.Dispose();
            }
        }

        /// <summary>
        /// Loads the kernel's lines first, then converts each line index in order, so result[i]
        /// corresponds to kernel.Lines[i].
        /// </summary>
        public static List<AxesValues> AxesValuesListFromKernel(DB dbCal, DiffusionKernel kernel)
        {
            kernel.GetKernelLinesAndSQL(dbCal, null, 0);
            List<AxesValues> result = new List<AxesValues>();
            for (int line = 0; line < kernel.Lines.Count(); line++)
                result.Add(kernel.LineToAxesValues(line, true));
            return result;
        }

        /// <summary>
        /// Joins the values of diffusion columns with '-'. The separator test uses the position
        /// among all columns, so for [A diffusion=1, B diffusion=2, C other] the result is "1-2-".
        /// </summary>
        public static string GetEntityString(AxesValues axes)
        {
            StringBuilder sb = new StringBuilder();
            for (int idx = 0; idx < axes.Count(); idx++)
            {
                if ((axes[idx].ColUsage & ColumnUsage.cuAxeDiffusion) != 0)
                {
                    sb.Append(Convert.ToString(axes[idx].Value));
                    if (idx < axes.Count() - 1)
                        sb.Append('-');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null date table is only logged, not treated as an error, and execution continues.
        /// ReadDateArrete is called once for the log line and again for the actual call.
        /// </summary>
        public static string ActionWithKernel(SequenceEntry entry, List<AxesValues> entities, SourceDateArrete statmentDateSrc)
        {
            if (statmentDateSrc.Table == null)
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "null date src");
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "date {0}", statmentDateSrc.ReadDateArrete());
            return ActionWithKernel(entry, entities, statmentDateSrc.ReadDateArrete());
        }

        /// <summary>
        /// DiagMode and Preview are fixed to false, while DoSign and DoCryptAnswer come from the
        /// step parameters. The Kernel element holds a Columns header followed by one VS per
        /// entity.
        /// </summary>
        public static string ActionWithKernel(SequenceEntry entry, List<AxesValues> entities, DateTime statmenteDate)
        {
            XmlWriter xw = XmlUtils.GetNewWriter(out MemoryStream stream, false);
            try
            {
                xw.WriteStartElement("root");

                XmlUtils.WriteStringToXml(xw, "DateArrete", ConvertUtils.ToDateArreteFmt(statmenteDate, false));
                XmlUtils.WriteBoolToXml(xw, "DiagMode", false);
                XmlUtils.WriteBoolToXml(xw, "DoSign", entry.ActionParams.DoSign);
                XmlUtils.WriteBoolToXml(xw, "DoCryptAnswer", entry.ActionParams.DoCrypt);
                XmlUtils.WriteBoolToXml(xw, "Preview", false);

                xw.WriteStartElement("Kernel");
                xw.WriteStartElement("Columns");
                // The header is taken from the first entity after sorting it by column name. Every
                // row is sorted the same way, so row values line up with the header when all
                // entities share the same columns. An empty list yields an empty Columns element
                // and no VS rows.
                if (entities.Count > 0)
                {
                    AxesValues header = entities[0];
                    header.SortByColumnNames();
                    for (int col = 0; col < header.Count; col++)
                    {
                        AxisValue axis = header[col];
                        xw.WriteStartElement("Column");
                        xw.WriteAttributeString("U", ((int)axis.ColUsage).ToString());
                        xw.WriteAttributeString("T", axis.ColType.ToString());
                        xw.WriteString(axis.ColName);
                        xw.WriteFullEndElement();
                    }
                }
                xw.WriteFullEndElement();

                for (int row = 0; row < entities.Count; row++)
                {
                    AxesValues values = entities[row];
                    values.SortByColumnNames();
                    // The row position is written as the Idx attribute, giving 0-based indices
                    // that match the list order.
                    values.SaveToXml(xw, "VS", "Idx", row, false);
                }
                xw.WriteFullEndElement();

                xw.WriteFullEndElement();
                xw.Close();

                return StringUtils.StreamToString(stream);
            }
            finally
            {
                if (xw != null) xw.Dispose();
            }
        }

        /// <summary>
        /// Same date-source handling as the ActionWithKernel overload, including the logging and
        /// the double read.
        /// </summary>
        public static string ActionOpenCloseQst(List<AxesValues> entities, SourceDateArrete statmentDateSrc)
        {
            if (statmentDateSrc.Table == null)
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "null date src");
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "date {0}", statmentDateSrc.ReadDateArrete());
            return ActionOpenCloseQst(entities, statmentDateSrc.ReadDateArrete());
        }

        /// <summary>
        /// Same Kernel layout as ActionWithKernel, but root carries only DateArrete, without the
        /// DiagMode, signing, encryption or Preview flags.
        /// </summary>
        public static string ActionOpenCloseQst(List<AxesValues> entities, DateTime statmenteDate)
        {
            XmlWriter xw = XmlUtils.GetNewWriter(out MemoryStream stream, false);
            try
            {
                xw.WriteStartElement("root");

                XmlUtils.WriteStringToXml(xw, "DateArrete", ConvertUtils.ToDateArreteFmt(statmenteDate, false));

                xw.WriteStartElement("Kernel");
                xw.WriteStartElement("Columns");
                if (entities.Count > 0)
                {
                    AxesValues firstLine = entities[0];
                    firstLine.SortByColumnNames();
                    for (int col = 0; col < firstLine.Count; col++)
                    {
                        AxisValue column = firstLine[col];
                        xw.WriteStartElement("Column");
                        xw.WriteAttributeString("U", ((int)column.ColUsage).ToString());
                        xw.WriteAttributeString("T", column.ColType.ToString());
                        xw.WriteString(column.ColName);
                        xw.WriteFullEndElement();
                    }
                }
                xw.WriteFullEndElement();

                for (int lineIdx = 0; lineIdx < entities.Count; lineIdx++)
                {
                    AxesValues line = entities[lineIdx];
                    line.SortByColumnNames();
                    line.SaveToXml(xw, "VS", "Idx", lineIdx, false);
                }
                xw.WriteFullEndElement();

                xw.WriteFullEndElement();
                xw.Close();

                return StringUtils.StreamToString(stream);
            }
            finally
            {
                if (xw != null) xw.Dispose();
            }
        }

        /// <summary>
        /// Builds a trace with file information requested, one frame per line, in the order the
        /// frames are returned.
        /// </summary>
        public static string GetAllFootprints(Exception x)
        {
            StackFrame[] frames = new StackTrace(x, true).GetFrames();
            StringBuilder sb = new StringBuilder();
            foreach (StackFrame frame in frames)
                sb.AppendLine(frame.ToString());
            return sb.ToString();
        }
    }

    /// <summary>
    /// Filter rule naming a table, the identifier column used to select rows, and the filter
    /// columns whose values define what an identifier may access.
    /// </summary>
    internal class ItemFilter
    {
        public const char AXESFILTRANTS_SEP = ';';

        public string AxeIdent;
        public string TableName;
        public List<string> AxesFiltrants;
        public Group Parent;

        /// <summary>
        /// The filter columns are split on ';' and sorted, so "B;A" and "A;B" produce the same
        /// list. A null AAxesFiltrants throws on Split, and an empty string yields one empty column
        /// name.
        /// </summary>
        public ItemFilter(Group AParent, string ATableName, string AAxeIdent, string AAxesFiltrants)
        {
            Parent = AParent;
            TableName = ATableName;
            AxeIdent = AAxeIdent;
            AxesFiltrants = AAxesFiltrants.Split(AXESFILTRANTS_SEP).ToList();
            AxesFiltrants.Sort((s1, s2) => string.Compare(s1, s2));
        }

        /// <summary>
        /// Because both lists were sorted in the constructor, the comparison is independent of the
        /// original column order. Parent is not compared, and duplicate names count toward the
        /// length.
        /// </summary>
        public bool Equal(ItemFilter AFilter)
        {
            if (TableName != AFilter.TableName)
                return false;
            if (AxeIdent != AFilter.AxeIdent)
                return false;
            if (AxesFiltrants.Count != AFilter.AxesFiltrants.Count)
                return false;
            for (int i = 0; i < AxesFiltrants.Count; i++)
            {
                if (AxesFiltrants[i] != AFilter.AxesFiltrants[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the sorted list, so "B;A" comes back as "A;B". The intermediate "A;B;" is
        /// passed to RemoveLastChar with the separator.
        /// </summary>
        public string AxesFiltrantsToString()
        {
            string result = "";
            if (AxesFiltrants != null)
            {
                foreach (string axe in AxesFiltrants)
                    result = result + axe + AXESFILTRANTS_SEP;
                result = StringUtils.RemoveLastChar(result, AXESFILTRANTS_SEP);
            }
            return result;
        }

        /// <summary>
        /// Selects the filter columns from TableName (aliased F) where the identifier column equals
        /// a bound parameter. CSV columns follow the sorted AxesFiltrants order, and duplicate rows
        /// are dropped while first-seen order is kept.
        /// </summary>
        public CsvLineOrganized<object> GetCSV(DB ACliDB, string AIdentifier)
        {
            CsvLineOrganized<object> csv = new CsvLineOrganized<object>(true);
            string paramName = ACliDB.SQLMakeParam("PARAM1");
            string columns = "";
            int colCount = AxesFiltrants.Count;
            for (int i = 0; i < colCount; i++)
            {
                columns = columns + ACliDB.DDLColName("F", AxesFiltrants[i], true) + ",";
                csv.AddColumn(AxesFiltrants[i], null);
            }
            columns = StringUtils.RemoveLastChar(columns, ',');

            using (DBCommand Sql = ACliDB.CreateCommand(string.Format("SELECT {0} FROM {1} F WHERE {2} = {3}", columns, ACliDB.DDLTableName(TableName), ACliDB.DDLColName("F", AxeIdent, true), paramName)))
            {
                Sql.AddParameter(paramName, AIdentifier);
                // Rows are compared by content through ObjectArrayComparer, not by array
                // reference; without it, every freshly allocated row would count as new.
                HashSet<object[]> seen = new HashSet<object[]>(ComparerUtils.ObjectArrayComparer);
                using (var reader = Sql.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[colCount];
                        for (int col = 0; col < colCount; col++)
                            values[col] = reader.GetValue(col);
                        if (!seen.Contains(values))
                        {
                            csv.AddLine(values.ToList(), null);
                            seen.Add(values);
                        }
                    }
                }
            }
            return csv;
        }

        /// <summary>
        /// Throws EGtCommandInsufficientRights when hasRightsForKVValues finds no matching row.
        /// </summary>
        public void CheckRightsForKVValues(DB ACliDB, string AIdentifier, AxesValues AKVValues)
        {
            if (!hasRightsForKVValues(ACliDB, AIdentifier, AKVValues))
                throw new EGtCommandInsufficientRights();
        }

        /// <summary>
        /// Returns false when the identifier has no rows. Otherwise it builds an expected row
        /// aligned to the CSV columns by name and returns true on the first CSV row equal to it.
        /// For example, filter columns [Region, Site] with KV values Site=3 and Region=N give
        /// expected [N, 3]. A filter column missing from the KV values stays null in expected, so
        /// it matches only rows the comparer treats as equal to null there.
        /// </summary>
        public bool hasRightsForKVValues(DB ACliDB, string AIdentifier, AxesValues AKVValues)
        {
            CsvLineOrganized<object> csv = GetCSV(ACliDB, AIdentifier);
            if (csv.RecordCount == 0)
                return false;

            List<string> kvColumns = AKVValues.GetColumns().ToList();
            object[] kvValues = AKVValues.GetValues();
            object[] expected = new object[csv.ColumnNames.Count];
            for (int col = 0; col < csv.ColumnNames.Count; col++)
            {
                int pos = kvColumns.IndexOf(csv.ColumnNames[col]);
                if (pos >= 0)
                    expected[col] = kvValues[pos];
            }

            for (int line = 0; line < csv.RecordCount; line++)
            {
                object[] current = csv.GetLine(line).ToArray();
                if (ComparerUtils.ObjectArrayComparer.Equals(current, expected))
                    return true;
            }
            return false;
        }
    }
}
