/*
 * Base class for the ways a CSV file is merged into a destination table; GetNewMethod picks the
 * subclass from a configured integer. A subclass reads its settings with LoadFromXml and then runs
 * Execute, which can call FillTableFromCsv. That method loads the CSV rows either into a new
 * temporary copy of a model table or into an existing intermediate table that is emptied first.
 * DropTmpTable then removes the temporaries the run created. The only shared state is the DB
 * object, exposed as Db.
 */
using System;
using System.Xml.Linq;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using static Soldebex.GT.Logs;
using Soldebex.GT.Actions;


namespace Soldebex.GT.Database
{
	abstract class IntegrationMethod
	{
		/// <summary>
		/// The numeric values are the configuration codes that GetNewMethod accepts.
		/// </summary>
		private enum MethodCte
		{
			mcPivot = 0,
			mcKeyFields = 1,
		}

		private readonly DB m_DB;
		public abstract void LoadFromXml(XElement ANode, ExportMode AMode);

		public abstract void Execute(CsvColumnOrganized<object> ACsv, string ACsvName, DBTable ADestTable, DBTable AInterTable, DBTable AInterView, DBTable AKeyTable, List<string> ALastResponseAxes);

		/// <summary>
		/// Returns the table that was filled: AModelTable itself when ACreateTmp is false, or a new
		/// table built from its column list, which is dropped again if filling fails. Only columns
		/// named both in the model table and in the CSV are inserted, and empty strings are stored
		/// as null.
		/// </summary>
		protected DBTable FillTableFromCsv(CsvColumnOrganized<object> ACsv, string ACsvName, DBTable AModelTable, bool ACreateTmp)
		{
			DBTable Temporary = null;
			PerfCounter pc = new PerfCounter();

			GTEnvironment.Instance.AddToLog(LogLevel.Debug, "BEGIN: filling intermediate/temporary table");

			List<string> LstModelColumns = AModelTable.GetListColumns();
            if (ACreateTmp)
			{
				Temporary = AModelTable.CreateTableFrom(LstModelColumns);
				pc.Point();
				GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Temporary table creation took {0:0.00} ms.", pc.GetMSec());
			}
			else
			{
				Temporary = AModelTable;
				using (DBCommand Command = Db.CreateCommand("DELETE FROM " + Temporary.DDLTableName()))
				{
                    Command.ExecuteNonQuery();
				}
				pc.Point();
				GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Cleaning intermediate table took {0:0.00} ms.", pc.GetMSec());
			}

			try
			{
			// Prépare la liste des colonnes
			List<string> LstCommonColumns = new List<string>();
			List<int> ColIndex = new List<int>();
			for (int i = 0, j; i < LstModelColumns.Count; i++)
			{
                string sColName = LstModelColumns[i];
                j = ACsv.GetColumnIndex(sColName);
                if (j >= 0)
				{
					ColIndex.Add(j);
					LstCommonColumns.Add(sColName);
				}
			}
            // Loading stops before any insert when no model column is present in the CSV by name.
            if (LstCommonColumns.Count == 0)
            {
                throw new EGtException("No common column between CSV and {0}", AModelTable.Name);
            }
			// Maps each position in LstCommonColumns to the matching column of the filled table,
			// whose Type is the target for converting CSV values.
			Dictionary<int, DBColumn> DBColumns = new Dictionary<int, DBColumn>();
			for (int i = 0; i < LstCommonColumns.Count; i++)
			{
				string ColName = LstCommonColumns[i];
				DBColumn Col = Temporary.GetFromName(LstCommonColumns[i]);
				if (Col == null)
                {
                    throw new EGtException("Cannot find column {0}", ColName);
                }
                DBColumns.Add(i, Col);
			}

			// ----------------------------
			using (DBCommand Command = m_DB.CreateInsertCommand(Temporary.Name, LstCommonColumns.ToArray()))
			{
                int RowCount = ACsv.GetRowCount();

                // ---------------
                // Première passe : initialise chaque paramètre avec la première valeur non nulle de sa colonne
                for (int GtCol = 0; GtCol < LstCommonColumns.Count; GtCol++)
                {
                    for (int Row = 0; Row < RowCount; Row++)
                    {
                        object Value = ACsv.GetValueAt(ColIndex[GtCol], Row);
                        if (Value != null && Value is string && string.IsNullOrEmpty((string)Value))
                        {
                            Value = null;
                        }
                        if (Value != null)
                        {
                            try
                            {
                                // A value that cannot be converted to the column type stops the
                                // whole load here, before any row is inserted, and reports its
                                // table, column, file and row.
                                Value = Convert.ChangeType(Value, DBColumns[GtCol].Type);
                                Command.Parameters[GtCol].Value = Value;
                                break;
                            }
                            catch
                            {
                                throw new EGtCliDataCannotConvert("Table='{3}'  Column='{4}'  Csv='{5}'  Line={6}\r\nCannot convert value {0} from {1} to {2}",
                                            Value.ToString(), Value.GetType().ToString(), DBColumns[GtCol].Type.ToString(), Temporary.Name,
                                            LstCommonColumns[GtCol], ACsvName, Row);
                            }

                        }
                    }
                }
                // ---------------

                int j = 0, k = 0, n = 0;

				// Rows are inserted from last to first, so the rows already inserted always sit at
				// the end of each CSV column. This lets TrimValuesFromEnd drop them without
				// touching rows still waiting.
				for (int Row = RowCount - 1; Row >= 0; Row--)
				{
					// Met à jour les colonnes
					for (int GtCol = 0; GtCol < LstCommonColumns.Count; GtCol++)
					{
                        object Value = ACsv.GetValueAt(ColIndex[GtCol], Row);
                        if (Value != null && Value is string && string.IsNullOrEmpty((string)Value))
                        {
                            Value = null;
                        }
                        if (Value != null)
                        {
                            try
                            {
                                Value = Convert.ChangeType(Value, DBColumns[GtCol].Type);
                            }
                            catch
                            {
                                throw new EGtCliDataCannotConvert("Table='{3}'  Column='{4}'  Csv='{5}'  Line={6}\r\nCannot convert value {0} from {1} to {2}",
                                            Value.ToString(), Value.GetType().ToString(), DBColumns[GtCol].Type.ToString(), Temporary.Name,
                                            LstCommonColumns[GtCol], ACsvName, Row);
                            }
                        }

                        // Null is assigned as well, so a value from the previous row never stays
                        // in a parameter.
                        Command.Parameters[GtCol].Value = Value;
                    }

                    try
					{
                        Command.ExecuteNonQuery();
					}
					catch (Exception E)
					{
                        // The error text lists the raw CSV values of the failing row, separated by
                        // semicolons, with NULL for missing values.
                        StringBuilder S = new StringBuilder("");
                        for (int i = 0; i < LstCommonColumns.Count; i++)
                        {
                            if (i > 0) S.Append(";");
                            object o = ACsv.GetValueAt(ColIndex[i], Row);
                            if (o == null || Convert.IsDBNull(o))
                            {
                                S.Append("NULL");
                            }else
                            {
                                S.Append(Convert.ToString(o));
                            }
                        }
                        throw new ECliDBSQL(string.Format("Error inserting line {0}\r\ninto table {1} from file\r\n{2}", S.ToString(), Temporary.Name, ACsvName), E.Message);
                    }
					j++;
					k++;

					// Libère la mémoire des lignes déjà insérées
					if (j == 50000)
					{
                        // Every CSV column is trimmed, including columns that are not inserted. n
                        // advances only in steps of 50000, while k counts every row.
                        for (int i=0; i<ACsv.Columns.Count; i++)
                        {
                            ACsv.Columns[i].TrimValuesFromEnd(50000);
                        }
                        n += 50000;
                        GTEnvironment.Instance.AddMemoryUsageToLog(string.Format("{0} lines processed", n));
						j = 0;
                    }
                }
				pc.Point();
				GTEnvironment.Instance.AddToLog(LogLevel.Debug, "END: {0} lines inserted in {1:0.00} ms.", k, pc.GetMSec());
                return Temporary;
			}
			}
			catch
			{
				// Only a table this method created is dropped; a passed-in intermediate table
				// stays, holding the rows inserted before the failure. Errors from the drop are
				// ignored so that the original exception is rethrown.
				if (ACreateTmp)
				{
					try
					{
						Db.ExecDropTable(Temporary.Name);
					}
					catch { }
				}
				throw;
			}
		}

		/// <summary>
		/// The pivot table is dropped only when it was not supplied as AKeyTable. The source is
		/// dropped only when no intermediate table was used, because it is then the temporary
		/// created by FillTableFromCsv. Errors from either drop are ignored.
		/// </summary>
		protected void DropTmpTable(DBTable AKeyTable, DBTable APivotTable, DBTable ASrc, bool ADoInter)
		{
			if(AKeyTable == null && APivotTable != null)
			{
				try
				{
					Db.ExecDropTable(APivotTable.Name);
				}
				catch { }
			}
			if(!ADoInter && ASrc != null)
			{
				try
				{
					Db.ExecDropTable(ASrc.Name);
				}
				catch { }
			}
		}

		public IntegrationMethod(DB db)
		{
			m_DB = db;
		}

		/// <summary>
		/// Code 0 gives IntegrationPivot, 1 gives IntegrationKeyFields, and any other value throws
		/// EGtException.
		/// </summary>
		public static IntegrationMethod GetNewMethod(int AMethodInt, DB ADB)
		{
			MethodCte method = (MethodCte)AMethodInt;

			switch (method)
			{
				case MethodCte.mcPivot:				return new IntegrationPivot(ADB);
				case MethodCte.mcKeyFields:			return new IntegrationKeyFields(ADB);
				default:							throw new EGtException("Invalid MethodCte");
			}
		}

		public DB Db
		{
			get
			{
				return m_DB;
			}
		}
	}

}
