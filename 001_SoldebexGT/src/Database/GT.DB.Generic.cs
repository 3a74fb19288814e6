/*
 * Database dialects for Oracle, PostgreSQL and SQL Server, each a subclass of DB that overrides
 * the SQL and DDL text it builds: column type names, parameter markers, row limiting, substring
 * calls and how the next sequence value is fetched. ProcessParameters lets each dialect adjust
 * parameter types or values on a collection it is given. DBSQLServer2008 inherits everything from
 * DBSQLServer except the DATE column type and a step that drops milliseconds from DateTime
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;

using Oracle.DataAccess.Client;

using Soldebex.GT;

namespace Soldebex.GT.Database
{
	public class DBOracle : DB
	{
		const string DDL_VARCHAR = "VARCHAR2";
		const string DDL_TEXT = "CLOB";
		const string DDL_DATE = "DATE";
		/// <summary>
		/// An Oracle DATE holds both date and time of day, so time, date and datetime columns all
		/// map to it.
		/// </summary>
		const string DDL_TIME = "DATE";
		const string DDL_DATETIME = "DATE";
		/// <summary>
		/// NUMBER(9) holds whole numbers of at most nine digits.
		/// </summary>
		const string DDL_INTEGER = "NUMBER(9)";
		const string DDL_DOUBLE = "BINARY_DOUBLE";

		public DBOracle(DBParams AParams) : base(AParams) { }

		public override string ProviderInvariantName()
		{
			return "Oracle.DataAccess.Client";
		}

		public override string SchemaTableName()
		{
			return "User";
		}

    public override string DDLVarchar(int Length)
    {
			return string.Format("{0}({1})", DDL_VARCHAR, Length);
    }

		public override string DDLText()
		{
			return DDL_TEXT;
		}

    public override string DDLDate()
    {
			return DDL_DATE;
    }

    public override string DDLTime()
    {
			return DDL_TIME;
    }

    public override string DDLDateTime()
    {
			return DDL_DATETIME;
    }

		public override string DDLInteger()
		{
			return DDL_INTEGER;
		}

		public override string DDLDouble()
		{
			return DDL_DOUBLE;
		}

		public override string SQLMakeParam(string AColumn)
		{
			// Oracle bind variables are named with a colon prefix, so column NAME gives :NAME.
			return ":" + AColumn;
		}

		public override string SQLDropTable(string ATableName)
		{
			// PURGE drops the table without keeping it in Oracle's recycle bin.
			return string.Format("DROP TABLE {0} PURGE", DDLTableName(ATableName));
		}

		protected override bool SQLAddOrderByAndLimitUseAs()
		{
			return false;
		}

		public override string SQLTransformToFirstRows(string ASelect, int ARowCount)
		{
			// The select is wrapped as a subquery so that its own WHERE, GROUP BY and ORDER BY
			// stay intact and the row limit applies to its result.
			string countStr = ARowCount.ToString();
			// With ARowCount 5 this yields SELECT * FROM (inner select) WHERE ROWNUM <= 5.
			return "SELECT * FROM (" + ASelect + ") WHERE ROWNUM <= " + countStr;
		}

		public override string SQLSUBSTRING(string AFIELD, int AFROM, int AFOR)
		{
			// Positions are 1-based in Oracle, so AFIELD CODE with 2 and 3 gives SUBSTR(CODE, 2,
			// 3), the second to fourth characters.
			return string.Format("SUBSTR({0}, {1}, {2})", AFIELD, AFROM.ToString(), AFOR.ToString());
		}

		public override void ProcessParameters(DbParameterCollection AParams)
		{
			base.ProcessParameters(AParams);

			// The foreach casts every parameter to OracleParameter, so the collection must hold
			// only Oracle parameters or the cast throws.
			foreach (OracleParameter param in AParams)
			{
				if (param.Value != null && !Convert.IsDBNull(param.Value))
				{
					// Strings over 1000 characters are bound as CLOB; shorter strings keep the
					// type the provider chose.
					if (param.Value is string && ((string)param.Value).Length > 1000)
					{
						param.OracleDbType = OracleDbType.Clob;
					}
					// Gestion des types BOOLEAN, trs utile pour le transfert de donnes d'une source  une autre
					else if (param.Value is bool)
					{
						// Booleans become bytes, true as 1 and false as 0, because the column type
						// is numeric.
						param.OracleDbType = OracleDbType.Byte;
						param.Value = Convert.ToByte(param.Value);
					}
				}
			}
		}

		protected override string GetNextSequenceValSQL(GTDBConsts.GTSequence ASequence)
		{
			// DUAL is Oracle's one-row table, so the query returns exactly one NEXTVAL.
			return string.Format("SELECT {0}.NEXTVAL FROM DUAL", GTSequenceName(ASequence));
		}

	}

	/// <summary>
	/// http://msdn.microsoft.com/fr-fr/library/bb385992.aspx
	/// </summary>
	public class DBPostgreSQL : DB
	{
		const string PROVIDER = "Npgsql";
		const string DDL_DATETIME = "TIMESTAMP WITHOUT TIME ZONE";
		
		public DBPostgreSQL(DBParams AParams) : base(AParams) { }

		public override string ProviderInvariantName()
		{
			return PROVIDER;
		}

		public override string DDLDateTime()
		{
			return DDL_DATETIME;
		}

		protected override string GetNextSequenceValSQL(GTDBConsts.GTSequence ASequence)
		{
			// PostgreSQL's nextval takes the sequence name as a string literal, hence the single
			// quotes.
			return string.Format("SELECT NEXTVAL('{0}')", GTSequenceName(ASequence));
		}

		public override string SQLAddOrderByAndLimit(string ASQL, string AOrderBy, int AOffset, int ACount)
		{
			// Offset and count both zero mean no paging, so only the ORDER BY text is appended.
			if (AOffset == 0 && ACount == 0)
			{
				return ASQL + " " + AOrderBy;
			}
			// With offset 20 and count 10 this gives ... ORDER BY X LIMIT 10 OFFSET 20.
			return string.Format("{0} {1} LIMIT {2} OFFSET {3}", ASQL, AOrderBy, ACount, AOffset);
		}

		public override string SQLTransformToFirstRows(string ASelect, int ARowCount)
		{
			return ASelect + " LIMIT " + ARowCount.ToString();
		}

		public override string SQLSUBSTRING(string AFIELD, int AFROM, int AFOR)
		{
			return string.Format("SUBSTRING({0}, {1}, {2})", AFIELD, AFROM.ToString(), AFOR.ToString());
		}

		public override string SchemaTableName()
		{
			return "BASE TABLE";
		}

		public override string DefaultSchema()
		{
			return "public";
		}

	}

	/// <summary>
	/// http://msdn.microsoft.com/fr-fr/library/bb385992.aspx
	/// </summary>
	public class DBSQLServer : DB
	{
		const string DDL_VARCHAR = "NVARCHAR";
		const string DDL_TEXT = "NVARCHAR(MAX)";
		const string DDL_DOUBLE = "FLOAT";
		const string DDL_DATE = "DATETIME";

		const string S_NEXTVAL = "NextVal_";

		public DBSQLServer(DBParams AParams) : base(AParams) { }

		public override string DDLStatementSeparator()
		{
			// go is the batch separator read by SQL Server script tools.
			return "go";
		}

		public override string DDLVarchar(int Length)
		{
			return string.Format("{0}({1})", DDL_VARCHAR, Length);
		}

		public override string DDLText()
		{
			return DDL_TEXT;
		}

		public override string DDLDouble()
		{
			return DDL_DOUBLE;
		}

		public override string DDLDate()
		{
			return DDL_DATE;
		}

		/// <summary>
		/// ATTENTION: SELECT a ncessairement un nom. il faut en tenir compte
		/// </summary>
		public override string SQLCreateTableAsStatement(string ATableName, string ASelect)
		{
			// SQL Server requires an alias on a derived table, so a fresh temporary name is used
			// as that alias.
			return string.Format("SELECT * INTO {0} FROM ({1}) AS {2}", DDLTableName(ATableName), ASelect, DDLName(StringUtils.GetTmpName()));
		}

		public override string SQLMakeParam(string AColumn)
		{
			// Every parameter becomes ?, whatever the column, so markers can't be told apart by
			// name.
			return "?";
		}

		public override string SQLConcatOperator()
		{
			return "+";
		}

		protected override bool SQLAddOrderByAndLimitUseAs()
		{
			return true;
		}

		public override string SQLTransformToFirstRows(string ASelect, int ARowCount)
		{
			int pos = ASelect.IndexOf(SELECT, 0, StringComparison.InvariantCultureIgnoreCase);
			// TOP n is inserted right after the first case-insensitive match of the SELECT
			// constant, so it lands in the outermost select only if that comes first.
			return ASelect.Insert(pos + SELECT.Length, " TOP " + ARowCount.ToString() + " ");
		}

		public override string SQLSUBSTRING(string AFIELD, int AFROM, int AFOR)
		{
			return string.Format("SUBSTRING({0}, {1}, {2})", AFIELD, AFROM.ToString(), AFOR.ToString());
		}

		/// <summary>
		///  Retourner le nom d'une procdure stock en encadrant le nom de la mthode avec "" au besoin
		/// </summary>
		private string GetProcName(GTDBConsts.GTSequence ASequence)
		{
			string name = GTSequenceName(ASequence);
			int dotPos = name.IndexOf(".");
			// A dot at position 0 fails the test, and the name is then treated as having no
			// schema.
			if (dotPos > 0)
			{
				string schema = name.Remove(dotPos);
				string sequence = name.Substring(dotPos + 1);
				if (StringUtils.IsQuotedString(sequence, "\""))
				{
					// For a schema-qualified name in double quotes the prefix goes inside the
					// quotes: dbo."Seq" gives dbo."NextVal_Seq".
					sequence = "\"" + S_NEXTVAL + sequence.Substring(1, sequence.Length - 2) + "\"";
				}
				else
				{
					sequence = S_NEXTVAL + sequence;
				}
				return schema + "." + sequence;
			}
			// A plain name such as SEQ gives NextVal_SEQ.
			return S_NEXTVAL + name;

		}

		public override Int64 GetNextSequenceVal(GTDBConsts.GTSequence ASequence, DbTransaction ATransaction)
		{
			string procName = GetProcName(ASequence);
			string paramOUT = SQLMakeParam("OUT");
			// The text reads EXEC ?=procedure, so the procedure's return code is captured in the
			// parameter.
			string SQL = string.Format("EXEC {0}={1}", paramOUT, procName);

			using (DBCommand command = CreateCommand(SQL, false))
			{
				// The call joins the caller's transaction, if any, so the new value belongs to the
				// same unit of work.
				command.Transaction = ATransaction;
				DbParameter returnVal = command.AddParameter(paramOUT);
				returnVal.Direction = ParameterDirection.ReturnValue;
				returnVal.DbType = DbType.Int64;

				command.ExecuteNonQuery();

				// The procedure's return value is the new sequence value, read after the command
				// has run.
				return Convert.ToInt64(returnVal.Value);
			}
		}

		/// <summary>
		/// The empty body skips the base processing entirely, so parameters reach SQL Server as
		/// they are.
		/// </summary>
		public override void ProcessParameters(DbParameterCollection AParams)
		{
		}

	}

	/// <summary>
	/// http://msdn.microsoft.com/fr-fr/library/bb385992.aspx
	/// </summary>
	public class DBSQLServer2008 : DBSQLServer
	{
		const string DDL_DATE = "DATE";

		public DBSQLServer2008(DBParams AParams) : base(AParams) { }

		public override string DDLDate()
		{
			return DDL_DATE;
		}

		public override void ProcessParameters(DbParameterCollection AParams)
		{
			base.ProcessParameters(AParams);
			foreach (DbParameter param in AParams)
			{
				if (param.Value is DateTime)
				{
					DateTime dateTime = (DateTime)param.Value;
					// A value of 10:15:30.678 becomes 10:15:30.000, keeping only whole seconds.
					param.Value = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, 0); // we remove the ms
				}
			}
		}

	}

}
