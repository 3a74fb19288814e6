/*
 * Describes a named rectangular range on one sheet, optionally with key components, and checks how
 * that key fits a compartment. FromQstX looks up the sheet and the key components by index, so the
 * questionnaire's sheets and components must already be loaded. AssignToComponents marks each
 * component in the range as owned by this pattern and works out IsSynchronizable.
 * GetKeyForCompartment compares the key's transpositions with a compartment's and returns a status
 * together with the set of key names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Soldebex.GT.QstX {
  public class PatternBuilder {
    private readonly Sheet m_Sheet;
    private readonly string m_Name;
    private Rect m_Pattern;
    private bool m_IsSynchronizable;
    private readonly List<Component> m_KeyComps = new List<Component>();

    public PatternBuilder(Sheet ASheet, string AName) {
      m_Sheet = ASheet;
      m_Name = AName;
    }

    /// <summary>
    /// A missing s attribute defaults to -1, which makes GetSheet throw; a range that cannot be
    /// parsed also throws.
    /// </summary>
    public static PatternBuilder FromQstX(XElement AElt, Questionnaire AQst) {
      int sheetIdx = XmlUtils.ReadXmlAttrInt32(AElt, Consts.IO.XML_S, -1);
      string name = XmlUtils.ReadXmlAttrStr(AElt, Consts.IO.XML_NAME);
      PatternBuilder pb = new PatternBuilder(AQst.GetSheet(sheetIdx), name);
      string sRange = XmlUtils.ReadXmlAttrStr(AElt, Consts.IO.XML_RANGE);
      FixedRectAttr attr;
      if (!Rect.DecodeRangeRef(sRange, out pb.m_Pattern, out attr)) {
        throw new Exception(string.Format("Invalid range reference: {0}", sRange));
      }
      // lecture des composants de la clé
      XElement eltKey = AElt.Element(Consts.IO.XML_KEY);
      if (eltKey != null) {
        foreach (XElement comp in eltKey.Element(Consts.IO.XML_COMPONENTS).Elements()) {
          int cIdx = XmlUtils.ReadXmlAttrInt32(comp, Consts.IO.XML_I);
          pb.m_KeyComps.Add(AQst.GetComponent(cIdx));
        }
      }
      return pb;
    }

    /// <summary>
    /// Needs a sheet and a non-null range. The flag is reset to true on every call and stays true
    /// only if each component found is a control or a hyperlink; a range that holds no components
    /// leaves it true.
    /// </summary>
    internal void AssignToComponents() {
      if (m_Sheet == null || m_Pattern.isNull()) {
        throw new Exception("Invalid pattern");
      }
      m_IsSynchronizable = true;
      for (int col = m_Pattern.Left; col <= m_Pattern.Right; col++) {
        for (int row = m_Pattern.Top; row <= m_Pattern.Bottom; row++) {
          Component comp = m_Sheet.GetComponentAt(col, row);
          if (comp != null) {
            // Running this again on the same pattern does not throw, but a component already owned
            // by another pattern does.
            if (comp.PB != null && !ReferenceEquals(comp.PB, this)) {
              throw new Exception(string.Format("Component '{0}' already on pattern '{1}'", comp.Header, comp.PB.Name));
            }
            comp.PB = this;
            if (comp.Typ != ComponentType.control && comp.Typ != ComponentType.hyperlink) {
              m_IsSynchronizable = false;
            }
          }
        }
      }
    }

    public bool HasKeyInTranspo() {
      if (!HasKey) {
        return false;
      }
      for (int i = 0; i < m_KeyComps.Count; i++) {
        if (m_KeyComps[i].Transpos != null) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Checks run in this order: no key gives NoKey, any calculated key component gives PBFormula,
    /// and then the compartment's transposition decides the rest. AKeyForComp is a new set on every
    /// call and may be partly filled when a failure status is returned.
    /// </summary>
    public Compartment.KeyStatus GetKeyForCompartment(Compartment AComp, out HashSet<string> AKeyForComp) {
      AKeyForComp = new HashSet<string>();
      if (!HasKey) {
        return Compartment.KeyStatus.NoKey;
      }
      for (int i = 0; i < m_KeyComps.Count; i++) {
        if (m_KeyComps[i].HasFormula) {
          // composant calculé : pas de sélection
          return Compartment.KeyStatus.PBFormula;
        }
      }
      // Without a compartment transposition, the whole key must lie outside transpositions, and
      // the key headers become the key set.
      if (AComp.Transpo == null) {
        // compartiment sans transposition
        for (int i = 0; i < m_KeyComps.Count; i++) {
          if (m_KeyComps[i].Transpos != null) {
            return Compartment.KeyStatus.PBNotAllOutsideTrans;
          }
          AKeyForComp.Add(m_KeyComps[i].Header);
        }
        // il s'agit d'un ensemble de questions sans transposition
        return Compartment.KeyStatus.Ok;
      }
      // keyTrs ends up holding the transpositions shared by all key components, or null as soon as
      // any key component has none.
      IEnumerable<Transposition> keyTrs = null;
      for (int i = 0; i < m_KeyComps.Count; i++) {
        List<Transposition> trs = m_KeyComps[i].Transpos;
        if (trs == null) {
          keyTrs = null;
          break;
        }
        if (keyTrs == null) {
          keyTrs = trs.ToList();
        } else {
          keyTrs = trs.ToList().Intersect(keyTrs);
        }
      }
      // When no transposition is shared, the code falls back to the plain-header case; a single
      // transposed key component then gives PBNotAllOutsideTrans.
      if (keyTrs == null || keyTrs.Count() == 0) {
        for (int i = 0; i < m_KeyComps.Count; i++) {
          if (m_KeyComps[i].Transpos != null) {
            return Compartment.KeyStatus.PBNotAllOutsideTrans;
          }
          AKeyForComp.Add(m_KeyComps[i].Header);
        }
        // il s'agit d'un ensemble de questions sans transposition
        return Compartment.KeyStatus.Ok;
      }
      // Each key component must carry the same transpositions as the first one, compared by count
      // and by overlap.
      List<Transposition> transpo = m_KeyComps[0].Transpos;
      for (int i = 1; i < m_KeyComps.Count; i++) {
        List<Transposition> lst = m_KeyComps[i].Transpos;
        if (lst.Count != transpo.Count || transpo.Intersect(lst).Count() != transpo.Count) {
          // transpositions pas égales
          return Compartment.KeyStatus.PBNotAllSameTranspos;
        }
      }
      // A header such as "Q1__A__X" splits on "__" into three axes, so depth is 3. The first
      // transposition tree of that depth that has a value axis whose Axe matches the header part
      // at its Index supplies the key name, for example "A" at index 1.
      for (int i = 0; i < m_KeyComps.Count; i++) {
        string[] axes = m_KeyComps[i].Header.Split(new string[] { "__" }, StringSplitOptions.None);
        int depth = axes.Length;
        Transposition.TranpoTr trTr = null;
        foreach (Transposition.TranpoTr currTr in AComp.Transpo.ListTrs) {
          if (currTr.Depth == depth) {
            foreach (Transposition.TranspoAxe ta in currTr) {
              if (ta.IsAxeValeur && ta.Index < axes.Length && axes[ta.Index] == ta.Axe) {
                AKeyForComp.Add(ta.Axe);
                trTr = currTr;
                break;
              }
            }
            if (trTr != null) {
              break;
            }
          }
        }
        // If no value axis matches, this key component cannot be placed in the compartment.
        if (trTr == null) {
          return Compartment.KeyStatus.PBInvalid;
        }
        List<int> axeNonValeurIdxs = new List<int>();
        foreach (Transposition.TranspoAxe ta in trTr) {
          if (!ta.IsAxeValeur) {
            axeNonValeurIdxs.Add(ta.Index);
          }
        }
        // Each compartment component of the same depth must share the parts at the non-value axis
        // indexes. With index 2 as the non-value axis, "Q1__A__X" and "Q1__B__X" pass but
        // "Q1__B__Y" fails. Arrays are matched with ComparerUtils.StringArrayComparer, and the set
        // starts empty again for each key component.
        HashSet<string[]> axesNonValeurs = new HashSet<string[]>(ComparerUtils.StringArrayComparer);
        foreach (Component compB in AComp.Components) {
          string[] axesB = compB.Header.Split(new string[] { "__" }, StringSplitOptions.None);
          if (axesB.Length == depth) {
            string[] values = new string[axeNonValeurIdxs.Count];
            for (int iii = 0; iii < axeNonValeurIdxs.Count; iii++) {
              values[iii] = axesB[axeNonValeurIdxs[iii]];
            }
            if (axesNonValeurs.Count == 0) {
              axesNonValeurs.Add(values);
            } else if (!axesNonValeurs.Contains(values)) {
              return Compartment.KeyStatus.PBCheckCombiItemsNonValueFailed;
            }
          }
        }
      }
      return Compartment.KeyStatus.Ok;

    }

    public Rect Pattern {
      get {
        return m_Pattern;
      }
    }

    public string Name {
      get {
        return m_Name;
      }
    }

    public Sheet Sheet {
      get {
        return m_Sheet;
      }
    }

    public bool HasKey {
      get {
        return m_KeyComps.Count > 0;
      }
    }

    public List<Component> Key {
      get {
        return m_KeyComps;
      }
    }

    public bool IsSynchronizable {
      get {
        return m_IsSynchronizable;
      }
    }
  }
}
