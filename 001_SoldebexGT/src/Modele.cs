/*
 * Holds a questionnaire or spreadsheet model record together with its messages, and moves both
 * between database rows and XML. Modele loads one model row, with optional blob, spreadsheet and
 * messages. It writes changes back through an update or an insert, and it deletes a model only
 * after checking for rows that depend on it. MessageList carries the messages and syncs them with
 * the message table by id: stored rows not in the list are deleted, positive ids are updated and
 * the rest are inserted. The model type decides which message types are required. Any required
 * type that is missing is filled from the default messages before messages are saved, or right
 * after they are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.IO;
using System.Xml;
using Soldebex.GT.Database;
using System.Xml.Linq;

namespace Soldebex.GT
{
    /* MessageList */
   
    public class MessageList
    {
        /// <summary>
        /// Backing list kept in insertion order. The indexer, Count and RemoveAt work on positions
        /// in it, and both loaders clear it first so that repeated loads do not pile up.
        /// </summary>
        protected readonly List<Message> m_List = new List<Message>();

        public MessageList()
        {
        }

        public void Clear()
        {
            m_List.Clear();
        }

        public void Add(Message AMessage)
        {
            m_List.Add(AMessage);
        }

        public void RemoveAt(int AIndex)
        {
            m_List.RemoveAt(AIndex);
        }

        /// <summary>
        /// Linear scan that returns on the first match; an empty list gives false. Modele uses it
        /// to find required message types that still need a default message.
        /// </summary>
        public bool ContainsType(MessageType AType)
        {
            for (int i = 0; i < m_List.Count; i++)
            {
                if (m_List[i].Type == AType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a new list that holds the same Message references of the given type, so changes
        /// to those objects show in both lists. The source list itself is left unchanged.
        /// </summary>
        public MessageList SubList(MessageType AType)
        {
            MessageList l = new MessageList();
            foreach (Message o in m_List)
            {
                if (o.Type == AType)
                {
                    l.Add(o);
                }
            }

            return l;
        }

        /* MESSAGES FROM DB */

        public void FromDB(DB ADB, long AModeleId)
        {
            // Reloading replaces the current content instead of appending to it.
            Clear();
            string QUERY;
            // The base select comes from Message. It is extended here with a join on the model
            // table so that only messages of AModeleId are read, and the alias G refers to the
            // table named in that base query.
            QUERY = Message.GetBaseSelectQuery(ADB);
            QUERY += String.Format("INNER JOIN {0} M ON M.MDL_ID = G.MDL_ID ", ADB.GTTableName(GTDBConsts.GTTable.Modele));
            QUERY += String.Format("WHERE (M.MDL_ID = {0})", AModeleId);

            using (DBCommand cmd = ADB.CreateCommand(QUERY))
            {
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // One Message is built per row, in reader order.
                        Add(Message.GetFromReader(r));
                    }
                }
            }
        }

        /* MESSAGES FROM XML */
        public void FromXml(XElement ARoot, string AMessagesNode, string AMessageNode)
        {
            // Passing null as the type filter keeps every message element.
            FromXml(ARoot, AMessagesNode, AMessageNode, null);

        }
        public void FromXml(XElement ARoot, string AMessagesNode, string AMessageNode, List<MessageType> ATypes)
        {
            // The list is emptied before the node lookup, so an absent messages node leaves an
            // empty list rather than the old content.
            Clear();
            XElement MSG_NODE = ARoot.Element(AMessagesNode);
            if (MSG_NODE == null)
                return;

            foreach (XElement I in MSG_NODE.Elements(AMessageNode))
            {
                // Each element is parsed with -1 passed as the id argument.
                Message Temp = Message.FromXml(I, -1);

                // With a filter, messages of other types are dropped silently. Modele passes its
                // own MessagesTypes() here, so an XL model keeps only XLSSend messages.
                if (ATypes != null)
                {
                    if (ATypes.Contains(Temp.Type))
                    {
                        Add(Temp);
                    }
                }
                else
                {
                    Add(Temp);
                }
            }
        }

        /* XML */

        public void ToXml(XmlWriter AWriter, string ARootNode)
        {
            // Wraps each message's own XML in one element named ARootNode. An empty list still
            // writes that element, with an explicit end tag.
            AWriter.WriteStartElement(ARootNode);
            foreach (Message Current in m_List)
            {
                Current.ToXml(AWriter);
            }
            AWriter.WriteFullEndElement();
        }

        /* DB Update */
        public void UpdateDBModeleMessages(DB ADB, long AModeleId, int AMinCount, User AUser = null)
        {
            // VERIFCATION DES MESSAGES INSERTIONS/MISES JOUR (au cas ou tous les messages ne soient pas envoyés par un web service.

            if( Count < AMinCount )
            {
                 // This guard runs before any database change. For a QST model, Modele passes 11
                 // as AMinCount, so a list of 10 messages throws and nothing is deleted or
                 // written.
                 throw new EGtCalDataInvalidData("Missings messages: expected at least {0} vs {1}", AMinCount, Count);
            }
            
            // Every message id currently stored for the model; ids not found among the incoming
            // messages are deleted below.
            List<long>MessagesToDel = new List<long>();
            using (DBCommand cmd = ADB.CreateCommand("SELECT MSG_ID FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Message),AModeleId ))
            {
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    while(r.Read())
                    {
                        MessagesToDel.Add(Convert.ToInt64(r.GetValue(0)));
                    }
                }
            }

            // Only positive ids count as existing rows. Messages with an id of 0 or less are
            // treated as new and are inserted in the last loop.
            HashSet<long> MessageIdUsed = new HashSet<long>();
            foreach (Message iMSG in m_List)
            {
                if (iMSG.Id > 0)
                {
                    MessageIdUsed.Add(iMSG.Id);
                }
            }

            // When no incoming message carries a stored id, all of the model's messages are
            // removed with one statement instead of row by row, and the whole list is then
            // inserted afresh.
            if (MessageIdUsed.Count == 0)
            {
                using (DBCommand delCmd = ADB.CreateCommand("DELETE FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Message), AModeleId ))
                {
                    delCmd.ExecuteNonQuery();
                }
            }
            else
            {
                // Example: stored ids 5, 6 and 7 with incoming ids 5 and 7 delete row 6 only; rows
                // 5 and 7 are then updated.
                foreach (long i in MessagesToDel)
                {
                    if (!MessageIdUsed.Contains(i))
                    {
                        GTObject.DefaultDeleteDB(ADB, GTDBConsts.GTTable.Message, i);
                    }
                }
            }

            // Deletes happen before any update or insert. Positive ids update their own row; every
            // other message is inserted under AModeleId. AUser may be null and is passed through
            // as is.
            foreach (Message iMSG in m_List)
            {
                if (iMSG.Id > 0)
                {
                    iMSG.UpdateDB(ADB, AUser);
                }
                else
                {
                    iMSG.InsertIntoDB(ADB, AModeleId, AUser);
                }
            }
        }

        /// <summary>
        /// Read-only positional access; an index outside 0..Count-1 throws from the underlying
        /// List.
        /// </summary>
        public Message this[int index]
        {
            get { return m_List[index]; }
        }

        public int Count
        {
            get { return m_List.Count; }
        }
    }

    /* Qst */
    public class Modele : GTNamedObject
    {
        // FIELDS
        protected string m_BlobName;
        /// <summary>
        /// -1 means no project. Both constructors set it, and FromXml uses it when the ProjectId
        /// element is empty.
        /// </summary>
        protected long m_ProjectId;
        /// <summary>
        /// Main file content, null when not loaded. UpdateDB rewrites the blob-related columns and
        /// checks the type only when this is set.
        /// </summary>
        protected Byte[] m_Blob;

        /// <summary>
        /// Hook that FromXml calls right after m_Blob is decoded from base64. The base version does
        /// nothing, and classes produced by ModeleFactory can override it to react to the new
        /// content.
        /// </summary>
        internal virtual void PostProcessBlobFromXml()
        {

        }
        
        /// <summary>
        /// The two refusal flags share one database column as bits 1 and 2; FromDB unpacks them,
        /// and UpdateDB and InsertDB pack them.
        /// </summary>
        protected bool m_PollSendFirst;
        protected bool m_PollSendNext;
        protected bool m_PollSendRefusCampClosed;
        protected bool m_PollSendRefusQstClosed;
        /// <summary>
        /// Raw XML bytes that SaveCompartmentsXML copies into the output as nodes; null when the
        /// column is NULL.
        /// </summary>
        protected Byte[] m_CompartmentsXML;

        protected bool m_UserAddrValidation;
        
        protected string m_Description;
        protected Byte[] m_Preview;

        /// <summary>
        /// Holds MODELE_UKN, MODELE_QST or MODELE_XL. It selects the required message types and,
        /// for QST, whether InsertDB may create the default actions.
        /// </summary>
        protected int m_Type = MODELE_UKN;
        /// <summary>
        /// Filled from the joined project table in FromDB and written by ToXml; empty when no
        /// project row matches.
        /// </summary>
        protected string m_ProjectName = "";
public const char AXESFILTRANTS_SEP = ';';

        /// <summary>
        /// Any negative type counts as unknown, and the XML readers test for it with Type &lt; 0.
        /// </summary>
        public const int MODELE_UKN = -1;
        public const int MODELE_QST = 0;
        public const int MODELE_XL = 1;


        /// <summary>
        /// Readonly, so the list instance is never replaced; loading clears and refills it in
        /// place.
        /// </summary>
        protected readonly MessageList m_Messages = new MessageList();

        protected string m_ExcelName = "";
        /// <summary>
        /// Starts as DateTime.MinValue rather than null, so HasValue is true and ToXml writes these
        /// stamps even when nothing was loaded into them.
        /// </summary>
        protected DateTime? m_ExcelTimeStamp = DateTime.MinValue;

        protected DateTime? m_FileTimeStamp = DateTime.MinValue;
        /// <summary>
        /// Optional spreadsheet content. ToXml and UpdateDB skip it while it is null.
        /// </summary>
        protected Byte[] m_Excel;

        // CONSTRUCTORS

        public Modele()
        {
            // A default instance keeps its type as MODELE_UKN from the field initializer.
            m_ProjectId = -1;
        }

        public Modele(long AId, int AType)
        {
            m_Id = AId;
            m_Type = AType;
            m_ProjectId = -1;
        }

        public override GTDBConsts.GTTable Table()
        {
            return GTDBConsts.GTTable.Modele;
        }

        public override GTDBConsts.GTSequence Sequence()
        {
            return GTDBConsts.GTSequence.Modele;
        }

        /// <summary>
        /// Maps a file name to a type through the IOUtils extension checks. Null or empty names,
        /// and names that fit neither family, give MODELE_UKN (-1).
        /// </summary>
        public static int ModelTypeFromBlobName(string ABlobName)
        {
            if (string.IsNullOrEmpty(ABlobName))
            {
                return MODELE_UKN;
            }
            else if (IOUtils.IsQST(ABlobName) || IOUtils.IsOldQST(ABlobName))
            {
                return MODELE_QST;
            }
            else if (IOUtils.IsXLS(ABlobName) || IOUtils.IsXLSXorM(ABlobName))
            {
                return MODELE_XL;
            }
            else
            {
                return MODELE_UKN;
            }
        }


        /// <summary>
        /// Reads only the identity fields into a SmallModel and resolves the type the same way
        /// FromXml does. defaultProjectName is handed to the ProjectName read.
        /// </summary>
        public static SmallModel GetSmallFromXml( XElement ARoot, long AId, string defaultProjectName="")
        {
            string blobName = XmlUtils.ReadXmlEltStr(ARoot, "BlobName");
            int Type = XmlUtils.ReadXmlEltInt32(ARoot, "Type", MODELE_UKN); // it's optional 
            // An explicit Type element wins. Only when it is missing or negative is the type
            // derived from the blob name; for example, a name IOUtils classes as a spreadsheet
            // gives 1.
            if (Type < 0)
            { // try to compute it from blob name
                Type = ModelTypeFromBlobName(blobName);
            }

            // A negative value here means neither the element nor the blob name gave a known type.
            if (Type < 0)
                throw new EGtCalDataInvalidData("Model type missing or invalid");

            SmallModel r = new SmallModel(
                AId,
                XmlUtils.ReadXmlEltStr(ARoot, "Name"),
                Type,
                XmlUtils.ReadXmlEltInt64(ARoot, "ProjectId"),
                XmlUtils.ReadXmlEltStr(ARoot, "ProjectName", defaultProjectName)
                );

            return r;
        }
        // XML
        public static Modele FromXml(XElement ARoot, long AId, bool AMessages)
        {
            // Data holds the base64 blob; it is decoded further down only when BlobName is also
            // non-empty.
            string data = XmlUtils.ReadXmlEltStr(ARoot, "Data");
            string blobName = XmlUtils.ReadXmlEltStr(ARoot, "BlobName");
            
            int Type = XmlUtils.ReadXmlEltInt32(ARoot, "Type", MODELE_UKN); // it's optional 

            if (Type < 0)
            { // try to compute it from blob name
              Type = ModelTypeFromBlobName(blobName);
            }

            if (Type < 0)
                throw new EGtCalDataInvalidData("Model type missing or invalid");

            // The factory picks the concrete Modele class for this type, so subclass overrides
            // such as PostProcessBlobFromXml apply to the object returned.
            Modele r = ModeleFactory.GetNewModele(Type);

            // A QST blob name always ends up with the .qstx extension, whatever the XML carried;
            // for example, "survey.qst" becomes "survey.qstx".
            if (Type == MODELE_QST)
            {
                // change extension if needed
                blobName = Path.ChangeExtension(blobName, ".qstx");
            }

            

            r.m_Id = AId;
            r.Name = XmlUtils.ReadXmlEltStr(ARoot, "Name");
            
            // These element names must match the ones ToXml writes, so both methods have to change
            // together.
            r.m_PollSendFirst = XmlUtils.ReadXmlEltBool(ARoot, "PollSendFirst");
            r.m_PollSendNext = XmlUtils.ReadXmlEltBool(ARoot, "PollSendNext");
            r.m_PollSendRefusCampClosed = XmlUtils.ReadXmlEltBool(ARoot, "PollSendRefusCampClosed");
            r.m_PollSendRefusQstClosed = XmlUtils.ReadXmlEltBool(ARoot, "PollSendRefusQstClosed");
            r.m_UserAddrValidation = XmlUtils.ReadXmlEltBool(ARoot, "UseAddrValidation");

            // An empty or missing ProjectId element means no project (-1). Any other text must
            // parse as a 64-bit integer, or Convert throws.
            string v = XmlUtils.ReadXmlEltStr(ARoot, "ProjectId");
            if (v != null && v != "")
            {
                r.m_ProjectId = Convert.ToInt64(v);
            }  
            else
            {
                r.m_ProjectId = -1;
            }
            r.m_Description = XmlUtils.ReadXmlEltStr(ARoot, "Description");
            
            // Blob name and type are stored only when a blob name exists; otherwise the fields
            // keep whatever the factory-built object holds.
            if( !string.IsNullOrEmpty( blobName) )
            {
                r.m_BlobName = blobName;
                r.m_Type = Type;
            }

            // Decoding needs both strings, and text that is not valid base64 makes Convert throw a
            // FormatException.
            if (!string.IsNullOrEmpty(blobName) && !string.IsNullOrEmpty(data))
            {
                r.m_Blob = Convert.FromBase64String(data);
                r.PostProcessBlobFromXml();
            }

            string preview = XmlUtils.ReadXmlEltStr(ARoot, "Preview");
            if (!string.IsNullOrEmpty(preview))
            {
              r.m_Preview = Convert.FromBase64String(preview);
            }
            
            r.m_ExcelName = XmlUtils.ReadXmlEltStr(ARoot, "ExcelName", true);
            // Both timestamps are turned into UTC so that they match the Zulu strings ToXml
            // writes.
            if (XmlUtils.TryReadXmlEltDateTime(ARoot, "ExcelTimeStamp", out DateTime dt))
            {
                r.m_ExcelTimeStamp = dt.ToUniversalTime();
            }

            string excelData = XmlUtils.ReadXmlEltStr(ARoot, "Excel");
            if (!string.IsNullOrEmpty(excelData) )
            {
                r.m_Excel = Convert.FromBase64String(excelData);
            }

            if (XmlUtils.TryReadXmlEltDateTime(ARoot, "FileTimeStamp", out dt))
            {
                r.m_FileTimeStamp = dt.ToUniversalTime();
            }

            // Messages are optional. When AMessages is false the list stays empty; when it is
            // true, only messages of this model's required types are kept.
            if (AMessages)
            {
                r.m_Messages.FromXml(ARoot, "Messages", "Message", r.MessagesTypes());
            }
            
            return r;
        }

        public void ToXml(XmlWriter AWriter)
        {
            // Full export, including both the blob and the spreadsheet content.
            ToXml(AWriter, true,true);
        }

        /// <summary>
        /// Writes child elements only; the caller supplies the enclosing element. Binary fields go
        /// out as base64 inside CDATA and are skipped while null. Data and Excel can also be left
        /// out through the flags, but Preview is always written when present.
        /// </summary>
        public void ToXml(XmlWriter AWriter, bool ASaveBlob, bool ASaveExcel)
        {
            XmlUtils.WriteStringToXml(AWriter, "Id", this.Id.ToString());
            XmlUtils.WriteStringToXml(AWriter, "Name", this.Name);
            XmlUtils.WriteStringToXml(AWriter, "ProjectId", m_ProjectId.ToString());
            XmlUtils.WriteStringToXml(AWriter, "ProjectName", m_ProjectName);
            XmlUtils.WriteStringToXml(AWriter, "BlobName", m_BlobName);
            XmlUtils.WriteStringToXml(AWriter, "Type", m_Type.ToString());
            XmlUtils.WriteBoolToXml(AWriter, "PollSendFirst", m_PollSendFirst);
            XmlUtils.WriteBoolToXml(AWriter, "PollSendNext", m_PollSendNext);
            XmlUtils.WriteBoolToXml(AWriter, "PollSendRefusCampClosed", m_PollSendRefusCampClosed);
            XmlUtils.WriteBoolToXml(AWriter, "PollSendRefusQstClosed", m_PollSendRefusQstClosed);
            XmlUtils.WriteBoolToXml(AWriter, "UseAddrValidation", m_UserAddrValidation);
            XmlUtils.WriteStringToXml(AWriter, "Description", m_Description);
            
            if(ASaveBlob && m_Blob != null)
            {
              AWriter.WriteStartElement("Data");
              AWriter.WriteCData(Convert.ToBase64String(m_Blob));
              AWriter.WriteFullEndElement();
            }

            if(m_Preview != null)
            {
              AWriter.WriteStartElement("Preview");
              AWriter.WriteCData(Convert.ToBase64String(m_Preview));
              AWriter.WriteFullEndElement();
            }

            if (ASaveExcel && m_Excel != null )
            {
                AWriter.WriteStartElement("Excel");
                AWriter.WriteCData(Convert.ToBase64String(m_Excel));
                AWriter.WriteFullEndElement();
            }

            XmlUtils.WriteStringToXml(AWriter, "ExcelName", m_ExcelName);
            // Each stamp is written only when it has a value, as a Zulu string that FromXml reads
            // back into UTC.
            if( m_ExcelTimeStamp.HasValue) XmlUtils.WriteStringToXml(AWriter, "ExcelTimeStamp", ConvertUtils.AsZuluStr(m_ExcelTimeStamp.Value));
            if ( m_FileTimeStamp.HasValue) XmlUtils.WriteStringToXml(AWriter, "FileTimeStamp", ConvertUtils.AsZuluStr(m_FileTimeStamp.Value));

            // Messages come before the copied compartments XML, which is appended as is.
            m_Messages.ToXml(AWriter, "Messages");     
            SaveCompartmentsXML(AWriter);
        }

        /// <summary>
        /// Returns the same content as the writer overload, wrapped in ARootNode, as a string.
        /// </summary>
        public string ToXml( string ARootNode, bool ASaveBlob, bool ASaveExcel)
        {

            MemoryStream MS;
            using (XmlWriter Writer = XmlUtils.GetNewWriter(out MS, false))
            {
                Writer.WriteStartElement(ARootNode);
                ToXml(Writer, ASaveBlob, ASaveExcel);
                Writer.WriteFullEndElement();
                // Closing the writer before reading the stream makes sure its buffered output has
                // reached MS.
                Writer.Close();
                return StringUtils.StreamToString(MS);
            }
        }

        public void SaveCompartmentsXML(XmlWriter AWriter)
        {
            if (m_CompartmentsXML != null)
            {
                // The stored bytes are parsed, so they are re-emitted as XML nodes rather than as
                // escaped text.
                using (XmlReader theReader = XmlReader.Create(new MemoryStream(m_CompartmentsXML)))
                {
                    // MoveToContent skips the declaration and leading whitespace, so WriteNode
                    // copies the root element and its whole subtree; false means default
                    // attributes are not added.
                    theReader.MoveToContent();
                    AWriter.WriteNode(theReader, false);
                }
            }
        }

        /// <summary>
        /// Required message types by model type: 11 for QST, 1 for XL and none for any other value.
        /// UpdateDB uses the count as the minimum number of messages, and the list drives
        /// AddMissingDefaultMessages and the XML filter.
        /// </summary>
        public List<MessageType> MessagesTypes()
        {
            List<MessageType> MessageTypes = new List<MessageType>();
            switch (m_Type)
            {
                case MODELE_QST:
                    {
                        MessageTypes.Add(MessageType.QstSend);
                        MessageTypes.Add(MessageType.AnswerARFirst);
                        MessageTypes.Add(MessageType.AnswerARNext);
                        MessageTypes.Add(MessageType.AnswerRefusedCampClosed);
                        MessageTypes.Add(MessageType.EndCampaign);
                        MessageTypes.Add(MessageType.FollowUp);
                        MessageTypes.Add(MessageType.AnswerRefusedQstClosed);
                        MessageTypes.Add(MessageType.AccountCreated);
                        MessageTypes.Add(MessageType.AnswerValidated);
                        MessageTypes.Add(MessageType.AnswerInvalidated);
                        MessageTypes.Add(MessageType.AnswerDraft);
                        break;
                    }
                case MODELE_XL:
                    {
                        MessageTypes.Add(MessageType.XLSSend);
                        break;
                    }
            }
            return MessageTypes;
        }


        /// <summary>
        /// Empty hooks for subclasses. InsertDB always calls this one; UpdateDB calls it only when
        /// a new blob is present. Throwing from it stops the write before the model row changes.
        /// </summary>
        protected virtual void CheckBeforeInsertUpdate()
        {
        }

        /// <summary>
        /// Called first by both UpdateDB and InsertDB, so an exception here stops the write before
        /// any SQL runs.
        /// </summary>
        protected virtual void CheckUseValidationAddress()
        {
        }

        /// <summary>
        /// Creates a follow-up action named after the model, with an empty configuration. InsertDB
        /// calls this and the close action below only for QST models when asked to, and DeleteDB
        /// removes both action types before checking for other actions.
        /// </summary>
        public void InsertDefautFollowUpAction(DB ADB, User AUser)
        {
            string arg = String.Format("Relance {0}", this.Name);
            Actions.GTAction.InsertDB(ADB, AUser, arg, "", this.m_Id, Actions.GTAction.ACT_RELANCE_CAMP, Actions.GTActionRelance.EmptyConfig(), 0L, false, false);
        }

        public void InsertDefaultCloseCampAction(DB ADB, User AUser)
        {
            string arg = String.Format("Fermeture {0}", this.Name);
            Actions.GTAction.InsertDB(ADB, AUser, arg, "", this.m_Id, Actions.GTAction.ACT_CLOSE_CAMP, Actions.GTActionCloseCampaign.EmptyConfig(), 0L, false, false);
        }
        /// <summary>
        /// Loads one model row. ALoadBlob and ALoadExcel append optional columns at the end of the
        /// select, which shifts their reader positions. Throws when the row is missing, or when the
        /// blob is requested but stored as NULL.
        /// </summary>
        public virtual void FromDB(DB ADB, long AMId, bool ALoadBlob, bool ALoadMessages, bool ALoadExcel)
        {
            string QUERY = "";
            // Example: asking for both gives ", MDL_BLOB, MDL_EXCELBLOB", and asking for the
            // spreadsheet only gives ", MDL_EXCELBLOB".
            if (ALoadBlob) QUERY += ", MDL_BLOB";
            if (ALoadExcel) QUERY += ", MDL_EXCELBLOB";

            // The LEFT JOIN keeps the model even when no project row matches; PJT_NAME is then
            // NULL and m_ProjectName becomes empty.
            using (DBCommand cmd = ADB.CreateCommand(
                String.Format("SELECT MDL_TYPE, MDL_NAME, MDL_BLOBNAME " +
                ", MDL_POLL_SENDFIRST, MDL_POLL_SENDNEXT, MDL_POLL_SENDREFUSCLOSED " +
                ", MDL_COMPARTMENTS, MDL_USE_ADDRVALIDATION, M.PJT_ID, MDL_PREVIEW, MDL_DESC, PJT_NAME " +
                ", MDL_EXCELNAME, MDL_EXCELTIMESTAMP, MDL_FILETIMESTAMP {0} FROM {1} M LEFT JOIN {2} P ON M.PJT_ID = P.PJT_ID WHERE MDL_ID = {3}",
                QUERY,
                ADB.GTTableName(GTDBConsts.GTTable.Modele),
                ADB.GTTableName(GTDBConsts.GTTable.Project),
                AMId
                )))
            {
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        throw new EGtCalDataNotFound("Cannot find model {0}", AMId);
                    }
                    m_Id = AMId;
                    m_Type = Convert.ToInt32(r.GetValue(0));
                    Name = r.GetString(1);
                    m_BlobName = r.GetString(2);
                    m_PollSendFirst = Convert.ToInt32(r.GetValue(3)) != 0;
                    m_PollSendNext = Convert.ToInt32(r.GetValue(4)) != 0;
                    int iPollSendRefus = Convert.ToInt32(r.GetValue(5));
                    // Bit 1 is the campaign-closed refusal and bit 2 the questionnaire-closed
                    // refusal. A stored 3 sets both flags, and a stored 2 sets only the second.
                    m_PollSendRefusCampClosed = (iPollSendRefus & 1) != 0;
                    m_PollSendRefusQstClosed = (iPollSendRefus & 2) != 0;
                    object obj = r.GetValue(6);
                    if (!Convert.IsDBNull(obj))
                    {
                        m_CompartmentsXML = (Byte[])obj;
                    }
                    else
                    {
                        m_CompartmentsXML = null;
                    }
                    m_UserAddrValidation = Convert.ToInt32(r.GetValue(7)) != 0;
                    m_ProjectId = Convert.ToInt64(r.GetValue(8));

                    obj = r.GetValue(9);
                    if (!Convert.IsDBNull(obj))
                    {
                        m_Preview = (Byte[])obj;
                    }
                    else
                    {
                        m_Preview = null;
                    }
                    // for backward compatibility nullable
                    if( !Convert.IsDBNull(r.GetValue(10))) m_Description = r.GetString(10);
                    else m_Description = "";

                    if (!Convert.IsDBNull(r.GetValue(11))) m_ProjectName = r.GetString(11);
                    else m_ProjectName = "";

                    if (!Convert.IsDBNull(r.GetValue(12)))
                    {
                        m_ExcelName = r.GetString(12);
                    }
                    else
                    {
                        m_ExcelName = "";
                    }

                    // When a timestamp is NULL the field keeps its earlier value, which is
                    // DateTime.MinValue on a fresh object.
                    if (!Convert.IsDBNull(r.GetValue(13)))
                    {
                        m_ExcelTimeStamp = ConvertUtils.AsZulu(r.GetDateTime(13));
                    }

                    if (!Convert.IsDBNull(r.GetValue(14)))
                    {
                        m_FileTimeStamp = ConvertUtils.AsZulu(r.GetDateTime(14));
                    }

                    object objBlob = null;
                    object objExcel = null;
                    // With the blob requested, the blob is column 15 and the spreadsheet column
                    // 16. With only the spreadsheet requested, the spreadsheet is column 15.
                    if (ALoadBlob)
                    {
                        objBlob = r.GetValue(15);
                        if (Convert.IsDBNull(objBlob))
                        {
                            throw new EGtCalDataNullBlob("Invalid blob for model {0}", AMId);
                        }

                        if (ALoadExcel)
                        {
                            objExcel = r.GetValue(16);
                        }
                    }
                    else
                    {
                        if (ALoadExcel)
                        {
                            objExcel = r.GetValue(15);
                        }
                    }

                    if(ALoadBlob)
                    {
                        m_Blob = (Byte[])objBlob;
                    }
                    else
                    {
                        // Not loading the blob clears it, so a later UpdateDB on this object
                        // leaves the blob columns and the stored type unchecked and untouched.
                        m_Blob = null;
                    }

                    if (ALoadExcel && !Convert.IsDBNull(objExcel))
                    {
                        m_Excel = (Byte[])objExcel; 
                    }
                    else
                    {
                        m_Excel = null;
                    }
                }
            }

            // After loading, any required type still missing gets a default message, which is
            // inserted into the database at once under this model with no user.
            if (ALoadMessages)
            {
                m_Messages.FromDB(ADB, this.Id); AddMissingDefaultMessages(ADB, true);
            }
        }

        /// <summary>
        /// Fills in required message types that m_Messages lacks, taking them from the default
        /// message table. That table is read once, and only if something is missing. The first
        /// default of each type is copied, and a type with no default throws. With insert true each
        /// new message is written at once; otherwise the caller saves it later.
        /// </summary>
        private void AddMissingDefaultMessages(DB ADB,bool insert=false, User AUser = null)
        {
            List<MessageType> requiredMessageTypes = MessagesTypes();
            List<DefaultMessage> dflMessages = null;
            foreach (MessageType MSGType in requiredMessageTypes)
            {
                if (!m_Messages.ContainsType(MSGType))
                {
                    if (dflMessages == null)
                    {
                        dflMessages = DefaultMessage.GetDefaultMessages(ADB);
                    }

                    Message Msg = null;
                    foreach (DefaultMessage iDflMSG in dflMessages)
                    {
                        if (iDflMSG.Type == MSGType)
                        {
                            Msg = new Message(iDflMSG);
                            break;
                        }
                    }

                    if (Msg == null)
                    {
                        throw new EGtException("Msg == null !");
                    }

                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "add default msg type:  {0}", MSGType);
                    if( insert)
                    {
                        Msg.InsertIntoDB(ADB, m_Id, AUser);
                    }

                    m_Messages.Add(Msg);
                }
            }
        }

        /// <summary>
        /// Reads the current name and type first. The row must exist, and when new blob content is
        /// present the type must not change.
        /// </summary>
        public void UpdateDB(DB ADB, User AUser, bool AMessages)
        {
            CheckUseValidationAddress();

            int oldType;
            string oldName;
            using (DBCommand cmd = ADB.CreateCommand(
                String.Format("SELECT MDL_NAME, MDL_TYPE FROM {0} WHERE MDL_ID = {1}",
                ADB.GTTableName(GTDBConsts.GTTable.Modele),
                this.Id
                )))
            {
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        throw new EGtCalDataNotFound("Cannot find model {0}", this.Id);
                    }
                    oldName = r.GetString(0);
                    oldType = Convert.ToInt32(r.GetValue(1));
                }
            }

            // Same bit packing that FromDB unpacks: bit 1 for a closed campaign, bit 2 for a
            // closed questionnaire.
            int iPollSendRefus = 0;
            if (m_PollSendRefusCampClosed) iPollSendRefus |= 1;
            if (m_PollSendRefusQstClosed) iPollSendRefus |= 2;
            // These columns are always updated. Optional columns are added only when their data is
            // present, so a null blob, spreadsheet or description leaves the stored values as they
            // are. Project id and type are never updated here.
            List<string> colsToUpdate = new List<string>();
            colsToUpdate.Add("MDL_NAME");
            colsToUpdate.Add("MDL_POLL_SENDFIRST");
            colsToUpdate.Add("MDL_POLL_SENDNEXT");
            colsToUpdate.Add("MDL_POLL_SENDREFUSCLOSED");
            colsToUpdate.Add("USR_ID_UPDATE");
            colsToUpdate.Add("MDL_UPDATE_TIME");
            colsToUpdate.Add("MDL_USE_ADDRVALIDATION");

            if (m_Blob != null )
            {
                CheckBeforeInsertUpdate();
                if (oldType != m_Type)
                {
                    throw new EGtCalDataTypeMismatch("Cannot change model type from {0} to {1}", oldType, m_Type);
                }
                colsToUpdate.Add("MDL_BLOBNAME");
                colsToUpdate.Add("MDL_BLOB");
                colsToUpdate.Add("MDL_FILETIMESTAMP");
                colsToUpdate.Add("MDL_COMPARTMENTS");
                if( m_Preview != null)
                {
                    colsToUpdate.Add("MDL_PREVIEW");
                }   
            }

            if (m_Excel != null)
            {
                colsToUpdate.Add("MDL_EXCELNAME");
                colsToUpdate.Add("MDL_EXCELBLOB");
                colsToUpdate.Add("MDL_EXCELTIMESTAMP");
            }


            if (m_Description != null && m_Description != "")
            {
                colsToUpdate.Add("MDL_DESC");
            }
                        
            using (DBCommand cmd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.Modele, "MDL_ID", this.m_Id, colsToUpdate.ToArray()))
            {
                // Parameters are filled by position, so this sequence must follow the same order
                // and the same conditions used to build colsToUpdate.
                int p = 0;
                cmd.Parameters[p++].Value = this.Name;
                cmd.Parameters[p++].Value = (m_PollSendFirst ? 1 : 0);
                cmd.Parameters[p++].Value = (m_PollSendNext ? 1 : 0);
                cmd.Parameters[p++].Value = iPollSendRefus;
                // AUser is dereferenced here, so the update needs a user even though the message
                // methods accept null.
                cmd.Parameters[p++].Value = AUser.Id;
                cmd.Parameters[p++].Value = DateTime.UtcNow;
                cmd.Parameters[p++].Value = (m_UserAddrValidation ? 1 : 0);

                if (m_Blob != null)
                {
                    cmd.Parameters[p++].Value = m_BlobName;
                    cmd.Parameters[p++].Value = m_Blob;
                    cmd.Parameters[p++].Value = DateTime.UtcNow;
                    cmd.Parameters[p++].Value = m_CompartmentsXML;
                    if( m_Preview != null)
                    {
                        cmd.Parameters[p++].Value = m_Preview;
                    }
                }

                if (m_Excel != null )
                {
                    cmd.Parameters[p++].Value = m_ExcelName;
                    cmd.Parameters[p++].Value = m_Excel;
                    cmd.Parameters[p++].Value = DateTime.UtcNow;
                }

                if (m_Description != null && m_Description != "")
                {
                    cmd.Parameters[p++].Value = m_Description;
                }


                cmd.ExecuteNonQuery();
            }
            
            // Messages sync only when requested and when the list is not empty. Defaults are added
            // in memory first, so once every required type is present the minimum-count check in
            // UpdateDBModeleMessages passes and the new defaults are inserted along with the rest.
            if (AMessages && m_Messages.Count > 0)
            {
                AddMissingDefaultMessages(ADB);// in case any message type is missing (so user won't have to specify them all
                m_Messages.UpdateDBModeleMessages(ADB, this.Id, MessagesTypes().Count, AUser);
            }
        }

        /// <summary>
        /// Inserts a new row under a fresh id taken from the model sequence, stores that id in m_Id
        /// and returns it. All 21 columns are written, and the parameter indexes follow the column
        /// list order.
        /// </summary>
        public Int64 InsertDB(DB ADB, User AUser, bool ACreateDefaultActions)
        {
            CheckUseValidationAddress();
            CheckBeforeInsertUpdate();

            int iPollSendRefus = 0;
            if (m_PollSendRefusCampClosed) iPollSendRefus |= 1;
            if (m_PollSendRefusQstClosed) iPollSendRefus |= 2;

            // The id is assigned before the insert so that the default actions and messages below
            // link to the new model.
            m_Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Modele);
            using (DBCommand cmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.Modele, "MDL_ID", "MDL_NAME", "MDL_BLOBNAME", "MDL_BLOB", "MDL_TYPE", "MDL_CREATE_TIME", "MDL_POLL_SENDFIRST", "MDL_POLL_SENDNEXT", "MDL_POLL_SENDREFUSCLOSED", "MDL_COMPARTMENTS", "USR_ID_CREATE", "MDL_UPDATE_TIME", "USR_ID_UPDATE", "MDL_USE_ADDRVALIDATION", "PJT_ID", "MDL_PREVIEW", "MDL_DESC", "MDL_EXCELNAME", "MDL_EXCELBLOB", "MDL_EXCELTIMESTAMP", "MDL_FILETIMESTAMP"))
            {
                DateTime UTCNow = DateTime.UtcNow;
                cmd.Parameters[0].Value = m_Id;
                cmd.Parameters[1].Value = this.Name;
                cmd.Parameters[2].Value = m_BlobName;
                cmd.Parameters[3].Value = m_Blob;
                cmd.Parameters[4].Value = m_Type;
                cmd.Parameters[5].Value = UTCNow;
                cmd.Parameters[6].Value = (m_PollSendFirst ? 1 : 0);
                cmd.Parameters[7].Value = (m_PollSendNext ? 1 : 0);
                cmd.Parameters[8].Value = iPollSendRefus;
                cmd.Parameters[9].Value = m_CompartmentsXML;
                cmd.Parameters[10].Value =AUser.Id;
                cmd.Parameters[11].Value = UTCNow;
                cmd.Parameters[12].Value = AUser.Id;
                cmd.Parameters[13].Value = (m_UserAddrValidation ? 1 : 0);
                cmd.Parameters[14].Value = m_ProjectId;
                cmd.Parameters[15].Value = m_Preview;
                cmd.Parameters[16].Value = m_Description;
                cmd.Parameters[17].Value = m_ExcelName;
                cmd.Parameters[18].Value = m_Excel;
                cmd.Parameters[19].Value = DateTime.UtcNow;
                cmd.Parameters[20].Value = DateTime.UtcNow;

                cmd.ExecuteNonQuery();
            }

            // Default actions are created only for QST models, and only when the caller asks for
            // them.
            if (ACreateDefaultActions && m_Type == MODELE_QST)
            {
                InsertDefautFollowUpAction(ADB, AUser);
                InsertDefaultCloseCampAction(ADB, AUser);
            }

            // Missing defaults are only added in memory here (insert is false), because the loop
            // below inserts every message, the new defaults included.
            AddMissingDefaultMessages(ADB);

            for (int i = 0; i < m_Messages.Count; i++)
            {
                m_Messages[i].InsertIntoDB(ADB, Id, AUser);
            }
            return m_Id;
        }

        /// <summary>
        /// Deletes a model only when nothing else refers to it. The default close and follow-up
        /// actions and all messages are removed first, so any action still counted is of another
        /// type. Remaining actions, triggers or sent campaigns each make it throw
        /// EGtCalDataDependencies.
        /// </summary>
        public static void DeleteDB(DB ADB, Int64 AMId)
        {
            using (DBCommand cmdAction = ADB.CreateCommand("DELETE FROM {0} WHERE (ACT_TYPE = {1} OR ACT_TYPE = {2}) AND MDL_ID = {3}", ADB.GTTableName(GTDBConsts.GTTable.Action), Actions.GTAction.ACT_CLOSE_CAMP, Actions.GTAction.ACT_RELANCE_CAMP, AMId))
            {
                cmdAction.ExecuteNonQuery();
            }

            using (DBCommand cmd = ADB.CreateCommand("DELETE FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Message), AMId))
            {
                cmd.ExecuteNonQuery();
            }

            using (DBCommand cmdActionCount = ADB.CreateCommand("SELECT COUNT(*) FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), AMId))
            {
                if (Convert.ToInt32(cmdActionCount.ExecuteScalar()) > 0)
                {
                    throw new EGtCalDataDependencies("Cannot delete model {0} due to dependencies: model has actions", AMId);
                }
            }

            using (DBCommand cmdTrigCount = ADB.CreateCommand("SELECT COUNT(*) FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Trigger), AMId))
            {
                if (Convert.ToInt32(cmdTrigCount.ExecuteScalar()) > 0)
                {
                    throw new EGtCalDataDependencies("Cannot delete model {0} due to dependencies: model has triggers", AMId);
                }
            }

            using (DBCommand cmdID = ADB.CreateCommand("SELECT COUNT(*) FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AMId))
            {
                if (Convert.ToInt32(cmdID.ExecuteScalar()) > 0)
                {
                    throw new EGtCalDataDependencies("Cannot delete model {0} due to dependencies: model has campaigns.", AMId);
                }
            }

            // Reached only when all three dependency counts are zero.
            using (DBCommand cmdQst = ADB.CreateCommand("DELETE FROM {0} WHERE MDL_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Modele), AMId))
            {
                cmdQst.ExecuteNonQuery();
            }

        }

        public int Type { get { return m_Type; } }
        /// <summary>
        /// ProjectId is the only settable property. The byte arrays and Messages are returned by
        /// reference, so callers share them with this object.
        /// </summary>
        public long ProjectId { get { return m_ProjectId; } set { m_ProjectId = value; } }

        public string BlobName { get { return m_BlobName; } }
        public byte[] Blob { get { return m_Blob; } }
        public bool PollSendFirst { get { return m_PollSendFirst; } }
        public bool PollSendNext { get { return m_PollSendNext; } }
        public bool PollSendRefusCampClosed { get { return m_PollSendRefusCampClosed; } }
        public bool PollSendRefusQstClosed { get { return m_PollSendRefusQstClosed; } }
        public bool UseAddrValidation { get { return m_UserAddrValidation; } }
        public string Description { get { return m_Description; } }
        public byte[] Preview { get { return m_Preview; } }
        public MessageList Messages { get { return m_Messages; } }
        public byte[] CompartmentsXML { get { return m_CompartmentsXML; } }
    }
}
