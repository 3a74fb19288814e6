/*
 * Keeps the SQL Server 2008 behaviour, scripts included, but switches to the SQLNCLI11 provider
 * and changes the name strings.
 */
using Soldebex.GT.Database;

namespace Brarora
{
	// SQL Server 2012, data acccess from System.Data.SqlClient
	public class DBServerMSSQL2012 : DBServerMSSQL2008
	{
		protected override string GetProviderString()
		{
			return "SQLNCLI11";
		}
		public DBServerMSSQL2012()
		{
		}
		public override string Name()
		{
			return "SQLSERVER2012";
		}
		public override string PrettyName()
		{
			return "SQL Server 2012";
		}
	}
}
