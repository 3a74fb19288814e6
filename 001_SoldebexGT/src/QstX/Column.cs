using System;
using System.Collections.Generic;

namespace Soldebex.GT.QstX
{
  /// <summary>
  /// Output column; Length is kept only for ctVarChar and reads as 0 for every other type.
  /// </summary>
  public class Column
  {
    private const string DotNetString = "System.String";
    private const string DoNetInt64 = "System.Int64";
    private const string DoNetDouble = "System.Double";
    private const string DoNetDateTime = "System.DateTime";

    private string m_Name;
    private ColumnType m_Type;
    private int m_Length;
    private List<Component> m_TranspoComponents;
    private bool m_TypOk = true; // se passe généralement bien lors du calcul, mais dans le cas des colonnes spécifiques d'une transposition contenant des composantes de type différent, peut ne pas se passer bien

    public Column(string AName, ColumnType AType, int ALength)
    {
      m_Name = AName;
      m_Type = AType;
      // Goes through the Length setter, so a length given for a non-varchar type is stored as 0.
      Length = ALength;
    }

    public Column Copy()
    {
      Column retCol = new Column(m_Name, m_Type, m_Length);
      if (m_TranspoComponents != null)
      {
        retCol.m_TranspoComponents = new List<Component>(m_TranspoComponents);
      }
      retCol.m_TypOk = m_TypOk;
      return retCol;
    }

    public void AddTranspoComponent(Component ACmp)
    {
      if (m_TranspoComponents == null)
      {
        m_TranspoComponents = new List<Component>();
      }
      if (m_TranspoComponents.IndexOf(ACmp) < 0)
      {
        m_TranspoComponents.Add(ACmp);
      }
    }

    /// <summary>
    /// Works out one type and length for a column shared by several components. Control components
    /// are removed from AList, which changes the caller's list.
    /// </summary>
    public void SetColumnTypeFromComponents(List<Component> AList)
    {
      m_TypOk = true;
      bool needSkipControlComponent = true;
      bool hasControlComponentWithLengthZero = false;
      // check for "control" components, because we simulate them in the table
      // and the length is set to ZERO (cf. SQL*Server limitation)
      for (int i = AList.Count - 1; i >= 0; i--)
      {
        if (AList[i].Typ != ComponentType.control)
        {
          needSkipControlComponent = false;
        } else
        {
          if (!hasControlComponentWithLengthZero)
            hasControlComponentWithLengthZero = (AList[i].ColumnLength == 0);
          AList.RemoveAt(i);
        }
      }
      // Only controls were given: the column keeps its type, and its length becomes 0 if any
      // control had length 0. An empty AList also returns here.
      if (needSkipControlComponent)
      {
        if (hasControlComponentWithLengthZero)
          m_Length = 0;
        // nothing to do, switch to a user defined column since there is only one an it's a control (i.e. not an answer)
        return;
      }
      // take care of first component's type and length
      Component cmp = AList[0];
      ColumnType typ = cmp.ColumnType;
      int len = -1;
      bool encounteredCtVarChar = (typ == ColumnType.ctVarChar);
      if (encounteredCtVarChar)
        len = cmp.ColumnLength;
      // check for next components
      for (int i = 1; i < AList.Count; i++)
      {
        cmp = AList[i];
        ColumnType newTyp = cmp.ColumnType;
        int newLen = cmp.ColumnLength;
        // For varchar a length of 0 wins and stays 0; otherwise the largest length is kept. For
        // example 30, 80, 50 gives 80, and 30, 0, 80 gives 0.
        if (newTyp == typ)
        {
          if (typ == ColumnType.ctVarChar)
          {
            if (newLen == 0)
              len = 0;
            if (len != 0) // len could have been forced to 0 by newLen == 0, always true for imported spreadsheet (see ExcelFileReader)
              len = newLen > len ? newLen : len;
          }
        }
        else
        {
          // Once any varchar has been seen, the column stays varchar, and a real mix of types
          // clears TypeOK.
          encounteredCtVarChar = encounteredCtVarChar || newTyp == ColumnType.ctVarChar;
          if (encounteredCtVarChar)
          {
            if (m_TypOk)
            {
              if (newTyp != ColumnType.ctVarChar || typ != ColumnType.ctVarChar) 
              {
                m_TypOk = false;
              }
            }
            typ = ColumnType.ctVarChar;
            if (newTyp == ColumnType.ctVarChar)
            {
              if (newLen == 0)
                len = 0;
              if (len != 0) // len could have been forced to 0 by newLen == 0, always true for imported spreadsheet (see ExcelFileReader)
                len = newLen > len ? newLen : len;
            }
          }
          else if (typ == ColumnType.ctInteger && newTyp == ColumnType.ctDouble)
          {
            typ = ColumnType.ctDouble;
          }
          else if (typ == ColumnType.ctDouble && newTyp == ColumnType.ctInteger)
          {
            // do nothing: level of typ isn't modified
          }
          else
          {
            // Any other mix, such as a date with an integer, falls back to varchar of length 0 and
            // clears TypeOK.
            typ = ColumnType.ctVarChar;
            len = 0;
            m_TypOk = false;
          }
        }
      }
      m_Type = typ;
      // Set after m_Type so the setter drops the length, or the -1 start value, when the final
      // type is not varchar.
      Length = len;
    }

    /// <summary>
    /// Date, time and date-time all map to DateTime; every type not listed maps to String.
    /// </summary>
    public System.Type GetDotNetType()
    {
      string dotNetTypeStr = DotNetString;
      switch (m_Type)
      {
        case ColumnType.ctInteger:
          dotNetTypeStr = DoNetInt64;
          break;
        case ColumnType.ctDouble:
          dotNetTypeStr = DoNetDouble;
          break;
        case ColumnType.ctDate:
        case ColumnType.ctTime:
        case ColumnType.ctDateTime:
          dotNetTypeStr = DoNetDateTime;
          break;
      }
      return Type.GetType(dotNetTypeStr);
    }

    public string Name
    {
      get { return m_Name; }
      set { m_Name = value; }
    }
    public ColumnType ColType
    {
      get { return m_Type; }
      set { m_Type = value; }
    }
    public int Length
    {
      get { return m_Type == ColumnType.ctVarChar ? m_Length : 0; }
      set
      {
        if (m_Type == ColumnType.ctVarChar)
          m_Length = value;
        else
          m_Length = 0;
      }
    }
    public bool TypeOK { get { return m_TypOk; } }
    public List<Component> TranspoComponents { get { return m_TranspoComponents; } }
  }
}
