using System;
using System.Collections.Generic;

namespace Soldebex.GT.QstX {
  /// <summary>
  /// A sheet of the questionnaire: its components by cell, the patterns drawn on it and the
  /// multitab group it is a master of, if any.
  /// </summary>
  public class Sheet {
    private readonly string m_Name;
    private readonly Dictionary<Point, Component> m_Cells = new Dictionary<Point, Component>();
    private readonly List<PatternBuilder> m_PatternBuilders = new List<PatternBuilder>();

    /// <summary>
    /// Built by Questionnaire.AddNewSheet; nothing on a sheet needs its questionnaire, so it is not
    /// kept.
    /// </summary>
    public Sheet(Questionnaire AQst, string AName) {
      m_Name = AName;
    }

    /// <summary>
    /// Places a component on a cell and links the component back to this sheet. A cell holds one
    /// component only.
    /// </summary>
    internal void AddComponent(Component AComp, Point ACell) {
      if (m_Cells.ContainsKey(ACell)) {
        throw new Exception(string.Format("Two components on cell {0}!{1}", m_Name, Point.CellName(ACell.Col, ACell.Row, false, false)));
      }
      m_Cells.Add(ACell, AComp);
      AComp.Sheet = this;
    }

    internal void AddPatternBuilder(PatternBuilder APB) {
      m_PatternBuilders.Add(APB);
    }

    /// <summary>
    /// Returns null for an empty cell.
    /// </summary>
    public Component GetComponentAt(int ACol, int ARow) {
      Component comp;
      if (m_Cells.TryGetValue(new Point(ACol, ARow), out comp)) {
        return comp;
      }
      return null;
    }

    public PatternBuilder GetPatternBuilder(int index) {
      if (index < 0 || index >= m_PatternBuilders.Count) {
        throw new Exception("GetPatternBuilder: Index out of bounds");
      }
      return m_PatternBuilders[index];
    }

    public int PatternBuildersCount {
      get {
        return m_PatternBuilders.Count;
      }
    }

    /// <summary>
    /// Null when the sheet belongs to no multitab group; set by MultitabGroup.AddMaster.
    /// </summary>
    public MultitabGroup MultitabGroup {
      get; internal set;
    }
  }
}
