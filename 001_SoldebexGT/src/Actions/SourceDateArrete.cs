/*
 * Holds the client table and column that store an action's cut-off date ("DateArrete"). It reads
 * them from XML, checks they exist in the client database, and writes them back as XML.
 * ReadDateArrete queries that column and returns the date without its time.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Data;
using System.Data.Common;


namespace Soldebex.GT.Actions
{
    public class SourceDateArrete
    {
        Database.DBTable m_Table;
        Database.DBColumn m_Column;

        /// <summary>
        /// Fields are reset first so an absent Table attribute leaves both null. With exception
        /// false, a missing or unknown column only leaves m_Column null. With exception true, a
        /// throw after the table is found leaves m_Table set and m_Column null.
        /// </summary>
        public void LoadFromXml(XElement ANode, Database.DB ACliDB, bool exception = true)
        {
            m_Table = null;
            m_Column = null;

            string TableName = XmlUtils.ReadXmlAttrStr(ANode, "Table");
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "table name = {0}", TableName);
            if (!String.IsNullOrEmpty(TableName))
            {
                m_Table = new Database.DBTable(ACliDB, TableName);
                m_Table.FetchColumns(exception);

                String ColumnName = XmlUtils.ReadXmlAttrStr(ANode, "Column");
                if (exception && String.IsNullOrEmpty(ColumnName))
                    throw new EGtActionInvalidConfig("No DateArrete column.");

                m_Column = m_Table.GetFromName(ColumnName);
                if (exception && m_Column == null)
                    throw new EGtActionInvalidConfig("Cannot find DateArrete column {0} in table {1}", ColumnName, TableName);
            }
        }

        public void ToXml(XmlWriter AWriter)
        {
            // Table is always written, as an empty string when there is none. Column is written
            // only with a table, matching LoadFromXml, which reads Column only when Table is
            // non-empty.
            AWriter.WriteAttributeString("Table", m_Table != null ? m_Table.Name : "");
            if (m_Table != null)
            {
                AWriter.WriteAttributeString("Column", m_Column != null ? m_Column.Name : "");
            }
        }

        /// <summary>
        /// Requires both table and column to be set. The SELECT has no WHERE clause, and the scalar
        /// taken is the first row's value. NULL throws EGtCliDataNoDateArrete, and a value that
        /// cannot convert to DateTime throws EGtCliDataInvalidArrete.
        /// </summary>
        public DateTime ReadDateArrete()
        {

            using (var cmd = m_Table.DB.CreateCommand(String.Format("SELECT {0} FROM {1}", m_Table.DDLColName(m_Column.Name), m_Table.DDLTableName()))) {

                object rawDate = cmd.ExecuteScalar();

                if (rawDate == null || Convert.IsDBNull(rawDate))
                {
                    throw new EGtCliDataNoDateArrete("DateArrete from table {0} column {1} is null", m_Table.Name, m_Column.Name);
                }

                DateTime da;
                try
                {
                    da = Convert.ToDateTime(rawDate);
                    da = da.Date;
                    return da;
                }
                catch
                {
                    throw new EGtCliDataInvalidArrete("Invalid DateArrete from table {0} column {1}", m_Table.Name, m_Column.Name);
                }
            }

        }

        public Database.DBTable Table { get { return m_Table; } }
        public Database.DBColumn Column { get { return m_Column; } }
    }
}
