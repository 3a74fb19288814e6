/*
 * Closes a model's campaign for one statement date and restitution flag. SetExecutionParams fills
 * the shared fields (date, flag, optional message, attachment flags), and Execute calls it first
 * because CloseCampaign and BuildMails read those fields. Inside one transaction, Execute marks
 * the matching sent-campaign rows closed, deletes their notifications, and adds closed-publication
 * notifications for the model's viewers and for known mail recipients. It commits, then sends the
 * built mails only when sending is enabled. Prepare checks that the campaign exists and writes the
 * end-campaign messages, compartments and kernel axes as XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.IO;

using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.Actions
{

	internal class GTActionCloseCampaign : GTActionWithModelQst
	{
		public GTActionCloseCampaign(DB.DBParams calParams, DB.DBParams cliParams, long AId) 
			: base(calParams, cliParams, AId)
		{ }

		//===========================================================================
		public override int ActionType()
		{
			return GTAction.ACT_CLOSE_CAMP;
		}

		//===========================================================================
		public override int ActionBit()
		{
			return GtCommandConsts.BIT_EXECUTE_ACTION_CLOSECAMP;
		}

		//===========================================================================
		public static byte[] EmptyConfig()
		{
			// Builds the default configuration bytes, UTF-8 encoded: an Action element holding a
			// Params element with DoSendMessage set to true.
			MemoryStream strm;
			using (var writer = XmlUtils.GetNewWriter(out strm, false))
			{
				writer.WriteStartElement("Action");
				writer.WriteStartElement("Params");
				XmlUtils.WriteBoolToXml(writer, "DoSendMessage", true);
				writer.WriteFullEndElement();
				writer.WriteFullEndElement();
				writer.Close();
				return System.Text.Encoding.UTF8.GetBytes(StringUtils.StreamToString(strm));
			}
		}


		/// <summary>
		/// Defaults used until LoadFromXml or SetExecutionParams changes them. m_MsgClosCamp stays
		/// null when no Message element is given, and Execute then substitutes the model's default
		/// end-campaign message.
		/// </summary>
		private bool m_DoSendMessage = true;
		private bool m_AttachQst;
		private bool m_AttachHisto;
		private Message m_MsgClosCamp;
		private bool m_IsResitution;

		//===========================================================================
		private void CloseCampaign(DB ADB)
		{
			// The date and restitution flag are bound parameters, while the model id is written
			// into the SQL text. Only the date part of m_DateArrete is bound, so the match ignores
			// the time of day.
			var colDate = ADB.SQLMakeParam("CSNT_DATEARRETE");
			var closedTimeParam = ADB.SQLMakeParam("CSNT_CLOSEDTIME");
			var booleanParam = ADB.SQLMakeParam("BOOLEANPARAM");
			using (DBCommand cmd = ADB.CreateCommand(string.Format(
					"UPDATE {0} SET CSNT_STATUS = {1}, CSNT_CLOSEDTIME = {2} " +
					"WHERE MDL_ID = {3} AND CSNT_DATEARRETE = {4} AND CSNT_RESTITUTION = {5}",
					ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), 
					(int)CampaignStatus.Closed,
					closedTimeParam,
					Model.Id,
					colDate,
					booleanParam
					)))
			{
				cmd.AddParameter(closedTimeParam, DateTime.UtcNow);
				cmd.AddParameter(colDate, m_DateArrete.Date);
				cmd.AddParameter(booleanParam, m_IsResitution);
				cmd.ExecuteNonQuery();
			}

			// Deletes notifications whose NTF_CID points at any sent-campaign row with the same
			// model, date and flag. This is the same row set the update just closed. The two
			// parameter names are reused, so their values are added again to this second command.
			using (DBCommand cmd = ADB.CreateCommand(string.Format(
					"DELETE FROM {0} WHERE NTF_CID IN (SELECT CSNT_ID FROM {1} WHERE MDL_ID = {2} AND CSNT_DATEARRETE = {3} AND CSNT_RESTITUTION = {4})",
					ADB.GTTableName(GTDBConsts.GTTable.Notification),
					ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
					Model.Id,
					colDate,
					booleanParam
				)))
			{
				cmd.AddParameter(colDate, m_DateArrete.Date);
				cmd.AddParameter(booleanParam, m_IsResitution);
				cmd.ExecuteNonQuery();
			}
		}

		//===========================================================================
		private SMTP.SMTPSender BuildMails(string ATmpDir, Dictionary<object[], List<FilteredAnswers.AnswerData>> ADic)
		{
			// All keys share one sender, so every mail item ends up in a single list that Execute
			// saves and sends. Preview is always set on the build parameters, and keys that yield
			// no items add nothing.
			SMTP.SMTPSender Mailer = new SMTP.SMTPSender();

			FilteredAnswers.BuildMailParams lBMP = new FilteredAnswers.BuildMailParams(Model, m_DateArrete);
			lBMP.TmpDir = ATmpDir;
			lBMP.Msg = m_MsgClosCamp;
			lBMP.DoQST = m_AttachQst;
			lBMP.DoHisto= m_AttachHisto;
			lBMP.Preview = true;

			foreach (KeyValuePair<object[], List<FilteredAnswers.AnswerData>> de in ADic)
			{
				List<SMTP.SMTPSender.Item> lItms = FilteredAnswers.BuildMailItemsForKey(
					dbCal,
					de.Value,
					lBMP,
					false,
					Model,
					DateArrete);
				if (lItms.Count > 0)
				{
					Mailer.Items.AddRange(lItms);
				}
			}
			return Mailer;
		}

		//===========================================================================
		private void LoadParams(XElement AParamsNode)
		{
			// A missing Params element leaves the flags unchanged, so callers set defaults before
			// calling this.
			if (AParamsNode == null) return;

			m_DoSendMessage = XmlUtils.ReadXmlEltInt32(AParamsNode, "DoSendMessage") != 0;
			m_AttachQst = XmlUtils.ReadXmlEltInt32(AParamsNode, "AttachQst") != 0;
			m_AttachHisto = XmlUtils.ReadXmlEltInt32(AParamsNode, "AttachHisto") != 0;
		}

		//===========================================================================
		protected override void LoadFromXml(XElement rootNode)
		{
			base.LoadFromXml(rootNode);

			// Resets the flags to their defaults first, so flags from an earlier load do not
			// survive when the new XML has no Params element.
			m_AttachQst = false;
			m_AttachHisto = false;
			m_DoSendMessage = true;
			LoadParams(rootNode.Element("Params"));
		}


		//===========================================================================
		public override string Prepare(string AParams)
		{
			MemoryStream strm;
			using (XmlWriter writer = XmlUtils.GetNewWriter(out strm, false))
			{
				writer.WriteStartElement("root");
				Prepare(AParams, writer);
				writer.WriteFullEndElement(); // root
				writer.Close();
				return StringUtils.StreamToString(strm);
			}
		}

		//===========================================================================
		public override void Prepare(string AParams, XmlWriter AWriter)
		{
			// The transaction covers the existence check and the XML output, and is committed only
			// if both succeed; an exception rolls it back.
			dbCal.BeginTransaction();
			try
			{
			// DateArrete is required. Restitution is optional and defaults to false, and it
			// selects which campaign must exist.
			using (XmlReader reader = XmlReader.Create(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(AParams))))
			{
				XElement node = XElement.Load(reader);
				if(!XmlUtils.TryReadXmlEltDate(node, "DateArrete", out m_DateArrete))
				{
					throw new EGtInvalidParams("Missing or invalid statement date");
				}

				Campaign.CheckCampaignExists(this.dbCal, Model.Id, m_DateArrete, XmlUtils.ReadXmlEltBool(node, "Restitution", false));
			}

			Model.Messages.SubList(MessageType.EndCampaign).ToXml(AWriter, "Messages");
			Model.SaveCompartmentsXML(AWriter);
			GetKernelAxesToXml(AWriter);
			dbCal.CommitTransaction();
			}
			finally
			{
				dbCal.RollbackTransaction();
			}
		}

		//===========================================================================
		protected override void SetExecutionParams(string AString)
		{
			// Unlike Prepare, this keeps the restitution flag in a field so CloseCampaign and the
			// status check can use it. Params found here override the flags loaded from
			// configuration.
			using (XmlReader reader = XmlReader.Create(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(AString))))
			{
				XElement node = XElement.Load(reader);
				if (!XmlUtils.TryReadXmlEltDate(node, "DateArrete", out m_DateArrete))
				{
					throw new EGtInvalidParams("Missing or invalid statement date");
				}
				XElement msgClosCampNode = node.Element("Message");
				if (msgClosCampNode != null)
				{
					m_MsgClosCamp = Message.FromXml(msgClosCampNode, -1);
				}
				else m_MsgClosCamp = null;

				LoadParams(node.Element("Params"));
				m_IsResitution = XmlUtils.ReadXmlEltBool(node, "Restitution", false);
			}
		}

		//===========================================================================
		public override void Execute(string ATmpLocation, string AAddParams, DateTime actStartTime)
		{
			// Exceptions are logged and not rethrown, so callers see no failure. The finally block
			// always rolls back and ends the log, whether the method returns early, fails or
			// completes.
			AddStartToLog();
			try
			{
				SetExecutionParams(AAddParams);
				UpdateStatusDateArrete();
				dbCal.BeginTransaction();
				// The default message is fetched only when sending is on and no message came with
				// the parameters.
				if (m_DoSendMessage && m_MsgClosCamp == null)
				{
					m_MsgClosCamp = GetMessageDefault(MessageType.EndCampaign);
				}

				// Only a campaign in the Opened state may be closed. Any other state throws, which
				// the catch below logs, and nothing is committed.
				if (Campaign.GetCampaignStatus(this.dbCal, Model.Id, m_DateArrete, m_IsResitution, true) != CampaignStatus.Opened)
					throw new EGtCalDataCampaignAlreadyClosed(
						"Campaign {0}:{1} already closed",
						Model.Name,
						ConvertUtils.ToDateArreteFmt(m_DateArrete, false)
						);


				CloseCampaign(this.dbCal);

				//add notifications
				long campaignId = Campaign.GetCampaignId(this.dbCal, Model.Id, m_DateArrete);
				// Collects every user who has already been notified, so each user gets at most one
				// notification across viewers, To and CC. sendUsrId stays 0 without a session
				// user.
				var notifiedUsers =  new List<long>();
				long sendUsrId = 0;
				if(this.m_Session != null && this.m_Session.User != null)
					sendUsrId = this.m_Session.User.Id;

				foreach (User usr in User.GetVisualiseurForModel(this.dbCal, Model.Id))
				{
					if (usr.Id != sendUsrId)
					{
						notifiedUsers.Add(usr.Id);
						Notification nf = new Notification(NotificationType.CLOSED_PUBLICATION,
										   usr.Id,
										   sendUsrId,
										   campaignId, 0);
						nf.InsertDB(dbCal);
					}
				}
				//build mails
				Dictionary<object[], List<FilteredAnswers.AnswerData>> dicByValidation = GetListByValidation(null, false);
				IOUtils.CreateDirectory(ATmpLocation, true);

				Dictionary<long, bool> sendResults;
				string SendingLocation = ATmpLocation + @"\Sending.xml";
				SMTP.SMTPSender sender = BuildMails(ATmpLocation, dicByValidation);
				sender.SaveItemsToXml(SendingLocation);

				//notif
				foreach (SMTP.SMTPSender.Item m in sender.Items)
				{
					// Splits the address list on commas and semicolons and drops empty pieces. For
					// example, "a@x;b@y," gives two addresses. An id of 0 is treated as "no
					// matching user" and skipped.
					string[] _emails = m.To.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string email in _emails)
					{
						long usrId = User.GetUserIdFromEmail(dbCal, email);
						if (usrId != 0 && usrId != sendUsrId && !notifiedUsers.Contains(usrId))
						{
							notifiedUsers.Add(usrId);
							Notification nf = new Notification(NotificationType.CLOSED_PUBLICATION,
											   usrId,
											   sendUsrId,
											   campaignId, 0);
							nf.InsertDB(dbCal);
						}
					}
					_emails = m.CC.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string email in _emails)
					{
						long usrId = User.GetUserIdFromEmail(dbCal, email);
						if (usrId != 0 && usrId != sendUsrId && !notifiedUsers.Contains(usrId))
						{
							notifiedUsers.Add(usrId);
							Notification nf = new Notification(NotificationType.CLOSED_PUBLICATION,
											   usrId,
											   sendUsrId,
											   campaignId, 0);
							nf.InsertDB(dbCal);
						}
					}
					_emails = m.To.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string email in _emails)
					{
						long usrId = User.GetUserIdFromEmail(dbCal, email);
						if (usrId != 0 && usrId != sendUsrId && !notifiedUsers.Contains(usrId))
						{
							notifiedUsers.Add(usrId);
							Notification nf = new Notification(NotificationType.CLOSED_PUBLICATION,
											   usrId,
											   sendUsrId,
											   campaignId, 0);
							nf.InsertDB(dbCal);
						}
					}
				}
				//send mails
				dbCal.CommitTransaction();

				// The commit happens before any mail goes out, so the closure and notifications
				// persist even if sending later fails. When sending is off, the method returns
				// here and the temporary directory is kept.
				if (!m_DoSendMessage)
					return;

				if (sender.Items.Count == 0)
				{
 					return;
				}
				int sent = sender.Send(out sendResults);
				GTEnvironment.Instance.AddToLog(LogLevel.Info, "{0}/{1} mails sent.", sent, sender.Items.Count);

				// The temporary directory is deleted only when every item was sent. For example,
				// with 3 of 4 sent, the directory and Sending.xml remain.
				if (sent == sender.Items.Count)
					DoDeleteTmpDirectory(ATmpLocation);
			}
			catch (Exception exc)
			{
				GTEnvironment.Instance.AddToLog(LogLevel.Error, "Error closing campaign: {0}", exc.Message);
            }
			finally
			{
				dbCal.RollbackTransaction();
				AddEndToLog();
			}
		}
	}
}
