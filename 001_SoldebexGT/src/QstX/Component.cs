/*
 * Describes one questionnaire component read from a QstX XML element, and derives from it the
 * column type and length used by Column and Compartment. FromQstX parses the type letter, header
 * and customizable flag. Control and attachment components also read an answer-integration flag
 * and a length. An optional constraint element sets the edit value type and maximum length. Sheet,
 * pattern builder, transpositions and formula flag are assigned later through internal setters,
 * and the format flags classify the number format type against Consts.NumberFormatTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Soldebex.GT.QstX
{
  public class Component
  {

    #region Specific method used by ToDBase.cs

    /// <summary>
    /// A new Container is built on each access from the sheet's group name and the pattern builder
    /// name, using "" for an absent one; Answers uses such containers as dictionary keys.
    /// </summary>
    public Container container
    {
      get
      {
        String moName = m_Sheet.MultitabGroup == null ? "" : m_Sheet.MultitabGroup.Name;
        String pbName = m_PB == null ? "" : m_PB.Name;
        Container cont = new Container(moName, pbName);
        return cont;
      }
    }


    #endregion Specific method used by ToDBase.cs

    /// <summary>
    /// All declared ComponentType values, used to reject characters that match no member.
    /// </summary>
    private static IEnumerable<ComponentType> types = ((ComponentType[])Enum.GetValues(typeof(ComponentType))).Cast<ComponentType>();

    /// <summary>
    /// The character code is cast straight to the enum, so only a character whose code equals a
    /// declared member's value is accepted; any other throws.
    /// </summary>
    private static ComponentType GetComponentTypeForChar(Char ch)
    {
      ComponentType typ = (ComponentType)ch;
      if (!types.Contains(typ))
        throw new Exception(String.Format("Unknown component type {0}", ch));
      return typ;
    }

    private const int DEFAULT_EDIT_MAXLENGTH = 50;

    private PatternBuilder m_PB;
    private Sheet m_Sheet;
    private int m_Index;
    private readonly ComponentType m_Type;
    private readonly String m_Header;
    private int m_FormatType;
    private EditValueType m_EditType;
    private int m_MaxLength;
    private List<Transposition> m_Transpos;
    private bool m_Customizable;

    // cf. Heading.cs in Dressing
    public const int MAX_CONTROL_LENGTH = 250;

    public Component(ComponentType AType, String AHeader, int AIndex)
    {
      m_Type = AType;
      m_Header = AHeader;
      m_Index = AIndex;
    }

    public static Component FromQstX(XElement AElt, Questionnaire AQst, int AIndex)
    {
      String type = XmlUtils.ReadXmlAttrStr(AElt, "t");
      String header = XmlUtils.ReadXmlAttrStr(AElt, "h");
      // Exactly one character is required; a missing, empty or longer value throws.
      if (String.IsNullOrEmpty(type) || type.Length != 1)
      {
        throw new Exception(String.Format("Invalid component type {0}", type));
      }
      Component comp = new Component(GetComponentTypeForChar(type[0]), header, AIndex);
      comp.m_Customizable = XmlUtils.ReadXmlAttrInt32(AElt, "c", 0) != 0;

      // Only control and attachment components read "send" and "maxlength"; every other component
      // keeps IntegrateAnswer true from its field initializer.
      if (comp.Typ == ComponentType.control || comp.Typ == ComponentType.attachment)
      {
        comp.m_IntegrateAnswer = XmlUtils.ReadXmlAttrInt32(AElt, "send") != 0;
        comp.m_MaxLength = XmlUtils.ReadXmlAttrInt32(AElt, "maxlength", MAX_CONTROL_LENGTH);
      }
      // A constraint element overrides any length read above, and a missing or negative maxlength
      // becomes DEFAULT_EDIT_MAXLENGTH, 50. Without a constraint, m_EditType keeps its default
      // evtString, and components other than control and attachment keep a length of 0.
      XElement sub = AElt.Element("constraint");
      if (sub != null)
      {
        comp.m_EditType = (EditValueType)XmlUtils.ReadXmlAttrInt32(sub, "type");
        comp.m_MaxLength = XmlUtils.ReadXmlAttrInt32(sub, "maxlength", -1);
        if (comp.m_MaxLength < 0)
        {
          comp.m_MaxLength = DEFAULT_EDIT_MAXLENGTH;
        }
      }
      return comp;
    }

    #region Specific method used by ToDBase.cs

    private enum EditValueType
    {
      evtString,
      evtInteger,
      evtDouble
    };

    #endregion Specific method used by ToDBase.cs

    public ComponentType Typ
    {
      get { return m_Type; }
    }
    public string Header
    {
      get { return m_Header; }
    }
  
    #region Specific method used by ToDBase.cs

    /// <summary>
    /// Zero for components with neither a constraint nor a control or attachment type;
    /// Column.SetColumnTypeFromComponents treats a varchar length of 0 as forcing the merged length
    /// to 0.
    /// </summary>
    public int ColumnLength
    {
      get { return m_MaxLength; }
    }

    /// <summary>
    /// Combo and edit follow the constraint's value type, so without a constraint they map to
    /// ctVarChar. Checks and scrollbars map to integers, and every unlisted type falls back to
    /// ctVarChar.
    /// </summary>
    public ColumnType ColumnType
    {
      get
      {
        switch (m_Type)
        {
          case ComponentType.combo:
          case ComponentType.edit:
            if (m_EditType == EditValueType.evtInteger)
              return ColumnType.ctInteger;
            else if (m_EditType == EditValueType.evtDouble)
              return ColumnType.ctDouble;
            else
              return ColumnType.ctVarChar;
          case ComponentType.date:
            return ColumnType.ctDate;
          case ComponentType.time:
            return ColumnType.ctTime;
          case ComponentType.check:
            return ColumnType.ctInteger;
          case ComponentType.scrollbar:
            return ColumnType.ctInteger;
          default:
            return ColumnType.ctVarChar;
        }
      }
    }

    internal List<Transposition> Transpos
    {
      get { return m_Transpos; }
      set { m_Transpos = value; }
    }

    public PatternBuilder PB
    {
      get { return m_PB; }
      internal set { m_PB = value; }
    }

    public Sheet Sheet
    {
      get { return m_Sheet; }
      internal set { m_Sheet = value; }
    }

    public bool Customizable
    {
      get { return m_Customizable; }
    }

    public bool IntegrateAnswer
    {
      get { return m_IntegrateAnswer; }
    }

    #endregion Specific method used by ToDBase.cs

    private bool m_IntegrateAnswer = true;

    public int Index { get { return m_Index; } }
    public bool HasFormula
    {
      get; internal set;
    }

    public int NumberFormatType { get { return m_FormatType; } internal set { m_FormatType = value; } }
    public bool HasTextFormat { get { return m_FormatType == Consts.NumberFormatTypes.TEXT; } }
    public bool HasDateTimeFormat { get { return m_FormatType == Consts.NumberFormatTypes.DATE ||
                                               m_FormatType == Consts.NumberFormatTypes.DATETIME ||
                                               m_FormatType == Consts.NumberFormatTypes.TIME; }
    }

    public bool HasNumericFormat { get {  return m_FormatType == Consts.NumberFormatTypes.CURRENCY ||
                                                 m_FormatType == Consts.NumberFormatTypes.FRACTION ||
                                                 m_FormatType == Consts.NumberFormatTypes.NUMBER ||
                                                 m_FormatType == Consts.NumberFormatTypes.PERCENT ||
                                                 m_FormatType == Consts.NumberFormatTypes.SCIENTIFIC;
      }
    }

    /// <summary>
    /// STD counts as compatible with both the date/time family and the numeric family.
    /// </summary>
    public bool HasStdOrDateTimeFormat { get { return (m_FormatType == Consts.NumberFormatTypes.STD) || HasDateTimeFormat; } }
    public bool HasStdOrNumericFormat { get { return (m_FormatType == Consts.NumberFormatTypes.STD) || HasNumericFormat; } }
  }
}
