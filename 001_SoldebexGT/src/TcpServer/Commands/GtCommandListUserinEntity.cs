/*
 * Builds the list of chat participants for one sent questionnaire, identified by its QSNT id. It
 * loads that questionnaire's model id and axis values, then checks every user returned by
 * User.GetUsers. Users whose rights and filters allow campaign deletion are listed as managers,
 * then validators, then entity members with their looked-up privilege. Entity emails left
 * unmatched are appended as repliers, and the list is returned as XML with its count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{
	internal class GtCommandListUserinEntity : GtCommand
	{
		private class CmdParams
		{
			public long QId;

			/// <summary>
			/// Exactly one tab-separated field is allowed, and it must parse as a long. Otherwise
			/// the method returns null, which Execute turns into EGtInvalidParams.
			/// </summary>
			public static CmdParams FromParams(string AParams)
			{
				var lParams = AParams.Split('\t');

				if (lParams.Length != 1)
					return null;

				var lParamsIndex = 0;

				var lCmd = new CmdParams();
				if (!long.TryParse(lParams[lParamsIndex++], out lCmd.QId))
					return null;

				return lCmd;
			}
		}

		private class ChatUser
		{
			public string login;
			public UserPrivilege privilege;
			public byte[] photo;

			/// <summary>
			/// Writes Login and the numeric Privilege. Photo is added as base64 inside CDATA only
			/// when a photo is present.
			/// </summary>
			public void ToXml(XmlWriter AWriter)
			{
				XmlUtils.WriteStringToXml(AWriter, "Login", this.login);
				XmlUtils.WriteStringToXml(AWriter, "Privilege", ((int)this.privilege).ToString());

				if (this.photo != null)
				{
					AWriter.WriteStartElement("Photo");

					AWriter.WriteCData(Convert.ToBase64String(this.photo));

					AWriter.WriteFullEndElement();
				}
			}
		}

		/// <summary>
		/// Joins the sent questionnaire to its sent campaign to fetch the model id, the campaign
		/// date with its time removed, and the axis-values blob. A missing row or a null blob both
		/// raise EGtInvalidParams.
		/// </summary>
		private void PreExecute(Database.DB ADB, long QId, out long MId, out DateTime DateArrete, out byte[] KVvaluesXML)
		{
			using (var lReader = ADB.CreateCommand($"SELECT MDL_ID, CSNT_DATEARRETE, QSNT_KV_AXES_VALUES FROM {ADB.GTTableName(GTDBConsts.GTTable.QstSent)} S, {ADB.GTTableName(GTDBConsts.GTTable.CampagneSent)} C WHERE S.CSNT_ID = C.CSNT_ID AND QSNT_ID = {QId}").ExecuteReader())
			{
				if (!lReader.Read())
				{
					throw new EGtInvalidParams();
				}
				else
				{
					MId = Convert.ToInt64(lReader.GetValue(0));
					DateArrete = lReader.GetDateTime(1).Date;

					var lTemp = lReader.GetValue(2);
					if (Convert.IsDBNull(lTemp))
					{
						throw new EGtInvalidParams();
					}
					else
					{
						KVvaluesXML = (Byte[])lTemp;
					}
				}
			}
		}

		private string ToXml(List<ChatUser> AList)
		{
			MemoryStream lStream;

			using (var lWriter = XmlUtils.GetNewWriter(out lStream, false))
			{
				lWriter.WriteStartElement("List");
				for (int i = 0; i < AList.Count; ++i)
				{
					lWriter.WriteStartElement("Item");

					AList[i].ToXml(lWriter);

					lWriter.WriteFullEndElement();
				}
				lWriter.WriteFullEndElement();

				lWriter.Close();
				return StringUtils.StreamToString(lStream);
			}
		}

		public override string Execute(string AParams)
		{
			var lCmdParams = CmdParams.FromParams(RemoveSession(AParams));
			if (lCmdParams == null)
			{
				throw new EGtInvalidParams();
			}

			var lDB = GetCalConnection();

			try
			{
				lDB.BeginTransaction();

				// The campaign date returned by PreExecute is discarded here.
				PreExecute(lDB, lCmdParams.QId, out long lMId, out var _, out var lValuesXML);

				var lKVvalues = AxesValues.GetNewFromXml(lValuesXML, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
				lKVvalues.SortByColumnNames();

				var result = new List<ChatUser>();
				// The emails go into a set so that each entity member is removed once listed,
				// leaving only the members still to be added as repliers.
				var usersInEntity = User.GetEmailsInEntity(lDB, lCmdParams.QId).ToHashSet();

				var lQstUsers = User.GetUsers(lDB, true); 
				foreach (var lUser in lQstUsers)
				{
					var chatUser = new ChatUser { login = lUser.Login, photo = lUser.Photo };
					lUser.Init(lDB);

					// Users with no rights entry for this model are skipped, even when their email
					// is in the entity.
					if (lUser.ModeleTotalRights.TryGetValue(lMId, out var lrights))
					{
						if (lrights[GtCommandConsts.BIT_DELETE_CAMPAIGN] && lUser.AppearsInFilterForModel(lMId, GtCommandConsts.BIT_DELETE_CAMPAIGN, lKVvalues))
						{
							chatUser.privilege = UserPrivilege.MANAGER;
							result.Add(chatUser);

							if (usersInEntity.Contains(lUser.EMail))
							{
								usersInEntity.Remove(lUser.EMail);
							}
						}
						else if (lrights[GtCommandConsts.BIT_VALIDATION] && lUser.AppearsInFilterForModel(lMId, GtCommandConsts.BIT_VALIDATION, lKVvalues))
						{
							chatUser.privilege = UserPrivilege.VALIDATOR;
							result.Add(chatUser);

							if (usersInEntity.Contains(lUser.EMail))
							{
								usersInEntity.Remove(lUser.EMail);
							}
						}
						else if(usersInEntity.Contains(lUser.EMail))
						{
							usersInEntity.Remove(lUser.EMail);

							chatUser.privilege = User.GetUserPrivilegeFromEmail(lDB, lUser.EMail, lMId);
							result.Add(chatUser);
						}
					}
				}

				// Remaining entries use the email as login, with no photo and REPLIER privilege.
				// For example, entity {a, b} with a already matched yields one replier, b.
				foreach (var repl in usersInEntity)
				{
					var replier = new ChatUser { login = repl, privilege = UserPrivilege.REPLIER };
					result.Add(replier);
				}

				var response = ToXml(result);

				lDB.CommitTransaction();

				return BuildResponse("OK", new string[] { result.Count.ToString(), response });
			}
			finally
			{
				lDB.Disconnect();
			}
		}
	}
}
