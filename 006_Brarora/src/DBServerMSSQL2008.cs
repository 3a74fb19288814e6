/*
 * Targets SQL Server 2008 through the SQLNCLI10 provider while reusing the plain SQL Server
 * scripts. Both script builders look resources up under the base class's name, so the later
 * version subclasses share them too.
 */
using System;
using System.Resources;
using Soldebex.GT.Database;

namespace Brarora
{
	// SQL Server 2008, data acccess from System.Data.SqlClient
	public class DBServerMSSQL2008 : DBServerMSSQL
	{
		protected override string GetProviderString()
		{
			return "SQLNCLI10";
		}
		public DBServerMSSQL2008()
		{
			m_DefaultPort = 1;
			m_DoShowPort = false;
			m_DoShowdatabase = true;
			m_DoShowListdatabase = true;
		}
		public override string Name()
		{
			return "SQLSERVER2008";
		}
		public override string PrettyName()
		{
			return "SQL Server 2008";
		}
		public override String GetInitGTBaseScript(DB.DBParams AParams)
		{
			System.Resources.ResourceManager ResMan = new System.Resources.ResourceManager("Brarora.ScriptDB", this.GetType().Assembly);
			try
			{
			return ResMan.GetString(new DBServerMSSQL().Name()) + ResMan.GetString("SQLServerSequences") +
				   GTGetDefaultMessagesInsert() + GTGetDefaultGroupsInsert();
			}
			finally
			{
				ResMan.ReleaseAllResources();
			}
		}
		public override String GetUpgradeGTBaseScript(DB.DBParams AParams, Int32 ifrom, Int32 ito)
		{
			System.Resources.ResourceManager ResMan = new System.Resources.ResourceManager("Brarora.ScriptDB", this.GetType().Assembly);
			String sRes = "";
			try
			{
				for (Int32 i = ifrom; i < ito; i++)
				{
					// Each step from version i to i+1 is a resource such as SQLSERVER_2to3. With
					// ifrom 2 and ito 4 the result joins SQLSERVER_2to3 and SQLSERVER_3to4. An
					// ifrom greater than or equal to ito gives an empty string, as does any
					// exception.
					string sResName = new DBServerMSSQL().Name() + "_" + i.ToString() + "to" + (i + 1).ToString();
					sRes = sRes + ResMan.GetString(sResName);
				}
				return sRes;
			}
			catch
			{
				return "";
			}
			finally
			{
				ResMan.ReleaseAllResources();
			}
		}
	}
}
