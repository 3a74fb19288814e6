/*
 * Holds a loaded questionnaire: sheets, components, transpositions, multitab groups, answers and
 * sent info. These are filled through internal Add methods and read through index-checked getters.
 * LoadFromFile resets the tables, hands the file to Reader, then builds a header index and, only
 * in AnswerMode.None, a compartment tree. The LoadFromBytes overloads write the bytes to a
 * temporary file and load it the same way, and SetPreviewQst edits such bytes as a zip archive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Ionic.Zip;

namespace Soldebex.GT.QstX {
  public class Questionnaire {
    // ReSharper disable InconsistentNaming
    private readonly List<MultitabGroup> m_MultitabGroupTable = new List<MultitabGroup>();
    private readonly List<Transposition> m_TranspoTable = new List<Transposition>();
    private readonly List<Sheet> m_Sheets = new List<Sheet>();
    private readonly List<Component> m_Components = new List<Component>();
    private readonly Answers m_Answers = new Answers();
    private GTServerSentQstInfo m_QstSentInfo = new GTServerSentQstInfo();
    private AnswerInfo m_AnswerInfo = new AnswerInfo();
    // ReSharper restore InconsistentNaming

    private bool m_IsLoading;
    private CompartmentTree m_Tree;
    private HeadersHash m_HeadersHash;
    private AnswerMode m_AnswerMode;

    /// <summary>
    /// Resets the tables, the tree and the info objects. m_Answers, m_HeadersHash and the mode are
    /// not touched here; LoadFromFile resets the hash and the mode itself.
    /// </summary>
    protected void Clear() {
      m_MultitabGroupTable.Clear();
      m_TranspoTable.Clear();
      m_Sheets.Clear();
      m_Components.Clear();
      m_Tree = null;
      m_AnswerInfo.Clear();
      m_QstSentInfo.Clear();
    }

    internal Sheet AddNewSheet(string name) {
      Sheet s = new Sheet(this, name);
      m_Sheets.Add(s);
      return s;
    }

    internal MultitabGroup AddNewMultitabGroup(string name) {
      MultitabGroup s = new MultitabGroup(name);
      m_MultitabGroupTable.Add(s);
      return s;
    }

    internal void AddComponent(Component cmp) {
      m_Components.Add(cmp);
    }

    internal void AddTranspo(Transposition transpo) {
      m_TranspoTable.Add(transpo);
    }

    /// <summary>
    /// Failures inside the try are caught and turned into false, with ErrMsg holding the exception
    /// type, message and stack trace; m_HeadersHash is then null. IsLoading is true only while this
    /// runs. The header index is built after Reader returns, so code that runs during reading
    /// cannot use GetFirstComponentFromHeader.
    /// </summary>
    public bool LoadFromFile(string fileName, AnswerMode mode, Container branchContainer, out List<string> ABranchItems, out string ErrMsg) {
      Clear();
      ErrMsg = "";
      m_IsLoading = true;
      m_HeadersHash = null;
      m_AnswerMode = mode;
      ABranchItems = null;
      try {
        Reader reader = new Reader(this);
        reader.LoadFromFile(fileName, mode, branchContainer, out ABranchItems);
        m_HeadersHash = new HeadersHash(this);
        if (m_AnswerMode == AnswerMode.None) {
          m_Tree = new CompartmentTree(this);
          m_Tree.BuildAll();
        }
        return true;
      } catch (Exception ex) {
        m_HeadersHash = null;
        ErrMsg = string.Format("Exception {0}\n{1}\n{2}", ex.GetType().ToString(), ex.Message, ex.StackTrace);
        return false;
      } finally {
        m_IsLoading = false;
      }
    }

    /// <summary>
    /// Throws EGtException for Branch mode rather than returning false; other modes load with no
    /// container and discard the item list.
    /// </summary>
    public bool LoadFromFile(string fileName, AnswerMode mode, out string ErrMsg) {
      if (mode == AnswerMode.Branch) {
        throw new EGtException("Invalid mode");
      }
      List<string> lst;
      return this.LoadFromFile(fileName, mode, null, out lst, out ErrMsg);
    }

    /// <summary>
    /// Only errors inside LoadFromFile become a false return; a failure while creating or writing
    /// the temporary file propagates. The file is deleted in either case.
    /// </summary>
    public bool LoadFromBytes(byte[] blob, AnswerMode mode, Container branchContainer, out List<string> ABranchItems, out string ErrMsg) {
      string tempFile = null;
      ErrMsg = "";
      try {
        tempFile = System.IO.Path.GetTempFileName();
        IOUtils.SaveBytesToFile(tempFile, blob);
        return this.LoadFromFile(tempFile, mode, branchContainer, out ABranchItems, out ErrMsg);
      } finally {
        if (!string.IsNullOrEmpty(tempFile)) {
          IOUtils.DeleteFile(tempFile);
        }
      }
    }

    public bool LoadFromBytes(byte[] blob, AnswerMode mode, out string ErrMsg) {
      if (mode == AnswerMode.Branch) {
        throw new EGtException("Invalid mode");
      }
      List<string> lst;
      return this.LoadFromBytes(blob, mode, null, out lst, out ErrMsg);
    }

    /// <summary>
    /// Adds an empty entry named "preview.xml" to the zip held in the blob and returns the bytes of
    /// the saved archive; the input array is not changed.
    /// </summary>
    public static byte[] SetPreviewQst(byte[] blob) {
      string tempFile = null;
      try {
        tempFile = System.IO.Path.GetTempFileName();
        IOUtils.SaveBytesToFile(tempFile, blob);
        using (ZipFile z = new ZipFile(tempFile)) {
          MemoryStream s = new MemoryStream();
          z.AddEntry(Consts.IO.AddXmlExt("preview"), s);
          z.Save(tempFile);
          return IOUtils.FileToBytes(tempFile);
        }
      } finally {
        if (!string.IsNullOrEmpty(tempFile)) {
          IOUtils.DeleteFile(tempFile);
        }
      }
    }

    public Sheet GetSheet(int index) {
      if (index < 0 || index >= m_Sheets.Count()) {
        throw new Exception("GetSheet: Index out of bounds");
      }
      return m_Sheets[index];
    }

    public Component GetComponent(int index) {
      if (index < 0 || index >= m_Components.Count()) {
        throw new Exception("GetComponent: Index out of bounds");
      }
      return m_Components[index];
    }

    public MultitabGroup GetMultitabGroup(int index) {
      if (index < 0 || index >= m_MultitabGroupTable.Count()) {
        throw new Exception("GetMultitabGroup: Index out of bounds");
      }
      return m_MultitabGroupTable[index];
    }

    /// <summary>
    /// Compares names ignoring case under the invariant culture and returns the first match, or
    /// null if none matches.
    /// </summary>
    public MultitabGroup GetMultitabGroupFromName(string AName) {
      foreach (MultitabGroup mg in m_MultitabGroupTable) {
        if (string.Equals(mg.Name, AName, StringComparison.InvariantCultureIgnoreCase)) {
          return mg;
        }
      }
      return null;
    }

    public Transposition GetTransposition(int index) {
      if (index < 0 || index >= m_TranspoTable.Count()) {
        throw new Exception("GetTransposition: Index out of bounds");
      }
      return m_TranspoTable[index];
    }

    /// <summary>
    /// Clears every component's Transpos before rebuilding, so a transposition removed since the
    /// last run leaves nothing behind. It builds its own HeadersHash because m_HeadersHash is
    /// created only after loading finishes.
    /// </summary>
    internal void ProcessTranspositions() {
      // on remet à 0 les transpos sur les composants
      foreach (Component comp in m_Components) {
        comp.Transpos = null;
      }
      HeadersHash hash = new HeadersHash(this);
      foreach (Transposition t in m_TranspoTable) {
        t.BuildColumnsAndSetTranspo(hash);
      }
    }

    /// <summary>
    /// Needs the header index from a successful load and throws without it. When several components
    /// share a header, the one with the lowest index is returned.
    /// </summary>
    internal bool GetFirstComponentFromHeader(string AHeader, out Component AComp) {
      AComp = null;
      if (m_HeadersHash == null) {
        throw new Exception("Headers hash null");
      }
      List<Component> lst = m_HeadersHash.GetComponentList(AHeader);
      if (lst == null || lst.Count() == 0) {
        return false;
      }
      AComp = lst[0];
      return true;
    }

    public int SheetCount {
      get {
        return m_Sheets.Count();
      }
    }

    public int ComponentCount {
      get {
        return m_Components.Count();
      }
    }

    public int MultitabGroupCount {
      get {
        return m_MultitabGroupTable.Count();
      }
    }

    public int TranspoCount {
      get {
        return m_TranspoTable.Count();
      }
    }

    public bool IsLoading {
      get {
        return m_IsLoading;
      }
    }

    /// <summary>
    /// Throws in any mode other than None, because LoadFromFile builds the tree only in that mode;
    /// after a failed load the tree may be null.
    /// </summary>
    public CompartmentTree Tree {
      get {
        if (m_AnswerMode != AnswerMode.None) {
          throw new EGtException("Compartment tree not available in mode {0}", m_AnswerMode);
        }
        return m_Tree;
      }
    }

    public Answers Answers {
      get {
        return m_Answers;
      }
    }

    public GTServerSentQstInfo QstSentInfo {
      get {
        return m_QstSentInfo;
      }
    }

    public AnswerInfo AnswerInfo {
      get {
        return m_AnswerInfo;
      }
    }

    public static System.Globalization.CultureInfo ENUSCultureInfo {
      get {
        return m_ENUSCultureInfo;
      }
    }

    private static System.Globalization.CultureInfo m_ENUSCultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

  }
}
