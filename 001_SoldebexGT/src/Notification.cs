/*
 * Builds one notification about a questionnaire answer, stores it as a row in the notification
 * table and turns it into a bilingual email. The constructor sets the type, both user ids, the two
 * linked ids and a UTC creation time. InsertDB then takes a new id from the notification sequence
 * and writes these values. DeleteDB is static and works from an id alone, removing the row only
 * for the user it was addressed to. CreateEmail picks a subject and body format by notification
 * type and fills them with the names and statement date the caller supplies.
 */
using System;
using System.Data.Common;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using Soldebex.GT.SMTP;

namespace Soldebex.GT
{
	public class Notification : GTObject
	{
		/// <summary>
		/// Used as the subject, and also as the body, for any type that has no format of its own
		/// below.
		/// </summary>
		public static readonly string MailTitle = "Nouvelle notification / New notification";
		/// <summary>
		/// Title formats take {0} as the file name without its extension and {1} as the sender's
		/// user name.
		/// </summary>
		public static readonly string NewAnswerTitle = "[Réponse de / Answer from] {0} – {1}";
		public static readonly string NewDraftTitle = "[Brouillon de / Draft from] {0} - {1}";
		public static readonly string ValidationTitle = "[Validation de / Validation from] {0} - {1}";
		public static readonly string InvalidationTitle = "[Invalidation de / Invalidation from] {0} - {1}";

		/// <summary>
		/// Body formats take {0} model name, {1} the statement date as formatted by
		/// ConvertUtils.ToDateArreteFmt, {2} file name and {3} user name.
		/// </summary>
		public static readonly string MailNewAnswer = "Une nouvelle réponse de {3} au questionnaire {2} pour la publication {0} avec la date d'arrêté {1} a été reçue.\r\n\r\nA new answer from {3} to the questionnaire {2} for the publication {0} with the following statement date {1} has been received.";
		public static readonly string MailNewDraft = "Un nouveau brouillon de {3} au questionnaire {2} pour la publication {0} avec la date d'arrêté {1} a été reçu.\r\n\r\nA new draft from {3} to the questionnaire {2} for the publication {0} with the following statement date {1} has been received.";
		public static readonly string MailValidation = "La réponse de {3} au questionnaire {2} à la publication {0} avec la date d'arrêté {1} a été validée.\r\n\r\nThe answer from {3} to the questionnaire {2} for the publication {0} with the following statement date {1} has been validated.";
		public static readonly string MailInvalidation = "La réponse de {3} au questionnaire {2} à la publication {0} avec la date d'arrêté {1} a été invalidée.\r\n\r\nThe answer from {3} to the questionnaire {2} for the publication {0} with the following statement date {1} has been invalidated.";



		NotificationType m_Type;
		bool m_Read;
		long m_UserIdTo;
		long m_UserIdFrom;
		long m_CId;
		long m_QId;
		DateTime m_CreateTimeStamp;

		public Notification(NotificationType type, long userIdTo, long userIdFrom, long CId, long QId)
        {
			m_Type = type;
			// A notification always starts unread, and nothing in this class changes that flag.
			m_Read = false;
			m_UserIdTo = userIdTo;
			m_UserIdFrom = userIdFrom;
			m_CId = CId;
			m_QId = QId;
			m_CreateTimeStamp = DateTime.UtcNow;
        }

		public long InsertDB(DB ADB)
		{
			// The id is drawn from the sequence before the insert, so the caller gets it back
			// without reading the row.
			long notId = ADB.GetNextSequenceVal(Sequence());
			using (var myCmd = ADB.CreateInsertCommand(Table(), new string[] { "NTF_ID", "NTF_TYPE", "NTF_READ", "USR_ID_TO", "USR_ID_FROM", "NTF_CID", "NTF_QID", "NTF_DATE" }))
			{
				// Parameter indexes follow the column order given to CreateInsertCommand, and the
				// enum is stored as its int value.
				myCmd.Parameters[0].Value = notId; myCmd.Parameters[1].Value = (int)m_Type; myCmd.Parameters[2].Value = m_Read; myCmd.Parameters[3].Value = m_UserIdTo; myCmd.Parameters[4].Value = m_UserIdFrom; myCmd.Parameters[5].Value = m_CId; myCmd.Parameters[6].Value = m_QId; myCmd.Parameters[7].Value = m_CreateTimeStamp;
				myCmd.ExecuteNonQuery();
			}

			return notId;
		}

		/// <summary>
		/// Deletes only if userIdTo is the recipient stored on the row. An unknown id throws
		/// EGtCalDataNotFound, and another recipient throws EGtCommandInsufficientRights; in both
		/// cases the DELETE is never reached.
		/// </summary>
		public static void DeleteDB(DB ADB, long AId, long userIdTo)
		{
			using (var myCmd = ADB.CreateCommand(string.Format("SELECT USR_ID_TO FROM {0} WHERE NTF_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Notification), AId)))
			{
				using (DbDataReader myr = myCmd.ExecuteReader())
				{
					if (!myr.Read())
						throw new EGtCalDataNotFound("No notification with id = {0}", AId);

					// Convert.ToInt64 accepts whatever numeric type the reader returns for the
					// column.
					if (userIdTo != Convert.ToInt64(myr.GetValue(0)))
						throw new EGtCommandInsufficientRights();
				}
			}
			using (var myCmd = ADB.CreateCommand(string.Format("DELETE FROM {0} WHERE NTF_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Notification), AId)))
			{
				myCmd.ExecuteNonQuery();
			}
		}

		public override GTDBConsts.GTTable Table()
		{
			return GTDBConsts.GTTable.Notification;
		}

		public override GTDBConsts.GTSequence Sequence()
		{
			return GTDBConsts.GTSequence.Notification;
		}

		string GetEmailSubject(string fileName, string userName)
		{
			string titleFmt;
			switch (m_Type)
			{
				case NotificationType.NEW_ANSWER:
					titleFmt = NewAnswerTitle;
					break;

				case NotificationType.NEW_DRAFT:
					titleFmt = NewDraftTitle;
					break;

				case NotificationType.VALIDATED_ANSWER:
					titleFmt = ValidationTitle;
					break;

				case NotificationType.INVALIDATED_ANSWER:
					titleFmt = InvalidationTitle;
					break;

                default:
					return MailTitle;
			}

			return String.Format(titleFmt, fileName, userName);
		}

		string GetEmailBody(string modelName, DateTime statmentDate, string fileName, string userName)
		{
			string bodyFmt;
			switch (m_Type)
			{
				case NotificationType.NEW_ANSWER:
					bodyFmt = MailNewAnswer;
					break;

				case NotificationType.NEW_DRAFT:
					bodyFmt = MailNewDraft;
					break;

				case NotificationType.VALIDATED_ANSWER:
					bodyFmt = MailValidation;
					break;

				case NotificationType.INVALIDATED_ANSWER:
					bodyFmt = MailInvalidation;
					break;

				default:
					// Unknown types get the generic title text as their body.
					return MailTitle;
			}

			return String.Format(bodyFmt, modelName, ConvertUtils.ToDateArreteFmt(statmentDate, false), fileName, userName); 
		}

		/// <summary>
		/// fileName must contain ".qstx" because it is cut at the first occurrence, so "Q1.qstx"
		/// becomes "Q1". Without it, IndexOf gives -1 and Remove throws
		/// ArgumentOutOfRangeException. The id becomes the item Id as text, and only the subject is
		/// logged, at debug level.
		/// </summary>
		public SMTPSender.Item CreateEmail(long id, string to, string modelName, DateTime statmentDate, string fileName, string userName)
		{
			// suppresion de l'extension
			fileName = fileName.Remove(fileName.IndexOf(".qstx"));

			var item = new SMTPSender.Item();
			item.Id = id.ToString();
			item.Subject = GetEmailSubject(fileName, userName);
			GTEnvironment.Instance.AddToLog(LogLevel.Debug, item.Subject);
			item.BodyText = GetEmailBody(modelName, statmentDate, fileName, userName);
			item.To = to;
			return item;
		}
	}
}
