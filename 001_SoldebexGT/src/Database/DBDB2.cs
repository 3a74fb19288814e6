/*
 * Supplies DB2-specific SQL text to the shared DB base: the provider name, the column types for
 * text and timestamps, row limiting with FETCH FIRST, SUBSTR, and sequence reads through VALUES
 * NEXTVAL.
 */
using System.Data.Common;

namespace Soldebex.GT.Database
{
    public class DBDB2 : DB
    {
		private const string PROVIDER = "IBM.Data.DB2";
		private const string DDL_TEXT = "CLOB";
		private const string DDL_DATETIME = "TIMESTAMP";

		public DBDB2(DBParams AParams)
			: base(AParams)
		{
		}

		public override string ProviderInvariantName()
		{
			return PROVIDER;
		}

		public override string DDLText()
		{
			return DDL_TEXT;
		}
		public override string DDLDateTime()
		{
			return DDL_DATETIME;
		}

		public override string SQLCreateTableAsStatement(string ATableName, string ASelect)
		{
			// WITH NO DATA copies only the structure of the select, so callers that need the rows
			// have to insert them afterwards.
			return string.Format("CREATE TABLE {0} AS ({1}) WITH NO DATA", DDLTableName(ATableName), ASelect);
		}

        public override string SQLMakeParam(string AColumn)
        {
            return base.SQLMakeParam(AColumn);
        }

        protected override bool SQLAddOrderByAndLimitUseAs()
		{
			return true;
		}

		public override string SQLTransformToFirstRows(string ASelect, int ARowCount)
		{
			// The limit is appended after the whole statement; for example, 10 gives 'SELECT ...
			// FETCH FIRST 10 ROWS ONLY'.
			return ASelect + " FETCH FIRST " + ARowCount.ToString() + " ROWS ONLY";
		}

		public override string SQLSUBSTRING(string AFIELD, int AFROM, int AFOR)
		{
			return string.Format("SUBSTR({0}, {1}, {2})", AFIELD, AFROM, AFOR);
		}

		protected override string GetNextSequenceValSQL(GTDBConsts.GTSequence ASequence)
		{
			return "VALUES NEXTVAL FOR " + GTSequenceName(ASequence);
		}
	}
}
