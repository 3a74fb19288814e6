using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Ionic.Zip;

namespace Soldebex.GT.QstX {
  /// <summary>
  /// Fills a questionnaire from a package file (.qstx), a zip archive of XML entries.
  /// </summary>
  /// <remarks>
  /// Entries read, by their names in Consts.IO:
  /// <list type="bullet">
  /// <item>"workbook.xml" (required): &lt;workbook&gt;&lt;sheets&gt;&lt;sheet name="..."/&gt;...&lt;/sheets&gt;&lt;/workbook&gt;, the sheets in order.</item>
  /// <item>"components.xml" (required): &lt;components&gt; with one element per component, numbered
  /// by position, read by Component.FromQstX; the reader adds "s" (sheet index), "r" (cell, as
  /// "B3"), "f" (1 for a formula) and "format" (a Consts.NumberFormatTypes value).</item>
  /// <item>"containers.xml": &lt;containers&gt; with &lt;multitabs&gt;&lt;multitab name="..."&gt;
  /// &lt;sheets&gt;&lt;sheet i="sheet index"/&gt;&lt;/sheets&gt;&lt;item&gt;item name&lt;/item&gt;...
  /// &lt;/multitab&gt;&lt;/multitabs&gt; and &lt;patterns&gt; of &lt;pattern&gt; elements read by
  /// PatternBuilder.FromQstX.</item>
  /// <item>"tables.xml": &lt;tables&gt;&lt;transpos&gt; of &lt;transpo&gt; elements read by
  /// Transposition.FromQstX.</item>
  /// <item>"gtserverinfo.xml": the server data, read by GTServerSentQstInfo.FromQstX.</item>
  /// <item>"answers/##infos##.xml": the answer data, read by AnswerInfo.FromQstX.</item>
  /// <item>the answers, one entry per container and item as Consts.IO.xmlAnswer names them, and
  /// "answers/GROUP/items.xml", &lt;items&gt;&lt;item&gt;name&lt;/item&gt;...&lt;/items&gt;, the
  /// answered items of a multitab group; attachments in "answers/medias/N.bin" or
  /// "answers/medias/N".</item>
  /// </list>
  /// Entries that are not required and are missing are skipped.
  /// </remarks>
  internal class Reader {
    private readonly Questionnaire m_Qst;
    private ZipFile m_Zip;

    public Reader(Questionnaire AQst) {
      m_Qst = AQst;
    }

    /// <summary>
    /// The structure is read in every mode, since answers refer to components by index, then the
    /// server data. The mode then decides what else is read: None nothing more; AnswerInfo the
    /// answer data; RootNoAttach the answer data and the root answers without attachments;
    /// Branch the answer data and, with attachments, the answers on the way from the root to
    /// ABranchContainer; Complete the answer data and every answer with attachments.
    /// ABranchItems gets the answered items of the branch's multitab group in Branch mode, and is
    /// null otherwise or when the branch has no group.
    /// </summary>
    public void LoadFromFile(string AFileName, AnswerMode AMode, Container ABranchContainer, out List<string> ABranchItems) {
      ABranchItems = null;
      if (AMode == AnswerMode.Branch && ABranchContainer == null) {
        throw new EGtException("Branch mode without container");
      }
      using (ZipFile zip = ZipFile.Read(AFileName)) {
        m_Zip = zip;
        try {
          ReadSheets();
          ReadComponents();
          ReadContainers();
          ReadTranspositions();
          XElement info = LoadXml(Consts.IO.xmlGtServerSentInfo(), false);
          if (info != null) {
            m_Qst.QstSentInfo.FromQstX(info);
          }
          if (AMode == AnswerMode.None) {
            return;
          }
          info = LoadXml(Consts.IO.xmlAnswerInfos(), false);
          if (info != null) {
            m_Qst.AnswerInfo.FromQstX(info);
          }
          switch (AMode) {
            case AnswerMode.RootNoAttach:
              ReadAnswers(new Container("", ""), 0, false);
              break;
            case AnswerMode.Branch:
              ABranchItems = ReadBranch(ABranchContainer);
              break;
            case AnswerMode.Complete:
              ReadAllAnswers();
              break;
          }
        } finally {
          m_Zip = null;
        }
      }
    }

    /// <summary>
    /// The bytes of attachment AIndex, from "answers/medias/N.bin" or, failing that,
    /// "answers/medias/N"; null when neither is in the package.
    /// </summary>
    public MemoryStream ReadAnswerMedia(int AIndex) {
      ZipEntry entry = m_Zip[Consts.IO.xmlAnswerMedia(AIndex, true)] ?? m_Zip[Consts.IO.xmlAnswerMedia(AIndex, false)];
      if (entry == null) {
        return null;
      }
      return Extract(entry);
    }

    /// <summary>
    /// Entries are copied to memory before being read, so that reading an attachment while an
    /// answer entry is being parsed does not move the archive under it.
    /// </summary>
    private static MemoryStream Extract(ZipEntry AEntry) {
      MemoryStream ms = new MemoryStream();
      AEntry.Extract(ms);
      ms.Position = 0;
      return ms;
    }

    /// <summary>
    /// Document type definitions are refused: answers come from outside.
    /// </summary>
    private static XmlReaderSettings ReaderSettings() {
      XmlReaderSettings settings = new XmlReaderSettings();
      settings.DtdProcessing = DtdProcessing.Prohibit;
      settings.XmlResolver = null;
      return settings;
    }

    private XElement LoadXml(string AEntryName, bool ARequired) {
      ZipEntry entry = m_Zip[AEntryName];
      if (entry == null) {
        if (ARequired) {
          throw new EGtException("Missing entry {0} in questionnaire", AEntryName);
        }
        return null;
      }
      using (MemoryStream ms = Extract(entry))
      using (XmlReader reader = XmlReader.Create(ms, ReaderSettings())) {
        return XDocument.Load(reader).Root;
      }
    }

    private static XElement RequiredChild(XElement AElt, string AName) {
      XElement child = AElt.Element(AName);
      if (child == null) {
        throw new EGtException("Missing element {0} in {1}", AName, AElt.Name.LocalName);
      }
      return child;
    }

    private void ReadSheets() {
      XElement root = LoadXml(Consts.IO.xmlWorkbook(), true);
      foreach (XElement elt in RequiredChild(root, Consts.IO.XML_SHEETS).Elements(Consts.IO.XML_SHEET)) {
        m_Qst.AddNewSheet(XmlUtils.ReadXmlAttrStr(elt, Consts.IO.XML_NAME, ""));
      }
    }

    /// <summary>
    /// Every component must sit on a cell of a sheet: the compartments reach their group through
    /// the component's sheet.
    /// </summary>
    private void ReadComponents() {
      XElement root = LoadXml(Consts.IO.xmlComponents(), true);
      int index = 0;
      foreach (XElement elt in root.Elements()) {
        Component comp = Component.FromQstX(elt, m_Qst, index);
        Sheet sheet = m_Qst.GetSheet(XmlUtils.ReadXmlAttrInt32(elt, Consts.IO.XML_S, -1));
        string cellRef = XmlUtils.ReadXmlAttrStr(elt, Consts.IO.XML_R);
        Point cell;
        bool fixedCol, fixedRow;
        if (!Point.DecodeCellRef(cellRef, out cell, out fixedCol, out fixedRow)) {
          throw new EGtException("Invalid cell reference {0} for component {1}", cellRef, comp.Header);
        }
        sheet.AddComponent(comp, cell);
        comp.HasFormula = XmlUtils.ReadXmlAttrInt32(elt, Consts.IO.XML_F, 0) != 0;
        comp.NumberFormatType = XmlUtils.ReadXmlAttrInt32(elt, Consts.IO.XML_FORMAT, Consts.NumberFormatTypes.STD);
        m_Qst.AddComponent(comp);
        index++;
      }
    }

    /// <summary>
    /// Patterns come after the components, whose indexes their keys use, and claim the components
    /// in their range.
    /// </summary>
    private void ReadContainers() {
      XElement root = LoadXml(Consts.IO.xmlContainers(), false);
      if (root == null) {
        return;
      }
      XElement multitabs = root.Element(Consts.IO.XML_MULTITABS);
      if (multitabs != null) {
        foreach (XElement elt in multitabs.Elements(Consts.IO.XML_MULTITAB)) {
          MultitabGroup group = m_Qst.AddNewMultitabGroup(XmlUtils.ReadXmlAttrStr(elt, Consts.IO.XML_NAME));
          XElement sheets = elt.Element(Consts.IO.XML_SHEETS);
          if (sheets != null) {
            foreach (XElement eltSheet in sheets.Elements(Consts.IO.XML_SHEET)) {
              group.AddMaster(m_Qst.GetSheet(XmlUtils.ReadXmlAttrInt32(eltSheet, Consts.IO.XML_I, -1)));
            }
          }
          foreach (XElement eltItem in elt.Elements(Consts.IO.XML_ITEM)) {
            group.AddItem(eltItem.Value);
          }
        }
      }
      XElement patterns = root.Element(Consts.IO.XML_PATTERNS);
      if (patterns != null) {
        foreach (XElement elt in patterns.Elements(Consts.IO.XML_PATTERN)) {
          PatternBuilder pb = PatternBuilder.FromQstX(elt, m_Qst);
          pb.Sheet.AddPatternBuilder(pb);
          pb.AssignToComponents();
        }
      }
    }

    private void ReadTranspositions() {
      XElement root = LoadXml(Consts.IO.xmlTables(), false);
      if (root == null) {
        return;
      }
      XElement transpos = root.Element(Consts.IO.XML_TRANSPOS);
      if (transpos == null) {
        return;
      }
      foreach (XElement elt in transpos.Elements(Consts.IO.XML_TRANSPO)) {
        m_Qst.AddTranspo(Transposition.FromQstX(elt));
      }
    }

    /// <summary>
    /// Streams one answer entry into the answer store; an entry the package does not have adds
    /// nothing.
    /// </summary>
    private void ReadAnswers(Container AContainer, int AItemIndex, bool ADoAttachement) {
      ZipEntry entry = m_Zip[Consts.IO.xmlAnswer(AContainer.MOname, AContainer.PBname, AItemIndex)];
      if (entry == null) {
        return;
      }
      using (MemoryStream ms = Extract(entry))
      using (XmlReader reader = XmlReader.Create(ms, ReaderSettings())) {
        new SAXAnswerReader(this, reader, m_Qst, AContainer, ADoAttachement, AItemIndex).parse();
      }
    }

    /// <summary>
    /// The answered items of a group, in answer order; empty when the entry is missing.
    /// </summary>
    private List<string> ReadItems(string AMOname) {
      XElement root = LoadXml(Consts.IO.xmlMOItems(AMOname), false);
      if (root == null) {
        return new List<string>();
      }
      return root.Elements(Consts.IO.XML_ITEM).Select(e => e.Value).ToList();
    }

    /// <summary>
    /// Answers of a group: for each answered item, those outside patterns, then those of each
    /// pattern of the group's sheets, or of APBname alone when given; a group the model does not
    /// have has no patterns. Items are read in order, as the answer store wants.
    /// </summary>
    private List<string> ReadGroupAnswers(string AMOname, string APBname, bool ADoAttachement) {
      List<string> items = ReadItems(AMOname);
      List<string> pbNames = new List<string>();
      if (!string.IsNullOrEmpty(APBname)) {
        pbNames.Add(APBname);
      } else {
        MultitabGroup group = m_Qst.GetMultitabGroupFromName(AMOname);
        if (group != null) {
          pbNames.AddRange(PatternNames(group));
        }
      }
      for (int i = 0; i < items.Count; i++) {
        ReadAnswers(new Container(AMOname, ""), i, ADoAttachement);
        foreach (string pbName in pbNames) {
          ReadAnswers(new Container(AMOname, pbName), i, ADoAttachement);
        }
      }
      return items;
    }

    /// <summary>
    /// Names of the patterns on the sheets of AGroup; with a null group, on the sheets of no group.
    /// </summary>
    private List<string> PatternNames(MultitabGroup AGroup) {
      List<string> res = new List<string>();
      for (int i = 0; i < m_Qst.SheetCount; i++) {
        Sheet sheet = m_Qst.GetSheet(i);
        if (sheet.MultitabGroup != AGroup) {
          continue;
        }
        for (int j = 0; j < sheet.PatternBuildersCount; j++) {
          res.Add(sheet.GetPatternBuilder(j).Name);
        }
      }
      return res;
    }

    /// <summary>
    /// The root answers, which every branch includes, then those of the branch's group or, with no
    /// group, of its pattern.
    /// </summary>
    private List<string> ReadBranch(Container ABranch) {
      ReadAnswers(new Container("", ""), 0, true);
      if (!string.IsNullOrEmpty(ABranch.MOname)) {
        return ReadGroupAnswers(ABranch.MOname, ABranch.PBname, true);
      }
      if (!string.IsNullOrEmpty(ABranch.PBname)) {
        ReadAnswers(new Container("", ABranch.PBname), 0, true);
      }
      return null;
    }

    private void ReadAllAnswers() {
      ReadAnswers(new Container("", ""), 0, true);
      foreach (string pbName in PatternNames(null)) {
        ReadAnswers(new Container("", pbName), 0, true);
      }
      for (int i = 0; i < m_Qst.MultitabGroupCount; i++) {
        ReadGroupAnswers(m_Qst.GetMultitabGroup(i).Name, null, true);
      }
    }
  }
}
