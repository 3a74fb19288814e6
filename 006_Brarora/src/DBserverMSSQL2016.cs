/*
 * Inherits everything from the SQL Server 2014 class and changes only the internal and display
 * names.
 */
using Soldebex.GT.Database;

namespace Brarora
{
	// SQL Server 2016, data acccess from System.Data.SqlClient
	public class DBServerMSSQL2016 : DBServerMSSQL2014
	{
		public DBServerMSSQL2016()
		{
		}
		public override string Name()
		{
			return "SQLSERVER2016";
		}
		public override string PrettyName()
		{
			return "SQL Server 2016";
		}
	}
}
