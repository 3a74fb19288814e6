/*
 * Loads the sent questionnaires and their answers for one model and closing date, filters the rows
 * for the session user and works out the rights on each row. It also offers static helpers that
 * group, sort, summarise and mail those rows. An instance is built from a session, a calendar
 * database, a client database and a model. AddFilterHash calls then fill the shared FilterHashDic,
 * and each FilterHash reads the allowed value tuples from the client database. GetQstSentDatas or
 * GetAnswerDatas then read the rows: the first row sets the filter axis positions, rows missing
 * from the Values filter are dropped, and the other filters narrow a copy of the default rights.
 * BuildMailItemsForKey turns one group of rows into SMTP items with a history CSV and a
 * questionnaire file attached.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography.X509Certificates;
using Soldebex.GT.Database;

namespace Soldebex.GT
{
    /// <summary>
    /// Holds the filter state of one load. HashDic must be filled through AddFilterHash before a
    /// load method runs, because filters are applied only while rows are read. NoValueExcluded
    /// describes only the most recent load.
    /// </summary>
    class FilteredAnswers
    {
        #region private
        /// <summary>
        /// Header captions of the history CSV built by GetHistorique. The first four open each line
        /// and the last four close it, with the axis columns in between.
        /// </summary>
        private const string COLHISTO_NUMREP = "Numéro réponse";
        private const string COLHISTO_EMAIL = "EMail";
        private const string COLHISTO_DATESENT_UTC = "Date envoi (UTC)";
        private const string COLHISTO_DATERECEP_UTC = "Date réception (UTC)";
        private const string COLHISTO_VALIDATION_STATUS = "Statut de validation";
        private const string COLHISTO_VALIDATION_TIME = "Date Validation/Invalidation";
        private const string COLHISTO_VALIDATION_COMMENT = "Commentaire";
        private const string COLHISTO_VALIDATION_VALIDATOR = "Validateur";
        /// <summary>
        /// Captions returned by AnswerData.GetAnswerStatusText. STATUS_NOANSWER is used for rows
        /// without an answer id; the other three match the None, Validated and Invalidated
        /// validation statuses.
        /// </summary>
        private const string STATUS_NONE = "En attente";
        private const string STATUS_VALIDATED = "Validée";
        private const string STATUS_INVALIDATED = "Invalidée";
        private const string STATUS_NOANSWER = "Pas de réponse";



        /// <summary>
        /// Calendar database: source of the sent questionnaires, answers and campaigns, and the
        /// database passed when the user filter definitions are fetched.
        /// </summary>
        private readonly GT.Database.DB m_calDB;
        /// <summary>
        /// Client database, read only by the FilterHash constructor to load the allowed value
        /// tuples from the filter table.
        /// </summary>
        private readonly GT.Database.DB m_cliDB;
        /// <summary>
        /// May be null. With no session or no user, the default rights stay all true and every
        /// FilterHash stays invalid, so no row is dropped and no right is narrowed.
        /// </summary>
        private readonly Session m_Session;
        private readonly Modele m_Model;
        /// <summary>
        /// Each load resets this to true and sets it to false as soon as one row is dropped by the
        /// Values filter, so a caller can tell whether the returned list holds every row of the
        /// model and date.
        /// </summary>
        private bool m_NoValueExcluded = true;

        /// <summary>
        /// One FilterHash per FilterHashType. The Values entry decides which rows are kept; each
        /// other entry narrows the matching right in ProcessRights.
        /// </summary>
        private readonly FilterHashDic m_HashDic = new FilterHashDic();
        public bool NoValueExcluded { get { return m_NoValueExcluded; } }
        public FilterHashDic HashDic { get { return m_HashDic; } }


        /// <summary>
        /// Reads an answer blob by joining the answer to its sent questionnaire (for the attachment
        /// name) and to the campaign (for its security settings). Throws EGtCalDataNotFound when no
        /// row matches AId and EGtCalDataNullBlob when the blob column is NULL; ABlobName is
        /// already set when the second exception is thrown. With APreview, the bytes pass through
        /// Questionnaire.SetPreviewQst before they are returned.
        /// </summary>
        private static byte[] GetAnswerBlob(GT.Database.DB ACalDB, long AId, bool APreview, out string ABlobName)
        {
            using (var command = ACalDB.CreateCommand(string.Format("SELECT Q.QSNT_ATTACHFILENAME, A.QANS_BLOB, C.CSNT_SECURITY_FLAGS, C.CSNT_P12, C.CSNT_P12_PWD FROM {0} A INNER JOIN {1} Q ON A.QSNT_ID = Q.QSNT_ID INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID WHERE A.QANS_ID = {3}",
                                                                   ACalDB.GTTableName(GTDBConsts.GTTable.Answer),
                                                                   ACalDB.GTTableName(GTDBConsts.GTTable.QstSent),
                                                                   ACalDB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                                                   AId)))
            {
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new EGtCalDataNotFound("Cannot find Answer {0}", AId);
                    }

                    // GetString does not accept a NULL value, so a sent questionnaire with no
                    // attachment name makes this read throw.
                    ABlobName = reader.GetString(0);

                    object value = reader.GetValue(1);
                    if (Convert.IsDBNull(value))
                    {
                        throw new EGtCalDataNullBlob("Invalid answer blob for AId = {0}", AId);
                    }

                    byte[] result = (byte[])value;

                    // The AnsCrypt bit of the campaign security flags decides whether the
                    // campaign's PKCS#12 data is loaded with its password after
                    // EncryptionHelper.Decrypt. The returned bytes are the stored blob in either
                    // case.
                    if ((Convert.ToInt32(reader.GetValue(2)) & ((int)SecurityFlags.AnsCrypt)) != 0)
                    {
                        byte[] P12 = (byte[])reader.GetValue(3);
                        string P12pwd = Convert.ToString(reader.GetValue(4));
                        X509Certificate2 Certif = new X509Certificate2(P12, EncryptionHelper.Decrypt(P12pwd));
                    }
                    if (APreview)
                    {
                        result = Soldebex.GT.QstX.Questionnaire.SetPreviewQst(result);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Builds the starting rights that every loaded row receives a copy of. All rights start as
        /// true. Only a session user whose privilege ranks below ADMIN gets them replaced by the
        /// bits of their total rights on the model, so admins and callers without a session keep
        /// every right. A null rights object for such a user is raised as an internal error instead
        /// of being read as no rights.
        /// </summary>
        private AnswerDataRights GetDefaultRights()
        {
            AnswerDataRights res = new AnswerDataRights();

            if ((m_Session != null)&&(m_Session.User != null)&&(m_Session.User.Privilege < UserPrivilege.ADMIN))
            {
                Rights Rights = m_Session.User.GetTotalRightsForModel(m_Model.Id);
                if (Rights == null)
                {
                    throw new EGtException("Internal error: R == null");
                }
                res.HasValidationRight = Rights[GtCommandConsts.BIT_VALIDATION];
                res.HasQViewRight = Rights[GtCommandConsts.BIT_VIEW_QSTENVOYE];
                res.HasAViewRight = Rights[GtCommandConsts.BIT_VIEW_ANSWER];
                res.HasRelanceRight = Rights[GtCommandConsts.BIT_EXECUTE_ACTION_RELANCE];
                res.HasAcceptRefusedRight = Rights[GtCommandConsts.BIT_ACCEPT_REFUSED];
                res.HasCloseQstRight = Rights[GtCommandConsts.BIT_CLOSE_QST];
                res.HasAViewForModifRight = Rights[GtCommandConsts.BIT_VIEW_ANSWER_FOR_MODIF];
                res.HasQViewForModifRight = Rights[GtCommandConsts.BIT_VIEW_QSTENVOYE_FOR_MODIF];
            }

            return res;
        }

        /// <summary>
        /// Narrows each right of one row with the filter of the same kind. A right that is already
        /// false stays false. A true right is kept only if the row's key, built from KVValues at
        /// the filter's axis positions, is in that filter's value set. A type with no entry or an
        /// invalid FilterHash leaves its right unchanged. Example: a Validation filter on one axis
        /// holding only "North" clears HasValidationRight on a row whose value on that axis is
        /// "South".
        /// </summary>
        private void ProcessRights(AnswerData AData)
        {
            FilterHash filterhash;
            if (AData.Rights.HasValidationRight && m_HashDic.ContainsValid(FilterHashType.Validation, out filterhash))
            {
                object[] Key = filterhash.GetFilterKeyValue(AData);
                AData.Rights.HasValidationRight = filterhash.Contains(Key);
            }
            if (AData.Rights.HasQViewRight && m_HashDic.ContainsValid(FilterHashType.ViewQ, out filterhash))
            {
                object[] Key = filterhash.GetFilterKeyValue(AData);
                AData.Rights.HasQViewRight = filterhash.Contains(Key);
            }
            if (AData.Rights.HasAViewRight && m_HashDic.ContainsValid(FilterHashType.ViewA, out filterhash))
            {
                object[] Key = filterhash.GetFilterKeyValue(AData);
                AData.Rights.HasAViewRight = filterhash.Contains(Key);
            }
            if (AData.Rights.HasRelanceRight && m_HashDic.ContainsValid(FilterHashType.Relance, out filterhash))
            {
                object[] Key = filterhash.GetFilterKeyValue(AData);
                AData.Rights.HasRelanceRight = filterhash.Contains(Key);
            }
            if (AData.Rights.HasAcceptRefusedRight && m_HashDic.ContainsValid(FilterHashType.AcceptRefused, out filterhash))
            {
                object[] Key = filterhash.GetFilterKeyValue(AData);
                AData.Rights.HasAcceptRefusedRight = filterhash.Contains(Key);
            }
            if (AData.Rights.HasCloseQstRight && m_HashDic.ContainsValid(FilterHashType.CloseQst, out filterhash))
            {
                object[] Key = filterhash.GetFilterKeyValue(AData);
                AData.Rights.HasCloseQstRight = filterhash.Contains(Key);
            }
            if (AData.Rights.HasAViewForModifRight && m_HashDic.ContainsValid(FilterHashType.ViewAForModif, out filterhash))
            {
                object[] Key = filterhash.GetFilterKeyValue(AData);
                AData.Rights.HasAViewForModifRight = filterhash.Contains(Key);
            }
            if (AData.Rights.HasQViewForModifRight && m_HashDic.ContainsValid(FilterHashType.ViewQForModif, out filterhash))
            {
                object[] Key = filterhash.GetFilterKeyValue(AData);
                AData.Rights.HasQViewForModifRight = filterhash.Contains(Key);
            }
        }

        #endregion

        #region public

        /// <summary>
        /// Keys of FilterHashDic. Values selects which rows are kept at all; each other member
        /// narrows the AnswerDataRights field of the same meaning through ProcessRights.
        /// </summary>
        public enum FilterHashType
        {
            Values, Validation,
            ViewQ, ViewA, Relance, AcceptRefused,
            CloseQst, ViewAForModif, ViewQForModif
        }

        /// <summary>
        /// Answer selection in GetAnswerDatas by refusal status. Refused also forces an inner join,
        /// so rows without an answer disappear.
        /// </summary>
        public enum FilterStatus
        {
            Accepted = 0,
            Refused = 1,
            All = 2
        }

        /// <summary>
        /// Set of allowed value tuples for one user filter, with the tuple elements in
        /// AxesFiltrants order, together with the position of each of those axes inside a row's
        /// KVValues.
        /// </summary>
        public class FilterHash
        {
            /// <summary>
            /// Compared through ComparerUtils.ObjectArrayComparer, so that separate arrays with
            /// equal elements match. Null when the filter could not be loaded.
            /// </summary>
            private readonly HashSet<object[]> m_Hash;
            private readonly ItemFilter m_Filter;
            /// <summary>
            /// Maps an axis name to its index in a row's KVValues. It is rebuilt by
            /// InitFilterAxePos and holds only the axes found in the first row.
            /// </summary>
            private Dictionary<string, int> m_FilterAxesPos = new Dictionary<string, int>();

            public ItemFilter Filter { get { return m_Filter; } }
            public Dictionary<string, int> FilterAxesPos { get { return m_FilterAxesPos; } }

            /// <summary>
            /// Fetches the filter tied to right bit ABit for the session user on the owner's model.
            /// It then selects the filter's axis columns from the filter table, keeping the rows
            /// whose identity column equals the user identifier. Without a session, a user or a
            /// filter, the object stays invalid, and ContainsValid reads that as no restriction.
            /// Example: axes A and B with rows (1,x), (1,x) and (2,y) give two tuples.
            /// </summary>
            public FilterHash(FilteredAnswers AOwner, int ABit)
            {
                m_Hash = null;
                if ((AOwner.m_Session == null) || (AOwner.m_Session.User == null))
                {
                    return;
                }

                m_Filter = AOwner.m_Session.User.GetFilterForModelAndBit(AOwner.m_calDB, AOwner.m_Model.Id, ABit);

                if (m_Filter == null)
                {
                    return;
                }


                // The user identifier goes in as a command parameter named with the client
                // database's own parameter syntax.
                string paraident = AOwner.m_cliDB.SQLMakeParam("PARAM1");
                string colf = "";
                int colflen = m_Filter.AxesFiltrants.Count;
                foreach (var axe in m_Filter.AxesFiltrants)
                {
                    // Builds the comma-separated column list in AxesFiltrants order. That order
                    // fixes the element order of every stored tuple, and GetFilterKeyValue builds
                    // its keys in the same order.
                    colf += AOwner.m_cliDB.DDLColName("F", axe, true) + ",";
                }
                colf = StringUtils.RemoveLastChar(colf, ',');
                using (var Command = AOwner.m_cliDB.CreateCommand(string.Format("SELECT {0} FROM {1} F WHERE {2} = {3}", colf, AOwner.m_cliDB.DDLTableName(m_Filter.TableName),
                                                                                AOwner.m_cliDB.DDLColName("F", m_Filter.AxeIdent, true), paraident)))
                {
                    Command.AddParameter(paraident, AOwner.m_Session.User.Identifier);
                    // Created only after the filter is known, so a non-null set together with a
                    // non-null filter is exactly what IsValid tests.
                    m_Hash = new HashSet<object[]>(ComparerUtils.ObjectArrayComparer);
                    using (DbDataReader Reader = Command.ExecuteReader())
                    {
                        while (Reader.Read())
                        {
                            // One tuple per row holding the raw database values. Keys built later
                            // from KVValues match only if their elements compare equal under
                            // ObjectArrayComparer.
                            object[] vals = new object[colflen];
                            for (int i = 0; i < colflen; i++)
                            {
                                vals[i] = Reader.GetValue(i);
                            }
                            // A duplicate tuple from a repeated filter row is stored once.
                            if (!m_Hash.Contains(vals))
                            {
                                m_Hash.Add(vals);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Records, for each filtering axis present in the columns of AFirst, its index there;
            /// axes that are not found are left out. It must run on the first loaded row before
            /// GetFilterKeyValue is used, which is why both loaders call it through FilterHashDic
            /// when first is still null. An invalid filter ends up with an empty map. Example:
            /// columns [Entity, Region, Year] and axes [Region, Year] give Region→1 and Year→2.
            /// </summary>
            public void InitFilterAxePos(AxesValues AFirst)
            {
                m_FilterAxesPos = new Dictionary<string, int>();
                if (!IsValid())
                {
                    return;
                }
                List<string> Axes = AFirst.GetColumns().ToList();

                for (int i = 0; i < m_Filter.AxesFiltrants.Count; i++)
                {
                    string Ax = m_Filter.AxesFiltrants[i];
                    int PIndex = Axes.IndexOf(Ax);
                    if (PIndex >= 0)
                    {
                        m_FilterAxesPos.Add(Ax,PIndex);
                    }
                }
            }

            
            /// <summary>
            /// Builds the lookup key of one row. Element i is the value of the i-th filtering axis,
            /// read from KVValues at the position recorded by InitFilterAxePos. The loop runs for
            /// as many elements as there are mapped axes and walks AxesFiltrants in order,
            /// mirroring the column order used when the tuples were read.
            /// </summary>
            public object[] GetFilterKeyValue(AnswerData AData)
            {
                object[] Key = new object[m_FilterAxesPos.Count];
                for (int i = 0; i < m_FilterAxesPos.Count; i++)
                {
                    Key[i] = AData.KVValues[m_FilterAxesPos[m_Filter.AxesFiltrants[i]]].Value;
                }
                return Key;
            }

            /// <summary>
            /// Same key construction for a ChatItem, which exposes KVValues through the same
            /// indexer as a loaded row.
            /// </summary>
            public object[] GetFilterKeyValue(ChatItem AData)
            {
                object[] Key = new object[m_FilterAxesPos.Count];
                for (int i = 0; i < m_FilterAxesPos.Count; i++)
                {
                    Key[i] = AData.KVValues[m_FilterAxesPos[m_Filter.AxesFiltrants[i]]].Value;
                }
                return Key;
            }

            /// <summary>
            /// False for an invalid filter, so a key never matches one. Callers go through
            /// ContainsValid first, so that an invalid filter means no restriction rather than
            /// rejecting everything.
            /// </summary>
            public bool Contains(object[] AKey)
            {
                return IsValid() && m_Hash.Contains(AKey);
            }

            /// <summary>
            /// Valid only when both the filter definition and its value set were loaded.
            /// </summary>
            public bool IsValid()
            {
                return (m_Hash != null) && (m_Filter != null);
            }
        }

        /// <summary>
        /// Holds one FilterHash per type. Adding a second filter of a type already present throws,
        /// as Dictionary.Add does for duplicate keys.
        /// </summary>
        public class FilterHashDic : Dictionary<FilterHashType, FilterHash>
        {
            public FilterHashDic()
            {
            }

            /// <summary>
            /// True only when an entry exists for the type and it is valid. AHash is still set to
            /// the stored entry when that entry exists but is invalid.
            /// </summary>
            public bool ContainsValid(FilterHashType AKey, out FilterHash AHash)
            {
                if (!TryGetValue(AKey, out AHash))
                {
                    return false;
                }
                return AHash.IsValid();
            }


            /// <summary>
            /// Applies the first row's column layout to every valid filter; invalid filters keep
            /// their empty position map.
            /// </summary>
            public void InitFilterAxePos(AxesValues AFirst)
            {
                foreach (var hash in Values)
                {
                    if (hash.IsValid())
                    {
                        hash.InitFilterAxePos(AFirst);
                    }
                }
            }
        }

        /// <summary>
        /// Only stores the references; no query runs until AddFilterHash or a load method is
        /// called.
        /// </summary>
        public FilteredAnswers(Session ASession, GT.Database.DB ACalDB, GT.Database.DB ACliDB, Modele AModel)
        {
            m_Session = ASession;
            m_calDB = ACalDB;
            m_cliDB = ACliDB;
            m_Model = AModel;
        }

        /// <summary>
        /// Queries both databases right away through the FilterHash constructor. A second call with
        /// the same type throws from Dictionary.Add.
        /// </summary>
        public void AddFilterHash(FilterHashType AType, int ABit)
        {
            m_HashDic.Add(AType, new FilterHash(this, ABit));
        }

        /// <summary>
        /// Action rights for one row, all true by default. GetDefaultRights may lower them from the
        /// user's rights, and ProcessRights may lower them further from the filters.
        /// </summary>
        public class AnswerDataRights
        {
            public bool HasValidationRight = true;
            public bool HasQViewRight = true;
            public bool HasAViewRight = true;
            public bool HasRelanceRight = true;
            public bool HasAcceptRefusedRight = true;
            public bool HasCloseQstRight = true;
            public bool HasAViewForModifRight = true;
            public bool HasQViewForModifRight = true;

            /// <summary>
            /// Returns an independent instance, so ProcessRights narrowing one row touches neither
            /// the shared defaults nor any other row.
            /// </summary>
            public AnswerDataRights Copy()
            {
                return new AnswerDataRights
                {
                    HasValidationRight = HasValidationRight,
                    HasQViewRight = HasQViewRight,
                    HasAViewRight = HasAViewRight,
                    HasRelanceRight = HasRelanceRight,
                    HasAcceptRefusedRight = HasAcceptRefusedRight,
                    HasCloseQstRight = HasCloseQstRight,
                    HasAViewForModifRight = HasAViewForModifRight,
                    HasQViewForModifRight = HasQViewForModifRight
                };
            }
        }
        /// <summary>
        /// One loaded row: a sent questionnaire and, when it was answered, its answer. AId stays 0
        /// for a row without an answer; GetAnswerStatusText, HasAnswers, GetHistorique and
        /// BuildMailItemsForKey all test it with AId &gt; 0.
        /// </summary>
        public class AnswerData : IAnswer
        {
            public long AId { get; set; }

             /// <summary>
             /// Id du QstSent associé
             /// </summary>
            public long QId { get; set; }

            /// <summary>
            /// Returns the caption of the row's state: the no-answer caption when AId is not
            /// positive, otherwise the caption of its validation status. Any other status, such as
            /// Draft, gives an empty string.
            /// </summary>
            public string GetAnswerStatusText()
            {
                if (AId > 0)
                {
                    switch (ValidationStatus)
                    {
                        case AnswerValidationStatus.None:
                            return STATUS_NONE;
                        case AnswerValidationStatus.Validated:
                            return STATUS_VALIDATED;
                        case AnswerValidationStatus.Invalidated:
                            return STATUS_INVALIDATED;
                    }
                    return "";
                }
                else
                {
                    return STATUS_NOANSWER;
                }
            }

             /// <summary>
             /// Axes diffusés
             /// </summary>
            public AxesValues SentKVValues { get; set; }

             /// <summary>
             /// Axes validés
             /// </summary>
            public AxesValues KVValues { get; set; }
            /// <summary>
            /// Extra axis values from the ROOTEKV columns, read only when root values are
            /// requested. BuildMailItemsForKey concatenates them with the matching sent or answer
            /// axis set.
            /// </summary>
            public AxesValues SentRootExKVValues { get; set; }
            public AxesValues RootExKVValues { get; set; }


            /// <summary>
            /// SentAddress may hold several addresses separated by ',' or ';', which GatherCCInfo
            /// splits. EffectiveAddress comes from the answer and is also the key for the answering
            /// user in GetAnswerDatas.
            /// </summary>
            public string SentAddress { get; set; }
            public string EffectiveAddress { get; set; }
            public string Comment { get; set; }
            public byte[] Certificate { get; set; }

            /// <summary>
            /// Id of the campaign send this row belongs to; the loaders order rows by it, newest
            /// first.
            /// </summary>
            public long CSntId;

            public string FileName { get; set; }

            /// <summary>
            /// DateTime.MinValue marks a date that was never read, such as the answer dates of an
            /// unanswered row. GetHistorique tests ValidationTime against it, and
            /// GetValidatedOrLast tests DateSent.
            /// </summary>
            public DateTime QDateSent = DateTime.MinValue;
            public DateTime DateLaunch = DateTime.MinValue;
            public DateTime DateSent = DateTime.MinValue;
            public DateTime DateReceived = DateTime.MinValue;
            public AnswerValidationStatus ValidationStatus;
            public DateTime ValidationTime = DateTime.MinValue;
            public string ValidationComment = "";
            public string Validator = "";
            /// <summary>
            /// Filled only when GetAnswerDatas runs with ADoUserInfo. UserFromLogin falls back to
            /// EffectiveAddress when no user matches. The loaders in this class never set
            /// ValidatorLogin.
            /// </summary>
            public string UserFromLogin { get; set; }
            public byte[] UserFromPhoto { get; set; }
            public string ValidatorLogin { get; set; }
            public byte[] ValidatorPhoto { get; set; }

            public DateTime IntegrationTime = DateTime.MinValue;
                        
            /// <summary>
            /// This row's own copy of the default rights, narrowed by ProcessRights. It stays null
            /// for rows returned by GetAnswerData, which applies no rights.
            /// </summary>
            public AnswerDataRights Rights;
            
            public PublicationFlags PubFlags;
            /// <summary>
            /// Refusal status of the answer; GetAnswerDatas with Refused keeps only nonzero values.
            /// </summary>
            public int RefusStatus;
            /// <summary>
            /// Read from the sent questionnaire's refusal-of-answer column, where any nonzero value
            /// means true. AllQstClosed tests this flag.
            /// </summary>
            public bool QstClosed;
        }

        /// <summary>
        /// True as soon as one row has a positive answer id; a null or empty list gives false.
        /// </summary>
        public static bool HasAnswers( List<AnswerData> ADatas)
        {
            if (ADatas == null)
            {
                return false;
            }
            foreach (var Data in ADatas)
            {
                if (Data.AId > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when no row is still open. A null or empty list counts as all closed.
        /// </summary>
        public static bool AllQstClosed(List<AnswerData> ADatas)
        {
            if (ADatas == null)
            {
                return true ;
            }
            foreach (var Data in ADatas)
            {
                if (!Data.QstClosed)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Loads every sent questionnaire of the model whose campaign closing date equals the date
        /// part of ADateArrete, newest campaign first and then by address, without answer columns.
        /// Each row gets a copy of the default rights, and its KVValues is a copy of its sorted
        /// sent axis values. The first row fixes the axis layout: the filter positions are set from
        /// it, and every later row is checked against its structure. Rows whose key is missing from
        /// a valid Values filter are skipped and clear NoValueExcluded; the rows that are kept go
        /// through ProcessRights.
        /// </summary>
        public List<AnswerData> GetQstSentDatas(DateTime ADateArrete)
        {
            m_NoValueExcluded = true;
            AnswerDataRights defaultrights = GetDefaultRights();

            string parametre = m_calDB.SQLMakeParam("CSNT_DATEARRETE");
            string orderby = m_calDB.SQLGetOrderBy(new DB.OrderInfo(null, "C", "CSNT_ID", DB.OrderDirection.Desc), new DB.OrderInfo(null, "Q", "QSNT_EMAIL", DB.OrderDirection.Asc));
            string SQL = string.Format("SELECT Q.QSNT_ID, Q.QSNT_SENT, Q.QSNT_KV_AXES_VALUES, Q.QSNT_EMAIL, C.CSNT_ID, Q.QSNT_REFUSREPONSE, Q.QSNT_ATTACHFILENAME FROM {0} Q INNER JOIN {1} C ON Q.CSNT_ID = C.CSNT_ID WHERE C.MDL_ID = {2} AND C.CSNT_DATEARRETE = {3} {4}",
                                        m_calDB.GTTableName(GTDBConsts.GTTable.QstSent),
                                        m_calDB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                        m_Model.Id,
                                        parametre,
                                        orderby);
            using (var Command = m_calDB.CreateCommand(SQL))
            {
                // Only the date part is bound, so the time of day in ADateArrete never changes
                // which campaigns match.
                Command.AddParameter(parametre, ADateArrete.Date);

                List<AnswerData> result = new List<AnswerData>();
                AxesValues first = null;

                using (DbDataReader Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        AnswerData Data = new AnswerData
                        {
                            Rights = defaultrights.Copy(),
                            QId = Convert.ToInt64(Reader.GetValue(0)),
                            QDateSent = Reader.GetDateTime(1).AsZulu(),
                            SentKVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(2))
                        };
                        // Sorting by column name gives every row the same column order, which the
                        // position-based filter keys and CheckSameStruct depend on.
                        Data.SentKVValues.SortByColumnNames(true);
                        // A copy, so any later change to KVValues leaves SentKVValues as it was
                        // read.
                        Data.KVValues = Data.SentKVValues.Copy();
                        Data.SentAddress = Convert.ToString(Reader.GetValue(3));
                        Data.CSntId = Convert.ToInt64(Reader.GetValue(4));
                        Data.QstClosed = (Convert.ToInt32(Reader.GetValue(5)) != 0);
                        Data.FileName = Reader.GetString(6);

                        if (first == null)
                        {
                            first = Data.KVValues;
                            m_HashDic.InitFilterAxePos(Data.KVValues);
                        }
                        else
                        {
                            // Each row after the first goes through CheckSameStruct against the
                            // first row's KVValues.
                            Data.KVValues.CheckSameStruct(first);
                        }
                        FilterHash filterhash;
                        if (m_HashDic.ContainsValid(FilterHashType.Values, out filterhash))
                        {
                            object[] Key = filterhash.GetFilterKeyValue(Data);
                            if (!filterhash.Contains(Key))
                            {
                                // Records that at least one row was dropped; continue skips both
                                // ProcessRights and the add.
                                m_NoValueExcluded = false;
                                continue;
                            }
                        }
                        ProcessRights(Data);
                        result.Add(Data);
                    }
                    return result;
                }
            }

        }

        /// <summary>
        /// Loads sent questionnaires joined with their answers for the model and closing date. The
        /// RIGHT OUTER join keeps sent questionnaires without an answer, which become rows with AId
        /// 0. Refused or ANoQstSent switch to an INNER join, so only answered rows remain.
        /// AAnswersStatus adds a refusal condition, draft false excludes Draft answers,
        /// ADoRootValues adds the two root value columns, and ADoUserInfo adds the login and photos
        /// of the answering and validating users. Rows are ordered by campaign descending, then
        /// reception ascending, then address, and are then filtered and given rights as in
        /// GetQstSentDatas.
        /// </summary>
        public List<AnswerData> GetAnswerDatas(DateTime ADateArrete, FilterStatus AAnswersStatus, bool ANoQstSent, bool ADoRootValues, bool draft = true, bool ADoUserInfo = false)
        {
            m_NoValueExcluded = true;
            AnswerDataRights defaultrights = GetDefaultRights();
            string parametre = m_calDB.SQLMakeParam("CSNT_DATEARRETE");
            string orderby = m_calDB.SQLGetOrderBy(new DB.OrderInfo(null, "C", "CSNT_ID", DB.OrderDirection.Desc),
                                                   new DB.OrderInfo(null, "A", "QANS_RECIEVED", DB.OrderDirection.Asc),
                                                   new DB.OrderInfo(null, "Q", "QSNT_EMAIL", DB.OrderDirection.Asc));

            string wherestatus = "";
            // Refused keeps a nonzero refusal status. Accepted keeps zero or NULL, and the NULL
            // case lets the unanswered rows of the outer join through. All adds no condition.
            if (AAnswersStatus == FilterStatus.Refused)
            {
                wherestatus = "AND A.QANS_REFUSSTATUS<>0";
            }
            else if (AAnswersStatus == FilterStatus.Accepted)
            {
                wherestatus = "AND ((A.QANS_REFUSSTATUS IS NULL) OR (A.QANS_REFUSSTATUS=0))";
            }
            // The answer table is on the left side, so RIGHT OUTER keeps every sent questionnaire
            // even when no answer joins to it.
            string join = ((AAnswersStatus == FilterStatus.Refused) || ANoQstSent) ? "INNER" : "RIGHT OUTER";

            string excolumns = ADoRootValues ? ", Q.QSNT_ROOTEKV_AXES_VALUES, A.QANS_ROOTEKV_AXES_VALUES" : "";

            // "1=1" keeps the WHERE clause well formed when drafts are allowed. With draft false,
            // a row without an answer has a NULL status, the comparison is not true for it, and
            // that row is dropped as well.
            string whereDraft = !draft ? $"A.QANS_VALIDATIONSTATUS<>{(int)AnswerValidationStatus.Draft}" : "1=1";

            // The two user LEFT JOINs are always in the query, matching by email to the effective
            // address and by login to the validator; only the selected columns depend on
            // ADoUserInfo.
            string userColumns = ADoUserInfo ? ", FROM_USER.USR_LOGIN, FROM_USER.USR_PHOTO, VALIDATOR_USER.USR_PHOTO AS VALIDATOR_USER_PHOTO" : "";
            string SQL = string.Format("SELECT  Q.QSNT_ID, Q.QSNT_SENT, Q.QSNT_KV_AXES_VALUES, Q.QSNT_EMAIL ,"
                                       + " A.QANS_ID, A.QANS_SENT, A.QANS_RECIEVED, A.QANS_VALIDATIONSTATUS, A.QANS_VALIDATIONTIME, A.QANS_VALIDATIONCOMMENT, A.QANS_VALIDATOR, A.QANS_KV_AXES_VALUES,"
                                       + " C.CSNT_ID, A.QANS_REFUSSTATUS, Q.QSNT_REFUSREPONSE, C.CSNT_EXEC,"
                                       + " A.QANS_EFFECTIVE_ADDRESS, A.QANS_REPCOMMENT, A.QANS_CERTIFICATE, A.QANS_INTEGRATIONTIME,"
                                       + " Q.QSNT_ATTACHFILENAME {8} {11}" +
                                        " FROM {0} A {1} JOIN {2} Q ON A.QSNT_ID = Q.QSNT_ID" +
                                        " INNER JOIN {3} C ON Q.CSNT_ID = C.CSNT_ID " +
                                        " LEFT JOIN {10} FROM_USER ON FROM_USER.USR_EMAIL = A.QANS_EFFECTIVE_ADDRESS " +
                                        " LEFT JOIN {10} VALIDATOR_USER ON VALIDATOR_USER.USR_LOGIN = A.QANS_VALIDATOR " +
                                       " WHERE C.MDL_ID = {4} AND C.CSNT_DATEARRETE = {5} AND {9} {6} {7}",
                                        m_calDB.GTTableName(GTDBConsts.GTTable.Answer),// A 0
                                        join,//A join 1
                                        m_calDB.GTTableName(GTDBConsts.GTTable.QstSent),// Q 2
                                        m_calDB.GTTableName(GTDBConsts.GTTable.CampagneSent),// C 3
                                        m_Model.Id,// 4
                                        parametre,// 5
                                        wherestatus,// 6
                                        orderby, // 7
                                        excolumns, //8
                                        whereDraft, // 9
                                        m_calDB.GTTableName(GTDBConsts.GTTable.User),
                                        userColumns
                                        );

            // Positions of the optional user columns. They follow the 21 fixed columns, numbered 0
            // to 20, and, when root values are requested, the two root columns at 21 and 22.
            // Example: without root values the login is at 21; with them it moves to 23.
            int loginPos = ADoRootValues ? 23 : 21;
            int fromPhotoPos = ADoRootValues ? 24 : 22;
            int validatorPhotoPos = ADoRootValues ? 25 : 23;

            using (var Command = m_calDB.CreateCommand(SQL))
            {
                Command.AddParameter(parametre, ADateArrete.Date);

                List<AnswerData> result = new List<AnswerData>();
                AxesValues first = null;

                using (DbDataReader Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        AnswerData Data = new AnswerData { Rights = defaultrights.Copy() };

                        Data.QId = Convert.ToInt64(Reader.GetValue(0));
                        Data.QDateSent = Reader.GetDateTime(1).AsZulu();
                        Data.SentKVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(2));
                        Data.SentKVValues.SortByColumnNames(true);
                        Data.KVValues = Data.SentKVValues.Copy();
                        Data.SentAddress = Convert.ToString(Reader.GetValue(3));
                        // Column 12 is the campaign id. Column 14 is the sent questionnaire's
                        // refusal-of-answer flag, not the answer's refusal status, which sits at
                        // 13.
                        Data.CSntId = Convert.ToInt64(Reader.GetValue(12));
                        if (ADoRootValues)
                        {
                            // Read only when requested, because otherwise column 21 is the first
                            // user column or does not exist.
                            Data.SentRootExKVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(21));
                        }
                        Data.QstClosed = (Convert.ToInt32(Reader.GetValue(14)) != 0);
                        Data.DateLaunch = Reader.GetDateTime(15).AsZulu();
                        Data.FileName = Reader.GetString(20);

                        // A NULL answer id marks an outer-join row without an answer. Its answer
                        // fields keep their defaults, and KVValues stays the copy of the sent
                        // values.
                        object ovalue = Reader.GetValue(4);

                        if (!Convert.IsDBNull(ovalue))
                        {
                            Data.AId = Convert.ToInt64(ovalue);
                            Data.DateSent = Reader.GetDateTime(5).AsZulu();
                            Data.DateReceived = Reader.GetDateTime(6).AsZulu();
                            Data.ValidationStatus = (AnswerValidationStatus)Convert.ToInt32(Reader.GetValue(7));
                            // The validation time is optional; NULL leaves DateTime.MinValue.
                            if (!Convert.IsDBNull(Reader.GetValue(8)))
                            {
                                Data.ValidationTime = Reader.GetDateTime(8).AsZulu();
                            }
                            Data.ValidationComment = Convert.ToString(Reader.GetValue(9));
                            Data.Validator = Convert.ToString(Reader.GetValue(10));
                            // For an answered row, KVValues is replaced by the answer's own axis
                            // values, sorted the same way so the position-based filter keys still
                            // line up.
                            Data.KVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(11));
                            Data.KVValues.SortByColumnNames(true);
                            if (ADoRootValues)
                            {
                                Data.RootExKVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(22));
                            }
                            Data.RefusStatus = Convert.ToInt32(Reader.GetValue(13));
                            Data.EffectiveAddress = Convert.ToString(Reader.GetValue(16));
                            ovalue = Reader.GetValue(18);
                            // A NULL certificate gives null rather than an empty array.
                            Data.Certificate = Convert.IsDBNull(ovalue) ? null : (byte[])ovalue;

                            if (!Convert.IsDBNull(Reader.GetValue(19)))
                            {
                                Data.IntegrationTime = Reader.GetDateTime(19).AsZulu();
                            }
                            Data.Comment = Convert.ToString(Reader.GetValue(17));
                        }

                        // The first row may be answered or not; whichever it is, its KVValues
                        // defines the layout every other row is checked against.
                        if (first == null)
                        {
                            first = Data.KVValues;
                            m_HashDic.InitFilterAxePos(Data.KVValues);
                        }
                        else
                        {
                            Data.KVValues.CheckSameStruct(first);
                        }
                        if (ADoUserInfo)
                        {
                            ovalue = Reader.GetValue(loginPos);
                            // Without a matching user, the login falls back to the effective
                            // address, which is null for an unanswered row.
                            Data.UserFromLogin = (ovalue != null && !Convert.IsDBNull(ovalue)) ? Convert.ToString(ovalue) : Data.EffectiveAddress;
                            ovalue = Reader.GetValue(fromPhotoPos);
                            // A DBNull photo is stored as null.
                            if (ovalue != null)
                            {
                                Data.UserFromPhoto = !Convert.IsDBNull(ovalue) ? (byte[])ovalue : null;
                            }
                            ovalue = Reader.GetValue(validatorPhotoPos);
                            if (ovalue != null)
                            {
                                Data.ValidatorPhoto = !Convert.IsDBNull(ovalue) ? ( Byte[])ovalue : null;
                            }
                        }
                        FilterHash filterhash;
                        // Same Values filtering as GetQstSentDatas: a key missing from the set
                        // drops the row and clears NoValueExcluded.
                        if (m_HashDic.ContainsValid(FilterHashType.Values, out filterhash))
                        {
                            object[] Key = filterhash.GetFilterKeyValue(Data);
                            if (!filterhash.Contains(Key))
                            {
                                m_NoValueExcluded = false;
                                continue;
                            }
                        }
                        ProcessRights(Data);
                        result.Add(Data);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Reads one answer by id together with its sent questionnaire and campaign, always
        /// including the root values, and returns null when no answer row matches. No rights,
        /// filters or layout checks are applied, and Rights stays null. The column indexes are the
        /// same as in GetAnswerDatas with root values.
        /// </summary>
        public static AnswerData GetAnswerData(DB ADB, long AId)
        {
            string SQL = string.Format("SELECT  Q.QSNT_ID, Q.QSNT_SENT, Q.QSNT_KV_AXES_VALUES, Q.QSNT_EMAIL ,"
                                       + " A.QANS_ID, A.QANS_SENT, A.QANS_RECIEVED, A.QANS_VALIDATIONSTATUS, A.QANS_VALIDATIONTIME, A.QANS_VALIDATIONCOMMENT,"
                                       + " A.QANS_VALIDATOR, A.QANS_KV_AXES_VALUES,"
                                       + " C.CSNT_ID, A.QANS_REFUSSTATUS, Q.QSNT_REFUSREPONSE, C.CSNT_EXEC,"
                                       + " A.QANS_EFFECTIVE_ADDRESS, A.QANS_REPCOMMENT, A.QANS_CERTIFICATE, A.QANS_INTEGRATIONTIME,"
                                       + " Q.QSNT_ATTACHFILENAME, Q.QSNT_ROOTEKV_AXES_VALUES, A.QANS_ROOTEKV_AXES_VALUES" +
                                        " FROM {0} A LEFT JOIN {1} Q ON A.QSNT_ID = Q.QSNT_ID" +
                                        " LEFT JOIN {2} C ON Q.CSNT_ID = C.CSNT_ID " +
                                       " WHERE A.QANS_ID = {3}",
                                        ADB.GTTableName(GTDBConsts.GTTable.Answer),
                                        ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                                        ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                        AId
                                        );
            using (var Command = ADB.CreateCommand(SQL))
            {
                using (DbDataReader Reader = Command.ExecuteReader())
                {
                    if (Reader.Read())
                    {
                        AnswerData Data = new AnswerData();

                        Data.QId = Convert.ToInt64(Reader.GetValue(0));
                        Data.QDateSent = Reader.GetDateTime(1).AsZulu();
                        Data.SentKVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(2));
                        Data.SentKVValues.SortByColumnNames(true);
                        Data.KVValues = Data.SentKVValues.Copy();
                        Data.SentAddress = Convert.ToString(Reader.GetValue(3));
                        Data.CSntId = Convert.ToInt64(Reader.GetValue(12));
                        Data.SentRootExKVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(21));
                        Data.QstClosed = (Convert.ToInt32(Reader.GetValue(14)) != 0);
                        Data.DateLaunch = Reader.GetDateTime(15).AsZulu();
                        Data.FileName = Reader.GetString(20);

                        object ovalue = Reader.GetValue(4);

                        // The row was found by equality on the answer id, so this column is not
                        // NULL here and the answer fields are always read.
                        if (!Convert.IsDBNull(ovalue))
                        {
                            Data.AId = Convert.ToInt64(ovalue);
                            Data.DateSent = Reader.GetDateTime(5).AsZulu();
                            Data.DateReceived = Reader.GetDateTime(6).AsZulu();
                            Data.ValidationStatus = (AnswerValidationStatus)Convert.ToInt32(Reader.GetValue(7));
                            if (!Convert.IsDBNull(Reader.GetValue(8)))
                            {
                                Data.ValidationTime = Reader.GetDateTime(8).AsZulu();
                            }
                            Data.ValidationComment = Convert.ToString(Reader.GetValue(9));
                            Data.Validator = Convert.ToString(Reader.GetValue(10));
                            Data.KVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(11));
                            Data.KVValues.SortByColumnNames(true);
                            Data.RootExKVValues = AxesValues.GetNewFromXml((byte[])Reader.GetValue(22));
                            Data.RefusStatus = Convert.ToInt32(Reader.GetValue(13));
                            Data.EffectiveAddress = Convert.ToString(Reader.GetValue(16));
                            ovalue = Reader.GetValue(18);
                            Data.Certificate = Convert.IsDBNull(ovalue) ? null : (byte[])ovalue;

                            if (!Convert.IsDBNull(Reader.GetValue(19)))
                            {
                                Data.IntegrationTime = Reader.GetDateTime(19).AsZulu();
                            }
                            Data.Comment = Convert.ToString(Reader.GetValue(17));
                        }

                        return Data;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Groups rows by the tuple from KVValues.GetValidationValues, comparing tuples element by
        /// element through ObjectArrayComparer; inside each group, rows keep their list order.
        /// Example: rows with tuples (A,1), (B,2) and (A,1) give two keys, and the (A,1) list holds
        /// the first and third rows.
        /// </summary>
        public static Dictionary<object[], List<AnswerData>> ToValItemsDictionary(List<AnswerData> ADatas)
        {
            var Dic = new Dictionary<object[], List<AnswerData>>(ComparerUtils.ObjectArrayComparer);
            foreach (var Data in ADatas)
            {
                object[] vals = Data.KVValues.GetValidationValues();
                List<AnswerData> Answers;
                if (!Dic.TryGetValue(vals, out Answers))
                {
                    Answers = new List<AnswerData>();
                    Answers.Add(Data);
                    Dic.Add(vals, Answers);
                }
                else
                {
                    Answers.Add(Data);
                }
            }
            return Dic;
        }

        /// <summary>
        /// Groups rows by sent questionnaire id, so several answers to one sent questionnaire end
        /// up in the same list, in input order.
        /// </summary>
        public static Dictionary<long, List<AnswerData>> ToQIdDictionary(List<AnswerData> ADatas)
        {
            var Dic = new Dictionary<long, List<AnswerData>>();
            foreach (var Data in ADatas)
            {
                List<AnswerData> Answers;
                if (!Dic.TryGetValue(Data.QId, out Answers))
                {
                    Answers = new List<AnswerData>();
                    Answers.Add(Data);
                    Dic.Add(Data.QId, Answers);
                }
                else
                {
                    Answers.Add(Data);
                }
            }
            return Dic;
        }

        /// <summary>
        /// Sorts the list in place by the string form of each KVValues entry, compared position by
        /// position, then by DateSent descending so the newest answer comes first among rows with
        /// equal axes. Positions are taken from a1's count and read on a2 as well, which matches
        /// the shared layout the loaders check. string.Compare here is culture-sensitive.
        /// </summary>
        public static void SortByKV(List<AnswerData> ADatas)
        {
            ADatas.Sort((a1, a2) =>
            {
                for (int i = 0; i < a1.KVValues.Count; i++)
                {
                    int cr = string.Compare(a1.KVValues[i].ValueToString(), a2.KVValues[i].ValueToString());
                    if (cr != 0)
                    {
                        return cr;
                    }
                }
                return -DateTime.Compare(a1.DateSent, a2.DateSent);
            });
        }

        /// <summary>
        /// Display name given to the history CSV when it is attached to a mail.
        /// </summary>
        public const string HISTO_DISPLAY_NAME = "Historique.csv";

        /// <summary>
        /// Options for BuildMailItemsForKey. TmpDir and SysVars are required, a null Msg produces
        /// no items, DoHisto and DoQST choose the attachments, and Preview is passed on to blob
        /// loading.
        /// </summary>
        public class BuildMailParams
        {
            public string TmpDir;
            public Message Msg;
            public readonly List<SysVar> SysVars;
            public bool DoQST;
            public bool DoHisto;
            public bool Preview;

            /// <summary>
            /// Seeds the system variables shared by every mail of a run: model name, model file and
            /// closing date. Per-row variables are added to a copy in BuildMailItemsForKey.
            /// </summary>
            public BuildMailParams(Modele AModele, DateTime ADateArrete)
            {
                SysVars = new List<SysVar>();
                SysVars.Add(new SysVarModelName(AModele.Name));
                SysVars.Add(new SysVarModelFile(AModele.BlobName));
                SysVars.Add(new SysVarDateArrete(ADateArrete));
            }
        }

        public static CsvLineOrganized<object> GetHistorique(List<AnswerData> ADatas)
        {
            if (ADatas == null || ADatas.Count == 0)
            {
                return null;
            }

            List<AnswerData> Histos = new List<AnswerData>();

            foreach (var Data in ADatas)
            {
                if (Data.AId > 0)
                {
                    Histos.Add(Data);
                }
            }
            if (Histos.Count == 0)
            {
                return null;
            }

            CsvLineOrganized<object> histo = new CsvLineOrganized<object>( true);

            histo.AddColumn(COLHISTO_NUMREP, null);
            histo.AddColumn(COLHISTO_EMAIL, null);
            histo.AddColumn(COLHISTO_DATESENT_UTC, null);
            histo.AddColumn(COLHISTO_DATERECEP_UTC, null);
            // Only the filtered copy is sorted, so the caller's list keeps its order.
            Histos.Sort((a1, a2) => { return DateTime.Compare(a1.DateSent, a2.DateSent); });
            for (int i = 0; i < Histos.Count; i++)
            {
                AnswerData Data = Histos[i];
                if (i == 0)
                {
                    foreach (var kv in Data.KVValues)
                    {
                        // The headers come from the first row's KVValues, while each line's axis
                        // values come from GetSortedValidation and fill those headers by position.
                        if ((kv.ColUsage & (ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis)) != 0)
                        {
                            histo.AddColumn(kv.ColName, null);
                        }
                    }
                    histo.AddColumn(COLHISTO_VALIDATION_STATUS, null);
                    histo.AddColumn(COLHISTO_VALIDATION_TIME, null);
                    histo.AddColumn(COLHISTO_VALIDATION_COMMENT, null);
                    histo.AddColumn(COLHISTO_VALIDATION_VALIDATOR, null);
                }
                List<object> vals = new List<object>();
                vals.Add(i + 1);// Numéro réponse
                vals.Add(Data.SentAddress);
                vals.Add(Data.DateSent);
                vals.Add(Data.DateReceived);
                vals.AddRange(Data.KVValues.GetSortedValidation().GetValues().ToList());
                vals.Add(Data.GetAnswerStatusText());
                // An unset validation time is written as an empty string rather than
                // DateTime.MinValue.
                if (Data.ValidationTime != DateTime.MinValue)
                {
                    vals.Add(Data.ValidationTime);
                }
                else
                {
                    vals.Add("");
                }
                vals.Add( Data.ValidationComment);
                vals.Add( Data.Validator);

                histo.AddLine(vals.ToList());
            }
            return histo;
        }

        /// <summary>
        /// Flattens the groups in dictionary enumeration order and delegates; the date sort inside
        /// GetHistorique sets the final line order.
        /// </summary>
        public static CsvLineOrganized<object> GetHistorique(Dictionary<string, List<AnswerData>> AKeyDic)
        {
            List<AnswerData> datas = new List<AnswerData>();
            foreach (var list in AKeyDic.Values)
            {
                datas.AddRange(list);
            }
            return GetHistorique(datas);
        }

        /// <summary>
        /// Reads one sent questionnaire's blob, attachment name and axis values, joined to its
        /// campaign. Throws EGtCalDataNotFound when AQId has no row and EGtCalDataNullBlob when the
        /// blob is NULL; in that second case ABlobName is already set and AValues is still null.
        /// With APreview, the bytes pass through Questionnaire.SetPreviewQst before they are
        /// returned.
        /// </summary>
        public static byte[] GetQstEnvoyeBlob(GT.Database.DB ADB, long AQId, bool APreview, out string ABlobName, out AxesValues AValues)
        {
            ABlobName = "";
            AValues = null;
            using (var command = ADB.CreateCommand(string.Format("SELECT Q.QSNT_ATTACHFILENAME, Q.QSNT_BLOB, Q.QSNT_KV_AXES_VALUES , C.CSNT_SECURITY_FLAGS, C.CSNT_P12, C.CSNT_P12_PWD FROM {0} Q INNER JOIN {1} C ON Q.CSNT_ID = C.CSNT_ID WHERE Q.QSNT_ID = {2}",
                                                                     ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                                                                   ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                                                     AQId)))
            {
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new EGtCalDataNotFound("Cannot find sent qst {0}", AQId);
                    }

                    ABlobName = reader.GetString(0);

                    object value = reader.GetValue(1);
                    if (Convert.IsDBNull(value))
                    {
                        throw new EGtCalDataNullBlob("Invalid qst sent blob for QId = {0}", AQId);
                    }

                    byte[] result = (byte[])value;
                    AValues = AxesValues.GetNewFromXml((byte[])reader.GetValue(2));
                    // As in GetAnswerBlob, the AnsCrypt bit decides whether the campaign's PKCS#12
                    // data is loaded with its password after EncryptionHelper.Decrypt; the
                    // returned bytes do not depend on it.
                    if ((Convert.ToInt32(reader.GetValue(3)) & ((int)SecurityFlags.AnsCrypt)) != 0)
                    {
                        byte[] P12 = (byte[])reader.GetValue(4);
                        string P12pwd = Convert.ToString(reader.GetValue(5));
                        X509Certificate2 Certif = new X509Certificate2(P12, EncryptionHelper.Decrypt(P12pwd));
                    }
                    if (APreview)
                    {
                        result = Soldebex.GT.QstX.Questionnaire.SetPreviewQst(result);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Returns the row with the latest ValidationTime, using a sorted copy so the input order
        /// is left alone. When two times are equal, a Validated row on the left sorts after the
        /// other row. Rows never validated carry DateTime.MinValue and sort first. An empty list
        /// makes Last throw.
        /// </summary>
        public static AnswerData GetLastValidationChange(List<AnswerData> ADatas)
        {
            List<AnswerData> Sorted = new List<AnswerData>(ADatas);
            Sorted.Sort(delegate (AnswerData d1, AnswerData d2)
            {
                int cr = DateTime.Compare(d1.ValidationTime, d2.ValidationTime);
                if (cr != 0)
                {
                    return cr;
                }
                if (d1.ValidationStatus == AnswerValidationStatus.Validated)
                {
                    return 1;
                }
                if (d2.ValidationStatus == AnswerValidationStatus.Validated)
                {
                    return -1;
                }
                return 0;
            });
            return Sorted.Last();
        }

        /// <summary>
        /// Combines the statuses of a group. The result is None when any answered row is still None
        /// or Draft, or when no row has an answer. Otherwise it is Validated if any row is
        /// validated, and Invalidated if none is. Example: two answered rows, one Invalidated and
        /// one Validated, give Validated. An empty list counts as having no answers and gives None.
        /// </summary>
        public static AnswerValidationStatus GetGlobalStatus(List<AnswerData> ADatas)
        {
            bool allnoanswers = true;
            foreach (var Data in ADatas)
            {
                // Only AId == 0 counts as no answer here, while the check below looks at AId > 0.
                allnoanswers = allnoanswers && (Data.AId == 0);

                if (Data.AId > 0)
                {
                    if (Data.ValidationStatus == AnswerValidationStatus.None || (Data.ValidationStatus == AnswerValidationStatus.Draft))
                    {
                        return AnswerValidationStatus.None;
                    }
                }
            }
            if (allnoanswers)
            {
                return AnswerValidationStatus.None;
            }
            // Unanswered rows are scanned here too; the loaders leave their ValidationStatus at
            // the enum default.
            foreach (var Data in ADatas)
            {
                if (Data.ValidationStatus == AnswerValidationStatus.Validated)
                {
                    return AnswerValidationStatus.Validated;
                }
            }
            return AnswerValidationStatus.Invalidated;
        }

        /// <summary>
        /// Picks the row that stands for a group: the first answered row with Validated status in
        /// list order, otherwise the row with the latest DateSent. If that latest date is
        /// DateTime.MinValue, no row has an answer date, and the row with the highest QId is used
        /// instead. Both sorts reorder the caller's list in place. Throws EGtException on a null or
        /// empty list.
        /// </summary>
        public static AnswerData GetValidatedOrLast(List<AnswerData> ADatas)
        {
            if (ADatas == null || ADatas.Count == 0)
            {
                throw new EGtException("ADatas == null || ADatas.Count");
            }

            foreach (var Data in ADatas)
            {
                if ((Data.AId > 0) && (Data.ValidationStatus == AnswerValidationStatus.Validated))
                {
                    return Data;
                }
            }

            ADatas.Sort((AnswerData a1, AnswerData a2) => { return DateTime.Compare(a1.DateSent, a2.DateSent); });

            AnswerData res = ADatas.Last();
            if (res.DateSent == DateTime.MinValue)
            {
                ADatas.Sort((AnswerData a1, AnswerData a2) =>
                {
                    // The sign of the long difference is returned as -1, 0 or 1 instead of casting
                    // it to int. Example: QIds 5 and 9 give -4, so 5 sorts first and Last returns
                    // 9.
                    long orders = a1.QId - a2.QId;
                    if (orders < 0)
                    {
                        return -1;
                    }
                    else if (orders > 0)
                    {
                        return 1;
                    }
                        return 0;
                });
                res = ADatas.Last();
            }
            return res;
        }


        #endregion

        #region IUtilSendEmail

        /// <summary>
        /// Clears both CC lists and refills them from every answer. SentAddress is split on ',' and
        /// ';' with empty parts dropped, and each non-empty EffectiveAddress is trimmed and added.
        /// Only the whole SentAddress is trimmed, so a space after a separator stays in the token:
        /// "p1; p2" gives "p1" and " p2". A null enumeration leaves both lists empty.
        /// </summary>
        public static void GatherCCInfo(IEnumerable<IAnswer> AAnswers, Message.CCInfo ACCInfo)
        {
            ACCInfo.Corresps.Clear();
            ACCInfo.Answerers.Clear();
            if (AAnswers == null)
            {
                return;
            }
            foreach (IAnswer Data in AAnswers)
            {
                if (!string.IsNullOrEmpty(Data.SentAddress))
                {
                    string[] tokens = Data.SentAddress.Trim().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var token in tokens)
                    {
                        ACCInfo.Corresps.Add(token);
                    }
                }
                if (!string.IsNullOrEmpty(Data.EffectiveAddress))
                {
                    ACCInfo.Answerers.Add(Data.EffectiveAddress.Trim());
                }
            }
        }

        /// <summary>
        /// Builds the mail items for one group of rows. The representative row from
        /// GetValidatedOrLast drives the questionnaire attachment and the per-row system variables,
        /// and both temp files are written under TmpDir with a name taken from the next Id sequence
        /// value. Recipients come either from the tag-expanded ToOverride or from the message's
        /// per-recipient logic over the gathered CC info. They are then removed from the CC lists,
        /// and each one gets one item with its own sequence id and the same attachments. Throws
        /// InvalidDataException without TmpDir or SysVars; a null Msg returns an empty list after
        /// that check.
        /// </summary>
        public static List<SMTP.SMTPSender.Item> BuildMailItemsForKey(GT.Database.DB ADB, List<AnswerData> AKeyList, BuildMailParams AParams, bool AOverWriteAdvData, Modele Model, DateTime DateArrete)
        {
            if (string.IsNullOrEmpty(AParams.TmpDir) || AParams.SysVars == null)
            {
                throw new InvalidDataException();
            }

            List<SMTP.SMTPSender.Item> result = new List<SMTP.SMTPSender.Item>();

            if (AParams.Msg == null)
            {
                return result;
            }

            // May reorder AKeyList in place when no row is validated. GetHistorique below sorts
            // its own copy, so the history order does not depend on this.
            AnswerData Data = GetValidatedOrLast(AKeyList);// la réponse validée ou la dernière
            string HistoFileName = null;
            string FileName = null;
            string blobName = null;
            // One sequence value names both temp files, so the H and Q files of a call share a
            // number. A value is taken even when neither file is written.
            string sname = (ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id)).ToString();
            if (AParams.DoHisto)
            {
                CsvLineOrganized<object> Histo = GetHistorique(AKeyList);
                if (Histo != null)
                {
                    // The path is joined with a backslash, giving for example TmpDir\H123.csv for
                    // sequence value 123.
                    HistoFileName = AParams.TmpDir + "\\H" + sname + ".csv";
                    Histo.SaveToFile(HistoFileName);
                }
            }
            if (AParams.DoQST)
            {
                byte[] arr;
                // For an answered representative row, the answer blob is used; otherwise the blob
                // of its sent questionnaire is used, and the axis values returned with it are not
                // used here.
                if (Data.AId > 0)
                {
                    arr = FilteredAnswers.GetAnswerBlob(ADB, Data.AId, AParams.Preview, out blobName);
                }
                else
                {
                    AxesValues sentaxesval;
                    arr = FilteredAnswers.GetQstEnvoyeBlob(ADB, Data.QId, AParams.Preview, out blobName, out sentaxesval);
                }
                if (AParams.DoQST)
                {
                    FileName = AParams.TmpDir + "\\Q" + sname + ".qstx";
                    IOUtils.SaveBytesToFile(FileName, arr);
                }
            }

            // A copy of the shared variables, so the per-row additions below do not carry over
            // into AParams for the next group.
            var sysvars = new List<SysVar>(AParams.SysVars);
            sysvars.Add(new SysVarAnswerStatus(Data.GetAnswerStatusText()));
            sysvars.Add(new SysVarDateAnswer(Data.DateSent));
            sysvars.Add(new SysVarDateReception(Data.DateReceived));
            sysvars.Add(new SysVarValidationComment(Data.ValidationComment));
            sysvars.Add(new SysVarValidationValidator(Data.Validator));
            sysvars.Add(new SysVarValidationTime(Data.ValidationTime));
            sysvars.Add(new SysVarDateLaunch(Data.DateLaunch));
            sysvars.Add(new SysVarUrlInstanceAnswer(Model.ProjectId, Model.Id, DateArrete, Data.QId));
            // The privilege is looked up from the sent address and the model, then published in
            // both language variants.
            var pri = User.GetUserPrivilegeFromEmail(ADB, Data.SentAddress, Model.Id);
            sysvars.Add(new SysVarUserPrivilegeFr(pri));
            sysvars.Add(new SysVarUserPrivilegeEn(pri));

            sysvars.Add(new SysVarUrlInstanceParams(null, null));

            Message.CCInfo ccinfo = new Message.CCInfo();
            List<IAnswer> lanswer = new List<IAnswer>();
            foreach (AnswerData adata in AKeyList)
            {
                lanswer.Add(adata);
            }
            FilteredAnswers.GatherCCInfo(lanswer, ccinfo);
            HashSet<string> dest = new HashSet<string>();
            // An override target is expanded with the merged sent and answer axis values, plain
            // and root, together with the system variables. The found flag is not checked, and the
            // result becomes a single recipient entry.
            if (AParams.Msg.AutoTo == MessageAutoTo.Overrided && !string.IsNullOrEmpty(AParams.Msg.ToOverride))
            {
                var values = AxesValues.Merge(AxesValues.Concat(Data.SentKVValues, Data.SentRootExKVValues), AxesValues.Concat(Data.KVValues, Data.RootExKVValues));
                bool found;
                var newto = TagUtils.UnTag(AParams.Msg.ToOverride, values.GetColumns(), values.GetValues(), sysvars, out found);
                dest.Add(newto);
            }
            else
            {
                dest = AParams.Msg.ProccessToForEach(ccinfo);
            }
            // Recipients are removed from both CC lists before the items are built, so nobody
            // appears as both recipient and copy.
            foreach (var address in dest)
            {
                ccinfo.Corresps.Remove(address);
                ccinfo.Answerers.Remove(address);
            }
            foreach (var address in dest)
            {
                SMTP.SMTPSender.Item item = AParams.Msg.CreateItemWithAutoForEach(address, ccinfo, AxesValues.Concat(Data.SentKVValues, Data.SentRootExKVValues), AxesValues.Concat(Data.KVValues, Data.RootExKVValues), sysvars);
                // The body is post-processed according to whether the address belongs to an
                // existing user; this check runs one query per recipient.
                if (User.Exists(ADB, address))
                {
                    item.BodyText = Message.RemoveFooter(item.BodyText);
                }
                else
                {
                    item.BodyText = Message.RemoveFooterKeyWords(item.BodyText);
                }
                // Each item takes its own sequence value, separate from the one that names the
                // temp files.
                item.Id = (ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id)).ToString();
                // The entity string comes from the sent axis values, not from the answer's.
                item.Entity = Data.SentKVValues.GetEntityString();
                if (!string.IsNullOrEmpty(HistoFileName))
                {
                    item.AddAttachment(HistoFileName, HISTO_DISPLAY_NAME);
                }
                if (!string.IsNullOrEmpty(FileName))
                {
                    // The questionnaire file is attached under the stored blob name, with its
                    // extension replaced by .qstx.
                    item.AddAttachment(FileName, Path.ChangeExtension(blobName, ".qstx"));
                }
                result.Add(item);
            }
            return result;
        }
        #endregion
    }



}
