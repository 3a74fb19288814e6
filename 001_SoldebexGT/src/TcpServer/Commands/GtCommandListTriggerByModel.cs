/*
 * Lists the triggers of one model along with their creator and last-updater logins. Users below
 * developer privilege who hold no right for this command's bit get an empty List with a count of 0
 * instead of an error. Otherwise the query from GetSQLCommand runs twice in one transaction, once
 * ordered to produce the XML rows and once rewritten as a count. Both results are returned
 * together.
 */
using System;
using System.IO;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{
	
	internal class GtCommandListTriggerByModel : GtCommandListOfBy
	{
		protected override string GetColumnDateArrete()
		{
			// Null means no column is marked as the DateArrete column for this list.
			return null;
		}

		protected override string GetSQLCommand(Database.DB ADB, out string AOrderBy)
		{
			// The user table is joined twice, as C for the creator and U for the updater, so each
			// login comes from its own row. Both joins are outer joins, so triggers that lack
			// either user still appear.
			string lResult = string.Format("SELECT   T.TGG_NAME AS \"{0}\", T.TGG_TYPE AS \"{1}\", M.MDL_NAME AS \"{2}\", M.MDL_BLOBNAME AS \"{3}\", " +
										   "T.TGG_ID AS \"{4}\", T.TGG_CREATE_TIME AS \"{5}\", M.MDL_ID AS \"{6}\", T.TGG_ACTIVATED AS \"{7}\", C.USR_LOGIN AS \"{8}\", T.TGG_UPDATE_TIME AS \"{9}\", U.USR_LOGIN AS \"{10}\" , M.PJT_ID AS \"{11}\" , T.TGG_DESCRIPTION AS \"{12}\" , T.TGG_LAST_EXEC_TIME AS \"{13}\" " +
										   "FROM {14} T INNER JOIN {15} M ON M.MDL_ID = T.MDL_ID " +
											 	" LEFT OUTER JOIN {16} C ON T.USR_ID_CREATE = C.USR_ID " +
											   "LEFT OUTER JOIN {17} U ON T.USR_ID_UPDATE = U.USR_ID " +
										   "WHERE M.MDL_ID = {18}", "Name", "Type", "ModelName", "BlobName", "TId", "CreateTimeStamp", "MId", "Activated", "CreateLogin", "UpdateTimeStamp", "UpdateLogin", "ProjectId", "Description", "ExecTimeStamp", ADB.GTTableName(GTDBConsts.GTTable.Trigger), ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.User), ADB.GTTableName(GTDBConsts.GTTable.User), Params.ID);

			string lFilter = GetSQLModelFilter(ADB, "M", false, false);
			if (!string.IsNullOrEmpty(lFilter))
			{
				// The filter is wrapped in parentheses so that any OR inside it cannot escape the
				// model id condition.
				lResult += " AND (" + lFilter + ")";
			}

			// Rows are ordered by project id descending, then by trigger creation time, newest
			// first.
			AOrderBy = ADB.SQLGetOrderBy(new Database.DB.OrderInfo(null, "M", "PJT_ID", Database.DB.OrderDirection.Desc),
										 new Database.DB.OrderInfo(null, "T", "TGG_CREATE_TIME", Database.DB.OrderDirection.Desc));
			return lResult;
		}

		public override int GetCommandBit()
		{
			return 0;
		}

		public override string Execute(string AParams)
		{
			if ((Convert.ToInt32(this.Session.User.Privilege) < Convert.ToInt32(UserPrivilege.DEVELOPER)) && (!this.Session.User.HasAtLeastOneRight(GetCommandBit())))
			{
				MemoryStream lStream;
				using (XmlWriter lWriter = XmlUtils.GetNewWriter(out lStream, false))
				{
					lWriter.WriteStartElement("List");

					lWriter.WriteFullEndElement();

					lWriter.Close();

					return BuildResponse("OK", new string[] { "0", StringUtils.StreamToString(lStream) });
				}
			}

			// Params is parsed from the raw AParams, session included, and GetSQLCommand reads it
			// through Params.ID.
			Params = ParseParams(AParams);
			if (Params == null)
			{
				throw new EGtInvalidParams();
			}
			Database.DB lDB = GetCalConnection();
			try
			{
				lDB.BeginTransaction();

				string lOrderBy;
				string lSQLCommand = GetSQLCommand(lDB, out lOrderBy);

				string lItems;
				using (var lCommand = lDB.CreateCommand(lDB.SQLAddOrderByAndLimit(lSQLCommand, lOrderBy, 0, 0)))
				using (var lReader = lCommand.ExecuteReader())
				{
					lItems = XmlUtils.ReaderToXml(lReader,
													 "List",
													 "Item",
													 GetColumnDateArrete(),
													 false,
													 SkipXmlEmptyElt(), // ASkipElementIfNullValue
													 GetAdditionalAttributes()); // AAddAttr
				}

				int lItemsCount;
				// The count is built from the SQL without ordering, so it reports the total number
				// of matching triggers separately from the row query.
				using (var lCommand = lDB.CreateCommand(Database.DB.SQLTransformToCount(lSQLCommand)))
				{
					lItemsCount = Convert.ToInt32(lCommand.ExecuteScalar());
				}

				lDB.CommitTransaction();

				return BuildResponse("OK", new string[] { lItemsCount.ToString(), lItems });
			}
			finally
			{
				lDB.Disconnect();
			}
		}
	}
}
