using System;
using System.Collections.Generic;
using System.Xml;
using System.Data.Common;
using Soldebex.GT.TcpServer;



namespace Soldebex.GT.Database
{
  /// <summary>
  /// Represents a database table with columns.
  /// </summary>
  public class DBTable
  {
    private const string XML_TABLE = "Table";
    private const string XML_NAME = "Name";
    private const string XML_COLUMN = "Column";
    private const string XML_TYPE = "Type";

    private readonly DB m_DB;
    private DBColumnList m_Columns;
    private DBTableType m_TableType;
    protected string m_Name;

    public DBTable(DB ADB)
    {
      m_DB = ADB;
      m_Columns = new DBColumnList();
    }

    public DBTable(DB ADB, string AName) : this(ADB)
    {
      m_Name = AName;
    }

    /// <summary>
    /// Create a table with a column list of current table
    /// Caution : Destination table must not exist
    /// </summary>
    /// <param name="AColList">Columns's table</param>
    public DBTable CreateTableFrom(List<string> AColList)
    {
      string dest_tablename = StringUtils.GetTmpName();
      string sCollst;
      if (AColList != null)
      {
        sCollst = m_DB.DDLColNameList(AColList);
      }
      else
      {
        sCollst = DDLColNames(); //All columns
      }
      // The table name is passed through DDLTableName so the server's own quoting is applied.
      string SQL = m_DB.SQLCreateTableAsStatement(dest_tablename, String.Format("SELECT {0} FROM {1} WHERE 0=1", sCollst, DDLTableName()));
      using (DBCommand cmd = m_DB.CreateCommand(SQL))
      {
        cmd.ExecuteNonQuery();
      }

      DBTable NewCal = new DBTable(m_DB, dest_tablename);
      NewCal.FetchColumns();
      return NewCal;
    }

    /// <summary>
    /// Read description of table columns into class.
    /// </summary>
    public void FetchColumns(Boolean exception = true)
    {
      m_Columns = m_DB.GetColumns(m_Name, exception);
    }

    /// <summary>
    /// Read description of table columns into class.
    /// </summary>
    public void FetchSimpleColumns(string ASchemaName = null)
    {
      m_Columns = m_DB.GetSimpleColumns(ASchemaName, m_Name);
    }

    /// <summary>
    /// convert the columns to a list of string
    /// </summary>
    /// <returns></returns>
    public List<string> GetListColumns()
    {
      List<string> lst_result = new List<string>();
      for (int i = 0; i < m_Columns.Count; i++)
      {
        lst_result.Add(m_Columns[i].Name);
      }
      return lst_result;
    }

    /// <summary>
    /// Returns the DBColumn for a given name.
    /// </summary>
    /// <param name="AName">Name of column to look for.</param>
    /// <returns>the DBColumn if found or null</returns>
    public DBColumn GetFromName(string AName)
    {
      foreach (DBColumn Col in m_Columns) {
        if (Col.Name == AName)
          return Col;
      }
      return null;
    }

    /// <summary>
    /// Check that the list of columns are in the table
    /// </summary>
    /// <param name="AColList">list to check</param>
    /// <remarks>
    /// If some columns are missing, throws an exception listing them in a comma separated format
    /// </remarks>
    public void CheckContainColumns(List<string> AColList)
    {
      string missingCols = "";
      List<string> tableCols = GetListColumns();
      foreach (string colname in AColList)
      {
        if (!tableCols.Contains(colname))
          missingCols += colname + ",";
      }

      if (!String.IsNullOrEmpty(missingCols))
      {
        throw new EGtCliDataNoFieldInTable("Cannot find the following columns in table {0}: {1}", Name, StringUtils.RemoveLastChar(missingCols, ','));
      }
    }



    /// <summary>
    /// Writes the table type as its integer value and each column as a Column element carrying Name
    /// and Type attributes.
    /// </summary>
    public void ToXml(XmlWriter AWriter)
    {
      AWriter.WriteStartElement(XML_TABLE);
      AWriter.WriteAttributeString(XML_TYPE, ((int)m_TableType).ToString());
      XmlUtils.WriteStringToXml(AWriter, XML_NAME, m_Name);
      foreach (DBColumn Col in m_Columns) {
        AWriter.WriteStartElement(XML_COLUMN);
        AWriter.WriteAttributeString(XML_NAME, Col.Name);
        AWriter.WriteAttributeString(XML_TYPE, Col.Type.ToString());
        AWriter.WriteEndElement();
      }
      AWriter.WriteEndElement();
    }

    public string DDLColName(string AColName)
    {
      return m_DB.DDLColName(m_Name, AColName);
    }

    public string DDLTableName()
    {
      return m_DB.DDLTableName(m_Name);
    }

    public string DDLColNames()
    {
      return DDLColNames(null);
    }

    /// <summary>
    /// Returns a comma-separated list of quoted column names, skipping those in AExcept; null skips
    /// none. The trailing comma is trimmed, and a table with no columns gives an empty string.
    /// </summary>
    public string DDLColNames(HashSet<String> AExcept)
    {
      string colsLst = "";
      foreach (DBColumn Col in m_Columns) {
        if (AExcept == null || !AExcept.Contains(Col.Name))
          colsLst += DDLColName(Col.Name) + ",";
      }
      if (colsLst.EndsWith(","))
        colsLst = colsLst.Remove(colsLst.Length - 1);
      return colsLst;
    }

    public String Name
    {
      get { return m_Name; }
      set { m_Name = value; }
    }

    public DBTableType TableType
    {
      get { return m_TableType; }
      set { m_TableType = value; }
    }

    public DBColumnList Columns => m_Columns;

    public DB DB => m_DB;
  }
}
