/*
 * Represents a message of type LancementPublication or Relance, tied to a sent campaign, a sent
 * question, an optional answer and a set of axis values, and moves it between the database and
 * XML. InsertDB stores a new row under a sequence id. The static loaders first look up the
 * campaign's model and stop date, then read the messages of the matching non-restitution
 * campaigns. They set five right flags on each item from the user's model rights, narrowed by
 * answer filters. GetEmailsForEntity keeps the items whose sorted validation axes equal given
 * values, GetEmailsDictionary groups items by those axes, and ToXml emits one item with its
 * rights.
 */
namespace Soldebex.GT
{
	using System ;
	using System.Xml ;
	using System.Web ;
	using System.Data ;
	using System.Data.Common ;
	using System.Collections.Generic;

	/// <summary>
	/// Summary description for ChatItem.
	/// </summary>
	public class ChatItem : GTObject
	{
		/// <summary>
		/// Stored as a number in EML_TYPE and written as Type in XML, so the numeric values must
		/// stay stable.
		/// </summary>
		public enum ChatItemType
		{
			LancementPublication = 0,
			Relance = 1
		}

		private long m_CId ;
		private AxesValues m_KVValues ;
		private long m_QId ;
		private long m_AId ;
		private string m_FileName;
		private long m_UserFrom ;
		private DateTime m_Date ;
		private string m_Body ;
		private bool m_QstClosed ;
		private ChatItemType m_Type ;
		private string m_UserFromLogin;
		private byte[] m_UserFromPhoto;

		/// <summary>
		/// The right flags default to true and only GetEmails recomputes them, so an item built
		/// with a constructor serializes every right as 1.
		/// </summary>
		private bool m_HasQViewRight = true;
		private bool m_HasQViewForModifRight = true;
		private bool m_HasCloseQstRight = true;
		private bool m_HasAViewRight = true;
		private bool m_HasAViewForModifRight = true;

		public AxesValues KVValues
		{
			get
			{
				return m_KVValues ;
			}
		}
		public long CId
		{
			get
			{
				return m_CId ;
			}
		}
		public long AId
		{
			get
			{
				return m_AId ;
			}
		}
		public long QId
		{
			get
			{
				return m_QId ;
			}
		}
		public ChatItem()
		{
		}

		/// <summary>
		/// The date, file name, login, photo and closed flag stay unset here; only GetEmails fills
		/// them.
		/// </summary>
		public ChatItem(Int64 CId, Int64 userFrom, AxesValues KVValues, Int64 QId, Int64 AId, string body, ChatItemType type)
		{
			m_CId = CId ;
			m_KVValues = KVValues ;
			m_UserFrom = userFrom ;
			m_Body = body ;
			m_QId = QId ;
			m_AId = AId;
			m_Type = type;
		}

		/// <summary>
		/// Passes AId 0, which InsertDB stores as a NULL answer id.
		/// </summary>
		public ChatItem(Int64 CId, Int64 userFrom, AxesValues KVValues, Int64 QId, string body, ChatItemType type)
		:this(CId, userFrom, KVValues, QId, 0, body, type)
		{
		}

		/// <summary>
		/// Draws a new id from the Email sequence, inserts one row and returns the id without
		/// assigning it to Id. Parameter indexes follow the column name array, so the two must
		/// change together. EML_DATE gets the current UTC time rather than m_Date, and KVValues
		/// must be set because it is saved as XML bytes under VS.
		/// </summary>
		public Int64 InsertDB(Soldebex.GT.Database.DB ADB)
		{
			Int64 id = ADB.GetNextSequenceVal(this.Sequence()) ;
			using (Soldebex.GT.Database.DBCommand insCmd = ADB.CreateInsertCommand(this.Table(), new String[]{"EML_ID", "CSNT_ID", "QSNT_KV_AXES_VALUES", "EML_USR_FROM", "EML_BODY", "QSNT_ID", "EML_DATE", "EML_TYPE", "QANS_ID"}))
			{
				insCmd.Parameters[0].Value = id ;
				insCmd.Parameters[1].Value = m_CId ;
				insCmd.Parameters[2].Value = m_KVValues.SaveToXml("VS").ToArray() ;
				insCmd.Parameters[3].Value = m_UserFrom ;
				insCmd.Parameters[4].Value = m_Body ;
				insCmd.Parameters[5].Value = m_QId;
				insCmd.Parameters[6].Value = DateTime.UtcNow ;
				insCmd.Parameters[7].Value = (int)m_Type;
				// AId 0 means no answer and is stored as DBNull; the object cast gives both
				// branches one type.
				insCmd.Parameters[8].Value = m_AId == 0 ? Convert.DBNull : (object)m_AId;

				insCmd.ExecuteNonQuery() ;
			}
			return id ;
		}


		/// <summary>
		/// Writes child elements into whatever element the caller has open. Flags become 1 or 0,
		/// AId 0 is written as 0, and the date is only meaningful for items loaded through
		/// GetEmails.
		/// </summary>
		public void ToXml(XmlWriter AWriter)
		{
			XmlUtils.WriteStringToXml(AWriter, "Id", this.Id.ToString()) ;
			XmlUtils.WriteStringToXml(AWriter, "CId", this.m_CId.ToString()) ;
			this.m_KVValues.SaveToXml(AWriter, "VS") ;
			XmlUtils.WriteStringToXml(AWriter, "UserIdFrom", this.m_UserFrom.ToString()) ;
			XmlUtils.WriteStringToXml(AWriter, "DateEnvoi", ConvertUtils.AsZuluStr(this.m_Date)) ;
			XmlUtils.WriteStringToXml(AWriter, "BodyText", this.m_Body) ;
			XmlUtils.WriteStringToXml(AWriter, "QId", this.m_QId.ToString()) ;
			XmlUtils.WriteStringToXml(AWriter, "AId", this.m_AId.ToString());
			XmlUtils.WriteStringToXml(AWriter, "HasQViewRight", this.m_HasQViewRight ? "1" : "0");
			XmlUtils.WriteStringToXml(AWriter, "HasQViewRightForModif", this.m_HasQViewForModifRight ? "1" : "0");
			XmlUtils.WriteStringToXml(AWriter, "HasCloseQstRight", this.m_HasCloseQstRight ? "1" : "0");
			XmlUtils.WriteStringToXml(AWriter, "HasAViewRight", this.m_HasAViewRight ? "1" : "0");
			XmlUtils.WriteStringToXml(AWriter, "HasAViewRightForModif", this.m_HasAViewForModifRight ? "1" : "0");
			XmlUtils.WriteStringToXml(AWriter, "QstClosed", this.m_QstClosed ? "1" : "0") ;

			XmlUtils.WriteIntToXml(AWriter, "Type", (int) this.m_Type) ;
			XmlUtils.WriteStringToXml(AWriter, "FileName", this.m_FileName);

			XmlUtils.WriteStringToXml(AWriter, "Login", this.m_UserFromLogin);
			// Photo is omitted when no photo was loaded; otherwise the bytes go out as Base64
			// inside CDATA.
			if (this.m_UserFromPhoto != null)
			{
				AWriter.WriteStartElement("Photo");
				AWriter.WriteCData(Convert.ToBase64String(this.m_UserFromPhoto));
				AWriter.WriteFullEndElement();
			}
		}

		public override GTDBConsts.GTTable Table()
		{
			return GTDBConsts.GTTable.Email;
		}

		public override GTDBConsts.GTSequence Sequence()
		{
			return GTDBConsts.GTSequence.Email;
		}

		/// <summary>
		/// Reads the model id and stop date of one sent campaign and raises EGtInvalidParams when
		/// no row exists. The time part is dropped with .Date before the date is used as an
		/// equality parameter in GetEmails.
		/// </summary>
		private static void GetCampaignInfos(Soldebex.GT.Database.DB ADB, long CId, out long MId, out DateTime DateArrete)
		{
			String paramCId = ADB.SQLMakeParam("CSNTID");
			Soldebex.GT.Database.DBCommand cmd = ADB.CreateCommand(String.Format("SELECT MDL_ID, CSNT_DATEARRETE FROM {0} C WHERE C.CSNT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), paramCId));
			cmd.AddParameter(paramCId, CId);
			using (DbDataReader reader = cmd.ExecuteReader())
			{
				if (!reader.Read())
				{
					throw new EGtInvalidParams();
				}
				MId = Convert.ToInt64(reader.GetValue(0));
				DateArrete = reader.GetDateTime(1).Date;
			}
		}

		/// <summary>
		/// The subquery loads messages from every campaign with the same model and stop date whose
		/// restitution flag is false, not only campaign CId, yet each item is stamped with the
		/// given CId. Question and user rows are left-joined, so their columns may be NULL and are
		/// defaulted below.
		/// </summary>
		private static List<ChatItem> GetEmails(Session session, Soldebex.GT.Database.DB calDB, Soldebex.GT.Database.DB cliDB, long CId, long MId, DateTime DateArrete)
		{
			List<ChatItem> ci = new List<ChatItem>();

			String paramMId = calDB.SQLMakeParam("MDLID");
			String param1 = calDB.SQLMakeParam("DATEARRETE");
			String param2 = calDB.SQLMakeParam("BOOLEANPARAM");

			using (Soldebex.GT.Database.DBCommand stmt = calDB.CreateCommand(String.Format("SELECT E.EML_ID, E.EML_USR_FROM, E.EML_DATE, E.QSNT_KV_AXES_VALUES, E.EML_BODY, E.QSNT_ID, E.EML_TYPE, Q.QSNT_REFUSREPONSE, Q.QSNT_ATTACHFILENAME, U.USR_LOGIN, U.USR_PHOTO, E.QANS_ID " +
				" FROM {0} E " +
				" LEFT JOIN {1} Q ON Q.QSNT_ID = E.QSNT_ID" +
				" LEFT JOIN {2} U ON U.USR_ID = E.EML_USR_FROM" +
				" WHERE E.CSNT_ID IN (SELECT C.CSNT_ID FROM {3} C WHERE C.MDL_ID = {4} AND C.CSNT_DATEARRETE = {5} AND C.CSNT_RESTITUTION = {6})", calDB.GTTableName(GTDBConsts.GTTable.Email), calDB.GTTableName(GTDBConsts.GTTable.QstSent), calDB.GTTableName(GTDBConsts.GTTable.User), calDB.GTTableName(GTDBConsts.GTTable.CampagneSent), paramMId, param1, param2))) 
			{
				stmt.AddParameter(paramMId, MId);
				stmt.AddParameter(param1, DateArrete);
				stmt.AddParameter(param2, false);

				using (DbDataReader reader = stmt.ExecuteReader())
				{
					while (reader.Read())
					{
						ChatItem p = new ChatItem();
						p.Id = reader.GetInt64(0);
						p.m_CId = CId;
						p.m_UserFrom = reader.GetInt64(1);
						p.m_Date = ConvertUtils.AsZulu(reader.GetDateTime(2));
						object o = reader.GetValue(3);
						// A NULL axis value column aborts the whole load with EGtInvalidParams.
						if (Convert.IsDBNull(o)) {
							throw new EGtInvalidParams();
						}
						p.m_KVValues = AxesValues.GetNewFromXml((byte[])o, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
						// Values are sorted by column name right after parsing, so every loaded
						// item holds them in one order.
						p.m_KVValues.SortByColumnNames();
						p.m_Body = reader.IsDBNull(4) ? String.Empty : reader.GetString(4);
						p.m_QId = reader.GetInt64(5) ;
						p.m_Type = (ChatItemType)reader.GetInt32(6);
						object ob = reader.GetValue(7);
						if (!Convert.IsDBNull(ob)) {
							// A nonzero QSNT_REFUSREPONSE marks the question closed; NULL, as when
							// no question row joined, leaves it false.
							p.m_QstClosed = Convert.ToInt32(ob) == 0 ? false : true;
						}
						p.m_FileName = reader.IsDBNull(8) ? String.Empty : reader.GetString(8);
						p.m_UserFromLogin = reader.IsDBNull(9) ? String.Empty : reader.GetString(9) ;
						object temp = reader.GetValue(10);
						if ((temp != null) && (!Convert.IsDBNull(temp)))
						{
							p.m_UserFromPhoto = (byte[]) temp ;
						}
						else
						{
							p.m_UserFromPhoto = null ;
						}
						// A NULL answer id becomes 0, the same value InsertDB turns into NULL.
						p.m_AId = reader.IsDBNull(11) ? 0 : reader.GetInt64(11);

						ci.Add(p);
					}
				}
			}

			// The model and filter set are built once per call and shared by every item in the
			// loop.
			Modele modele = new Modele();
			modele.FromDB(calDB, MId, false, true, false);
			FilteredAnswers f = new FilteredAnswers(session, calDB, cliDB, modele);
			f.AddFilterHash(FilteredAnswers.FilterHashType.ViewQ, GtCommandConsts.BIT_VIEW_QSTENVOYE);
			f.AddFilterHash(FilteredAnswers.FilterHashType.ViewQForModif, GtCommandConsts.BIT_VIEW_QSTENVOYE_FOR_MODIF);
			f.AddFilterHash(FilteredAnswers.FilterHashType.CloseQst, GtCommandConsts.BIT_CLOSE_QST);
			f.AddFilterHash(FilteredAnswers.FilterHashType.ViewA, GtCommandConsts.BIT_VIEW_ANSWER);
			f.AddFilterHash(FilteredAnswers.FilterHashType.ViewAForModif, GtCommandConsts.BIT_VIEW_ANSWER_FOR_MODIF);

			bool queryViewRight = true;
			bool queryViewRightForModif = true;
			bool queryCloseRight = true;
			bool answerViewRight = true;
			bool answerViewRightForModif = true;

			// Admins keep all five rights. Other users take them from their total rights for the
			// model, and a missing rights object raises an internal error.
			if (session.User.Privilege < UserPrivilege.ADMIN)
			{
				Rights r = session.User.GetTotalRightsForModel(MId);
				if (r == null)
				{
					throw new EGtException("Internal error: R == null");
				}

				queryViewRight = r[GtCommandConsts.BIT_VIEW_QSTENVOYE];
				queryViewRightForModif = r[GtCommandConsts.BIT_VIEW_QSTENVOYE_FOR_MODIF];
				queryCloseRight = r[GtCommandConsts.BIT_CLOSE_QST];
				answerViewRight = r[GtCommandConsts.BIT_VIEW_ANSWER];
				answerViewRightForModif = r[GtCommandConsts.BIT_VIEW_ANSWER_FOR_MODIF];
			}

			foreach (ChatItem c in ci)
			{
				// Every flag starts from the model right and may then be narrowed by a filter.
				c.m_HasQViewRight = queryViewRight;
				c.m_HasQViewForModifRight = queryViewRightForModif;
				c.m_HasCloseQstRight = queryCloseRight;
				c.m_HasAViewRight = answerViewRight;
				c.m_HasAViewForModifRight = answerViewRightForModif;

				// The shared filter dictionary is re-initialized with this item's axis values
				// before any lookup.
				FilteredAnswers.FilterHashDic fhd = f.HashDic;
				fhd.InitFilterAxePos(c.m_KVValues);
				FilteredAnswers.FilterHash fh;

				// A filter is consulted only when the base right is true, so filters can remove a
				// right but never grant one. For example, ViewA allowed plus a valid ViewA filter
				// that lacks this item's key values leaves m_HasAViewRight false.
				if (queryViewRight && fhd.ContainsValid(FilteredAnswers.FilterHashType.ViewQ, out fh))
				{
					Object[] values = fh.GetFilterKeyValue(c);
					c.m_HasQViewRight = fh.Contains(values);
				}
				if (queryViewRightForModif && fhd.ContainsValid(FilteredAnswers.FilterHashType.ViewQForModif, out fh))
				{
					Object[] values = fh.GetFilterKeyValue(c);
					c.m_HasQViewForModifRight = fh.Contains(values);
				}
				if (queryCloseRight && fhd.ContainsValid(FilteredAnswers.FilterHashType.CloseQst, out fh))
				{
					Object[] values = fh.GetFilterKeyValue(c);
					c.m_HasCloseQstRight = fh.Contains(values);
				}
				if (answerViewRight && fhd.ContainsValid(FilteredAnswers.FilterHashType.ViewA, out fh))
				{
					Object[] values = fh.GetFilterKeyValue(c);
					c.m_HasAViewRight = fh.Contains(values);
				}
				if (answerViewRightForModif && fhd.ContainsValid(FilteredAnswers.FilterHashType.ViewAForModif, out fh))
				{
					Object[] values = fh.GetFilterKeyValue(c);
					c.m_HasAViewForModifRight = fh.Contains(values);
				}
			}			
			return ci;
		}
		/// <summary>
		/// Keeps the loaded items whose sorted validation axes equal KVvalues. The test calls
		/// KVvalues.Equals, so the caller's values must be in the form GetSortedValidation
		/// produces.
		/// </summary>
		public static List<ChatItem> GetEmailsForEntity(Session session, Soldebex.GT.Database.DB calDB, Soldebex.GT.Database.DB cliDB, long CId, AxesValues KVvalues)
		{
			long MId;
			DateTime DateArrete;

			GetCampaignInfos(calDB, CId, out MId, out DateArrete);
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Emails campaign infos: {0} {1}", MId, DateArrete.ToString());

			List<ChatItem> ci = GetEmails(session, calDB, cliDB, CId, MId, DateArrete);
			List<ChatItem> ret = new List<ChatItem>();

			foreach (ChatItem c in ci)
			{
				if (KVvalues.Equals(c.KVValues.GetSortedValidation())) {
					ret.Add(c);
				}
			}
			return ret;
		}

		/// <summary>
		/// Groups the loaded items by their sorted validation axes. Keys depend on AxesValues
		/// equality and hashing, and each list keeps load order.
		/// </summary>
		public static Dictionary<AxesValues, List<ChatItem>> GetEmailsDictionary(Session session, Soldebex.GT.Database.DB calDB, Soldebex.GT.Database.DB cliDB, long CId)
		{
			Dictionary<AxesValues, List<ChatItem>> ci = new Dictionary<AxesValues, List<ChatItem>>();

			long MId;
			DateTime DateArrete;

			GetCampaignInfos(calDB, CId, out MId, out DateArrete);

			List<ChatItem> li = GetEmails(session, calDB, cliDB, CId, MId, DateArrete);

			foreach (ChatItem c in li)
			{
				AxesValues kv = c.KVValues.GetSortedValidation();
				if (!ci.ContainsKey(kv))
					ci.Add(kv, new List<ChatItem>() { c });
				else
					ci[kv].Add(c);
			}

			return ci;
		}

	}
}
