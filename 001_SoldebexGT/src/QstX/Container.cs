using System;

namespace Soldebex.GT.QstX {
  /// <summary>
  /// Where an answer lives: a multitab group name and a pattern name, each empty when absent. Two
  /// containers with the same names are equal, so a new instance finds the answers stored under
  /// another one.
  /// </summary>
  public class Container : IEquatable<Container> {
    private readonly string m_MOname;
    private readonly string m_PBname;

    /// <summary>
    /// A null name is kept as an empty one, so that null and "" give the same container.
    /// </summary>
    public Container(string AMOname, string APBname) {
      m_MOname = AMOname ?? "";
      m_PBname = APBname ?? "";
    }

    public bool Equals(Container other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // Names are compared exactly, as the package entry names they come from.
      return string.Equals(m_MOname, other.m_MOname, StringComparison.Ordinal) &&
             string.Equals(m_PBname, other.m_PBname, StringComparison.Ordinal);
    }

    public override bool Equals(object obj) {
      return Equals(obj as Container);
    }

    public override int GetHashCode() {
      return StringComparer.Ordinal.GetHashCode(m_MOname) * 31 + StringComparer.Ordinal.GetHashCode(m_PBname);
    }

    public string MOname {
      get {
        return m_MOname;
      }
    }

    public string PBname {
      get {
        return m_PBname;
      }
    }

    /// <summary>
    /// The root holds the answers outside any multitab group and any pattern.
    /// </summary>
    public bool IsRoot {
      get {
        return m_MOname.Length == 0 && m_PBname.Length == 0;
      }
    }
  }
}
