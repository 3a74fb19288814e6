/*
 * Supplies Firebird SQL text to the shared DB base: the client provider name, sequence reads from
 * RDB$DATABASE, ROWS paging, FIRST after SELECT, and SUBSTRING ... FROM ... FOR. Creating a table
 * from a select is refused.
 */
using System;
using System.Data.Common;

namespace Soldebex.GT.Database
{
    public class DBFirebird : DB
	{
		public DBFirebird(DBParams AParams)
			: base(AParams)
		{
		}

        public override string ProviderInvariantName()
        {
            return "FirebirdSql.Data.FirebirdClient";
        }

        public override string SQLCreateTableAsStatement(string ATableName, string ASelect)
		{
			throw new NotSupportedException("Firebird does not support SQLCreateTableAsStatement");
		}

        protected override string GetNextSequenceValSQL(GTDBConsts.GTSequence ASequence)
        {
            return "SELECT NEXT VALUE FOR " + GTSequenceName(ASequence) + " FROM RDB$DATABASE";
        }

        public override string SQLAddOrderByAndLimit(string ASQL, string AOrderBy, int AOffset, int ACount)
		{
			// When both values are zero there is no paging. Otherwise ROWS is 1-based and
			// inclusive, so offset 20 with count 10 gives 'ROWS 21 TO 30'.
			if (AOffset == 0 && ACount == 0)
			{
				return ASQL + " " + AOrderBy;
			}
			return string.Format("{0} {1} ROWS {2} TO {3}", ASQL, AOrderBy, AOffset + 1, AOffset + ACount);
		}

		public override string SQLTransformToFirstRows(string ASelect, int ARowCount)
		{
			// FIRST goes after the first SELECT keyword found, ignoring case; for example, 'select
			// a from t' with 5 becomes 'select FIRST 5  a from t'.
			int iPos = ASelect.IndexOf(DB.SELECT, 0, StringComparison.InvariantCultureIgnoreCase);
			string Result = ASelect.Insert(iPos + DB.SELECT.Length, " FIRST " + ARowCount.ToString()+ " ");
			return Result;
		}
		public override string SQLSUBSTRING(string AFIELD, int AFROM, int AFOR)
		{
			return string.Format("SUBSTRING({0} FROM {1} FOR {2})", AFIELD, AFROM, AFOR);
		}
	}
}
