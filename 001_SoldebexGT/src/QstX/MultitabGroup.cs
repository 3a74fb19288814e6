/*
 * Represents a named group that links master sheets to an ordered list of item strings.
 */
using System.Collections.Generic;
using System.Linq;

namespace Soldebex.GT.QstX {
  public class MultitabGroup {
    private readonly string m_Name;
    private readonly List<Sheet> m_Masters = new List<Sheet>();
    private readonly List<string> m_Items = new List<string>();

    public MultitabGroup(string AName) {
      m_Name = AName;
    }

    /// <summary>
    /// Sets the sheet's back-reference to this group before storing the sheet, so a sheet added to
    /// a second group ends up pointing at the later group.
    /// </summary>
    internal void AddMaster(Sheet AMaster) {
      AMaster.MultitabGroup = this;
      m_Masters.Add(AMaster);
    }

    internal void AddItem(string item) {
      m_Items.Add(item);
    }

    public string Name {
      get {
        return m_Name;
      }
    }

    public int ItemsCount {
      get {
        return m_Items.Count();
      }
    }

    public string this[int index] {
      get {
        return m_Items[index];
      }
    }
  }
}
