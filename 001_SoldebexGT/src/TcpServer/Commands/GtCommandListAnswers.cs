/*
 * Answers a list-answers request for one model. It parses the tab-separated parameters, loads the
 * model, checks the caller's rights and that the campaign exists, and then reads answer rows and
 * sent-question rows inside transactions on two connections. After the commit, the rows are sorted
 * by axis values and then by newest dates first. They are grouped into entities, which are
 * filtered by the caller's privilege, model rights or email. Everything is written into one XML
 * document with a column header, a paged Lines block and an Entities block. The reply carries that
 * XML with the row count and model name, and both connections are released in the finally block.
 */
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandListAnswers : GtCommand
    {
        /// <summary>
        /// Request values filled by ParseParams; Offset and Count choose the window of rows that
        /// ToXml writes into Lines.
        /// </summary>
        protected class CmdParams
        {
            public Modele Model;
            public DateTime DateArrete;
            public bool Refused;
            public int Offset, Count;
        }

        /// <summary>
        /// One group of rows built by GetEntities: its aggregated validation status, its sorted
        /// validation axis values and the rows kept for it. Emails is set after construction,
        /// always to a list, so SaveToXml can iterate it.
        /// </summary>
        protected class EntiteInfo
        {
            public readonly AnswerValidationStatus Status;
            public readonly AxesValues Values;
            public readonly bool HasAnswer;
            public readonly List<FilteredAnswers.AnswerData> List;
            public List<ChatItem> Emails;

            public EntiteInfo(AnswerValidationStatus AStatus, AxesValues AValues, bool AHasAnswer, List<FilteredAnswers.AnswerData> AList)
            {
                Status = AStatus;
                Values = AValues;
                HasAnswer = AHasAnswer;
                List = AList;
            }

            /// <summary>
            /// Writes one Entity element: status as an integer, HasAnswers as 1 or 0, one Value per
            /// axis in Values order, then the List of row ids, then an Item for each chat entry in
            /// Emails.
            /// </summary>
            public void SaveToXml(XmlWriter AWriter)
            {
                AWriter.WriteStartElement("Entity");
                // Write 1 value by axe
                AWriter.WriteAttributeString("ValidationStatus", ((int)Status).ToString());
                AWriter.WriteAttributeString("HasAnswers", HasAnswer ? "1" : "0");
                AWriter.WriteStartElement("Axes");
                int colCount = Values.Count;
                for (int i = 0; i < colCount; i++)
                {
                    var Value = Values[i].Value;
                    string sValue = "";
                    // Both null and DBNull become an empty string; other values are formatted with
                    // IOCultureInfo so that numbers and dates have one fixed format, whatever the
                    // thread culture.
                    if ((Value != null) && (!Convert.IsDBNull(Value)))
                        sValue = Convert.ToString(Value, GTEnvironment.Instance.IOCultureInfo);
                    AWriter.WriteStartElement("Value");
                    AWriter.WriteString(sValue);
                    AWriter.WriteFullEndElement();
                }
                AWriter.WriteFullEndElement();
                // Write list
                AWriter.WriteStartElement("List");
                foreach (var item in List)
                {
                    // A row with AId 0 is a sent question with no answer, so its QId identifies
                    // it; answered rows are identified by their AId.
                    if (item.AId == 0)
                        XmlUtils.WriteStringToXml(AWriter, "QId", item.QId.ToString());
                    else
                        XmlUtils.WriteStringToXml(AWriter, "AId", item.AId.ToString());
                }
                AWriter.WriteEndElement();
                // Write emails
                AWriter.WriteStartElement("Emails");
                foreach (var item in Emails)
                {
                    AWriter.WriteStartElement("Item");
                    item.ToXml(AWriter);
                    AWriter.WriteEndElement();
                }
                AWriter.WriteEndElement();
                AWriter.WriteFullEndElement();
            }
        }

        /// <summary>
        /// The position in this array is the Idx sent to the client. The order of the
        /// AddSoldebexColmunValue calls in ToXml must follow it exactly, and axis columns start at
        /// SoldebexCols.Length (27).
        /// </summary>
        string[] SoldebexCols = new string[]
        {
            "AId",                              /* 0 */ 
            "DateEnvoiQst",                     /* 1 */ 
            "DateEnvoi",                        /* 2 */ 
            "ValidationStatus",                 /* 3 */ 
            "ValidationComment",                /* 4 */ 
            "ValidationTime",                   /* 5 */ 
            "Validator",                        /* 6 */ 
            "EMail",                            /* 7 */ 
            "QId",                              /* 8 */ 
            "RefusStatus",                      /* 9 */ 
            "QstClosed",                        /* 10 */
            "HasValidationRight",               /* 11 */
            "HasQViewRight",                    /* 12 */
            "HasAViewRight",                    /* 13 */
            "HasAcceptRefusedRight",            /* 14 */
            "HasRelanceRight",                  /* 15 */
            "HasCloseQstRight",                 /* 16 */
            "EffAddr",                          /* 17 */
            "Comment",                          /* 18 */
            "Rep_Certif",                       /* 19 */
            "HasAViewRightForModif",            /* 20 */
            "HasQViewRightForModif",            /* 21 */
            "Integrated",                       /* 22 */
            "FileName",                         /* 23 */
            "UserFromLogin",                    /* 24 */
            "UserFromPhoto",                    /* 25 */
            "ValidatorPhoto",                   /* 26 */
        };

        /// <summary>
        /// Expects, after RemoveSession, 4 or 5 tab-separated fields: model id, cut-off date, an
        /// optional integer flag, offset and count. With 4 fields the offset and count are at
        /// indexes 2 and 3; with 5 the flag takes index 2 and shifts them to 3 and 4. Any wrong
        /// field count or unparsable field returns null, which Execute turns into EGtInvalidParams.
        /// </summary>
        protected CmdParams ParseParams(DB ADB, string AParams)
        {
            var cmdParams = new CmdParams();
            string[] lineParams = RemoveSession(AParams).Split('\t');
            if ((lineParams.Length != 4) &&
                (lineParams.Length != 5))
                return null;
            long modelId;
            if (!long.TryParse(lineParams[0], out modelId))
                return null;
            cmdParams.Model = new Modele();
            // The model is read from the database as soon as its id parses, before the remaining
            // fields are validated.
            cmdParams.Model.FromDB(ADB, modelId, false, true, false); // Par compatibilité, on ajoute une jointure vers la campagne
            if (!DateTime.TryParse(lineParams[1], out cmdParams.DateArrete))
                return null;
            int idx = 2;
            // idx tracks where offset and count start, so the same two parses below serve both
            // layouts.
            if (lineParams.Length == 5)
            {
                int iRefused;
                if (!int.TryParse(lineParams[idx], out iRefused))
                    return null;
                cmdParams.Refused = (iRefused == 0);
                idx++;
            }
            else
                cmdParams.Refused = false;

            if (!int.TryParse(lineParams[idx], out cmdParams.Offset))
                return null;
            if (!int.TryParse(lineParams[idx + 1], out cmdParams.Count))
                return null;

            return cmdParams;
        }

        /// <summary>
        /// Registers one filter hash per right bit, so that each returned row carries the Rights
        /// flags that ToXml writes as columns 11 to 16, 20 and 21; the Values filter uses this
        /// command's own bit. Answer rows come first in the list, and sent-question rows are
        /// appended after them; if GetQstSentDatas returns null, only answers are returned.
        /// </summary>
        protected List<FilteredAnswers.AnswerData> GetFullData(DB ACalDB, DB ACliDB, CmdParams AParams)
        {
            var answers = new FilteredAnswers(Session, ACalDB, ACliDB, AParams.Model);
            answers.AddFilterHash(FilteredAnswers.FilterHashType.Values, GetCommandBit());
            answers.AddFilterHash(FilteredAnswers.FilterHashType.Validation, GtCommandConsts.BIT_VALIDATION);
            answers.AddFilterHash(FilteredAnswers.FilterHashType.ViewQ, GtCommandConsts.BIT_VIEW_QSTENVOYE);
            answers.AddFilterHash(FilteredAnswers.FilterHashType.ViewA, GtCommandConsts.BIT_VIEW_ANSWER);
            answers.AddFilterHash(FilteredAnswers.FilterHashType.AcceptRefused, GtCommandConsts.BIT_ACCEPT_REFUSED);
            answers.AddFilterHash(FilteredAnswers.FilterHashType.Relance, GtCommandConsts.BIT_EXECUTE_ACTION_RELANCE);
            answers.AddFilterHash(FilteredAnswers.FilterHashType.CloseQst, GtCommandConsts.BIT_CLOSE_QST);
            answers.AddFilterHash(FilteredAnswers.FilterHashType.ViewAForModif, GtCommandConsts.BIT_VIEW_ANSWER_FOR_MODIF);
            answers.AddFilterHash(FilteredAnswers.FilterHashType.ViewQForModif, GtCommandConsts.BIT_VIEW_QSTENVOYE_FOR_MODIF);
            var datas = answers.GetQstSentDatas(AParams.DateArrete);
            var answerDatas = answers.GetAnswerDatas(AParams.DateArrete, FilteredAnswers.FilterStatus.All, true, false, true, true);
            if (datas != null)
                answerDatas.AddRange(datas);
            return answerDatas;
        }

        /// <summary>
        /// Builds one EntiteInfo per non-empty group from ToValItemsDictionary. An empty input
        /// returns early, before the email lookup that reads ADatas[0].CSntId. The email dictionary
        /// is fetched once, for the first row's CSntId, and shared by all groups.
        /// </summary>
        protected List<EntiteInfo> GetEntities(DB calDB, DB cliDB, List<FilteredAnswers.AnswerData> ADatas, bool getEmails)
        {
            if (ADatas.Count == 0)
                return new List<EntiteInfo>();
            var datas = FilteredAnswers.ToValItemsDictionary(ADatas);
            var qDatas = FilteredAnswers.ToQIdDictionary(ADatas);
            List<EntiteInfo> list = new List<EntiteInfo>();
            // Not very efficient, but it should be enough for typical cases
            var es = ChatItem.GetEmailsDictionary(Session, calDB, cliDB, ADatas[0].CSntId);
            foreach (var keyValue in datas)
            {
                if ((keyValue.Value == null) || (keyValue.Value.Count == 0))
                    continue;

                var knownData = keyValue.Value.First();
                // Get status
                List<FilteredAnswers.AnswerData> glist = new List<FilteredAnswers.AnswerData>();
                HashSet<long> qids = new HashSet<long>();
                // Keeps every answered row and at most one question row per QId. An answered
                // question with no question row yet gets one from qDatas. Example: a group with A1
                // and A2, both for QId 5 and with no question row, gives glist A1, Q5, A2, because
                // A2 finds 5 already in qids.
                foreach (var itm in keyValue.Value)
                {
                    if (itm.AId > 0)
                        glist.Add(itm);
                    if (itm.AId == 0)
                    {
                        if (!qids.Contains(itm.QId))
                        {
                            glist.Add(itm);
                            qids.Add(itm.QId);
                        }
                    }
                    else if (itm.AId > 0 && !qids.Contains(itm.QId))
                    {
                        // Retrieve question.
                        List<FilteredAnswers.AnswerData> qlist;
                        // The answer's question must be present somewhere in the full data;
                        // otherwise the whole command fails with EGtCalDataNotFound.
                        if (!qDatas.TryGetValue(itm.QId, out qlist))
                            throw new EGtCalDataNotFound("Cannot find QId = {0}", itm.QId);
                        foreach (var qdata in qlist)
                        {
                            // Guards the dictionary contract: every entry under a QId key must
                            // carry that QId.
                            if (qdata.QId != itm.QId)
                                throw new EGtException("Internal dictionary error: qdata.QId != data.QId");
                            if (qdata.AId == 0)
                            {
                                glist.Add(qdata);
                                qids.Add(itm.QId);
                                break;
                            }
                        }
                    }
                }
                var entity = new EntiteInfo(FilteredAnswers.GetGlobalStatus(glist),
                                            knownData.KVValues.GetSortedValidation(),
                                            FilteredAnswers.HasAnswers(glist),
                                            glist);
                // Emails are matched by the sorted validation values; entities with no match, or
                // any call with getEmails false, get an empty list.
                if (getEmails && es.ContainsKey(knownData.KVValues.GetSortedValidation()))
                    entity.Emails = es[knownData.KVValues.GetSortedValidation()];
                else entity.Emails = new List<ChatItem>();
                list.Add(entity);
            }
            return list;
        }

        /// <summary>
        /// MinValue and MaxValue both mean that no date is set, so they are sent as empty strings;
        /// any other date is sent as a Zulu string.
        /// </summary>
        private string DateToString(DateTime Date)
        {
            if ((Date == DateTime.MinValue) ||
                (Date == DateTime.MaxValue))
                return "";
            return ConvertUtils.AsZuluStr(Date);
        }

        /// <summary>
        /// Writes one Value tagged with the current index and then increments the caller's counter
        /// by ref, so successive calls number the fixed columns 0, 1, 2 and onward, in the order of
        /// SoldebexCols.
        /// </summary>
        private void AddSoldebexColmunValue(XmlWriter AWriter, string AValue, ref int ACalCol)
        {
            AWriter.WriteStartElement("Value");
            AWriter.WriteAttributeString("Idx", (ACalCol++).ToString());
            AWriter.WriteString(AValue);
            AWriter.WriteFullEndElement();
        }

        private void AddSoldebexColmunValue(XmlWriter AWriter, bool AValue, ref int ACalCol)
        {
            AddSoldebexColmunValue(AWriter, AValue ? "1" : "0", ref ACalCol);
        }

        /// <summary>
        /// Header and Lines are written only when AList has rows. Fixed columns are marked Soldebex
        /// 1. Axis columns are marked Soldebex 0 and carry U for usage and T for type when known.
        /// Everything goes to a memory stream, which is returned as a string.
        /// </summary>
        protected string ToXml(CmdParams AParams, List<FilteredAnswers.AnswerData> AList, List<EntiteInfo> AEntities)
        {
            MemoryStream mtmpStream;
            using (var writer = XmlUtils.GetNewWriter(out mtmpStream, false))
            {
                writer.WriteStartElement("root");
                if (AList.Count > 0)
                {
                    writer.WriteStartElement("Columns");
                    for (int i = 0; i < SoldebexCols.Length; i++)
                    {
                        string Col = SoldebexCols[i];
                        writer.WriteStartElement("Column");
                        writer.WriteAttributeString("Name", Col);
                        writer.WriteAttributeString("Idx", i.ToString());
                        writer.WriteAttributeString("Soldebex", "1");
                        writer.WriteFullEndElement();
                    }
                    // Write values columns
                    var axes = AList[0].KVValues.GetSortedValidationAndVisualization();
                    for (int i = 0; i < axes.Count; i++)
                    {
                        var col = axes[i].ColName;
                        writer.WriteStartElement("Column");
                        writer.WriteAttributeString("Name", col);
                        writer.WriteAttributeString("Idx", (i + SoldebexCols.Length).ToString());
                        writer.WriteAttributeString("Soldebex", "0");
                        writer.WriteAttributeString("U", ((int)axes[i].ColUsage).ToString());
                        if (axes[i].ColType != null)
                            writer.WriteAttributeString("T", axes[i].ColType.ToString());
                        writer.WriteFullEndElement();
                    }
                    writer.WriteFullEndElement();

                    // Write values
                    int iFirst = AParams.Offset;
                    // Offset 0 with Count 0 means all rows; otherwise rows from Offset up to
                    // Offset plus Count are written, clipped to the list size. Example: Offset 20,
                    // Count 10 and 25 rows write rows 20 to 24.
                    int iLast = ((AParams.Offset == 0) && (AParams.Count == 0)) ? AList.Count : (AParams.Offset + AParams.Count);
                    writer.WriteStartElement("Lines");
                    for (int i = iFirst; i < iLast && i < AList.Count; i++)
                    {
                        writer.WriteStartElement("L");

                        var aData = AList[i];
                        // id follows the SoldebexCols order; after the 25 calls below it is 25,
                        // and the two photo values take 25 and 26.
                        int id = 0;
                        AddSoldebexColmunValue(writer, aData.AId > 0 ? aData.AId.ToString() : "", ref id);
                        AddSoldebexColmunValue(writer, DateToString(aData.QDateSent), ref id);
                        AddSoldebexColmunValue(writer, DateToString(aData.DateSent), ref id);
                        AddSoldebexColmunValue(writer, aData.AId > 0 ? ((int)(aData.ValidationStatus)).ToString() : "", ref id);
                        AddSoldebexColmunValue(writer, aData.ValidationComment, ref id);
                        AddSoldebexColmunValue(writer, DateToString(aData.ValidationTime), ref id);
                        AddSoldebexColmunValue(writer, aData.Validator, ref id);
                        AddSoldebexColmunValue(writer, aData.SentAddress, ref id);
                        AddSoldebexColmunValue(writer, aData.QId.ToString(), ref id);
                        AddSoldebexColmunValue(writer, aData.RefusStatus.ToString(), ref id);
                        AddSoldebexColmunValue(writer, aData.QstClosed, ref id);
                        AddSoldebexColmunValue(writer, aData.Rights.HasValidationRight, ref id);
                        AddSoldebexColmunValue(writer, aData.Rights.HasQViewRight, ref id);
                        AddSoldebexColmunValue(writer, aData.Rights.HasAViewRight, ref id);
                        AddSoldebexColmunValue(writer, aData.Rights.HasAcceptRefusedRight, ref id);
                        AddSoldebexColmunValue(writer, aData.Rights.HasRelanceRight, ref id);
                        AddSoldebexColmunValue(writer, aData.Rights.HasCloseQstRight, ref id);
                        AddSoldebexColmunValue(writer, aData.EffectiveAddress, ref id);
                        AddSoldebexColmunValue(writer, aData.Comment, ref id);
                        // A certificate is sent as Base64, and a null certificate as an empty
                        // string.
                        AddSoldebexColmunValue(writer, aData.Certificate == null ? "" : Convert.ToBase64String(aData.Certificate), ref id);
                        AddSoldebexColmunValue(writer, aData.Rights.HasAViewForModifRight, ref id);
                        AddSoldebexColmunValue(writer, aData.Rights.HasQViewForModifRight, ref id);
                        AddSoldebexColmunValue(writer, DateToString(aData.IntegrationTime), ref id);
                        AddSoldebexColmunValue(writer, aData.FileName, ref id);
                        AddSoldebexColmunValue(writer, aData.UserFromLogin, ref id);
                        // Photo is special
                        writer.WriteStartElement("Value");
                        writer.WriteAttributeString("Idx", (id++).ToString());
                        // Photos are Base64 inside CDATA; a null photo leaves an empty Value
                        // element that still has its index.
                        if (aData.UserFromPhoto != null)
                            writer.WriteCData(Convert.ToBase64String(aData.UserFromPhoto));
                        writer.WriteFullEndElement();

                        writer.WriteStartElement("Value");
                        writer.WriteAttributeString("Idx", (id++).ToString());
                        if (aData.ValidatorPhoto != null)
                            writer.WriteCData(Convert.ToBase64String(aData.ValidatorPhoto));
                        writer.WriteFullEndElement();

                        var lineAxes = aData.KVValues.GetSortedValidationAndVisualization();
                        for (int j = 0; j < axes.Count; j++)
                        {
                            var val = lineAxes[j].Value;
                            string sValue = "";
                            if ((val != null) && (!Convert.IsDBNull(val)))
                                sValue = Convert.ToString(val, GTEnvironment.Instance.IOCultureInfo);
                            writer.WriteStartElement("Value");
                            // Axis indexes continue after the fixed columns, matching the Idx
                            // values in the header, so the client can join values to columns.
                            writer.WriteAttributeString("Idx", (j + SoldebexCols.Length).ToString());
                            writer.WriteString(sValue);
                            writer.WriteFullEndElement();
                        }
                        writer.WriteFullEndElement();
                    }
                    writer.WriteFullEndElement();
                }
                // When AList is empty, GetEntities also returned an empty list, so the root
                // element is then written empty.
                if (AEntities.Count > 0)
                {
                    writer.WriteStartElement("Entities");
                    foreach (var entity in AEntities)
                        entity.SaveToXml(writer);
                    writer.WriteFullEndElement();
                }
                writer.WriteFullEndElement();
                // The writer is closed before the stream is read, so all buffered output is in
                // mtmpStream.
                writer.Close();
                return StringUtils.StreamToString(mtmpStream);
            }
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_LIST_REPONSES;
        }

        /// <summary>
        /// Both connections open transactions that cover parameter parsing, the rights check, the
        /// campaign check and the data read. They are committed before sorting, and GetEntities and
        /// EmailIsInEntity still use the connections after the commit. DisconnectBoth runs on
        /// success and on every exception.
        /// </summary>
        public override string Execute(string AParams)
        {
            DB calDB, cliDB;
            GetBothConnection(out calDB, out cliDB);
            try
            {
                calDB.BeginTransaction();
                cliDB.BeginTransaction();
                var cmdParams = ParseParams(calDB, AParams);
                if (cmdParams == null)
                    throw new EGtInvalidParams();
                // Rights are checked for the model id and this command's bit before any answer
                // data is read.
                CheckRights(cmdParams.Model.Id, GetCommandBit());

                // Check compaign exists
                Campaign.CheckCampaignExists(calDB, cmdParams.Model.Id, cmdParams.DateArrete, false);

                List<FilteredAnswers.AnswerData> aList = GetFullData(calDB, cliDB, cmdParams);
                calDB.CommitTransaction();
                cliDB.CommitTransaction();

                // Sort using axes
                aList.Sort(new Comparison<FilteredAnswers.AnswerData>((a1, a2) =>
                {
                    // Axis values are compared in order as strings, using a1's axis count. Ties
                    // are then broken by QDateSent and then DateSent, newest first, because each
                    // date comparison is negated. Example: for equal axes, a row whose question
                    // was sent later sorts earlier.
                    for (int i = 0; i < a1.KVValues.Count; i++)
                    {
                        int result = string.Compare(a1.KVValues[i].ValueToString(), a2.KVValues[i].ValueToString());
                        if (result != 0)
                            return result;
                    }
                    int res2 = -DateTime.Compare(a1.QDateSent, a2.QDateSent);
                    if (res2 != 0)
                        return res2;
                    return -DateTime.Compare(a1.DateSent, a2.DateSent);
                }));

                // Respect rights:
                // - admin sees everything
                // - User with both rights see everything
                // - Otherwise: take active directory group into account. If email belongs to entitie, see entitie
                var entitiesList = new List<EntiteInfo>();
                var entities = GetEntities(calDB, cliDB, aList, true);
                // Admins get every entity, and so does a user whose rights for this model include
                // the validation or view-answer bit. Other users get only the entities where their
                // email belongs to the entity found through the first row's QId.
                if (Session.User.Privilege >= UserPrivilege.ADMIN)
                {
                    entitiesList = entities;
                }
                else
                {
                    bool seeAll = false;
                    Rights entityRights;
                    if (Session.User.ModeleTotalRights.TryGetValue(cmdParams.Model.Id, out entityRights))
                    {
                        if (entityRights[GtCommandConsts.BIT_VALIDATION] || entityRights[GtCommandConsts.BIT_VIEW_ANSWER])
                            seeAll = true;
                    }
                    if (seeAll)
                        entitiesList = entities;
                    else
                    {
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "EmailIsInEntity {0}", Session.User.EMail);
                        foreach (var entity in entities)
                        {
                            if (User.EmailIsInEntity(calDB, entity.List[0].QId, Session.User.EMail))
                                entitiesList.Add(entity);
                        }
                    }
                }
                string sResults = ToXml(cmdParams, aList, entitiesList);
                // The count sent is the full number of rows, not the size of the written page,
                // which lets the client page with Offset and Count.
                return GtCommand.BuildResponse("OK", new string[] { aList.Count.ToString(), cmdParams.Model.Name, sResults });
            }
            finally
            {
                DisconnectBoth(calDB, cliDB);
            }
        }
    }
}
