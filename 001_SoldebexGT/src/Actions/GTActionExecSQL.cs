/*
 * Runs one configured SQL statement against the client database as an action. LoadFromXml reads
 * the SQL text and requires it to be non-empty. Execute runs the statement inside a transaction,
 * between a start log entry and an end log entry. The Prepare overloads and SetExecutionParams do
 * nothing.
 */
using System.Xml;
using Soldebex.GT.Database;

namespace Soldebex.GT.Actions
{
    internal class GTActionExecSQL : GTActionWithModel
    {
        private string m_SQL;

        #region + Params loading
        protected override void LoadFromXml(System.Xml.Linq.XElement rootNode)
        {
            base.LoadFromXml(rootNode);

            // A missing SQL element falls back to the empty default, so a missing element and an
            // empty one both reach the check below and throw.
            m_SQL = XmlUtils.ReadXmlEltStr(rootNode, "SQL", string.Empty);

            if (string.IsNullOrEmpty(m_SQL))
            {
                throw new EGtActionInvalidConfig("Empty SQL");
            }
        }
        #endregion

        public GTActionExecSQL(DB.DBParams calParams, DB.DBParams cliParams, long AId)
            : base(calParams, cliParams, AId)
        {
        }

        public override int ActionType()
        {
            return ACT_EXEC_SQL;
        }

        public override int ActionBit()
        {
            return GtCommandConsts.BIT_EXECUTE_ACTION_EXEC_SQL;
        }

        public override string Prepare(string AParams)
        {
            return "";
        }

        public override void Prepare(string AParams, XmlWriter AWriter)
        {
        }

        protected override void SetExecutionParams(string AString)
        {
        }

        public override void Execute(string ATmpLocation, string AAddParams, System.DateTime actStartTime)
        {
            AddStartToLog();
            try
            {
                dbCli.BeginTransaction();

                using (DBCommand c = dbCli.CreateCommand(m_SQL))
                {
                    c.ExecuteNonQuery();
                }

                dbCli.CommitTransaction();
            }
            finally
            {
                // RollbackTransaction runs on every exit, after a successful commit as well.
                // AddEndToLog follows it, so the end entry is written even when the statement
                // throws.
                dbCli.RollbackTransaction();
                AddEndToLog();
            }
        }

    }
}
