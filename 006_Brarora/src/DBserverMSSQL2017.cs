/*
 * Derives directly from the SQL Server 2014 class, not the 2016 one, and overrides only the two
 * names.
 */
using Soldebex.GT.Database;

namespace Brarora
{
	// SQL Server 2017, data access from System.Data.SqlClient
	public class DBServerMSSQL2017 : DBServerMSSQL2014
	{
		public DBServerMSSQL2017()
		{
		}
		public override string Name()
		{
			return "SQLSERVER2017";
		}
		public override string PrettyName()
		{
			return "SQL Server 2017";
		}
	}
}
