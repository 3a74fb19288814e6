using System;

using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
	/// <summary>
	/// Description of GtCommandEditUserProfile.
	/// </summary>
	class GtCommandEditUserProfile : GtCommand	{
		private class CmdParams
		{
			public String LastName;
			public String FirstName;
			
			/// <summary>
			/// AParams arrives with the session already removed, as "first\tlast".
			/// </summary>
			public static CmdParams FromParams( String AParams ) 
			{
				CmdParams _params = new CmdParams();
				
				// The payload must hold exactly one tab: first name, then last name. An empty
				// payload, a missing tab or a tab inside a name gives a field count other than 2,
				// and then null is returned.
				String[] parameters = AParams.Split( '\t' );
				if ( parameters.Length != 2 ) {
					return null;
				}
				
				_params.FirstName = parameters[0];
				_params.LastName = parameters[1];
				return _params;
			} // end CmdParams From Params
		}
		
		/// <summary>
		/// Met à jour le nom et prénom du profil
		/// </summary>
		/// <param name="_ADB"></param>
		/// <param name="Id"></param>
		/// <param name="FirstName"></param>
		/// <param name="LastName"></param>
		private static void UpdateUserProfile(DB _ADB, long Id, string FirstName, string LastName)
		{
			String sFirstNameParam = _ADB.SQLMakeParam("FirstName");
			String sLastNameParam = _ADB.SQLMakeParam("LastName");
			using (DBCommand cmd = _ADB.CreateCommand("UPDATE {0} SET USR_FIRSTNAME = {1}, USR_LASTNAME = {2} WHERE USR_ID = {3}",
			               _ADB.GTTableName(GTDBConsts.GTTable.User), sFirstNameParam, sLastNameParam, Id))
			{
				cmd.AddParameter(sFirstNameParam, FirstName);
				cmd.AddParameter(sLastNameParam, LastName);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Returning false lets a user who must change the password still edit the name.
		/// </summary>
		protected override bool BlockIfMustChangePwd( )
		{
			return false;
		}
		
		/// <summary>
		/// Change le nom et prénom du profil utilisateur
		/// Format of AParam: session, "%Prenom\t%Nom"
		/// </summary>
		/// <param name="AParams"></param>
		/// <returns></returns>
		public override string Execute( string AParams )
		{
			CmdParams cmdParams = CmdParams.FromParams( RemoveSession(AParams) );
			
			DB _ADB = GetCalConnection();
			try {
				_ADB.BeginTransaction();
	
				UpdateUserProfile(_ADB, this.Session.User.Id, cmdParams.FirstName, cmdParams.LastName);
				
				_ADB.CommitTransaction();

				// Runs only after the commit, outside the transaction. If it throws, the name
				// change stays stored, and the finally block still disconnects.
				MigrationRequest.MigrateNewUsers(new long[] { this.Session.User.Id }, null, null);
				
			} finally {
				_ADB.Disconnect();
			}

			return "OK";
		} // end execute
		
		/// <summary>
		/// empty constructor; needed by GtCommand Manager
		/// </summary>
		public GtCommandEditUserProfile() { }
	} // end class GtCommandEditUserProfile
} // end namespace GT.TcpServer.Commands
