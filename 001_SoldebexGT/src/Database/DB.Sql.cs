using System;

namespace Soldebex.GT.Database
{
    /// <summary>
    /// SQL forms that differ between database servers; each DB class overrides them.
    /// </summary>
    public abstract partial class DB
    {
        /// <summary>
        /// Limits a SELECT to its first ARowCount rows.
        /// </summary>
        public abstract string SQLTransformToFirstRows(string ASelect, int ARowCount);

        /// <summary>
        /// Substring of AFOR characters of AFIELD from the 1-based position AFROM.
        /// </summary>
        public abstract string SQLSUBSTRING(string AFIELD, int AFROM, int AFOR);

        /// <summary>
        /// True where the derived table of the ROW_NUMBER paging takes an alias.
        /// </summary>
        protected virtual bool SQLAddOrderByAndLimitUseAs()
        {
            return true;
        }

        /// <summary>
        /// The query that returns the next value of a sequence.
        /// </summary>
        protected virtual string GetNextSequenceValSQL(GTDBConsts.GTSequence ASequence)
        {
            return "SELECT NEXT VALUE FOR " + GTSequenceName(ASequence);
        }
    }
}
