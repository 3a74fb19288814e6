/*
 * Holds the axis values (column name, usage flags, column type, value) that identify one row
 * across selection columns, and supports sorting, comparing, filtering by usage and XML round
 * trips. The order the list is in is tracked in m_SortType: the sorting methods set it, Copy
 * carries it over, and the XML loaders reset it to None. Equals, CheckSameStruct and
 * GetValidationValues throw when a list is unsorted or two lists use different sorts, so callers
 * sort before comparing. The GetSorted helpers gather matching items into a new list and sort it
 * diffusion-first, and the XML writers emit one "V" element per item under a caller-named node
 * that the loaders read back.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT
{

  // Specific class used to handle values in selection colums
  // Lists of axes determine sums or percentages... 
  
  public class AxesValues : List<AxisValue>, IEquatable<AxesValues>
  {
    /// <summary>
    /// Folded into GetHashCode and checked by CheckSortTypes so that lists sorted differently are
    /// never compared position by position.
    /// </summary>
    private enum SortType { None = 1, ByName = 2, ByNameDiffFirst = 3 }
    private SortType    m_SortType;
            
    /// <summary>
    /// A null argument checks only this list's own sort; a non-null one must also share the same
    /// sort type or the call throws.
    /// </summary>
    void CheckSortTypes(AxesValues AValues) 
    {
      if(m_SortType == SortType.None)
        throw new EGtException("Not sorted");
      if(AValues!=null && (m_SortType!=AValues.m_SortType))
        throw new EGtException("Different sorts");
    }

    /// <summary>
    /// Compute hashcode of axis object
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
      // Sum of the sort type and every item's hash; an addition ignores order, so lists that
      // Equals finds equal, position by position, always give the same code.
      int code = (int)m_SortType;
      for(int i=0; i<Count; i++)
        code += this[i].GetHashCode();
      return code;
    }

    // Merge 2 sets of values: received values are appended with a "#" prefix on their column names
    // (if we want to know what the user has sent in the request for example)
    public static AxesValues Merge(AxesValues ASent, AxesValues AReceived)
    {
      // The received side is copied before prefixing so the caller's items keep their names; e.g.
      // sent [A] and received [A] give [A, #A], carrying ASent's sort type even though items were
      // appended.
      AxesValues received = AReceived.Copy();
      foreach(AxisValue val in received)
        val.ColName = "#"+val.ColName;
      AxesValues RetVal = ASent.Copy();
      RetVal.AddRange(received);
      return RetVal;
    }

    #region Save/Restore from XML

    // Put result in XML 1 line per item, no sort
    public MemoryStream SaveToXml(string AValuesNode)
    {
      // The writer is closed before the stream is handed back so its content is flushed, and
      // Position is reset so the caller reads from the start; the caller owns the returned stream.
      MemoryStream fileContent;
      using(XmlWriter writer = XmlUtils.GetNewWriter(out fileContent, false))
      {
        SaveToXml(writer, AValuesNode);
        writer.Close();
        fileContent.Position = 0;

        return fileContent;
      }
    }
    // Put result in XML 1 line per item, no sort
    public void SaveToXml(XmlWriter AWriter, string AValuesNode)
    {
      // A null attribute name and index -1 mean no index attribute is written, and HasAccount
      // takes its default of "0".
      SaveToXml(AWriter, AValuesNode, null, -1);
    }
    public void SaveToXml(XmlWriter AWriter, string AValuesNode, string AXmlIndexAttr, int AIndex, bool AHasAccount = false)
    {
      AWriter.WriteStartElement(AValuesNode);
      // The index attribute is written only when both a non-negative index and a non-empty
      // attribute name are given.
      if((AIndex >= 0) && !string.IsNullOrEmpty(AXmlIndexAttr))
        AWriter.WriteAttributeString(AXmlIndexAttr, AIndex.ToString());

      AWriter.WriteAttributeString("HasAccount", AHasAccount ? "1" : "0");
      
      for (int i = 0; i < Count; i++)
        this[i].ToXml(AWriter, "V", true, true);
      // Writes an explicit closing tag even when the list is empty, instead of a self-closing
      // element.
      AWriter.WriteFullEndElement();
    }

    // Diffusion save
    public void SaveToXml(XmlWriter AWriter, 
                          string AValuesNode, 
                          string AXmlIndex, 
                          int    AIndex, 
                          string AXmlValidStatus, 
                          AnswerValidationStatus AStatus,
                          string AXmlHasAnswers, 
                          bool   AHasAnswers,
                          string AXmlLastChangeStatus,
                          AnswerValidationStatus ALastChangeStatus,
                          string AXmlLastChangeStatusTime,
                          DateTime ALastChangeStatusTime
                          )
    {
      AWriter.WriteStartElement(AValuesNode);
      AWriter.WriteAttributeString(AXmlIndex, AIndex.ToString());
      // Statuses are stored as their integer enum values, not their names.
      AWriter.WriteAttributeString(AXmlValidStatus, ((int)AStatus).ToString());
      AWriter.WriteAttributeString(AXmlHasAnswers, AHasAnswers?"1":"0");
      AWriter.WriteAttributeString(AXmlLastChangeStatus, ((int)ALastChangeStatus).ToString());
      string val = "";
      // DateTime.MinValue stands for "no change yet" and is written as an empty attribute; any
      // other time goes through ConvertUtils.AsZuluStr.
      if (ALastChangeStatusTime!=DateTime.MinValue)
        val = ConvertUtils.AsZuluStr(ALastChangeStatusTime);
      AWriter.WriteAttributeString(AXmlLastChangeStatusTime, val);


      for (int i = 0; i < Count; i++)
        this[i].ToXml(AWriter, "V", true, true);
      AWriter.WriteFullEndElement();
    }
    
    public void LoadFromXml(XElement ARoot)
    {
      // Only direct "V" children are read, in document order, and the list is marked unsorted
      // since the XML order is not trusted.
      Clear();
      m_SortType = SortType.None;
      foreach(XElement el in ARoot.Elements("V"))
        Add(AxisValue.FromXml(el));
    }
    public void LoadFromXml(XElement ARoot, ColumnUsage AFilterUsage)
    {
      Clear();
      m_SortType = SortType.None;
      foreach (XElement el in ARoot.Elements("V"))
      {
        AxisValue val = AxisValue.FromXml(el);
        // An item is kept when it shares at least one flag with the filter; a filter of zero keeps
        // nothing.
        if ((val.ColUsage & AFilterUsage) != 0)
          Add(val);
      }
    }

    public void LoadFromXml(byte[] AXmlData)
    { 
      // The whole buffer is parsed into one element whose "V" children are then loaded by the
      // XElement overload.
      using (var reader = XmlReader.Create(new MemoryStream(AXmlData)))
      {
        XElement root = XElement.Load(reader);
        LoadFromXml(root);
      }
    }
    public void LoadFromXml(byte[] AXmlData, ColumnUsage AFilterUsage)
    {
      using (var reader = XmlReader.Create(new MemoryStream(AXmlData)))
      {
        XElement root = XElement.Load(reader);
        LoadFromXml(root, AFilterUsage);
      }
    }

    /// <summary>
    /// Builds a fresh list and fills it from the XML, keeping only items that match the usage
    /// filter.
    /// </summary>
    public static AxesValues GetNewFromXml(byte[] AXmlData, ColumnUsage AFilterUsage)
    {
      AxesValues RetVal = new AxesValues();
      RetVal.LoadFromXml(AXmlData, AFilterUsage);
      return RetVal;
    }
    public static AxesValues GetNewFromXml(byte[] AXmlData)
    {
      AxesValues RetVal = new AxesValues();
      RetVal.LoadFromXml(AXmlData);
      return RetVal;
    }
        
    #endregion

    /// <summary>
    /// Sort by colnames (for output lines)
    /// </summary>
    public void SortByColumnNames()
    {
      SortByColumnNames(false);
    }

    /// <summary>
    /// Sort by colnames (for output lines)
    /// </summary>
    public void SortByColumnNames(bool ADiffFirst)
    {
      // Diffusion-first order: sort descending into a temporary list, then scan it backwards (so
      // ascending) once per group, moving matches out in this group order: diffusion, validation,
      // visualisation, e-mail. An item with several flags lands in the first group it matches
      // because it is removed on moving. Leftovers are appended in the descending order the
      // temporary list still has. Example: B(diffusion), A(e-mail), C(none), D(validation) sort to
      // [D,C,B,A] and end as [B,D,A,C].
      if (ADiffFirst)
      {
        List<AxisValue> tempList = new List<AxisValue>();
        tempList.AddRange(this);
        tempList.Sort(delegate(AxisValue v1, AxisValue v2) { return -String.Compare(v1.ColName, v2.ColName); });
                    
        // Move diffusion axes in first        
        this.Clear();                
        // Going backwards lets RemoveAt(i) run without shifting the indices still to be visited.
        for(int i=tempList.Count-1; i>=0; i--)          
          if ((tempList[i].ColUsage & ColumnUsage.cuAxeDiffusion) != 0)
          {
            this.Add(tempList[i]);
            tempList.RemoveAt(i);
          }

        // Move validation axes in after
        for (int i = tempList.Count-1; i>=0; i--)
          if ((tempList[i].ColUsage & ColumnUsage.cuAddValidationAxis) != 0)
          {
            this.Add(tempList[i]);
            tempList.RemoveAt(i);
          }
        // Move visualisation axes in after
        for (int i = tempList.Count-1; i >= 0; i--)
          if ((tempList[i].ColUsage & ColumnUsage.cuAddVisualisationAxis) != 0)
          {
            this.Add(tempList[i]);
            tempList.RemoveAt(i);
          }
        // Move e-mail axe in after
        for (int i = tempList.Count-1; i >= 0; i--)
          if ((tempList[i].ColUsage & ColumnUsage.cuEMail) != 0)
          {
            this.Add(tempList[i]);
            tempList.RemoveAt(i);
          }
        // Copy the remaining
        this.AddRange(tempList);
        m_SortType = SortType.ByNameDiffFirst;
      }
      else
      {
        // String.Compare uses the current culture, and List.Sort may reorder items whose names
        // compare equal.
        Sort(delegate(AxisValue v1, AxisValue v2) { return String.Compare(v1.ColName, v2.ColName); });
        m_SortType = SortType.ByName;
      }
    }


    /// <summary>
    /// Requires matching sorts, equal counts and the same column name at each position; values are
    /// not compared.
    /// </summary>
    public void CheckSameStruct(AxesValues ASrc)
    {  
      CheckSortTypes(ASrc);
      if (Count != ASrc.Count)
        throw new EGtActionDifferentKVAxes("Different axes count {0}:{1}", this.Count, ASrc.Count);

      for(int i=0; i<this.Count; i++)
        if (this[i].ColName != ASrc[i].ColName)
          throw new EGtActionDifferentKVAxes("Different ColName {0}:{1}", this[i].ColName, ASrc[i].ColName);
      
    }

    public AxesValues Copy()
    {
      // Each item is copied through AxisValue.Copy, so changing the copy leaves this list
      // untouched.
      AxesValues RetVal = new AxesValues();
      for (int i=0;i<Count;i++)
        RetVal.Add(this[i].Copy());
      RetVal.m_SortType = this.m_SortType;
      return RetVal;
    }

    /// <summary>
    /// AV1 must be non-null; a null AV2 just yields a copy of AV1, and the result keeps AV1's sort
    /// type.
    /// </summary>
    public static AxesValues Concat(AxesValues AV1, AxesValues AV2)
    {
      // We copy the objects to avoid mixing references on colnames or other values
      AxesValues RetVal = AV1.Copy();
      if(AV2!=null)
      {
        AxesValues V2copy = AV2.Copy();
        RetVal.AddRange(V2copy);
      }
      return RetVal;
    }

    public bool Equals(AxesValues AValues)
    {
      // Null and a count mismatch return false before the sort check, so only lists of equal
      // length can throw for unsorted or differing sorts.
      if (AValues == null)
        return false;
      if (AValues.Count!=Count)
        return false;
      CheckSortTypes(AValues);

      for(int i=0; i<Count; i++)
        if (!this[i].Equals(AValues[i]))
          return false;
      return true;
    }

    public AxesValues GetSortedValidation()
    { 
      // Diffusion items come before validation items in the result because of the diffusion-first
      // sort.
      return GetSortedByUsage(ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
    }

    // visualisation per dimension
    public AxesValues GetSortedVisualisation()
    {
        return GetSortedByUsage(ColumnUsage.cuAddVisualisationAxis);
    }

    // for validation export
    public AxesValues GetSortedValidationAndVisualization()
    {
        AxesValues RetVal = new AxesValues();

        // Look up diffusion, validation and visualisation axes
        foreach (AxisValue val in this)
        {
            // Keeps any item flagged diffusion, validation or visualisation; the result holds the
            // same item instances, not copies.
            if (((val.ColUsage & (ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis)) != 0) ||
                ((val.ColUsage & ColumnUsage.cuAddVisualisationAxis) != 0))
                    RetVal.Add(val);
        }
        RetVal.SortByColumnNames(true);
        return RetVal;
    }

    /// <summary>
    /// The result holds the same item instances (changing one changes it here too) and is sorted
    /// diffusion-first.
    /// </summary>
    public AxesValues GetSortedByUsage(ColumnUsage usage)
    { 
      AxesValues RetVal = new AxesValues();

      // Look up axes matching the usage
      foreach (AxisValue val in this)
        if ((val.ColUsage & usage)!=0)
          RetVal.Add(val);
      RetVal.SortByColumnNames(true);
      return RetVal;
    }

    public string[] GetColumns()
    {
      // Index i here matches index i of GetValues, both in the list's current order.
      string[] RetVal = new string[Count];
      for (int i=0;i<Count;i++)
        RetVal[i] = this[i].ColName;
      return RetVal;
    }

    public object[] GetValues()
    {
      object[] RetVal = new object[Count];
      for (int i=0;i<Count;i++)
        RetVal[i] = this[i].Value;
      return RetVal;
    }

    public object[] GetValidationValues()
    {
      // Needs a sorted list; values come out in list order, so after a diffusion-first sort
      // diffusion values precede validation ones.
      CheckSortTypes(null);

      List<object> valsL = new List<object>();
      for (int i=0;i<Count;i++)
        if ((this[i].ColUsage & (ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis)) != 0)
          valsL.Add(this[i].Value);
      
      return valsL.ToArray();      
    }
    
    // gets answerer email
    public string GetEMail()
    {
      // Returns the first e-mail-flagged item's value as a string, or null when no item has that
      // flag.
      for (int i = 0; i < Count; i++)
        if ((this[i].ColUsage & ColumnUsage.cuEMail) != 0)
          return Convert.ToString(this[i].Value);
      
      return null;
    }

    public string GetEntityString()
    { 
      // Builds "(Col:Value)" pairs for diffusion items only, comma-separated in list order, e.g.
      // "(X:1),(Y:2)"; empty when there are none.
      StringBuilder RetVal = new StringBuilder();
      bool first = true;
      for (int i=0; i<Count; i++)        
        if ((this[i].ColUsage & ColumnUsage.cuAxeDiffusion)!= 0)
        {
          if(!first)
            RetVal.Append(',');
          first = false;
          // add column name to the Entity string
          RetVal.Append(string.Format("({0}:{1})", this[i].ColName, Convert.ToString(this[i].Value)));
        }

      return RetVal.ToString();
    }


    /// <summary>
    /// Compare 2 instances of axesValue based on a list of columns. 
    /// The columns are present in both instances
    /// </summary>
    /// <param name="values">axisValue to compare with the current instance</param>
    /// <param name="columns">list of columns on which we wanrt to compare</param>
    /// <returns>true if all selected columns match, false else</returns>
    public bool MatchColumns(AxesValues values, List<string> columns)
    {
      // An empty column list returns true; each column is looked up by name in both lists.
      foreach (string col in columns)
      {
        AxisValue _val = this.Find(axis => axis.ColName == col);
        AxisValue _o_val = values.Find(axis => axis.ColName == col);

        // When both values are null, the case is logged and the column is treated as matching.
        if (_val.Value == null && _o_val.Value == null)
        {
          GTEnvironment.Instance.AddToLog(LogLevel.Error, "No axis named {0} in the diffusion axes", col);
          continue;
        }
        // A value present only on the other side fails here; one present only on this side fails
        // at the type or Equals check below.
        if (_val.Value == null && _o_val.Value != null)
        {
          return false;
        }
        if (_val.ColType != _o_val.ColType)
        {
          return false;
        }
        if (!_val.Value.Equals(_o_val.Value))
        {
          return false;
        }
      }
      return true; // si on est arrivé là tous les axes sont identiques jusqu'au dernier
    }

  }
}
