/*
 * Merges CSV rows into a destination table by pivot axes, a set of columns whose value
 * combinations mark which rows belong together. In replace mode, the distinct axis combinations of
 * the loaded source go into a pivot table, destination rows matching any of them are deleted, and
 * all source rows are inserted. In new-records-only mode, the pivot table holds the destination's
 * existing combinations instead, and only source rows whose combination is absent from it are
 * inserted. The pivot table is either a supplied key table refilled on each run or a temporary one
 * created here, and a null axis value aborts the run.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using static Soldebex.GT.Logs;
using Soldebex.GT.Actions;

namespace Soldebex.GT.Database
{
	internal class IntegrationPivot : IntegrationMethod
	{
		private const string XML_USELASTRESPONSEAXES = "UseLastResponseAxes";
		private const string XML_NEWRECORDSONLY = "NewRecordsOnly";
		private const string SQL_PIVOT_PREFIX = "P";
		private const string SQL_PIVOTINDEX_PREFIX = "I";
		
		/// <summary>
		/// Filled from the Axes/Axis XML elements, or replaced on each Execute by the last response
		/// axes when UseLastResponseAxes is set.
		/// </summary>
		private readonly List<string> m_PivotAxes = new List<string>();
		private bool m_UseLastResponsesAxes;
		private bool m_NewRecordsOnly;

		/// <summary>
		/// Builds a WHERE clause such as (a IS NULL) OR (b IS NULL) over the axes. If any row
		/// matches, the names of every axis column seen null are gathered and reported in a single
		/// EGtCliDataPivotsAxesContainsNull. When no row matches, it returns without error.
		/// </summary>
		private void CheckNullPivotValue(DBTable APivotTable, List<string> AAxes)
		{
			StringBuilder sb = new StringBuilder("");
			foreach(string s in AAxes)
			{
				if(sb.Length > 0)
					sb.Append(" OR ");
				sb.Append("("+Db.DDLName(s)+" IS NULL)");
			}

			using (DBCommand Command = Db.CreateCommand("SELECT {0} FROM {1} WHERE {2}", Db.DDLColNameList(AAxes), APivotTable.DDLTableName(), sb.ToString()))
			{
				using (DbDataReader reader = Command.ExecuteReader())
				{
					if( ! reader.HasRows)
						return;

					HashSet<string> hs = new HashSet<string>();

					while (reader.Read())
					{
						for (int i = 0; i < reader.FieldCount; i++)
						{
							if (Convert.IsDBNull(reader.GetValue(i)))
							{
								hs.Add(reader.GetName(i));
								// This break leaves only the column loop; rows are still read
								// until the reader ends.
								if (hs.Count == reader.FieldCount) break;
							}
						}
					}

					sb = new StringBuilder("");
					List<string> lst = new List<string>(hs);
					for (int i = 0; i < lst.Count; i++)
					{
						if (i > 0)
							sb.Append(", ");
						sb.Append(lst[i]);
					}
					throw new EGtCliDataPivotsAxesContainsNull("The following pivot axes contain null values\u200B\u200B: {0}", sb.ToString());
				}
			}
		}

		/// <summary>
		/// Creates a table named from prefix P and a temporary name that holds the distinct axis
		/// values of ASrcTable, then adds a unique index on the axes, named from prefix I. If a
		/// null axis value is found, the new table is dropped before the exception is rethrown.
		/// </summary>
		private DBTable CreatePivotTable(DBTable ASrcTable, List<string> AAxes)
		{
			string ResultTableName = SQL_PIVOT_PREFIX + StringUtils.GetTmpName();
			string axes = Db.DDLColNameList(ASrcTable.Name, AAxes);

			string sql = Db.SQLCreateTableAsStatement(ResultTableName, string.Format("SELECT DISTINCT {0} FROM {1}", axes,
																					 ASrcTable.DDLTableName()));
			using (DBCommand Command = Db.CreateCommand(sql))
			{
				Command.ExecuteNonQuery();
			}

			if(Db is DBDB2)
			{
				// Because of DB2 "SELECT INTO" does not fill inherited table
				sql = string.Format("INSERT INTO {0} SELECT DISTINCT {1} FROM {2}", ResultTableName, axes, ASrcTable.DDLTableName());
				using (DBCommand Command = Db.CreateCommand(sql))
				{
					Command.ExecuteNonQuery();
				}
			}

            DBTable Result = new DBTable(Db, ResultTableName);
            Result.FetchColumns(true);

            try
            {
                CheckNullPivotValue(Result, AAxes);
            }
            catch
            {
                Db.ExecDropTable(Result.Name);
                throw;
            }

			// Create a unique index
			// - Pour l'unicité des entrées de la table pivot et la recherche efficace dans la jointure
			// - Pour un meilleur plan d'exécution dans SqlServer dans la jointure
			sql = Db.SQLCreateIndex(ResultTableName, SQL_PIVOTINDEX_PREFIX + ResultTableName, AAxes, true);
			using (DBCommand Command = Db.CreateCommand(sql))
			{
				Command.ExecuteNonQuery();
			}

			return Result;
		}

		/// <summary>
		/// Used with a supplied key table, whose old rows are removed first so that only the
		/// combinations of ASrcTable remain. Unlike CreatePivotTable, the table is not dropped when
		/// a null axis value throws.
		/// </summary>
		private void FillPivotTable(DBTable ASrcTable, DBTable APivotTable, List<string> AAxes)
		{
			// Remove all existing entries
			using (DBCommand Command = Db.CreateCommand(string.Format("DELETE FROM {0}", APivotTable.DDLTableName())))
            {
				Command.ExecuteNonQuery();
			}

			// Fill the table with pivot values
            // sql inspired from DBSQLUtils.SQLSelect
            string sql = string.Format("INSERT INTO {0}({1}) (SELECT DISTINCT {2} FROM {3} S)",
                    APivotTable.DDLTableName(),
                    Db.DDLColNameList(AAxes),
                    Db.DDLColNameList("S", AAxes, true),
                    ASrcTable.DDLTableName());
            using (DBCommand Command = Db.CreateCommand(sql))
			{
				Command.ExecuteNonQuery();
			}

			CheckNullPivotValue(APivotTable, AAxes);
		}

		/// <summary>
		/// The EXISTS subquery ties destination and pivot rows on every axis, so a destination row
		/// is removed when its whole axis combination appears in the pivot table.
		/// </summary>
		private void DeleteRecordsWithPivot(DBTable APivotTable, DBTable ADestTable)
		{
			// Remove all the destination table entries that hit the pivot
			string sql = string.Format("DELETE FROM {0} WHERE EXISTS (SELECT * FROM {1} WHERE {2})",
                ADestTable.DDLTableName(),
                APivotTable.DDLTableName(),
                Db.SQLWhereClause(ADestTable.Name, false, APivotTable.Name, false, m_PivotAxes));
			using (DBCommand Command = Db.CreateCommand(sql))
			{
				Command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Only columns present in both tables are copied, matched by name; destination columns
		/// absent from the source get their default or null.
		/// </summary>
		private void AddRecordsTo(DBTable ASrcTable, DBTable APivotTable, DBTable ADestTable)
		{
            // Intersection of columns names
            List<string> LstColsSrc = ASrcTable.GetListColumns();
            List<string> LstColsDest = ADestTable.GetListColumns();
            IEnumerable<string> LstColsIntersect = System.Linq.Enumerable.Intersect(LstColsSrc, LstColsDest);

            // Insert the new entries in the output table
            // sql inspired from DBSQLUtils.SQLSelect
            string sql = string.Format("INSERT INTO {0}({1}) (SELECT {2} FROM {3} S",
                    ADestTable.DDLTableName(),
                    Db.DDLColNameList(LstColsIntersect),
                    Db.DDLColNameList("S", LstColsIntersect, true),
                    ASrcTable.DDLTableName());

            // Exclude existing pivot entries (for the new records only mode)
            if (m_NewRecordsOnly)
            {
                // Because the pivot was built from the destination, this keeps only source rows S
                // whose axis values match no existing combination P.
                sql += string.Format(" WHERE NOT EXISTS (SELECT * FROM {0} P WHERE {1})",
                    APivotTable.DDLTableName(),
                    Db.SQLWhereClause("P", true, "S", true, m_PivotAxes));
            }
            sql += ")";  // Insert()

            using (DBCommand Command = Db.CreateCommand(sql))
            {
                Command.ExecuteNonQuery();
            }
        }

		public IntegrationPivot(DB db)
			: base(db)
		{
		}

		/// <summary>
		/// Both flags are read as integers, and any non-zero value means true.
		/// </summary>
		public override void LoadFromXml(XElement ANode, ExportMode AMode)
		{
			m_PivotAxes.Clear();

			m_UseLastResponsesAxes = XmlUtils.ReadXmlEltInt32(ANode, XML_USELASTRESPONSEAXES) != 0;
			m_NewRecordsOnly = XmlUtils.ReadXmlEltInt32(ANode, XML_NEWRECORDSONLY) != 0;

			if (AMode == ExportMode.emAll && m_UseLastResponsesAxes)
			{
				throw new EGtActionInvalidConfig("Pivot: incompatible export mode and use last response axes.");
			}

			if ( ! m_UseLastResponsesAxes)
			{
				ANode = ANode.Element("Axes");
				foreach(XElement node in ANode.Elements("Axis"))
				{
					m_PivotAxes.Add(node.Value);
				}
			}
		}

		/// <summary>
		/// When AInterView is given it is read as the source instead of AInterTable, although the
		/// CSV is always written into AInterTable.
		/// </summary>
		public override void Execute(CsvColumnOrganized<object> ACsv, string ACsvName, DBTable ADestTable, DBTable AInterTable, DBTable AInterView, DBTable AKeyTable, List<string> ALastResponseAxes)
		{
			bool lDoInter = AInterTable != null;

			DBTable lPivotTable = null;
			DBTable lSrcTable = null;
			try
			{
                if (m_UseLastResponsesAxes)
                {
                    m_PivotAxes.Clear();
                    m_PivotAxes.AddRange(ALastResponseAxes);
                }

                // The axis columns are checked on the destination, and on the source when it is an
                // intermediate table or view, before any data is written.
                ADestTable.CheckContainColumns(m_PivotAxes);

                if (lDoInter)
                {
                    lSrcTable = AInterView != null ? AInterView : AInterTable;
                    lSrcTable.CheckContainColumns(m_PivotAxes);
                    // Copie le csv dans la table de destination intermédiaire
                    FillTableFromCsv(ACsv, ACsvName, AInterTable, false);
                }
                else
                {
                    // Copie le csv dans la table temporaire
                    lSrcTable = FillTableFromCsv(ACsv, ACsvName, ADestTable, true);
                }

                if (AKeyTable != null)
                {
                    lPivotTable = AKeyTable;
                    // On verifie que la table key contient les colonnes axes
                    {
                        List<string> Lst = lPivotTable.Columns.ToStrings();
                        foreach (string Axis in m_PivotAxes)
                        {
                            if (!Lst.Contains(Axis))
                                throw new EGtActionInvalidConfig("Table {0} does not contains axis {1}.", lPivotTable.Name, Axis);
                        }
                    }
                    // In new-records-only mode the key table is refilled from the destination and
                    // nothing is deleted. Otherwise it is refilled from the loaded source, and
                    // matching destination rows are deleted before AddRecordsTo.
                    if (m_NewRecordsOnly)
                    {
                        FillPivotTable(ADestTable, lPivotTable, m_PivotAxes);
                    }
                    else
                    {
                        FillPivotTable(lSrcTable, lPivotTable, m_PivotAxes);
                        DeleteRecordsWithPivot(lPivotTable, ADestTable);
                    }
                }
                else if (m_NewRecordsOnly)
                {
                    lPivotTable = CreatePivotTable(ADestTable, m_PivotAxes);
                }
                else
                {
                    lPivotTable = CreatePivotTable(lSrcTable, m_PivotAxes);
                    DeleteRecordsWithPivot(lPivotTable, ADestTable);
                }
                AddRecordsTo(lSrcTable, lPivotTable, ADestTable);
            }
			finally
			{
				// Runs even after a failure, so a temporary pivot or source table does not outlive
				// the run; a supplied key table and an intermediate table are kept.
				DropTmpTable(AKeyTable, lPivotTable, lSrcTable, lDoInter);
			}

		}
	}
}
