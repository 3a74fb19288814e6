/*
 * Returns the session user's account details as XML. Execute builds one query through
 * GetSQLCommand, binds the one-month logon limit, and writes the reader's rows under a root
 * element wrapped in an OK response. The connection is disconnected in finally.
 */
using System;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
	/// <summary>
	/// Retourne les informations sur l'utilisateur
	/// </summary>
	class GtCommandGetUserInfo: GtCommand  {
		
		protected string GetSQLCommand(DB ADB, long AUserId, string sDATE)
		{
			// Placeholders are not in argument order: 12 is the User table, 17 the Group table, 19
			// SessionLog (used twice), 22 the date parameter name and 23 the user id, written into
			// the text as a number. The LEFT JOINs keep the user row when it has no group or no
			// logons, leaving those columns null. IsGest counts only links to groups matching
			// SQLUserIsaGest, while RightsCount counts all links.
			return String.Format("SELECT   U.USR_ID AS \"{0}\" , U.USR_LOGIN AS \"{1}\" , U.USR_IDENTIFIER AS \"{2}\" , U.USR_PRIVILEGE AS \"{3}\" , U.USR_EMAIL AS \"{4}\" , U.USR_FIRSTNAME AS \"{13}\" , U.USR_LASTNAME AS \"{14}\" , U.USR_PHOTO AS \"{15}\" , G.GRP_RIGHTS AS \"{16}\" , (SELECT COUNT(*) FROM {5} L WHERE U.USR_ID = L.USR_ID AND L.GRP_ID IN (SELECT G.GRP_ID FROM {6} G WHERE {7})) AS \"{8}\", (SELECT COUNT(*) FROM {5} LL WHERE U.USR_ID = LL.USR_ID) AS \"{9}\", U.USR_LOCKED AS \"{10}\" , U.USR_MUSTCHANGE_PWD AS \"{11}\" , U.USR_EMAILNOTIFICATIONS AS \"{18}\" , S.SEL_LOGON_TIME AS \"{20}\" , C.NB_LOGINS AS \"{21}\"  FROM {12} U LEFT JOIN {17} G ON U.GRP_ID = G.GRP_ID LEFT JOIN (SELECT USR_LOGIN, MAX(SEL_LOGON_TIME) AS SEL_LOGON_TIME FROM {19} GROUP BY USR_LOGIN) S ON S.USR_LOGIN = U.USR_LOGIN LEFT JOIN (SELECT USR_LOGIN, COUNT(*) AS NB_LOGINS FROM {19} WHERE SEL_LOGON_TIME > {22} GROUP BY USR_LOGIN ) C ON C.USR_LOGIN = U.USR_LOGIN WHERE U.USR_ID = {23}",
			                      // champs
			                      "UId", "Login", "Identifier", "Privilege", "EMail", 
			                      ADB.GTTableName(GTDBConsts.GTTable.LMGU), 
			                      ADB.GTTableName(GTDBConsts.GTTable.Group), 
			                      ADB.SQLUserIsaGest("G"), 
			                      "IsGest", "RightsCount", 
			                      "Locked", "MustChangePwd", 
			                      ADB.GTTableName(GTDBConsts.GTTable.User) , 
			                      "Firstname", "Lastname", "Photo",
			                      "Rights", ADB.GTTableName(GTDBConsts.GTTable.Group),
			                      "EmailNotifications",
			                      ADB.GTTableName(GTDBConsts.GTTable.SessionLog), "DateLastLogin", "NbLogins",
			                      sDATE, AUserId);
		}
		
		/// <summary>
		/// Connects to data base, get connection to selected soldebex database, and reads data.
		/// </summary>
		/// <returns>
		/// user info response for the user's session
		/// </returns>
		public override string Execute( string AParams )
		{
			DB _ADB = GetCalConnection( );
			try {
				String sDATE = _ADB.SQLMakeParam("DATELASTLOGIN");
				// The limit is one month back in UTC. Only its Date part is bound, so any logon
				// since midnight of that day counts in NbLogins.
				DateTime dtLastLoginLimit = DateTime.UtcNow.AddMonths(-1);
				string szSql = GetSQLCommand(_ADB, Session.User.Id, sDATE);
				using (DBCommand cmd = _ADB.CreateCommand(szSql))
				{
					cmd.AddParameter(sDATE, dtLastLoginLimit.Date);
					using (System.Data.Common.DbDataReader rdr = cmd.ExecuteReader()) {
						MemoryStream stream;
						using (System.Xml.XmlWriter xmlW = XmlUtils.GetNewWriter(out stream, false)) {
							xmlW.WriteStartElement("root");
							XmlUtils.ReaderToXml(rdr, xmlW, "Item", null, true, false);
							// The writer must be closed before StreamToString, so everything
							// written has reached the stream.
							xmlW.WriteFullEndElement();
							xmlW.Close();
	
							return BuildResponse("OK", StringUtils.StreamToString(stream));
						}
					}
				}
			} finally {
				// Runs after the reader and command are disposed, both on return and on an
				// exception.
				_ADB.Disconnect();
			}
		} // end execute
		
		/// <summary>
		/// empty constructor; needed by GtCommand Manager
		/// </summary>
		public GtCommandGetUserInfo():base() { }
	}
}
