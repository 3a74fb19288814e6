using Soldebex.GT.Actions;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Soldebex.GT.Database;


namespace Soldebex.GT.Database
{
	// /////////////////////////////////////////////////////////////
	//
	// ==========> IntegrationKeyFields <==========
	//
	// /////////////////////////////////////////////////////////////
	/// <summary>
	/// Met à jour les axes de la table destination pour chaque clé unique
	/// du fichier CSV, et ajoute au besoin les clés absentes de la destination.
	/// </summary>
	internal class IntegrationKeyFields : IntegrationMethod
	{
		private const string XML_KEYAXES = "KeyAxes";
		private const string XML_UPDATEAXES = "UpdateAxes";
		private const string XML_ADDDATAFORNONEXISTINGKEYS = "AddDataForNonExistingKeys";
		private const string XML_INCLUDINGMISSINGAXES = "IncludingMissingAxes";
		private const string SQL_KEY_PREFIX = "K";
		private const string SQL_KEYINDEX_PREFIX = "I";

		private List<string> m_KeyAxes;
		private List<string> m_UpdateAxes;
		private bool m_AddDataForNonExistingKeys;
		private bool m_IncludingMissingAxes;

		// Ccreer une table temporaire de types des cls
		private DBTable CreateTmpTable(DBTable ASrcTable)
		{
			// Prefixer par K pour ne pas etre confondu avec le prefixe T
			string tmpName = SQL_KEY_PREFIX + StringUtils.GetTmpName();
			
			// Crer la table temporaire partir de la source
			string colNames = Db.DDLColNameList(ASrcTable.Name, ASrcTable.GetListColumns());
			// Copies only the source's column structure: WHERE 0=1 selects no rows, so the new
			// table starts empty with matching column types.
			string sql = Db.SQLCreateTableAsStatement(
				tmpName, 
				string.Format("SELECT {0} FROM {1} WHERE 0=1", colNames, ASrcTable.DDLTableName())
			);

			using (DBCommand command = Db.CreateCommand(sql))
			{
                command.ExecuteNonQuery();
			}

            // Crer l'index sur les cls
			sql = Db.SQLCreateIndex(tmpName, SQL_KEYINDEX_PREFIX + tmpName, m_KeyAxes, true);

			using (DBCommand command = Db.CreateCommand(sql))
			{
				command.ExecuteNonQuery();
			}

			// Charger les info necessaires pour cette table
			DBTable tmpTable = new DBTable(Db, tmpName);
			// Columns are fetched after creation so that FillTmpTable can list the non-key columns
			// of the new table.
			tmpTable.FetchColumns(true);
			return tmpTable;
		}

		// Remplir la table temp  partir de la table source
		private void FillTmpTable(DBTable ASrcTable, DBTable ATmpTable, bool ADeleteFirst)
		{
			string whereKeys;
			string colNames;
			IEnumerable<string> nonKeyColumns;

			// On nettoye d'abord si pas vide
			if (ADeleteFirst)
			{
				// A caller-supplied key table may still hold rows from an earlier run, so it is
				// emptied before being refilled.
				using (DBCommand command = Db.CreateCommand(string.Format("DELETE FROM {0}", ATmpTable.DDLTableName())))
				{
					command.ExecuteNonQuery();
				}
			}

			// Construire le where qui permet de selectionner les enregistrements pour chaque cls unique
			whereKeys = Db.SQLWhereClause("A", true, "B", true, m_KeyAxes);

			// Liste des cls
			colNames = Db.DDLColNameList("A", m_KeyAxes, true);

			// Colonnes absentes
			nonKeyColumns = ATmpTable.GetListColumns().Except(m_KeyAxes);

			// Pour chaque colonne hors cl, on prend la valeur du premier enregistrement de chaque cl unique
			foreach (string column in nonKeyColumns)
			{
				// The correlated subquery joins source row B to the current group A on every key
				// axis and reads this column from the matching rows.
				string select = string.Format("SELECT B.{0} FROM {1} B WHERE {2}", Db.DDLName(column), ASrcTable.DDLTableName(), whereKeys);
				// Each non-key column gets the value of the first row found for its key; which row
				// is first is not fixed by any ORDER BY.
				colNames += string.Format(", ({0}) AS {1}", Db.SQLTransformToFirstRow(select), Db.DDLName(column));
			}

			// The same variable is reused: from here on it holds the full INSERT statement, not a
			// column list.
			colNames = string.Format(
				"INSERT INTO {0}({1}) (SELECT {2} FROM {3} A GROUP BY {4})",
				ATmpTable.DDLTableName(), 
				Db.DDLColNameList(m_KeyAxes) + "," + Db.DDLColNameList(nonKeyColumns),
				colNames,
				ASrcTable.DDLTableName(),
				Db.DDLColNameList(m_KeyAxes)
			);

			using (DBCommand command = Db.CreateCommand(colNames))
			{
				command.ExecuteNonQuery();
			}
		}

		private void UpdateRecords(DBTable ADestTable, DBTable AInterTable)
		{
			// Only the update axes are copied, and only for destination rows whose key axes match
			// a row of the key table.
			string SQL = Db.SQLUpdateTableFrom(ADestTable.Name, AInterTable.Name, m_KeyAxes, m_UpdateAxes);
			using (DBCommand command = Db.CreateCommand(SQL))
			{
				command.ExecuteNonQuery();
			}
		}

		private void InsertRecords(DBTable ADestTable, DBTable AInterTable)
		{
			// With the option off, keys that are unknown in the destination are skipped without
			// any error.
			if (!m_AddDataForNonExistingKeys)
			{
				return;
			}

			string whereKeys = Db.SQLWhereClause("A", true, "B", true, m_KeyAxes);
			// Selects key-table rows whose key has no match in the destination; the count and the
			// insert share this clause so they see the same rows.
			string fromClause = string.Format("FROM {0} A WHERE NOT EXISTS (SELECT * FROM {1} B WHERE {2})", AInterTable.DDLTableName(), ADestTable.DDLTableName(), whereKeys);

			// Check if there data to add
			string select = "SELECT COUNT(*) " + fromClause;
			using (DBCommand command = Db.CreateCommand(select))
			{
				object countObj = command.ExecuteScalar();
				// When nothing needs adding, the insert statement is never built or run.
				if (Convert.IsDBNull(countObj) || Convert.ToInt32(countObj) == 0)
				{
					return;
				}
			}

			// Only columns present in both tables are copied, so destination columns missing from
			// the key table take their defaults or NULL.
			IEnumerable<string> cols = ADestTable.GetListColumns().Intersect(AInterTable.GetListColumns());

			string insert = string.Format(
				"INSERT INTO {0}({1}) SELECT {2} {3}",
				ADestTable.DDLTableName(),
				Db.DDLColNameList(cols),
				Db.DDLColNameList("A", cols, true),
				fromClause
			);
			using (DBCommand command = Db.CreateCommand(insert))
			{
				command.ExecuteNonQuery();
			}

		}

		#region intgmethod

		public IntegrationKeyFields(DB db) : base(db) { }

		public override void LoadFromXml(XElement ANode, ExportMode AMode)
		{
			// Cls d'accs
			m_KeyAxes = new List<string>();
			m_UpdateAxes = new List<string>();
			XElement keyAxeNode = ANode.Element(XML_KEYAXES);
			if (keyAxeNode != null)
			{
				foreach (XElement colNode in keyAxeNode.Elements("Axis"))
				{
					m_KeyAxes.Add(colNode.Value);
				}
			}
			// Both lists must be non-empty, because the update and the key matching would produce
			// invalid SQL without them.
			if (m_KeyAxes.Count == 0)
			{
				throw new EGtActionInvalidConfig("No keys axes.");
			}

			// Colonnes  mettre  jour
			XElement updateAxesNode = ANode.Element(XML_UPDATEAXES);
			if (updateAxesNode != null)
			{
				foreach (XElement colNode in updateAxesNode.Elements("Axis"))
				{
					m_UpdateAxes.Add(colNode.Value);
				}
			}
			if (m_UpdateAxes.Count == 0)
			{
				throw new EGtActionInvalidConfig("No update axes.");
			}

			// Both flags are integer elements; any non-zero value means true and a missing element
			// means false.
			m_AddDataForNonExistingKeys = XmlUtils.ReadXmlEltInt32(ANode, XML_ADDDATAFORNONEXISTINGKEYS, 0) != 0;
			m_IncludingMissingAxes = XmlUtils.ReadXmlEltInt32(ANode, XML_INCLUDINGMISSINGAXES, 0) != 0;

		}

		public override void Execute(CsvColumnOrganized<object> ACsv, string ACsvName, DBTable ADestTable, DBTable AInterTable, DBTable AInterView, DBTable AKeyTable, List<string> ALastResponseAxes)
		{
			DBTable tmpTable = null;
			DBTable interTable = null;
			bool intermediate = AInterTable != null;
			try
			{
				ADestTable.CheckContainColumns(m_KeyAxes);
				ADestTable.CheckContainColumns(m_UpdateAxes);

				if (intermediate)
				{
					// Intermediare
					interTable = (AInterView != null)? AInterView : AInterTable;
					interTable.CheckContainColumns(m_KeyAxes);
					interTable.CheckContainColumns(m_UpdateAxes);

					// The CSV is loaded into the intermediate table here; its returned value is
					// not kept.
					FillTableFromCsv(ACsv, ACsvName, AInterTable, false);

				}
				else
				{
					// Table destination alimente directement
					interTable = FillTableFromCsv(ACsv, ACsvName, ADestTable, true);
				}

				// Cl
				if (AKeyTable != null)
				{
					tmpTable = AKeyTable;
					tmpTable.CheckContainColumns(m_KeyAxes);
					tmpTable.CheckContainColumns(m_UpdateAxes);
				}
				else
				{
					// Creer la table temporaire
					tmpTable = CreateTmpTable(interTable);
				}

				// Remplir la table temporaire
				FillTmpTable(interTable, tmpTable, AKeyTable != null);

				// Updater les enregistrements de la table destination
				UpdateRecords(ADestTable, tmpTable);

				// Ajouter les lments manquants pour Key de la table temporaire
				InsertRecords(ADestTable, tmpTable);

			}
			finally
			{
				// Runs even if any step fails, so temporary tables are cleaned up; the method
				// receives AKeyTable to tell a caller-owned table from one created here.
				DropTmpTable(AKeyTable, tmpTable, interTable, intermediate);
			}
		}

		#endregion
	}

}
