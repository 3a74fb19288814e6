/*
 * Builds and queries the compartment tree of a questionnaire. BuildAll must run before the other
 * queries, since Root stays null until then and the searches return null or empty results. Lookups
 * and comparisons use the names of group, pattern builder and transposition rather than object
 * identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soldebex.GT.QstX
{
  public class CompartmentTree
  {
    private readonly Questionnaire m_Qst;
    private Compartment m_Root;

    private Compartment RecursiveGetCompartment(Compartment Node, String AGroup, String APB, String ATranspo)
    {
      if (Node == null)
      {
        return null;
      }
      if (Node.MOName == AGroup && Node.PBName == APB && Node.TranspoName == ATranspo)
      {
        return Node;
      }
      foreach (Compartment child in Node.Childs)
      {
        Compartment ret = RecursiveGetCompartment(child, AGroup, APB, ATranspo);
        if (ret != null)
        {
          return ret;
        }
      }
      return null;
    }

    /// <summary>
    /// Pre-order: each node comes before its children.
    /// </summary>
    private void RecursiveToList(Compartment ANode, List<Compartment> AList)
    {
      if (ANode == null)
      {
        return;
      }
      AList.Add(ANode);
      foreach (Compartment child in ANode.Childs)
      {
        RecursiveToList(child, AList);
      }
    }

    private void PrintNode(String Prefix, Compartment Node)
    {
      if (Node == null)
      {
        return;
      }
      Console.WriteLine(Prefix + Node.ToString());
      foreach (Compartment child in Node.Childs)
      {
        PrintNode(Prefix + "   ", child);
      }
    }

    private void BuildComponentsLists(Compartment ANode)
    {
      if (ANode == null)
      {
        return;
      }
      ANode.BuildComponentsLists();
      foreach (var child in ANode.Childs)
      {
        BuildComponentsLists(child);
      }
    }

    public CompartmentTree(Questionnaire AQst)
    {
      m_Qst = AQst;
    }

    /// <summary>
    /// Transpositions are processed first, and then the root compartment expands itself. Each
    /// multitab group then gets a child of the root, which expands itself in turn. Component and
    /// column lists are filled last, once the whole tree exists. Calling this again replaces the
    /// root with a new tree.
    /// </summary>
    public void BuildAll()
    {
      m_Qst.ProcessTranspositions();
      m_Root = new Compartment(this, null, null, null, null);
      m_Root.ProcessLevel1();
      for (int i = 0; i < m_Qst.MultitabGroupCount; i++)
      {
        Compartment comp = new Compartment(this, m_Root, m_Qst.GetMultitabGroup(i), null, null);
        comp.ProcessLevel1();
      }
      BuildComponentsLists(m_Root);
    }

    /// <summary>
    /// Null and empty names are both turned into "" to match the empty strings Compartment returns
    /// for absent parts. The search runs depth-first from the root and returns the first match.
    /// </summary>
    public Compartment GetCompartment(String AGroup, String APB, String ATranspo)
    {
      if (String.IsNullOrEmpty(AGroup))
        AGroup = "";
      if (String.IsNullOrEmpty(APB))
        APB = "";
      if (String.IsNullOrEmpty(ATranspo))
        ATranspo = "";
      return RecursiveGetCompartment(m_Root, AGroup, APB, ATranspo);
    }

    public List<Compartment> ToList()
    {
      List<Compartment> list = new List<Compartment>();
      RecursiveToList(m_Root, list);
      return list;
    }

    /// <summary>
    /// Compares the ToStringLong forms of both trees without regard to position. On true both out
    /// lists are empty. Otherwise ANewList holds the forms found only in this tree, and
    /// AMissingList those found only in ATree.
    /// </summary>
    public bool StructureEqualsTo(CompartmentTree ATree, out List<String> ANewList, out List<String> AMissingList)
    {
      ANewList = new List<string>();
      AMissingList = new List<string>();
      List<Compartment> thisList = this.ToList();
      List<String> thisStr = new List<string>();
      foreach (Compartment thisComp in thisList) // valable pour tous les niveaux (l'utilisation de Set n'est pas appropriée)
      {
        thisStr.Add(thisComp.ToStringLong());
      }
      List<Compartment> thatList = ATree.ToList();
      List<String> thatStr = new List<string>();
      foreach (Compartment thatComp in thatList) // valable pour tous les niveaux (l'utilisation de Set n'est pas appropriée)
      {
        thatStr.Add(thatComp.ToStringLong());
      }
      if (thisStr.Count == thatStr.Count
        && thisStr.Intersect(thatStr).Count() == thisStr.Count)
      {
        return true;
      }
      foreach (var diff in thisStr.Except(thatStr))
      {
        ANewList.Add(diff);
      }
      foreach (var diff in thatStr.Except(thisStr))
      {
        AMissingList.Add(diff);
      }
      return false;
    }

    public Compartment Root { get { return m_Root; } }
    public Questionnaire Qst { get { return m_Qst; } }
  }
}
