/*
 * Groups a questionnaire's components by their Header string and keeps each group in component
 * index order. The grouping is a snapshot taken in the constructor, so components added later are
 * not seen.
 */
using System.Collections.Generic;

namespace Soldebex.GT.QstX {
  internal class HeadersHash {
    private readonly Questionnaire m_Qst;
    private readonly Dictionary<string, List<Component>> m_Dic = new Dictionary<string, List<Component>>();

    public HeadersHash(Questionnaire AQst) {
      m_Qst = AQst;
      for (int i = 0; i < m_Qst.ComponentCount; i++) {
        Component comp = m_Qst.GetComponent(i);
        List<Component> lst;
        if (!m_Dic.TryGetValue(comp.Header, out lst)) {
          lst = new List<Component>();
          m_Dic.Add(comp.Header, lst);
        }
        lst.Add(comp);
      }
    }

    public bool Contains(string AHeader) {
      return m_Dic.ContainsKey(AHeader);
    }

    /// <summary>
    /// Returns the stored list itself, not a copy, so changes to it alter the hash. An unknown
    /// header gives null.
    /// </summary>
    public List<Component> GetComponentList(string AHeader) {
      List<Component> lst;
      if (m_Dic.TryGetValue(AHeader, out lst)) {
        return lst;
      }
      return null;
    }

  }
}
