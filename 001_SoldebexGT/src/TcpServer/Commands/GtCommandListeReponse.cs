/*
 * Returns one model's campaign answers and sent questionnaires at a closing date as XML for a
 * client grid. Execute parses the parameters, checks rights, confirms the campaign exists and
 * collects rows through FilteredAnswers over the two connections from GetBothConnection. It
 * commits before any processing, then sorts the rows by axis values and by descending dates.
 * GetEntities groups the sorted rows by their axis values into entities, each with an aggregated
 * status. ToXml writes column definitions, the requested page of lines and every entity, and the
 * response carries the total row count, the model name and that XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
	/// <summary>
	/// Summary description for GtCommandListeReponse.
	/// </summary>
	/// <remarks>
	/// Params:
	///	#0 (int64) Id		ModId
	///	#1 (date) DateStr	Date d'arrête
	/// #2 (int)  Refused   Flag: 0 if we need all entities, any other value for refused entities 
	/// #3 (int)  Offset
	/// #4 (int)  Count
	/// 
	/// Response:
	/// - Status: GtConst.Response_Status_OK or GtConst.Response_Status_Error
	/// - Data: <total count> tab <model name> tab <list of filtered answers>
	///
	/// <list of filtered answers> is an XML string containing Soldebex columns among usage columns.
	/// </remarks>
	internal class GtCommandListeReponse : GtCommand
	{
		class CmdParams
		{
			public Modele Model = null;
			public DateTime DateArrete;
			public bool Refused = false;
			public int Offset = 0;
			public int Count = 0;
		}

		/// <summary>
		/// Fixed columns that open every line. Position i here is the column's Idx, and ToXml
		/// writes each line's fixed values in exactly this order (22 names, 22 calls). Adding a
		/// name therefore needs a matching AddSoldebexColmunValue call at the same position.
		/// </summary>
		private string[] SoldebexCols = { "AId", "DateEnvoiQst", "DateEnvoi", "ValidationStatus", "ValidationComment", "ValidationTime", "Validator", "EMail", "QId",  "RefusStatus", "QstClosed",
										"HasValidationRight", "HasQViewRight", "HasAViewRight", "HasAcceptRefusedRight", "HasRelanceRight", "HasCloseQstRight", "EffAddr", "Comment", "Rep_Certif",
										"HasAViewRightForModif", "HasQViewRightForModif" };

		/// <summary>
		/// One entity is a group of rows sharing the same axis values, reduced to a global status,
		/// an answered flag and the rows kept for it by GetEntities.
		/// </summary>
		class EntiteInfo
		{
			public readonly AnswerValidationStatus Status;
			public readonly AxesValues Values;
			public readonly bool HasAnswer;
			public readonly List<FilteredAnswers.AnswerData> List;

			public EntiteInfo(AnswerValidationStatus AStatus, AxesValues AValues, bool AHasAnswer, List<FilteredAnswers.AnswerData> AList)
			{
				Status = AStatus;
				Values = AValues;
				HasAnswer = AHasAnswer;
				List = AList;
			}
			/// <summary>
			/// Writes the status as an integer and HasAnswers as 1 or 0, then the axis values in
			/// order without Idx attributes. Null and DBNull values become empty strings.
			/// </summary>
			public void SaveToXml(XmlWriter AWriter)
			{
				AWriter.WriteStartElement("Entity");
				AWriter.WriteAttributeString("ValidationStatus", ((int)Status).ToString());
				AWriter.WriteAttributeString("HasAnswers", (HasAnswer ? 1 : 0).ToString());

				AWriter.WriteStartElement("Axes");
				for (int i = 0; i < Values.Count; i++)
				{
					object olVal = Values[i].Value;
					string sVal = "";
					if (olVal != null && !Convert.IsDBNull(olVal))
						sVal = Convert.ToString(olVal, GTEnvironment.Instance.IOCultureInfo);
					AWriter.WriteStartElement("Value");
					AWriter.WriteString(sVal);
					AWriter.WriteFullEndElement();
				}
				AWriter.WriteFullEndElement();

				AWriter.WriteStartElement("List");
				foreach (FilteredAnswers.AnswerData aData in List)
				{
					// An AId of 0 marks a sent questionnaire with no answer, so it is identified
					// by its QId instead.
					if (aData.AId == 0)
						XmlUtils.WriteStringToXml(AWriter, "QId", aData.QId.ToString());
					else
						XmlUtils.WriteStringToXml(AWriter, "AId", aData.AId.ToString());
				}
				// WriteEndElement, unlike WriteFullEndElement, emits a self-closing List element
				// when the entity has no rows.
				AWriter.WriteEndElement();
				
				AWriter.WriteFullEndElement();
			}
		}

		/// <summary>
		/// Accepts 4 or 5 fields after the session is removed. With 5 fields, field 2 is the
		/// refused flag, so [id, date, 1, 0, 50] gives Refused true, Offset 0 and Count 50. With 4
		/// fields, [id, date, 10, 20] gives Refused false, Offset 10 and Count 20. Unlike the
		/// delete command, the date keeps its time part.
		/// </summary>
		private CmdParams ParseParams(DB ADB, string AParams)
		{
			CmdParams olRet = new CmdParams();
			string[] strs = RemoveSession(AParams).Split('\t');
			if (strs.Length != 4 && strs.Length != 5)
				return null;
			long lModId;
			if (!long.TryParse(strs[0], out lModId))
				return null;
			olRet.Model = new Modele();
			olRet.Model.FromDB(ADB, lModId, false, true);

			if (!DateTime.TryParse(strs[1], out olRet.DateArrete))
				return null;
			int pos = 2;
			if (strs.Length == 5)
			{
				int refused;
				if (!int.TryParse(strs[pos], out refused))
					return null;
				olRet.Refused = refused != 0;
				pos++;
			}
			else
				olRet.Refused = false;
			if (!int.TryParse(strs[pos], out olRet.Offset))
				return null;
			if (!int.TryParse(strs[pos+1], out olRet.Count))
				return null;
			return olRet;
		}

		/// <summary>
		/// Each FilteredAnswers filter type is registered with the session right bit it is tied to,
		/// and the value filter uses this command's own bit.
		/// </summary>
		private List<FilteredAnswers.AnswerData> GetFullData(DB ACalDB, DB ACliDB, CmdParams AParams)
		{
			FilteredAnswers fa = new FilteredAnswers(Session, ACalDB, ACliDB, AParams.Model);
			fa.AddFilterHash(FilteredAnswers.FilterHashType.Values, GetCommandBit());
			fa.AddFilterHash(FilteredAnswers.FilterHashType.Validation, (int)Session.SessionRights.AnswerVALID);
			fa.AddFilterHash(FilteredAnswers.FilterHashType.ViewQ, (int)Session.SessionRights.AnswerQST_DETAIL);
			fa.AddFilterHash(FilteredAnswers.FilterHashType.ViewA, (int)Session.SessionRights.AnswerVIEW);
			fa.AddFilterHash(FilteredAnswers.FilterHashType.AcceptRefused, (int)Session.SessionRights.AnswerREFUSED);
			fa.AddFilterHash(FilteredAnswers.FilterHashType.Relance, (int)Session.SessionRights.AnswerRelance);
			fa.AddFilterHash(FilteredAnswers.FilterHashType.CloseQst, (int)Session.SessionRights.AnswerClose);
			fa.AddFilterHash(FilteredAnswers.FilterHashType.ViewAForModif, (int)Session.SessionRights.AnswerVIEWforModif);
			fa.AddFilterHash(FilteredAnswers.FilterHashType.ViewQForModif, (int)Session.SessionRights.AnswerQST_DETAILforModif);

			List<FilteredAnswers.AnswerData> olNotRefList = null;
			// Sent questionnaires are fetched only when all entities are requested. They are
			// appended after the answer rows, and the mixed order is fixed by the sort in Execute.
			if (!AParams.Refused)
			{
				olNotRefList = fa.GetQstSentDatas(AParams.DateArrete);
			}
			// quand Refused = true il ne faut pas récupérer les questionnaires envoyés
			List<FilteredAnswers.AnswerData> olList = fa.GetAnswerDatas(AParams.DateArrete, AParams.Refused, true, false);
			if (olNotRefList != null)
				olList.AddRange(olNotRefList);
			return olList;
		}
		/// <summary>
		/// Groups rows by axis values with ToValItemsDictionary and uses the QId dictionary to find
		/// the sent-questionnaire row of an answered questionnaire. Each group keeps every row with
		/// AId above 0 and at most one AId 0 row per QId. It throws when a QId is missing from the
		/// dictionary or when the dictionary holds rows under the wrong QId.
		/// </summary>
		private List<EntiteInfo> GetEntities(List<FilteredAnswers.AnswerData> ADatas)
		{
			Dictionary<object[], List<FilteredAnswers.AnswerData>> olIdDict = FilteredAnswers.ToValItemsDictionary(ADatas);
			Dictionary<long, List<FilteredAnswers.AnswerData>> olQIdDict = FilteredAnswers.ToQIdDictionary(ADatas);
			List<EntiteInfo> olRet = new List<EntiteInfo>();
			foreach (KeyValuePair<object[], List<FilteredAnswers.AnswerData>> olEntity in olIdDict)
			{
				if (olEntity.Value != null && olEntity.Value.Count > 0)
				{
					FilteredAnswers.AnswerData adata = olEntity.Value.First();
					List<FilteredAnswers.AnswerData> olAnsList = new List<FilteredAnswers.AnswerData>();
					HashSet<long> qidSet = new HashSet<long>();
					foreach (FilteredAnswers.AnswerData aData in olEntity.Value)
					{
						if (aData.AId > 0)
							olAnsList.Add(aData);
						// Trace: a group [AId 5/QId 7, AId 6/QId 7], with QId 7 mapping to [AId 5,
						// AId 0]. AId 5 is added, then QId 7 is not yet in qidSet, so the AId 0
						// row is fetched and recorded. AId 6 is added and skips the lookup, giving
						// [A5, Q7, A6].
						if (aData.AId == 0)
						{
							//dans le cas d'un envoi direct, on a besoin d'un qst envoyé pour avoir le statut
							//la liste contient toujours le aid
							if (!qidSet.Contains(aData.QId))
							{
								olAnsList.Add(aData);
								qidSet.Add(aData.QId);
							}
						}
						else if (aData.AId > 0 && !qidSet.Contains(aData.QId))
						{
							if (!olQIdDict.TryGetValue(aData.QId, out List<FilteredAnswers.AnswerData> qdataList))
								throw new EGtCalDataNotFound("Cannot find QId = {0}", new object[] { aData.QId });
							foreach (FilteredAnswers.AnswerData qdata in qdataList)
							{
								if (qdata.QId != aData.QId)
									throw new EGtException("Internal dictionary error: qdata.QId != data.QId");
								// If no AId 0 row exists for this QId, nothing is added and qidSet
								// stays unchanged, so the lookup repeats for the next answer with
								// the same QId.
								if (qdata.AId == 0)
								{
									olAnsList.Add(qdata);
									qidSet.Add(aData.QId);
									break;
								}
							}
						}
					}

					// Status and HasAnswers are computed over the assembled list. The axis values
					// come from the group's first row through GetSortedValidation, a different
					// projection from the line columns, which use
					// GetSortedValidationAndVisualization.
					EntiteInfo ei = new EntiteInfo(FilteredAnswers.GetGlobalStatus(olAnsList), adata.KVValues.GetSortedValidation(), FilteredAnswers.HasAnswers(olAnsList), olAnsList);
					olRet.Add(ei);
				}
			}
			return olRet;
		}
		/// <summary>
		/// MinValue and MaxValue stand for "no date" and are sent as empty strings.
		/// </summary>
		private string DateToString(DateTime Date)
		{
			if (Date != DateTime.MinValue && Date != DateTime.MaxValue)
				return ConvertUtils.AsZuluStr(Date);
			else
				return "";
		}
		private void AddSoldebexColmunValue(XmlWriter AWriter, string AValue, ref int ACalCol)
		{
			AWriter.WriteStartElement("Value");
			// Post-increment, so successive calls for one line number the values 0, 1, 2 and so
			// on.
			AWriter.WriteAttributeString("Idx", ACalCol++.ToString());
			AWriter.WriteString(AValue);
			AWriter.WriteFullEndElement();
		}
		private void AddSoldebexColmunValue(XmlWriter AWriter, bool AValue, ref int ACalCol)
		{
			AddSoldebexColmunValue(AWriter, AValue ? "1" : "0", ref ACalCol);
		}
		/// <summary>
		/// Orders rows by the string form of each axis value in turn, then by newest QDateSent,
		/// then by newest DateSent. It indexes a2 with a1's axis count, so every row must share the
		/// same axis layout.
		/// </summary>
		private static Comparison<FilteredAnswers.AnswerData> sSortDatasComparison = new Comparison<FilteredAnswers.AnswerData>((a1, a2) =>
		{
			for (int i = 0; i < a1.KVValues.Count; i++)
			{
				int iRet = String.Compare(a1.KVValues[i].ValueToString(), a2.KVValues[i].ValueToString());
				if (iRet != 0)
					return iRet;
			}
			int iRet2 = - DateTime.Compare(a1.QDateSent, a2.QDateSent);
			if (iRet2 != 0)
				return iRet2;
			return - DateTime.Compare(a1.DateSent, a2.DateSent);
		});

		private string ToXml(CmdParams AParams, List<FilteredAnswers.AnswerData> AList, List<EntiteInfo> AEntities)
		{
			string sRet;
			using (XmlWriter writer = XmlUtils.GetNewWriter(out MemoryStream stream, false))
			{
				writer.WriteStartElement("root");
				// The Columns and Lines sections are written only when there are rows.
				// Personalized column definitions come from the first row, so all rows must match
				// its axis layout.
				if (AList.Count > 0)
				{
					#region Columns
					writer.WriteStartElement("Columns");
					for (int i = 0; i < SoldebexCols.Length; i++)
					{
						string colName = SoldebexCols[i];
						writer.WriteStartElement("Column");
						writer.WriteAttributeString("Name", colName);
						writer.WriteAttributeString("Idx", i.ToString());
						writer.WriteAttributeString("Soldebex", "1");
						writer.WriteFullEndElement();
					}
					AxesValues sortedValues = AList[0].KVValues.GetSortedValidationAndVisualization();
					for (int i = 0; i < sortedValues.Count; i++)
					{
						string sColName = sortedValues[i].ColName;
						writer.WriteStartElement("Column");
						writer.WriteAttributeString("Name", sColName);
						// Personalized columns are numbered after the fixed ones, so with 22 fixed
						// names the first personalized column has Idx 22.
						writer.WriteAttributeString("Idx", (i + SoldebexCols.Length).ToString());
						writer.WriteAttributeString("Soldebex", "0");
						writer.WriteAttributeString("U", ((int)sortedValues[i].ColUsage).ToString());
						if (sortedValues[i].ColType != null)
							writer.WriteAttributeString("T", sortedValues[i].ColType.ToString());
						writer.WriteFullEndElement();
					}
					writer.WriteFullEndElement();
					#endregion
					#region Lines
					int iStart = AParams.Offset;
					int iEnd = AParams.Offset == 0 && AParams.Count==0? AList.Count : AParams.Offset + AParams.Count;
					writer.WriteStartElement("Lines");
					for (int i = iStart; i < iEnd && i < AList.Count; i++)
					{
						writer.WriteStartElement("L");
						FilteredAnswers.AnswerData aData = AList[i];
						int iCalCol = 0;
						// The order of these values must match the SoldebexCols names.
						AddSoldebexColmunValue(writer, aData.AId > 0 ? aData.AId.ToString() : "", ref iCalCol); 
						AddSoldebexColmunValue(writer, DateToString(aData.QDateSent), ref iCalCol);
						AddSoldebexColmunValue(writer, DateToString(aData.DateSent), ref iCalCol);
						AddSoldebexColmunValue(writer, aData.AId > 0 ? ((int)aData.ValidationStatus).ToString() : "", ref iCalCol);
						AddSoldebexColmunValue(writer, aData.ValidationComment, ref iCalCol);
						AddSoldebexColmunValue(writer, DateToString(aData.ValidationTime), ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Validator, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.SentAddress, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.QId.ToString(), ref iCalCol);
						AddSoldebexColmunValue(writer, aData.RefusStatus.ToString(), ref iCalCol);
						AddSoldebexColmunValue(writer, aData.QstClosed, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Rights.HasValidationRight, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Rights.HasQViewRight, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Rights.HasAViewRight, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Rights.HasAcceptRefusedRight, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Rights.HasRelanceRight, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Rights.HasCloseQstRight, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.EffectiveAddress, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Comment, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Certificate==null? "" : Convert.ToBase64String(aData.Certificate), ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Rights.HasAViewForModifRight, ref iCalCol);
						AddSoldebexColmunValue(writer, aData.Rights.HasQViewForModifRight, ref iCalCol);

						//add unique personalized values
						AxesValues lineValues = aData.KVValues.GetSortedValidationAndVisualization();
						// Loops over the first row's column count but reads this row's values,
						// relying on the shared layout.
						for (int j=0; j<sortedValues.Count; j++)
						{
							object olVal = lineValues[j].Value;
							string sVal = "";
							if (olVal != null && !Convert.IsDBNull(olVal))
								sVal = Convert.ToString(olVal, GTEnvironment.Instance.IOCultureInfo);
							writer.WriteStartElement("Value");
							writer.WriteAttributeString("Idx", (j + SoldebexCols.Length).ToString());
							writer.WriteString(sVal);
							writer.WriteFullEndElement();
						}
						writer.WriteFullEndElement();
					}
					writer.WriteFullEndElement();
					#endregion
				}
				#region Entities
				// Entities are not paged: all of them are written whatever the offset and count.
				if (AEntities.Count > 0)
				{
					writer.WriteStartElement("Entities");
					foreach (EntiteInfo ei in AEntities)
					{
						ei.SaveToXml(writer);
					}
					writer.WriteFullEndElement();
				}
				#endregion
				writer.WriteFullEndElement();
				// Closing flushes the writer so the stream holds the complete document before it
				// is read.
				writer.Close();

				sRet = StringUtils.StreamToString(stream);
			}
			return sRet;
		}

		/// <summary>
		/// Checked by CheckRights in Execute, and also used as the value filter bit in GetFullData.
		/// </summary>
		public override int GetCommandBit()
		{
			return 4;
		}
		public override string Execute(string AParams)
		{
			DB olCalDB, olCliDB;
			GetBothConnection(out olCalDB, out olCliDB);
			string sRet;
			try
			{
				// Both transactions cover only the parameter parsing, checks and data retrieval;
				// they are committed before sorting and XML building.
				olCalDB.BeginTransaction();
				olCliDB.BeginTransaction();

				CmdParams olParams = ParseParams(olCalDB, AParams);
				if (olParams == null)
					throw new EGtInvalidParams();

				CheckRights(olParams.Model.Id, GetCommandBit());

				Campaign.CheckCampaignExists(olCalDB, olParams.Model.Id, olParams.DateArrete);
				List<FilteredAnswers.AnswerData> olList = null;
				{
					olList = GetFullData(olCalDB, olCliDB, olParams);
				}
				olCalDB.CommitTransaction();
				olCliDB.CommitTransaction();

				// Sorting must precede GetEntities and ToXml, because paging and line order follow
				// this order.
				olList.Sort(sSortDatasComparison);
				List<EntiteInfo> olEntities = GetEntities(olList);
				string sData = ToXml(olParams, olList, olEntities);

				// The count is the full row total before paging, so a client can work out how many
				// pages remain.
				sRet = GtCommand.BuildResponse("OK", new string[] { olList.Count.ToString(), olParams.Model.Name, sData });
			}
			finally
			{
				DisconnectBoth(olCalDB, olCliDB);
			}
			return sRet;
		}
	}
}
