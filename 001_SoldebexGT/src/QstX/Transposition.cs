using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Soldebex.GT.QstX {
  /// <summary>
  /// Turns a block of questions whose headers are made of parts joined by "__" into table rows.
  /// One part of a header names the value column, the other parts give the values of the axes,
  /// which become key columns. For example "Sales__France__N" and "Costs__France__N" give, on the
  /// row Country = France, Period = N, the columns Sales and Costs.
  /// </summary>
  /// <remarks>
  /// Package form, one element per transposition in "tables.xml":
  /// <code>
  /// &lt;transpos&gt;
  ///   &lt;transpo name="T1"&gt;
  ///     &lt;t&gt;                                   one header shape (TranpoTr)
  ///       &lt;a i="0" v="1"&gt;&lt;item&gt;Sales&lt;/item&gt;&lt;item&gt;Costs&lt;/item&gt;&lt;/a&gt;   value part
  ///       &lt;a i="1" name="Country"&gt;&lt;item&gt;France&lt;/item&gt;&lt;item&gt;Spain&lt;/item&gt;&lt;/a&gt;
  ///       &lt;a i="2" name="Period" d="1" h="Date_Arrete"&gt;&lt;item&gt;N&lt;/item&gt;&lt;item&gt;N-1&lt;/item&gt;&lt;/a&gt;
  ///     &lt;/t&gt;
  ///   &lt;/transpo&gt;
  /// &lt;/transpos&gt;
  /// </code>
  /// Each &lt;a&gt; is the part at position "i" of the header; exactly one has v="1" and lists the
  /// value column names, the others name an axis and list its values. An axis with d="1" is an
  /// anonymous date axis: its values are dates given relative to a reference date, the answer
  /// of the header named by "h", by default "Date_Arrete", the statement date. A relative date is
  /// a unit, D (day), W (week), M (month), Q (quarter), Y or N (year), optionally followed by a
  /// signed count: "N" is the reference date itself, "N-1" one year before, "M+2" two months after.
  /// </remarks>
  public class Transposition {
    /// <summary>
    /// One part of a header shape. A value part gives one TranspoAxe per value column name, whose
    /// Axe is that name; an axis part gives one TranspoAxe whose Axe is the axis (key column) name.
    /// </summary>
    public class TranspoAxe {
      private readonly int m_Index;
      private readonly bool m_IsAxeValeur;
      private readonly string m_Axe;
      private readonly bool m_IsDateAnon;
      private readonly string m_RefHeader;
      private readonly List<string> m_Items;

      internal TranspoAxe(int AIndex, bool AIsAxeValeur, string AAxe, bool AIsDateAnon, string ARefHeader, List<string> AItems) {
        m_Index = AIndex;
        m_IsAxeValeur = AIsAxeValeur;
        m_Axe = AAxe;
        m_IsDateAnon = AIsDateAnon;
        m_RefHeader = ARefHeader;
        m_Items = AItems;
      }

      /// <summary>
      /// Position of the part in the header, from 0.
      /// </summary>
      public int Index {
        get {
          return m_Index;
        }
      }

      public bool IsAxeValeur {
        get {
          return m_IsAxeValeur;
        }
      }

      public string Axe {
        get {
          return m_Axe;
        }
      }

      internal bool IsDateAnon {
        get {
          return m_IsDateAnon;
        }
      }

      /// <summary>
      /// Header of the reference date of an anonymous date axis; null on other parts.
      /// </summary>
      internal string RefHeader {
        get {
          return m_RefHeader;
        }
      }

      /// <summary>
      /// The values an axis part takes in headers; empty on a value part, whose value is Axe.
      /// </summary>
      internal List<string> Items {
        get {
          return m_Items;
        }
      }
    }

    /// <summary>
    /// One header shape: the parts of headers with Depth parts, in position order.
    /// </summary>
    public class TranpoTr : IEnumerable<TranspoAxe> {
      private readonly List<TranspoAxe> m_Axes = new List<TranspoAxe>();
      private int m_Depth;
      private int m_ValueIndex;

      private TranpoTr() {
      }

      /// <summary>
      /// Positions must run from 0 without a gap or a repeat, and exactly one of them is the value
      /// part, with at least one value name; an axis part needs a name.
      /// </summary>
      internal static TranpoTr FromQstX(XElement AElt, string ATranspoName) {
        TranpoTr tr = new TranpoTr();
        List<XElement> parts = AElt.Elements(Consts.IO.XML_A).ToList();
        tr.m_Depth = parts.Count;
        tr.m_ValueIndex = -1;
        bool[] seen = new bool[parts.Count];
        foreach (XElement part in parts) {
          int idx = XmlUtils.ReadXmlAttrInt32(part, Consts.IO.XML_I, -1);
          if (idx < 0 || idx >= parts.Count || seen[idx]) {
            throw new Exception(string.Format("Transposition '{0}': invalid part index {1}", ATranspoName, idx));
          }
          seen[idx] = true;
          List<string> items = part.Elements(Consts.IO.XML_ITEM).Select(e => e.Value).ToList();
          if (XmlUtils.ReadXmlAttrInt32(part, Consts.IO.XML_V, 0) != 0) {
            if (tr.m_ValueIndex >= 0 || items.Count == 0) {
              throw new Exception(string.Format("Transposition '{0}': one value part with values expected", ATranspoName));
            }
            tr.m_ValueIndex = idx;
            foreach (string item in items) {
              tr.m_Axes.Add(new TranspoAxe(idx, true, item, false, null, new List<string>()));
            }
          } else {
            string name = XmlUtils.ReadXmlAttrStr(part, Consts.IO.XML_NAME);
            if (string.IsNullOrEmpty(name)) {
              throw new Exception(string.Format("Transposition '{0}': axis without name at index {1}", ATranspoName, idx));
            }
            bool dateAnon = XmlUtils.ReadXmlAttrInt32(part, Consts.IO.XML_D, 0) != 0;
            string refHeader = dateAnon ? XmlUtils.ReadXmlAttrStr(part, Consts.IO.XML_H, DATE_ARRETE) : null;
            tr.m_Axes.Add(new TranspoAxe(idx, false, name, dateAnon, refHeader, items));
          }
        }
        if (tr.m_ValueIndex < 0) {
          throw new Exception(string.Format("Transposition '{0}': no value part", ATranspoName));
        }
        tr.m_Axes.Sort((a1, a2) => a1.Index.CompareTo(a2.Index));
        return tr;
      }

      /// <summary>
      /// The texts the part at AIndex takes: the value names or the axis values.
      /// </summary>
      internal List<string> ChoicesAt(int AIndex) {
        List<string> res = new List<string>();
        foreach (TranspoAxe ta in m_Axes) {
          if (ta.Index == AIndex) {
            if (ta.IsAxeValeur) {
              res.Add(ta.Axe);
            } else {
              res.AddRange(ta.Items);
            }
          }
        }
        return res;
      }

      public IEnumerator<TranspoAxe> GetEnumerator() {
        return m_Axes.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }

      /// <summary>
      /// Number of "__"-separated parts in the headers of this shape.
      /// </summary>
      public int Depth {
        get {
          return m_Depth;
        }
      }

      internal int ValueIndex {
        get {
          return m_ValueIndex;
        }
      }
    }

    /// <summary>
    /// A questionnaire header that the transposition covers, split into its parts.
    /// </summary>
    private sealed class TranspoHeader {
      public string Header;
      public TranpoTr Tr;
      public string[] Parts;
      public List<Component> Components;
    }

    private const string HEADER_SEPARATOR = "__";
    /// <summary>
    /// The statement date column: every CSV given to the transposition has it.
    /// </summary>
    private const string DATE_ARRETE = "Date_Arrete";
    private const string CSV_HEADER_COL = "##header##";
    private const string CSV_VALUE_COL = "##value##";
    private const string CSV_COMPONENT_COL = "##component##";

    private static readonly Regex ANON_DATE_REGEX = new Regex(@"^\s*([DWMQYN])\s*(?:([+-])\s*(\d+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly string m_Name;
    private readonly List<TranpoTr> m_Trs = new List<TranpoTr>();
    private readonly List<Column> m_Columns = new List<Column>();
    private readonly List<TranspoHeader> m_Headers = new List<TranspoHeader>();

    private Transposition(string AName) {
      m_Name = AName;
    }

    public static Transposition FromQstX(XElement AElt) {
      string name = XmlUtils.ReadXmlAttrStr(AElt, Consts.IO.XML_NAME);
      if (string.IsNullOrEmpty(name)) {
        throw new Exception("Transposition without name");
      }
      Transposition transpo = new Transposition(name);
      foreach (XElement eltTr in AElt.Elements(Consts.IO.XML_T)) {
        transpo.m_Trs.Add(TranpoTr.FromQstX(eltTr, name));
      }
      return transpo;
    }

    /// <summary>
    /// Builds every header the shapes can produce, keeps those that name components, adds this
    /// transposition to those components, and builds the columns: the axes first, in order of
    /// appearance, then one column per value name that has components. An anonymous date axis is a
    /// date column, another axis a varchar as long as its longest value, and a value column takes
    /// the type its components agree on.
    /// </summary>
    internal void BuildColumnsAndSetTranspo(HeadersHash AHash) {
      m_Columns.Clear();
      m_Headers.Clear();
      List<string> axisNames = new List<string>();
      Dictionary<string, int> axisLengths = new Dictionary<string, int>();
      Dictionary<string, bool> axisDates = new Dictionary<string, bool>();
      List<string> valueNames = new List<string>();
      Dictionary<string, List<Component>> valueComps = new Dictionary<string, List<Component>>();

      foreach (TranpoTr tr in m_Trs) {
        foreach (TranspoAxe ta in tr) {
          if (ta.IsAxeValeur) {
            if (!valueComps.ContainsKey(ta.Axe)) {
              valueNames.Add(ta.Axe);
              valueComps.Add(ta.Axe, new List<Component>());
            }
          } else {
            int len = ta.Items.Count == 0 ? 1 : ta.Items.Max(s => s.Length);
            int oldLen;
            if (!axisLengths.TryGetValue(ta.Axe, out oldLen)) {
              axisNames.Add(ta.Axe);
              axisLengths.Add(ta.Axe, len);
              axisDates.Add(ta.Axe, ta.IsDateAnon);
            } else if (len > oldLen) {
              axisLengths[ta.Axe] = len;
            }
          }
        }

        string[] parts = new string[tr.Depth];
        List<List<string>> choices = new List<List<string>>();
        for (int i = 0; i < tr.Depth; i++) {
          choices.Add(tr.ChoicesAt(i));
        }
        CollectHeaders(AHash, tr, choices, parts, 0, valueComps);
      }

      foreach (string axis in axisNames) {
        m_Columns.Add(new Column(axis, axisDates[axis] ? ColumnType.ctDate : ColumnType.ctVarChar, axisLengths[axis]));
      }
      foreach (string value in valueNames) {
        List<Component> comps = valueComps[value];
        if (comps.Count == 0) {
          continue;
        }
        Column col = new Column(value, ColumnType.ctVarChar, comps.Max(c => c.ColumnLength));
        foreach (Component comp in comps) {
          col.AddTranspoComponent(comp);
        }
        // The method removes controls from the list it is given, so it gets a copy.
        col.SetColumnTypeFromComponents(new List<Component>(comps));
        m_Columns.Add(col);
      }
    }

    /// <summary>
    /// Fills the parts position by position; each complete header found among the components is
    /// kept, and its components are linked to this transposition once each.
    /// </summary>
    private void CollectHeaders(HeadersHash AHash, TranpoTr ATr, List<List<string>> AChoices, string[] AParts, int APos, Dictionary<string, List<Component>> AValueComps) {
      if (APos == AParts.Length) {
        string header = string.Join(HEADER_SEPARATOR, AParts);
        List<Component> comps = AHash.GetComponentList(header);
        if (comps == null || comps.Count == 0) {
          return;
        }
        List<Component> valueList = AValueComps[AParts[ATr.ValueIndex]];
        foreach (Component comp in comps) {
          if (comp.Transpos == null) {
            comp.Transpos = new List<Transposition>();
          }
          if (!comp.Transpos.Contains(this)) {
            comp.Transpos.Add(this);
          }
          if (!valueList.Contains(comp)) {
            valueList.Add(comp);
          }
        }
        m_Headers.Add(new TranspoHeader { Header = header, Tr = ATr, Parts = (string[])AParts.Clone(), Components = comps });
        return;
      }
      foreach (string choice in AChoices[APos]) {
        AParts[APos] = choice;
        CollectHeaders(AHash, ATr, AChoices, AParts, APos + 1, AValueComps);
      }
    }

    /// <summary>
    /// Reads a relative date such as "N-1" against ARef; false when the text is not one.
    /// </summary>
    private static bool TryResolveAnonDate(string ALabel, DateTime ARef, out DateTime ADate) {
      ADate = ARef;
      Match m = ANON_DATE_REGEX.Match(ALabel ?? "");
      if (!m.Success) {
        return false;
      }
      int count = 0;
      if (m.Groups[3].Success) {
        count = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        if (m.Groups[2].Value == "-") {
          count = -count;
        }
      }
      switch (char.ToUpperInvariant(m.Groups[1].Value[0])) {
        case 'D':
          ADate = ARef.AddDays(count);
          break;
        case 'W':
          ADate = ARef.AddDays(7 * count);
          break;
        case 'M':
          // AddMonths keeps the day when the month has it and takes the month's last day
          // otherwise, so 31 March minus one month is the end of February.
          ADate = ARef.AddMonths(count);
          break;
        case 'Q':
          ADate = ARef.AddMonths(3 * count);
          break;
        default:
          ADate = ARef.AddYears(count);
          break;
      }
      return true;
    }

    /// <summary>
    /// Writes the headers this transposition covers, for the transposition program to map table
    /// rows back onto questionnaire headers (its -trCsvQst file). One line per header, in the
    /// CSV form of the data files (list separator, UTF-8): column "##header##", one column per
    /// axis with the header's value for it, and column "##value##" with the value column name;
    /// with AIsCompDet, a last column "##component##" holds the index of the header's first
    /// component. An axis that the header's shape does not have is left empty. The statement date
    /// is the only date known when sending, so every anonymous date is resolved against
    /// ADateArrete and written as a short date of ACultureInfo, the current culture when null; a
    /// value that is not a relative date is written as it is.
    /// </summary>
    public void SaveHeadersToCsv(string AFileName, DateTime ADateArrete, CultureInfo ACultureInfo, bool AIsCompDet) {
      CultureInfo culture = ACultureInfo ?? CultureInfo.CurrentCulture;
      List<string> axisNames = GetAxesHorsValeur();
      int rows = m_Headers.Count;
      string[] headerVals = new string[rows];
      string[] valueVals = new string[rows];
      string[] compVals = new string[rows];
      Dictionary<string, string[]> axisVals = new Dictionary<string, string[]>();
      foreach (string axis in axisNames) {
        axisVals.Add(axis, Enumerable.Repeat("", rows).ToArray());
      }

      for (int r = 0; r < rows; r++) {
        TranspoHeader th = m_Headers[r];
        headerVals[r] = th.Header;
        valueVals[r] = th.Parts[th.Tr.ValueIndex];
        compVals[r] = th.Components[0].Index.ToString(CultureInfo.InvariantCulture);
        foreach (TranspoAxe ta in th.Tr) {
          if (ta.IsAxeValeur) {
            continue;
          }
          string val = th.Parts[ta.Index];
          DateTime date;
          if (ta.IsDateAnon && TryResolveAnonDate(val, ADateArrete, out date)) {
            val = date.ToString("d", culture);
          }
          axisVals[ta.Axe][r] = val;
        }
      }

      CsvColumnOrganized<string> csv = new CsvColumnOrganized<string>(true);
      AddCsvColumn(csv, CSV_HEADER_COL, headerVals);
      foreach (string axis in axisNames) {
        AddCsvColumn(csv, axis, axisVals[axis]);
      }
      AddCsvColumn(csv, CSV_VALUE_COL, valueVals);
      if (AIsCompDet) {
        AddCsvColumn(csv, CSV_COMPONENT_COL, compVals);
      }
      csv.SaveToFile(AFileName, culture, CsvUtils.GetDefaultSaveEncoding(), CsvUtils.ListSeparator(), CsvUtils.DEF_QUOTECHAR);
    }

    private static void AddCsvColumn(CsvColumnOrganized<string> ACsv, string AName, string[] AValues) {
      CsvColumn<string> col = new CsvColumn<string>(AName);
      col.AddValues(AValues);
      ACsv.AddColumn(col);
    }

    /// <summary>
    /// Names of the key columns, that is every axis but the value part, in column order.
    /// </summary>
    public List<string> GetAxesHorsValeur() {
      List<string> res = new List<string>();
      foreach (TranpoTr tr in m_Trs) {
        foreach (TranspoAxe ta in tr) {
          if (!ta.IsAxeValeur && !res.Contains(ta.Axe)) {
            res.Add(ta.Axe);
          }
        }
      }
      return res;
    }

    /// <summary>
    /// Names of the anonymous date axes: after the transposition these columns hold dates.
    /// </summary>
    public List<string> GetAxesDateAnon() {
      List<string> res = new List<string>();
      foreach (TranpoTr tr in m_Trs) {
        foreach (TranspoAxe ta in tr) {
          if (ta.IsDateAnon && !res.Contains(ta.Axe)) {
            res.Add(ta.Axe);
          }
        }
      }
      return res;
    }

    /// <summary>
    /// Headers whose answer is the reference date of an anonymous date axis, once each; before
    /// the transposition their column must hold a plain date.
    /// </summary>
    public List<string> GetHeadersDateAnon() {
      List<string> res = new List<string>();
      foreach (TranpoTr tr in m_Trs) {
        foreach (TranspoAxe ta in tr) {
          if (ta.IsDateAnon && !res.Contains(ta.RefHeader)) {
            res.Add(ta.RefHeader);
          }
        }
      }
      return res;
    }

    public string Name {
      get {
        return m_Name;
      }
    }

    /// <summary>
    /// The transposition's own arguments for the transposition program, to which the caller adds
    /// the file arguments: -trName"NAME" then one -trTr"..." per header shape, which lists its
    /// parts in position order separated by ';': "i=V1|V2" for the value part and its value names,
    /// "i:AXIS" for an axis, "i:AXIS@REF" for an anonymous date axis whose reference date is in
    /// column REF. For example: -trName"T1" -trTr"0=Sales|Costs;1:Country;2:Period@Date_Arrete".
    /// </summary>
    public string CmdLine {
      get {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendFormat("-trName\"{0}\"", m_Name);
        foreach (TranpoTr tr in m_Trs) {
          List<string> specs = new List<string>();
          for (int i = 0; i < tr.Depth; i++) {
            if (i == tr.ValueIndex) {
              specs.Add(i.ToString(CultureInfo.InvariantCulture) + "=" + string.Join("|", tr.ChoicesAt(i)));
            } else {
              TranspoAxe ta = tr.First(a => a.Index == i);
              string spec = i.ToString(CultureInfo.InvariantCulture) + ":" + ta.Axe;
              if (ta.IsDateAnon) {
                spec += "@" + ta.RefHeader;
              }
              specs.Add(spec);
            }
          }
          sb.AppendFormat(" -trTr\"{0}\"", string.Join(";", specs));
        }
        return sb.ToString();
      }
    }

    /// <summary>
    /// Built by BuildColumnsAndSetTranspo; empty before.
    /// </summary>
    public List<Column> Columns {
      get {
        return m_Columns;
      }
    }

    public List<TranpoTr> ListTrs {
      get {
        return m_Trs;
      }
    }
  }
}
