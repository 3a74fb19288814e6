/*
 * Computes per-campaign statistics for the campaign list commands and writes them into a Stats
 * object owned by the caller. ProcessStatistics takes one of two paths. For a normal campaign it
 * gathers sent questions and accepted and refused answers through a FilteredAnswers configured
 * with rights bits, checks the action configuration for extra validation axes, and lets
 * Stats.FillStatistics count them. For a restitution campaign it runs one SQL query for the
 * numbers of questions sent and read. Fields not filled by the chosen path stay zero.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml;
using System.Xml.Linq;

using Soldebex.GT.Actions;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Base class for command GtCommandListCampEnCours
    /// </summary>
    internal abstract class GtCommandListCamp : GtCommand
    {
        /// <summary>
        /// Counters written into the campaign list XML. NbQstRead is set only on the restitution
        /// path, and the other counters only on the normal path.
        /// </summary>
        protected class Stats
        {
            public int NbQstSent;
            public int NbQstReponse;
            public int NbReponse;
            public int NbReponseRefuse;
            public int NbValid;
            public int NbInvalid;
            public int NbEnAttente;
            public bool HasAdditionalValidationAxis;
            public int NbQstRead;

            /// <summary>
            /// Groups each answer list by value item with FilteredAnswers.ToValItemsDictionary and
            /// counts keys. Example: three sent keys, two answer keys that are both among them, and
            /// one refused key holding two answers give NbQstSent 3, NbQstReponse 2, NbReponse 2
            /// and NbReponseRefuse 2.
            /// </summary>
            internal void FillStatistics(List<FilteredAnswers.AnswerData> ADatas, List<FilteredAnswers.AnswerData> ADatasRefused, List<FilteredAnswers.AnswerData> ADataSent)
            {
                // Compute number distincted qst sent, qst with reponse ...
                Dictionary<object[], List<FilteredAnswers.AnswerData>> valItemQstSent = FilteredAnswers.ToValItemsDictionary(ADataSent);
                Dictionary<object[], List<FilteredAnswers.AnswerData>> valItemsDic = FilteredAnswers.ToValItemsDictionary(ADatas);
                Dictionary<object[], List<FilteredAnswers.AnswerData>> valItemsRefused = FilteredAnswers.ToValItemsDictionary(ADatasRefused);

                this.NbQstSent = valItemQstSent.Count;

                // Count qst with reponse: 
                // We count the number of items that are in both dictionnaries (not just the number
                // of items)
                foreach (object[] key in valItemQstSent.Keys)
                {
                    if (valItemsDic.ContainsKey(key))
                        this.NbQstReponse += 1;
                }

                this.NbReponse = valItemsDic.Count;

                // Refused answers are counted one by one rather than per key, unlike NbReponse.
                this.NbReponseRefuse = 0;
                // count the number of refused answers
                foreach (List<FilteredAnswers.AnswerData> list in valItemsRefused.Values)
                {
                    this.NbReponseRefuse += list.Count;
                }

                // Each answered key adds to exactly one of valid, invalid or pending, so the three
                // always sum to NbReponse.
                this.NbValid = this.NbInvalid = this.NbEnAttente = 0;
                foreach (List<FilteredAnswers.AnswerData> list in valItemsDic.Values)
                {
                    // The combined status of all answers under one key decides the bucket. Any
                    // status other than Validated or Invalidated counts as pending.
                    switch (FilteredAnswers.GetGlobalStatus(list))
                    {
                        case AnswerValidationStatus.Validated:
                            NbValid++;
                            break;

                        case AnswerValidationStatus.Invalidated:
                            NbInvalid++;
                            break;

                        case AnswerValidationStatus.None:
                        default:
                            NbEnAttente++;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Fills AStats for the campaign of AModel at ADateArrete, choosing the query path by
        /// restitution.
        /// </summary>
        protected void ProcessStatistics(Stats AStats, Session ASession, DB ACalDB, DB ACliDB, Modele AModel, DateTime ADateArrete, bool restitution)
        {
            // Stat only needed when UI needs it  
            // Let's consider this statistics is minimal for the restitution slewing

            if (restitution == false)
            {
                // Each AddFilterHash pairs a FilteredAnswers hash type with the command rights bit
                // named beside it.
                FilteredAnswers filter = new FilteredAnswers(this.Session, ACalDB, ACliDB, AModel);
                filter.AddFilterHash(FilteredAnswers.FilterHashType.Values, GtCommandConsts.BIT_LIST_REPONSES); // VIEWVALEURS
                filter.AddFilterHash(FilteredAnswers.FilterHashType.Validation, GtCommandConsts.BIT_VALIDATION); // VALIDFORMS
                filter.AddFilterHash(FilteredAnswers.FilterHashType.ViewQ, GtCommandConsts.BIT_VIEW_QSTENVOYE);  // VIEWFORMSENT
                filter.AddFilterHash(FilteredAnswers.FilterHashType.ViewA, GtCommandConsts.BIT_VIEW_ANSWER);  // VIEWFORMS
                filter.AddFilterHash(FilteredAnswers.FilterHashType.AcceptRefused, GtCommandConsts.BIT_ACCEPT_REFUSED);  // VALIDHISTO
                filter.AddFilterHash(FilteredAnswers.FilterHashType.Relance, GtCommandConsts.BIT_EXECUTE_ACTION_RELANCE);  // RELANCE
                filter.AddFilterHash(FilteredAnswers.FilterHashType.CloseQst, GtCommandConsts.BIT_CLOSE_QST);  // CLOTUREQST
                filter.AddFilterHash(FilteredAnswers.FilterHashType.ViewAForModif, GtCommandConsts.BIT_VIEW_ANSWER_FOR_MODIF);  // MODIFVALEURS
                filter.AddFilterHash(FilteredAnswers.FilterHashType.ViewQForModif, GtCommandConsts.BIT_VIEW_QSTENVOYE_FOR_MODIF);  // MODIFVALEURSENVOYE

                // Sent questions, accepted answers and refused answers are fetched for the same
                // date. Only the accepted answers are then sorted.
                List<FilteredAnswers.AnswerData> qstSent = filter.GetQstSentDatas(ADateArrete);
                List<FilteredAnswers.AnswerData> answers = filter.GetAnswerDatas(ADateArrete, FilteredAnswers.FilterStatus.Accepted, true, false, false, false);
                List<FilteredAnswers.AnswerData> answersRefused = filter.GetAnswerDatas(ADateArrete, FilteredAnswers.FilterStatus.Refused, true, false, false, false);
                FilteredAnswers.SortByKV(answers);

                // Do we have an additional validation axis ?
                string paramDateArrete = ACalDB.SQLMakeParam("DATEARRETE");
                // Table names and the model id are formatted into the text, while the date is
                // bound as a parameter.
                string sqlGetActConfig = String.Format(@"SELECT  A.ACT_CONFIG
                                                FROM {0} C
                                                LEFT JOIN {1} A ON A.ACT_ID = C.ACT_ID
                                                WHERE C.MDL_ID = {2} AND C.CSNT_DATEARRETE = {3} ",
                                    ACalDB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                    ACalDB.GTTableName(GTDBConsts.GTTable.Action), AModel.Id, paramDateArrete);
                using (DBCommand cmdGetActConfig = ACalDB.CreateCommand(sqlGetActConfig)) {
                    cmdGetActConfig.AddParameter(paramDateArrete, ADateArrete);
                    using (DbDataReader reader = cmdGetActConfig.ExecuteReader()) {
                        // Only the first matching campaign row is read. A NULL ACT_CONFIG, or no
                        // row at all, leaves HasAdditionalValidationAxis false.
                        if (reader.Read()) {
                            object data = reader.GetValue(0);
                            if (!Convert.IsDBNull(data)) {
                                // ACT_CONFIG holds XML as bytes. Any non-empty AddValidationAxes
                                // element marks the extra axis.
                                using (XmlReader xr = XmlReader.Create(new System.IO.MemoryStream((byte[])data))) {
                                    XElement xActConfig = XElement.Load(xr);
                                    AStats.HasAdditionalValidationAxis = XmlUtils.ReadXmlEltStr(xActConfig, "AddValidationAxes", true) != "";
                                }
                            }
                        }
                    }
                }

                AStats.FillStatistics(answers, answersRefused, qstSent);
            }
            else
            {
                // Count answered questions number
                string paramBool = ACalDB.SQLMakeParam("BOOLEANPARAM");
                string paramDateArrete = ACalDB.SQLMakeParam("DATEARRETE");
                // T counts all QstSent rows per CSNT_ID, and S counts those whose QSNT_READ equals
                // the true parameter; the CASE turns a missing S row into 0. Example: 10 sent and
                // 4 read give NbQstSent 10 and NbQstRead 4.
                string sqlGetStatRestit = String.Format(@"SELECT  T.NB_TOTAL, CASE WHEN S.NB_READ IS NULL THEN 0 ELSE S.NB_READ END AS NB_READ
                            FROM {0} C
                            LEFT JOIN    (SELECT COUNT(*) AS NB_TOTAL, CSNT_ID FROM {1} GROUP BY CSNT_ID) T ON T.CSNT_ID = C.CSNT_ID
                            LEFT JOIN    (SELECT COUNT(*) AS NB_READ, CSNT_ID FROM {2} WHERE QSNT_READ = {3} GROUP BY CSNT_ID) S ON S.CSNT_ID = C.CSNT_ID
                            WHERE C.MDL_ID = {4} AND C.CSNT_DATEARRETE = {5} ",
                                ACalDB.GTTableName (GTDBConsts.GTTable.CampagneSent),
                                ACalDB.GTTableName (GTDBConsts.GTTable.QstSent),
                                ACalDB.GTTableName(GTDBConsts.GTTable.QstSent),
                                paramBool, AModel.Id, paramDateArrete);
                using (DBCommand cmdGetStatRestit = ACalDB.CreateCommand(sqlGetStatRestit))
                {
                    cmdGetStatRestit.AddParameter(paramBool, true);
                    cmdGetStatRestit.AddParameter(paramDateArrete, ADateArrete);

                    using (DbDataReader reader = cmdGetStatRestit.ExecuteReader())
                    {
                        // Only the first row is used, so with several campaign rows for the model
                        // and date only one row's counts are kept. No row leaves both counters at
                        // zero.
                        if (reader.Read())
                        {
                            AStats.NbQstSent = Convert.ToInt32(reader.GetValue(0));
                            AStats.NbQstRead = Convert.ToInt32(reader.GetValue(1));
                        }
                    }
                }
            }
        }
    }

}
