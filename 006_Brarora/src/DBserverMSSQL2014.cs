/*
 * Reuses the SQL Server 2012 provider and scripts unchanged, overriding only Name and PrettyName.
 */
using Soldebex.GT.Database;

namespace Brarora
{
	// SQL Server 2014, data acccess from System.Data.SqlClient
	public class DBServerMSSQL2014 : DBServerMSSQL2012
	{
		public DBServerMSSQL2014()
		{
		}
		public override string Name()
		{
			return "SQLSERVER2014";
		}
		public override string PrettyName()
		{
			return "SQL Server 2014";
		}
	}
}
