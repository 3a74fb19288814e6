/*
 * Models one node of a tree of data compartments, each identified by a multitab group, a pattern
 * builder and a transposition, any of which may be absent. Parents create their nodes through
 * ProcessLevel1 and ProcessLevel2, and each new node adds itself to its parent's child list in the
 * constructor. BuildComponentsLists then fills each node's components and columns from the
 * questionnaire, which it reaches through the tree. Columns are gathered either for the node alone
 * or by walking up through its ancestors. GetKey builds the key column names from the group name,
 * the pattern builder and the transposition axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soldebex.GT.QstX
{
  public class Compartment
  {
    /// <summary>
    /// Result of GetKey: Ok when the key list is complete, otherwise the status passed back by the
    /// pattern builder.
    /// </summary>
    public enum KeyStatus
    {
      Ok,
      NoKey,
      PBFormula,
      PBNotAllSameTranspos,
      PBNotAllOutsideTrans,
      PBCheckCombiItemsNonValueFailed,
      PBInvalid
    }

    private readonly CompartmentTree m_Tree;
    private readonly Compartment m_Parent;
    private readonly List<Compartment> m_Childs;
    private readonly MultitabGroup m_Group;
    private readonly PatternBuilder m_Pattern;
    private readonly Transposition m_Transpo;
    private readonly List<Component> m_Components;
    private readonly List<Column> m_Columns;
    private bool m_HasTable;

    private const string ROOT_NAME = "Root";

    /// <summary>
    /// Adds one child per transposition that at least one component of this node's group and
    /// pattern builder uses. The inner loop stops at the first such component, so each call yields
    /// at most one child per transposition. The new child attaches itself to this node in its
    /// constructor.
    /// </summary>
    private void ProcessLevel2()
    {
      for (int i = 0; i < m_Tree.Qst.TranspoCount; i++)
      {
        Transposition transpo = m_Tree.Qst.GetTransposition(i);

        // a given transposition lies into a given compartment iff at least one component in the compartment uses that transposition
        for (int j = 0; j < m_Tree.Qst.ComponentCount; j++)
        {
          Component comp = m_Tree.Qst.GetComponent(j);
          List<Transposition> compTranspos = comp.Transpos;
          if (comp.Sheet.MultitabGroup == m_Group &&
            comp.PB == m_Pattern &&
            compTranspos != null &&
            compTranspos.Contains(transpo))
            // comp in the compartment uses the transpo
          { // ok, a given transposition lies into a given compartment
            Compartment child = new Compartment(m_Tree, this, m_Group, m_Pattern, transpo);
            break;
          }
        }
      }
    }

    /// <summary>
    /// Adds a column for every non-hyperlink component of the given group and pattern builder that
    /// has no transposition, taking name, type and length from the component. Headers already in
    /// AHash are skipped, so the first component with a given header defines the column. A null AMO
    /// or APB matches only components whose sheet group or pattern builder is null.
    /// </summary>
    private static void AddComponentsColumns(Questionnaire AQst, MultitabGroup AMO, PatternBuilder APB, List<Column> AList, HashSet<String> AHash)
    {
      for (int j = 0; j < AQst.ComponentCount; j++)
      {
        Component comp = AQst.GetComponent(j);
        if (comp.Typ == ComponentType.hyperlink) // hyperlink components are simulated, there is no column associated to them
          continue;
        if (AHash.Contains(comp.Header))
          continue;
        List<Transposition> compTranspos = comp.Transpos;
        if (comp.Sheet.MultitabGroup == AMO &&
          comp.PB == APB &&
          compTranspos == null) // NO transpo for this component
        {
          AList.Add(new Column(comp.Header, comp.ColumnType, comp.ColumnLength));
          AHash.Add(comp.Header);
        }
      }
    }

    /// <summary>
    /// Appends this node's own columns in a fixed order: first the group name as a 250-character
    /// varchar, then copies of the transposition's columns, then, only for nodes without a
    /// transposition, the columns of matching untransposed components. A name already in AHash is
    /// never added again.
    /// </summary>
    private void AddColumns(List<Column> AList, HashSet<String> AHash)
    {
      if (m_Group != null && !AHash.Contains(m_Group.Name))
      {
        AList.Add(new Column(m_Group.Name, ColumnType.ctVarChar, 250));
        AHash.Add(m_Group.Name);
      }
      if (m_Transpo != null)
      {
        foreach (var col in m_Transpo.Columns)
        {
          if (AHash.Contains(col.Name))
            continue;
          // A copy is added so the transposition's Column objects are not shared with this list.
          AList.Add(col.Copy());
          AHash.Add(col.Name);
        }
      }

      for (int j = 0; j < m_Tree.Qst.ComponentCount; j++)
      {
        Component comp = m_Tree.Qst.GetComponent(j);
        if (comp.Typ == ComponentType.hyperlink) continue;
        if (AHash.Contains(comp.Header))
          continue;
        List<Transposition> compTranspos = comp.Transpos;
        if (m_Transpo == null &&
          comp.Sheet.MultitabGroup == m_Group &&
          comp.PB == m_Pattern &&
          compTranspos == null) // NO transpo for this component
        {
          AList.Add(new Column(comp.Header, comp.ColumnType, comp.ColumnLength));
          AHash.Add(comp.Header);
        }
      }
    }

    /// <summary>
    /// Walks from ACurrentComp up to the root, adding each node's columns after those of its
    /// descendants. Because the hash is shared, a name defined nearer the starting node wins over
    /// the same name in an ancestor.
    /// </summary>
    private void RecursiveBuildFullColumns(List<Column> AList, HashSet<String> AHash, Compartment ACurrentComp)
    {
      if (ACurrentComp == null)
      {
        return;
      }
      ACurrentComp.AddColumns(AList, AHash);
      RecursiveBuildFullColumns(AList, AHash, ACurrentComp.Parent);
    }

    /// <summary>
    /// Registering in the parent's Childs here is what builds the tree; a null parent makes a
    /// detached node such as the root.
    /// </summary>
    internal Compartment(CompartmentTree ATree, Compartment AParent, MultitabGroup AGroup, PatternBuilder APattern, Transposition ATranspo)
    {
      m_Tree = ATree;
      m_Parent = AParent;
      m_Group = AGroup;
      m_Pattern = APattern;
      m_Transpo = ATranspo;
      m_Childs = new List<Compartment>();
      m_Components = new List<Component>();
      m_Columns = new List<Column>();
      if (m_Parent != null)
      {
        m_Parent.m_Childs.Add(this);
      }
    }

    /// <summary>
    /// Rebuilds this node's subtree. It clears the children and adds transposition children for
    /// this node itself. It then adds one child per pattern builder on every sheet of this node's
    /// group, and gives each of those its own transposition children. Under a group node this
    /// yields the depth group, pattern builder, transposition.
    /// </summary>
    internal void ProcessLevel1()
    {
      m_Childs.Clear();
      ProcessLevel2();
      Questionnaire qst = m_Tree.Qst;
      for (int i = 0; i < qst.SheetCount; i++)
      {
        Sheet sheet = qst.GetSheet(i);
        if (sheet.MultitabGroup != m_Group)
          continue;
        for (int j = 0; j < sheet.PatternBuildersCount; j++)
        {
          PatternBuilder pb = sheet.GetPatternBuilder(j);
          Compartment child = new Compartment(m_Tree, this, m_Group, pb, null);
          child.ProcessLevel2();
        }
      }
    }

    /// <summary>
    /// Fills Columns through AddColumns. Components receives every non-hyperlink component of this
    /// group and pattern builder whose transposition matches: either both are absent, or the
    /// component's transposition list contains this node's transposition.
    /// </summary>
    internal void BuildComponentsLists()
    {
      m_Components.Clear();
      m_Columns.Clear();
      HashSet<String> hash = new HashSet<string>();
      AddColumns(m_Columns, hash);
      for (int j = 0; j < m_Tree.Qst.ComponentCount; j++)
      {
        Component comp = m_Tree.Qst.GetComponent(j);
        if (comp.Typ == ComponentType.hyperlink)
          continue;
        List<Transposition> compTranspos = comp.Transpos;
        if (comp.Sheet.MultitabGroup == m_Group &&
          comp.PB == m_Pattern)
        {
          if ((compTranspos == null && m_Transpo == null) || 
            (compTranspos != null && compTranspos.Contains(m_Transpo))
            )
          {
            m_Components.Add(comp);
          }
        }
      }
    }

    #region Specific method used by ToDBase.cs

    /// <summary>
    /// Picks the most specific name present: transposition, then pattern builder, then group,
    /// falling back to "root". For example, a node with group "G" and pattern builder "P" but no
    /// transposition gives "P".
    /// </summary>
    public string GetDefaultTableName()
    {
      if (!string.IsNullOrEmpty(TranspoName))
      {
        return TranspoName;
      }
      else if (!string.IsNullOrEmpty(PBName))
      {
        return PBName;
      }
      else if (!string.IsNullOrEmpty(MOName))
      {
        return MOName;
      }
      else
        return "root";
    }

    public bool IsRoot()
    {
      return (m_Parent == null
              && m_Group == null
              && m_Pattern == null
              && m_Transpo == null);
    }

    public bool IsRootMO()
    {
      return (m_Group != null
              && m_Pattern == null
              && m_Transpo == null);
    }

    /// <summary>
    /// Also true when a group is set, as long as there is no transposition.
    /// </summary>
    public bool IsRootPB()
    {
      return (m_Pattern != null
              && m_Transpo == null);
    }

    /// <summary>
    /// Depth is counted by walking parents: the root is 0, a group child is 1, a pattern builder
    /// under a group is 2, and a transposition under that is 3.
    /// </summary>
    public int GetLevel()
    {
      if (this.Parent == null)
        return 0;
      return 1 + this.Parent.GetLevel();
    }

    public List<Column> GetFullColumns()
    {
      HashSet<String> hash = new HashSet<string>();
      List<Column> list = new List<Column>();
      RecursiveBuildFullColumns(list, hash, this);
      return list;
    }

    /// <summary>
    /// Unlike GetFullColumns, gathers only this node's own columns from a single source, chosen by
    /// precedence. The first choice is the transposition columns. Next come the untransposed
    /// components of the pattern builder on sheets without a group. Next come the group's
    /// untransposed components that have no pattern builder, followed by the group name column.
    /// Otherwise it takes the root's components that have neither.
    /// </summary>
    public List<Column> GetSpecificColumns()
    {
      HashSet<String> hash = new HashSet<string>();
      List<Column> list = new List<Column>();
      if (m_Transpo != null)
      {
        foreach (var col in m_Transpo.Columns)
        {
          if (hash.Contains(col.Name))
            continue;
          list.Add(col.Copy());
          hash.Add(col.Name);
        }
      }
      else if (m_Pattern != null)
      { // no transpo, but a PB
        AddComponentsColumns(m_Tree.Qst, null, m_Pattern, list, hash);
      } else if (m_Group != null)
      {
        // no transpo, no PB
        AddComponentsColumns(m_Tree.Qst, m_Group, null, list, hash);
        if (!hash.Contains(m_Group.Name))
        {
          list.Add(new Column(m_Group.Name, ColumnType.ctVarChar, 250));
          hash.Add(m_Group.Name);
        }
      } else
      {
        AddComponentsColumns(m_Tree.Qst, null, null, list, hash);
      }
      return list;
    }

    /// <summary>
    /// Key names are added in this order: group name, pattern builder key, then transposition axes
    /// from GetAxesHorsValeur. The root returns Ok with an empty list. A non-Ok status from the
    /// pattern builder is returned at once, and AKeyCols then keeps only what was added before it,
    /// possibly the group name.
    /// </summary>
    public KeyStatus GetKey(out List<String> AKeyCols)
    {
      AKeyCols = new List<string>();
      
      if (IsRoot())
        return KeyStatus.Ok;

      if (m_Group != null)
      {
        AKeyCols.Add(m_Group.Name);
      }
      
      if (m_Pattern != null)
      {
        HashSet<String> hash;
        var status = m_Pattern.GetKeyForCompartment(this, out hash);
        if (status != KeyStatus.Ok)
          return status;
        // HashSet enumeration order is not specified, so these key columns follow the set's order.
        AKeyCols.AddRange(hash.ToList());
      }
      
      if (m_Transpo != null)
      {
        List<String> transpoAxes = m_Transpo.GetAxesHorsValeur().ToList();
        AKeyCols.AddRange(transpoAxes);
      }
      return KeyStatus.Ok;
    }

    /// <summary>
    /// Only a pattern-builder node with neither a group nor a transposition can be synchronizable,
    /// and then only if its pattern builder says so.
    /// </summary>
    public bool IsSynchronizable
    {
      get
      {
        return m_Group == null && m_Transpo == null && m_Pattern != null && m_Pattern.IsSynchronizable;
      }
    }
    #endregion

    /// <summary>
    /// Same precedence as GetDefaultTableName, but the fallback is ROOT_NAME.
    /// </summary>
    public override string ToString()
    {
      if (!string.IsNullOrEmpty(TranspoName))
      {
        return TranspoName;
      }
      else if (!string.IsNullOrEmpty(PBName))
      {
        return PBName;
      }
      else if (!string.IsNullOrEmpty(MOName))
      {
        return MOName;
      }
      else
        return ROOT_NAME;
    }

    /// <summary>
    /// Encodes the node as "group|pattern|transposition" with Ø for an absent part, e.g. "G|Ø|T";
    /// CompartmentTree.StructureEqualsTo compares trees through these strings.
    /// </summary>
    public string ToStringLong()
    {
      if (IsRoot())
        return ROOT_NAME;
      String MOstr = string.IsNullOrEmpty(MOName) ? "Ø" : MOName;
      String PBstr = string.IsNullOrEmpty(PBName) ? "Ø" : PBName;
      String Transpostr = string.IsNullOrEmpty(TranspoName) ? "Ø" : TranspoName;
      return string.Format("{0}|{1}|{2}", MOstr, PBstr, Transpostr);
    }

    public List<Component> Components { get { return m_Components; } }
    /// <summary>
    /// Absent parts give an empty string, which CompartmentTree.GetCompartment relies on when
    /// matching names.
    /// </summary>
    public String MOName { get { return m_Group != null ? m_Group.Name : ""; } }
    public String PBName { get { return m_Pattern != null ? m_Pattern.Name : ""; } }
    public String TranspoName { get { return m_Transpo != null ? m_Transpo.Name : ""; } }
    public List<Compartment> Childs { get { return m_Childs; } }
    public Compartment Parent { get { return m_Parent; } }
    public List<Column> Columns { get { return m_Columns; } }
    public CompartmentTree Tree { get { return m_Tree; } }
    public bool HasTable { get { return m_HasTable; } set { m_HasTable = value; } }
    public PatternBuilder PB { get { return m_Pattern; } }
    public Transposition Transpo { get { return m_Transpo; } }
  }
}
