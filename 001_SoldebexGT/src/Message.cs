/*
 * Holds an email message template that belongs to a model, with its type, subject, body, address
 * fields and automatic-recipient settings. It loads from and saves to the message table, and it
 * reads and writes XML. It also turns the template into SMTPSender.Item objects.
 * GetBaseSelectQuery fixes the column order that GetFromReader reads by index, and the GetMessage
 * and GetFirstMessage lookups both go through that pair. CorrectAccordingToType runs on every load
 * and before every save or serialization, so stored and exported data follow its type rules. The
 * CreateItem paths first untag the template fields, then optionally compute To, CC and BCC so that
 * no address appears in more than one list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Text;
using System.Net.Mail;
using Ganss.Xss;
using Soldebex.GT.SMTP;
using Soldebex.GT.Database;


namespace Soldebex.GT
{
  public class Message : GTNamedObject, IMessage
  {
    // BaseSelectQuery: the result field should follow the order in IMessage interface
    public static string GetBaseSelectQuery(DB ADB)
    {
      // Column positions 0 to 15 are what GetFromReader reads by index, so any change here must be
      // matched there. {0} is the message table and {1} is the user table, joined twice to get
      // creator and updater logins. The LEFT JOINs keep messages that have no matching user, and
      // their logins come back null. The text ends after the joins with a trailing space and no
      // WHERE, so callers append their own WHERE or JOIN clause.
      return string.Format(@"SELECT G.MSG_TYPE AS ""TYPE"", G.MSG_ID AS ""ID"", G.MSG_NAME AS ""NAME"", G.MSG_SUBJECT AS ""SUBJECT"", " +
        @"G.MSG_BODY AS ""BODY"", G.MSG_CC AS ""CC"", G.MSG_BCC AS ""BCC"", G.MSG_REPLYTO AS ""REPLYTO"", G.MSG_TO_AUTO AS ""AUTOTO"", G.MSG_CC_AUTO AS ""AUTOCC"", G.MSG_BCC_AUTO AS ""AUTOBCC"", G.MSG_TO_OVERRIDE AS ""TO_OVERRIDE"", " +
        @"G.MSG_CREATE_TIME AS ""CreateTimeStamp"", G.MSG_UPDATE_TIME AS ""UpdateTimeStamp"", G.USR_ID_CREATE AS ""CreatorId"", G.USR_ID_UPDATE AS ""UpdatorId"", CREATOR_USR.USR_LOGIN AS ""CreateLogin"", UPDATOR_USR.USR_LOGIN AS ""UpdateLogin"" FROM {0}  G " +
        @"LEFT JOIN {1} CREATOR_USR ON CREATOR_USR.USR_ID = G.USR_ID_CREATE " +
        @"LEFT JOIN {1} UPDATOR_USR ON UPDATOR_USR.USR_ID = G.USR_ID_UPDATE ", ADB.GTTableName(GTDBConsts.GTTable.Message), ADB.GTTableName(GTDBConsts.GTTable.User));
    }

    /// <summary>
    /// Removes the footer block marked by "//FOOTER". With two or more markers, everything from the
    /// first marker to the end of the last one is cut. Example: "Hello//FOOTERsig//FOOTERbye" gives
    /// begin 5 and end 16, and Remove(5, 16-5+8=19) leaves "Hellobye". With a single marker,
    /// everything from it to the end is dropped. Text without a marker is returned unchanged, and a
    /// null msg throws at IndexOf.
    /// </summary>
    public static string RemoveFooter(string msg)
    {
      string key = "//FOOTER";
      int begin = msg.IndexOf(key);
      int end = msg.LastIndexOf(key);
      if( begin >= 0 )
      {
        if( begin == end )
        {
          msg = msg.Remove(begin);
        }
        else
        {
          msg = msg.Remove(begin, end-begin+key.Length);
        }
      }
      return msg;
    }

    /// <summary>
    /// Keeps the footer text and strips only the first and last markers, so
    /// "Hello//FOOTERsig//FOOTERbye" becomes "Hellosigbye". Markers between the first and last stay
    /// in place.
    /// </summary>
    public static string RemoveFooterKeyWords(string msg)
    {
      string key = "//FOOTER";
      int begin = msg.IndexOf(key);
      int end = msg.LastIndexOf(key);
      if( begin >= 0 )
      {
        if( begin != end )
        {
          // The later marker is removed first, so the index of the earlier one is still valid for
          // the second Remove.
          msg = msg.Remove(end, key.Length);
        }
        msg = msg.Remove(begin, key.Length);
      }
      return msg;
    }

    private String m_Subject;
    private String m_BodyText;
    private String m_CC;
    private String m_BCC;
    private String m_ReplyTo;
    private MessageType m_Type;  // do not update or may update all message of same type in calendar
    private MessageAutoTo m_AutoTo;
    private MessageAutoCC m_AutoCC;
    private MessageAutoCC m_AutoBCC;
    /// <summary>
    /// Kept only when CorrectAccordingToType allows it; otherwise it is nulled before any save or
    /// export.
    /// </summary>
    private String m_To_Override;
    /// <summary>
    /// Null when the database column is null or the message has not been inserted yet.
    /// </summary>
    private Nullable<DateTime> m_CreateTime;
    private Nullable<DateTime> m_UpdateTime;
    /// <summary>
    /// Stays 0 unless the reader finds a value or InsertIntoDB runs with a user.
    /// </summary>
    private long m_UserIdCreate;
    private long m_UserIdUpdate;


    /// <summary>
    /// Only the type is set; the automatic-recipient enums start at their zero value and the text
    /// fields start null.
    /// </summary>
    public Message(MessageType AType)
    {
      m_Type = AType;
    }

    /// <summary>
    /// Copies the default's name and text fields. The auto settings, override and id keep their
    /// initial values.
    /// </summary>
    public Message(DefaultMessage ADefault)
      : this(ADefault.Type)
    {
      Name = ADefault.DefaultName();
      m_Subject = ADefault.Subject;
      m_CC = ADefault.CC;
      m_BCC = ADefault.BCC;
      m_ReplyTo = ADefault.ReplyTo;
      m_BodyText = ADefault.BodyText;
    }

    /// <summary>
    /// Copies every field declared in this class. Name and m_Id are not assigned here, so they keep
    /// whatever the base constructor gives.
    /// </summary>
    public Message(Message src)
    {
      m_Subject = src.m_Subject;
      m_BodyText = src.m_BodyText;
      m_CC = src.m_CC;
      m_BCC = src.m_BCC;
      m_ReplyTo = src.m_ReplyTo;
      m_Type = src.m_Type;
      m_AutoTo = src.m_AutoTo;
      m_AutoCC = src.m_AutoCC;
      m_AutoBCC = src.m_AutoBCC;
      m_To_Override = src.m_To_Override;
      m_CreateTime = src.m_CreateTime;
      m_UpdateTime = src.m_UpdateTime;
      m_UserIdCreate = src.m_UserIdCreate;
      m_UserIdUpdate = src.m_UserIdUpdate;
    }

    public override GTDBConsts.GTTable Table()
    {
      return GTDBConsts.GTTable.Message;
    }

    public override GTDBConsts.GTSequence Sequence()
    {
      return GTDBConsts.GTSequence.Message;
    }



    // change according to type
    void CorrectAccordingToType( ) 
    {
      // Enforces the type rules in place. AnswerRefusedQstClosed never has automatic CC or BCC.
      // The To override survives only for FollowUp, AnswerValidated, AnswerInvalidated and
      // EndCampaign, and only when AutoTo is Overrided. Example: a FollowUp with AutoTo Corresp
      // and an override address ends with a null override.
      if( m_Type == MessageType.AnswerRefusedQstClosed )
      {
        m_AutoCC = MessageAutoCC.None;
        m_AutoBCC = MessageAutoCC.None;
      }

      if( m_Type != MessageType.FollowUp &&
        m_Type != MessageType.AnswerValidated && 
        m_Type != MessageType.AnswerInvalidated &&
        m_Type != MessageType.EndCampaign )
      {
        m_To_Override = null;
      }
      else
      {
        if( m_AutoTo != MessageAutoTo.Overrided )
        {
          m_To_Override = null;
        }
      }
    }
    
    // Parse Answerer and Corresp to get message names
    static HashSet<String> ProcessTo(String ACorresp, String AAnswerer, MessageAutoTo ASrc)
    {
      // The comparer ignores case, so a correspondent and an answerer that differ only in case
      // give one entry. Corresp adds ACorresp even when it is null or empty. Answerer falls back
      // to ACorresp when there is no answerer. Any other AutoTo value, including Overrided, throws
      // InvalidDataException.
      HashSet<String> hTo = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      switch( ASrc )
      {
        case MessageAutoTo.Corresp :
          hTo.Add(ACorresp);
          return hTo;
        case MessageAutoTo.Answerer :
          if( string.IsNullOrEmpty(AAnswerer) ) 
          {
            hTo.Add(ACorresp);
          }
          else
          {
            hTo.Add(AAnswerer);
          }
          return hTo;
        case MessageAutoTo.Both :
          hTo.Add(ACorresp);
          if( !string.IsNullOrEmpty(AAnswerer) )
          {
            hTo.Add(AAnswerer);
          }
          return hTo;
        default :
          throw new InvalidDataException();
      }
    }

    static HashSet<String> ProcessCCorBCC(CCInfo ACCInfo, MessageAutoCC ASrc) 
    {
      // The Corresps and Answerers cases return the CCInfo's own set rather than a copy, so
      // callers must copy before removing entries. Answerers falls back to Corresps when there are
      // no answerers. None returns a new empty set.
      switch( ASrc )
      {
        case MessageAutoCC.None :
          return new HashSet<string>();
        case MessageAutoCC.Corresps :
          return ACCInfo.Corresps;
        case MessageAutoCC.Answerers :
          if( ACCInfo.Answerers.Count > 0 ) 
          {
            return ACCInfo.Answerers;
          }
          else
          {
            return ACCInfo.Corresps;
          }
        case MessageAutoCC.Both :
          // Both builds a new case-insensitive union of the two sets.
          HashSet<string> hSet = new HashSet<string>(ACCInfo.Corresps, StringComparer.InvariantCultureIgnoreCase);
          foreach( string info in ACCInfo.Answerers )
          {
            hSet.Add(info);
          }
          return hSet;
        default :
          throw new InvalidDataException();
      }
    }


    // Set 'To' and 'cc' and 'bcc'
    static string MailHashToMailList(HashSet<string> AHash)
    {
      // Joins with a bare comma in HashSet enumeration order. An empty set gives "".
      StringBuilder sl = new StringBuilder("");
      bool first = true;
      foreach( string adr in AHash )
      {
        if( !first ) 
        {
          sl.Append(",");
        }
        sl.Append(adr);
        first = false;
      }
      return sl.ToString();
    }

    /// <summary>
    /// Gives each address one place, with To first, then BCC, then CC. Example: To {a}, CC {a,b,c}
    /// and BCC {c} end as CC {b} and BCC {c}.
    /// </summary>
    void SetToAndCCAndBCC(SMTPSender.Item AItem, CCInfo ACCInfo, HashSet<String> AHashTo)
    {
      // need a copy of hashSet to remove
      HashSet<String> hCC = new HashSet<string>(ProcessCCorBCC(ACCInfo, m_AutoCC), StringComparer.InvariantCultureIgnoreCase);
      // The copy matters because ProcessCCorBCC may return a set owned by ACCInfo, and removing
      // from it would change the caller's data.
      HashSet<String> hBCC = new HashSet<string>(ProcessCCorBCC(ACCInfo, m_AutoBCC), StringComparer.InvariantCultureIgnoreCase);
      // we must remove all the name present in the list of to
      // they wont be allowed in cc or bcc list
      foreach( String s in AHashTo )
      {
        hCC.Remove(s);
        hBCC.Remove(s);
      }

      // names present in the bcc list are removed from the cc list
      foreach( String s in hBCC )
      {
        // An address that is in both automatic lists is kept only in BCC.
        hCC.Remove(s);
      }
      

      // set addresses exclusively
      //set to
      AItem.To = MailHashToMailList(AHashTo);


      //set cc
      string cc = MailHashToMailList(hCC);

      // The computed list is appended to the CC that CreateItem already untagged from the
      // template. Those template addresses are added as they are, not filtered against To. When
      // either side is empty, Join leaves a stray comma, and CleanRecipients drops it.
      AItem.CC = CleanRecipients(string.Join(",", AItem.CC, cc));

      string bcc = MailHashToMailList(hBCC);
      AItem.BCC = CleanRecipients(string.Join(",", AItem.BCC, bcc));
    }

    /// <summary>
    /// Writes the element that FromXml reads back. CorrectAccordingToType runs first and changes
    /// this object, so the exported override already follows the type rules.
    /// </summary>
    public void ToXml(XmlWriter AWriter)
    {
      Int32 iType = (Int32)m_Type;
      CorrectAccordingToType();

      AWriter.WriteStartElement("Message");
      AWriter.WriteAttributeString("Id", m_Id.ToString());
      AWriter.WriteAttributeString("Name", Name);
      AWriter.WriteAttributeString("Type", iType.ToString());
      XmlUtils.WriteStringToXml(AWriter, "Subject"      , m_Subject       );
      XmlUtils.WriteStringToXml(AWriter, "BodyText"     , m_BodyText      );
      XmlUtils.WriteStringToXml(AWriter, "CC"           , m_CC            );
      XmlUtils.WriteStringToXml(AWriter, "BCC"          , m_BCC           );
      XmlUtils.WriteStringToXml(AWriter, "ReplyTo"      , m_ReplyTo       );
      XmlUtils.WriteStringToXml(AWriter, "ToOverride"   , m_To_Override   );
      // Timestamps are written only when they have a value. The login elements carry the numeric
      // user ids, which are 0 when unknown.
      if( m_CreateTime.HasValue )
        XmlUtils.WriteStringToXml(AWriter, "CreateTimeStamp"  , ConvertUtils.AsZuluStr(m_CreateTime.GetValueOrDefault())   );
      XmlUtils.WriteStringToXml(AWriter, "CreateLogin"  , m_UserIdCreate.ToString()   );
      if( m_UpdateTime.HasValue )
        XmlUtils.WriteStringToXml(AWriter, "UpdateTimeStamp"  , ConvertUtils.AsZuluStr(m_UpdateTime.GetValueOrDefault())   );
      XmlUtils.WriteStringToXml(AWriter, "UpdateLogin"  , m_UserIdUpdate.ToString()   );

      // The enum values are written as integers in a child Auto element.
      AWriter.WriteStartElement( "Auto" );
      AWriter.WriteAttributeString( "To" , ((Int32)m_AutoTo ).ToString() );
      AWriter.WriteAttributeString( "CC" , ((Int32)m_AutoCC ).ToString() );
      AWriter.WriteAttributeString( "BCC", ((Int32)m_AutoBCC).ToString() );
      AWriter.WriteEndElement();

      AWriter.WriteEndElement();
	  }
    /// <summary>
    /// Builds a message from an element written by ToXml. A positive ANewId replaces the Id
    /// attribute; otherwise the stored Id is used. Timestamps and user ids are not read, so they
    /// stay null and 0.
    /// </summary>
    public static Message FromXml(XElement AElement, long ANewId)
    {
      Message msg = new Message((MessageType)XmlUtils.ReadXmlAttrInt32(AElement, "Type"));
      msg.m_Id = ANewId > 0 ? ANewId : XmlUtils.ReadXmlAttrInt64(AElement, "Id");
      msg.Name = XmlUtils.ReadXmlAttrStr(AElement, "Name");
      msg.m_Subject = XmlUtils.ReadXmlEltStr(AElement, "Subject");
      msg.m_BodyText = XmlUtils.ReadXmlEltStr(AElement, "BodyText");
      msg.m_CC = XmlUtils.ReadXmlEltStr(AElement, "CC");
      msg.m_BCC = XmlUtils.ReadXmlEltStr(AElement, "BCC");
      msg.m_ReplyTo = XmlUtils.ReadXmlEltStr(AElement, "ReplyTo");
      msg.m_To_Override = XmlUtils.ReadXmlEltStr(AElement, "ToOverride");
      XElement autoElt = AElement.Element("Auto");
      // Without an Auto element, the three auto settings keep their zero values.
      if( autoElt != null )
      {
        msg.m_AutoTo  = (MessageAutoTo)XmlUtils.ReadXmlAttrInt32(autoElt, "To");
        msg.m_AutoCC  = (MessageAutoCC)XmlUtils.ReadXmlAttrInt32(autoElt, "CC");
        msg.m_AutoBCC = (MessageAutoCC)XmlUtils.ReadXmlAttrInt32(autoElt, "BCC");
      }
      msg.CorrectAccordingToType();

      // Checked after correction, so an Overrided AutoTo with no override address is rejected.
      if( msg.AutoTo == MessageAutoTo.Overrided && string.IsNullOrEmpty(msg.ToOverride) )
        throw new EGtCalDataMessageNullOverrideTo("Invalid message {0}: ToOverride field empty", msg.Name);

      return msg;
    }
	
    /// <summary>
    /// Two case-insensitive address sets. The references are readonly, but the contents can still
    /// change, and ProcessCCorBCC may return them directly.
    /// </summary>
    public class CCInfo {
      public readonly HashSet<String> Corresps = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      public readonly HashSet<String> Answerers = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

    }

    /// <summary>
    /// Returns the To list for this message's AutoTo as a comma-separated string. It throws for
    /// Overrided and other values that ProcessTo does not handle.
    /// </summary>
    public string ProcessTo(String ACorresp, String AAnswerer)
    {
     return MailHashToMailList(ProcessTo(ACorresp, AAnswerer, m_AutoTo));
    }

    /// <summary>
    /// Always returns a new set, so the caller may change it. Answerer uses the answerers, or the
    /// correspondents when there are no answerers. Any AutoTo other than Answerer, Corresp or Both
    /// throws InvalidOperationException.
    /// </summary>
    public HashSet<string> ProccessToForEach(CCInfo ACCInfo)
    {
      switch(m_AutoTo)
      {
        case MessageAutoTo.Answerer:
          return new HashSet<string>(ACCInfo.Answerers.Count > 0 ? ACCInfo.Answerers : ACCInfo.Corresps, StringComparer.InvariantCultureIgnoreCase);

        case MessageAutoTo.Corresp:
          return new HashSet<string>(ACCInfo.Corresps, StringComparer.InvariantCultureIgnoreCase);

        case MessageAutoTo.Both:
          HashSet<string> hSet = new HashSet<string>(ACCInfo.Corresps, StringComparer.InvariantCultureIgnoreCase);
          foreach( string info in ACCInfo.Answerers )
          {
            hSet.Add(info);
          }
          return hSet;

        default:
          throw new InvalidOperationException(string.Format("Unexpected type {0}", m_AutoTo.ToString()));
      }
    }

    /// <summary>
    /// Merges the two value sets and untags the template without the PUBLISH_URL check. The
    /// recipients come only from the template's own CC, BCC and ReplyTo text.
    /// </summary>
    public SMTPSender.Item CreateItemMerged(AxesValues ASent, AxesValues AReceived, List<SysVar> ASysVars)
    {
      AxesValues axV = AxesValues.Merge(ASent, AReceived);

      return CreateItem(axV.GetColumns(), axV.GetValues(), ASysVars, false);
    }
    
    /// <summary>
    /// Splits on commas and semicolons, trims each entry, drops empty entries and joins with
    /// commas. Example: " a@x ; ,b@y," becomes "a@x,b@y". Duplicates are kept, and a null raw
    /// throws.
    /// </summary>
    public String CleanRecipients(String raw)
    {
      String[] list = raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
      List<String> trimmed = new List<string>();
      foreach (String s in list)
      {
        String clean = s.Trim();
        if (clean.Length != 0) { trimmed.Add(clean); }
      }
      return String.Join(",", trimmed);
    }

    /// <summary>
    /// Replaces tags in every template field using the given columns, values and system variables.
    /// To is left unset for the CreateItemWithAuto paths to fill in.
    /// </summary>
    public SMTPSender.Item CreateItem(String[] AColNames, Object[] AValues, List<SysVar> ASysVars, bool ACheckPubURL)
    {
      SMTPSender.Item item = new SMTPSender.Item();
      Boolean subCheck;
      item.Subject = TagUtils.UnTag(m_Subject, AColNames, AValues, ASysVars, out subCheck);
      Boolean exists;
      item.BodyText = TagUtils.UnTag(m_BodyText, AColNames, AValues, ASysVars, out exists);
      // Keeps a separate copy of the untagged body before anything else touches item.BodyText.
      item.OriginalBody = String.Copy(item.BodyText); // for encoding
      // The flag returned when untagging the body decides this check. With ACheckPubURL set and
      // the flag false, no item is built.
      if (ACheckPubURL && !exists)
        throw new EGtActionInvalidConfig( "Launch message body does not contains {0}", TagUtils.Tag( "PUBLISH_URL" ));
      // The exists value from these calls is not read afterwards.
      item.CC = CleanRecipients(TagUtils.UnTag(m_CC, AColNames, AValues, ASysVars, out exists));
      item.BCC = CleanRecipients(TagUtils.UnTag(m_BCC, AColNames, AValues, ASysVars, out exists));
      item.ReplyTo = CleanRecipients(TagUtils.UnTag(m_ReplyTo, AColNames, AValues, ASysVars, out exists));
      return item;
    }
    
    /// <summary>
    /// Builds the item, then computes To from the correspondent and answerer using AutoTo. This
    /// throws when AutoTo is Overrided. CC and BCC are then filtered against that To.
    /// </summary>
    public SMTPSender.Item CreateItemWithAuto(String ACorres, String AAnswerer, CCInfo ACCInfo, AxesValues ASent, AxesValues AReceived, List<SysVar> ASysVars)
    {
      AxesValues axV = AxesValues.Merge(ASent, AReceived);
      SMTPSender.Item item = CreateItem(axV.GetColumns(), axV.GetValues(), ASysVars, false);

      HashSet<String> toDest = ProcessTo(ACorres, AAnswerer, m_AutoTo);
      SetToAndCCAndBCC(item, ACCInfo, toDest);
      return item;
    }

    public SMTPSender.Item CreateItemWithAutoForEach(String ATo, CCInfo ACCInfo, AxesValues ASent, AxesValues AReceived, List<SysVar> ASysVars)
    {
      // The arguments are passed to Merge as AReceived then ASent, the reverse of the other
      // CreateItem paths.
      AxesValues axV = AxesValues.Merge(AReceived, ASent);
      SMTPSender.Item item = CreateItem(axV.GetColumns(), axV.GetValues(), ASysVars, false);

      // Only the single given address becomes To, and the automatic CC and BCC are filtered
      // against it.
      HashSet<String> toDest = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      toDest.Add(ATo);
      SetToAndCCAndBCC(item, ACCInfo, toDest);
      return item;
    }
    /* ____________________________________________ Readers ____________________________________________ */

    public static Message GetFromReader(DbDataReader AReader)
    {
      // Reads by position in the GetBaseSelectQuery column order, so the reader must come from
      // that query. Convert.ToString turns DBNull text columns into "", while a DBNull in the type
      // or auto columns makes Convert.ToInt32 throw.
      Message item = new Message((MessageType)Convert.ToInt32(AReader.GetValue(0)));
      item.m_Id = Convert.ToInt64(AReader.GetValue(1));
      item.Name = AReader.GetString(2);
      item.m_Subject = Convert.ToString(AReader.GetValue(3));
      item.m_BodyText = Convert.ToString(AReader.GetValue(4));
      item.m_CC = Convert.ToString(AReader.GetValue(5));
      item.m_BCC = Convert.ToString(AReader.GetValue(6));
      item.m_ReplyTo = Convert.ToString(AReader.GetValue(7));
      item.m_AutoTo = (MessageAutoTo)Convert.ToInt32(AReader.GetValue(8));
      item.m_AutoCC = (MessageAutoCC)Convert.ToInt32(AReader.GetValue(9));
      item.m_AutoBCC = (MessageAutoCC)Convert.ToInt32(AReader.GetValue(10));
      item.m_To_Override = Convert.ToString(AReader.GetValue(11));
      // Null timestamps stay null; otherwise they pass through ConvertUtils.AsZulu.
      Object val = AReader.GetValue(12);
      if( val != null && !Convert.IsDBNull(val) )
      {
        item.m_CreateTime = ConvertUtils.AsZulu(AReader.GetDateTime(12));
      }
      else
      {
        item.m_CreateTime = null;
      }
      val = AReader.GetValue(13);
      if( val != null && !Convert.IsDBNull(val) )
      {
        item.m_UpdateTime = ConvertUtils.AsZulu(AReader.GetDateTime(13));
      }
      else
      {
        item.m_UpdateTime = null;
      }
      // Null user ids leave the fields at 0.
      val = AReader.GetValue(14);
      if( val != null && !Convert.IsDBNull(val) )
      {
        item.m_UserIdCreate = Convert.ToInt64(val);
      }
      val = AReader.GetValue(15);
      if( val != null && !Convert.IsDBNull(val) )
      {
        item.m_UserIdUpdate = Convert.ToInt64(val);
      }
      // Correction runs on load too, so rows stored under older rules come back following the
      // current ones.
      item.CorrectAccordingToType();
      return item;
    }
    
    /// <summary>
    /// Checks the name, then counts messages in model AMId that have the same name. A saved message
    /// (m_Id &gt; 0) excludes its own row, so keeping its current name passes. Any match throws
    /// EGtCalDataDuplicateName. The name is sent as a parameter, and the ids are formatted in as
    /// numbers.
    /// </summary>
    public void CheckDuplicateNameForModel(DB ADB, long AMId, String AName)
    {
      GTNamedObject.CheckValidName(AName);
      string sqlParName = ADB.SQLMakeParam("MSG_NAME");
      string sqlAdd = "";
      if( m_Id > 0 )
      {
        sqlAdd = string.Format(" AND MSG_ID <> {0}", m_Id);
      }
      using (DBCommand cmd = ADB.CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE MDL_ID = {1} AND MSG_NAME = {2} " + sqlAdd, 
        ADB.GTTableName(GTDBConsts.GTTable.Message), AMId, sqlParName)))
      {
        cmd.AddParameter(sqlParName, AName);
        Object count = cmd.ExecuteScalar();
        if( !Convert.IsDBNull(count) && Convert.ToInt64(count) != 0 )
        {
          throw new EGtCalDataDuplicateName(GTDBConsts.GTTable.Message, AName);
        }
      }
    }

    public void UpdateDB( DB ADB, User AUser = null)
    {
      // Reads the stored type first. A missing row throws EGtCalDataNotFound, and a different type
      // throws EGtCalDataTypeMismatch, so this path cannot change the type.
      using( DBCommand cmd = ADB.CreateCommand(string.Format("SELECT MSG_TYPE FROM {0} WHERE MSG_ID = {1}", 
        ADB.GTTableName(GTDBConsts.GTTable.Message), m_Id)) )
      {
        Object val = cmd.ExecuteScalar();
        if( val == null || Convert.IsDBNull( val ) )
        {
          throw new EGtCalDataNotFound("Cannot find message {0}", m_Id);
        }
        else
        {
          int type = Convert.ToInt32(val);
          if( type != (Int32)m_Type )
          {
            throw new EGtCalDataTypeMismatch("Cannot change message type from {0} to {1}", m_Type, (MessageType)type);
          }
        }
      }
      CorrectAccordingToType();
      // Without a user, USR_ID_UPDATE is left as it is; with a user, it is set to AUser.Id.
      // Parameter indexes follow the order of the column array, and the body is sanitized before
      // it is written.
      if (AUser == null)
      {
        HtmlSanitizer htmlSanitizer = HTMLSanitizer.NewSanitizer();
        using (DBCommand cmd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.Message, "MSG_ID", m_Id,
          new string[] { "MSG_NAME", "MSG_TYPE", "MSG_SUBJECT", "MSG_BODY", "MSG_CC", "MSG_BCC", "MSG_REPLYTO", "MSG_TO_AUTO", "MSG_CC_AUTO", "MSG_BCC_AUTO", "MSG_TO_OVERRIDE", "MSG_UPDATE_TIME" }))
        {
          cmd.Parameters[0].Value = Name;
          cmd.Parameters[1].Value = (Int32)m_Type;
          cmd.Parameters[2].Value = m_Subject;
          cmd.Parameters[3].Value = htmlSanitizer.Sanitize(m_BodyText);
          cmd.Parameters[4].Value = m_CC;
          cmd.Parameters[5].Value = m_BCC;
          cmd.Parameters[6].Value = m_ReplyTo;
          cmd.Parameters[7].Value = (Int32)m_AutoTo;
          cmd.Parameters[8].Value = (Int32)m_AutoCC;
          cmd.Parameters[9].Value = (Int32)m_AutoBCC;
          cmd.Parameters[10].Value = m_To_Override;
          // The new update time goes only to the database; m_UpdateTime in memory keeps its
          // earlier value.
          cmd.Parameters[11].Value = DateTime.UtcNow;
          cmd.ExecuteNonQuery();
        }
      } else
      {
        using (DBCommand cmd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.Message, "MSG_ID", m_Id,
          new string[] { "MSG_NAME", "MSG_TYPE", "MSG_SUBJECT", "MSG_BODY", "MSG_CC", "MSG_BCC", "MSG_REPLYTO", "MSG_TO_AUTO", "MSG_CC_AUTO", "MSG_BCC_AUTO", "MSG_TO_OVERRIDE", "USR_ID_UPDATE", "MSG_UPDATE_TIME" }))
        {
          cmd.Parameters[0].Value = Name;
          cmd.Parameters[1].Value = (Int32)m_Type;
          cmd.Parameters[2].Value = m_Subject;
          cmd.Parameters[3].Value = HTMLSanitizer.Sanitize(m_BodyText);
          cmd.Parameters[4].Value = m_CC;
          cmd.Parameters[5].Value = m_BCC;
          cmd.Parameters[6].Value = m_ReplyTo;
          cmd.Parameters[7].Value = (Int32)m_AutoTo;
          cmd.Parameters[8].Value = (Int32)m_AutoCC;
          cmd.Parameters[9].Value = (Int32)m_AutoBCC;
          cmd.Parameters[10].Value = m_To_Override;
          cmd.Parameters[11].Value = AUser.Id;
          cmd.Parameters[12].Value = DateTime.UtcNow;
          cmd.ExecuteNonQuery();
        }

      }
      
    }
    
    /// <summary>
    /// Always inserts a new row and overwrites m_Id with the next sequence value, even if the
    /// message already had an id. Creation and update time get the same UTC instant. Returns the
    /// new id.
    /// </summary>
    public long InsertIntoDB(DB ADB, long AModelId, User AUser = null)
    {
      CorrectAccordingToType();

      m_CreateTime = DateTime.UtcNow;
      m_UpdateTime = m_CreateTime;
      if (AUser == null)
      {
        using (DBCommand cmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.Message,
          new string[] { "MSG_ID", "MDL_ID", "MSG_NAME", "MSG_TYPE", "MSG_SUBJECT", "MSG_BODY", "MSG_CC", "MSG_BCC", "MSG_REPLYTO", "MSG_TO_AUTO", "MSG_CC_AUTO", "MSG_BCC_AUTO", "MSG_TO_OVERRIDE", "MSG_CREATE_TIME", "MSG_UPDATE_TIME" }))
        {
          m_Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Message);
          cmd.Parameters[0].Value = m_Id;
          cmd.Parameters[1].Value = AModelId;
          cmd.Parameters[2].Value = Name;
          cmd.Parameters[3].Value = (Int32)m_Type;
          cmd.Parameters[4].Value = m_Subject;
          cmd.Parameters[5].Value = HTMLSanitizer.Sanitize(m_BodyText);
          cmd.Parameters[6].Value = m_CC;
          cmd.Parameters[7].Value = m_BCC;
          cmd.Parameters[8].Value = m_ReplyTo;
          cmd.Parameters[9].Value = (Int32)m_AutoTo;
          cmd.Parameters[10].Value = (Int32)m_AutoCC;
          cmd.Parameters[11].Value = (Int32)m_AutoBCC;
          cmd.Parameters[12].Value = m_To_Override;
          cmd.Parameters[13].Value = m_CreateTime;
          cmd.Parameters[14].Value = m_UpdateTime;
          cmd.ExecuteNonQuery();
          return m_Id;
        }
      }
      else
      {
        using (DBCommand cmd = ADB.CreateInsertCommand(GTDBConsts.GTTable.Message,
          new string[] { "MSG_ID", "MDL_ID", "MSG_NAME", "MSG_TYPE", "MSG_SUBJECT", "MSG_BODY", "MSG_CC", "MSG_BCC", "MSG_REPLYTO", "MSG_TO_AUTO", "MSG_CC_AUTO", "MSG_BCC_AUTO", "MSG_TO_OVERRIDE", "MSG_CREATE_TIME", "USR_ID_CREATE", "USR_ID_UPDATE", "MSG_UPDATE_TIME" }))
        {
          m_Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Message);
          cmd.Parameters[0].Value = m_Id;
          cmd.Parameters[1].Value = AModelId;
          cmd.Parameters[2].Value = Name;
          cmd.Parameters[3].Value = (Int32)m_Type;
          cmd.Parameters[4].Value = m_Subject;
          cmd.Parameters[5].Value = HTMLSanitizer.Sanitize(m_BodyText);
          cmd.Parameters[6].Value = m_CC;
          cmd.Parameters[7].Value = m_BCC;
          cmd.Parameters[8].Value = m_ReplyTo;
          cmd.Parameters[9].Value = (Int32)m_AutoTo;
          cmd.Parameters[10].Value = (Int32)m_AutoCC;
          cmd.Parameters[11].Value = (Int32)m_AutoBCC;
          cmd.Parameters[12].Value = m_To_Override;
          cmd.Parameters[13].Value = m_CreateTime;
          // With a user, that id becomes both creator and updater, in the row and in this object.
          cmd.Parameters[14].Value = AUser.Id;
          cmd.Parameters[15].Value = AUser.Id;
          cmd.Parameters[16].Value = m_UpdateTime;
          cmd.ExecuteNonQuery();
          m_UserIdCreate = AUser.Id;
          m_UserIdUpdate = AUser.Id;
          return m_Id;
        }
      }
    }

    

    /// <summary>
    /// Returns the first row that the database gives for this model and type, or null when there is
    /// none. The query sets no ordering.
    /// </summary>
    public static Message GetFirstMessage(DB ADB, MessageType AType, long AMdlId)
    {
      string sqlCmd = GetBaseSelectQuery(ADB);
      sqlCmd += string.Format("WHERE G.MDL_ID = {0} AND G.MSG_TYPE = {1}", AMdlId, (Int32)AType);
      using (DBCommand cmd = ADB.CreateCommand(sqlCmd))
      {
        using (DbDataReader rdr = cmd.ExecuteReader())
        {
          if (rdr.Read())
          {
            return GetFromReader(rdr);
          }
          else
          {
            return null;
          }
        }
      }
    }

    /// <summary>
    /// Unlike GetFirstMessage, a missing id throws EGtCalDataNotFound instead of returning null.
    /// </summary>
    public static Message GetMessage(DB ADB, long AId)
    {
      string sqlCmd = GetBaseSelectQuery(ADB);
      sqlCmd += string.Format("WHERE G.MSG_ID = {0}", AId);
      using (DBCommand cmd = ADB.CreateCommand(sqlCmd))
      {
        using (DbDataReader rdr = cmd.ExecuteReader())
        {
          if (rdr.Read())
          {
            return GetFromReader(rdr);
          }
          else
          {
            throw new EGtCalDataNotFound("Cannot find message {0}", AId);
          }
        }
      }
    }
    

    public static Message GetMessage(DB ADB, String AModelName, String AMessageName)
    {
      string sqlParMdlName = ADB.SQLMakeParam("MDL_NAME");
      string sqlParMsgName = ADB.SQLMakeParam("MSG_NAME");
      string sqlCmd = GetBaseSelectQuery(ADB);
      // Finds the message by model name and message name through the model table, with both names
      // sent as parameters. No match throws.
      sqlCmd += string.Format("INNER JOIN {0} M ON G.MDL_ID = M.MDL_ID WHERE M.MDL_NAME ={1} AND G.MSG_NAME ={2}", 
        ADB.GTTableName(GTDBConsts.GTTable.Modele), sqlParMdlName, sqlParMsgName);
      using( DBCommand cmd = ADB.CreateCommand(sqlCmd) )
      {
        cmd.AddParameter(sqlParMdlName, AModelName);
        cmd.AddParameter(sqlParMsgName, AMessageName);
        using( DbDataReader rdr = cmd.ExecuteReader() )
        {
          if( rdr.Read() )
          {
            return GetFromReader(rdr);
          }
          else
          {
            throw new EGtCalDataNotFound("Cannot find message '{0}' model '{1}'", AMessageName, AModelName);
          }
        }
      }
    }

    public string Subject
    {
      get { return m_Subject; }
    }

    public string BodyText
    {
      get { return m_BodyText; }
    }

    public string CC
    {
      get { return m_CC; }
    }

    public string BCC
    {
      get { return m_BCC; }
    }

    public string ReplyTo
    {
      get { return m_ReplyTo; }
    }

    public MessageType Type
    {
      get { return m_Type; }
    }

    public MessageAutoTo AutoTo
    {
      get { return m_AutoTo; }
    }

    public MessageAutoCC AutoCC
    {
      get { return m_AutoCC; }
    }

    public MessageAutoCC AutoBCC
    {
      get { return m_AutoBCC; }
    }

    /// <summary>
    /// Null unless the type allows an override and AutoTo is Overrided, once correction has run.
    /// </summary>
    public String ToOverride
    {
      get { return m_To_Override; }
    }

    /// <summary>
    /// Looks only at the automatic CC and BCC settings. It ignores the template's CC/BCC text and
    /// an AutoTo of Both.
    /// </summary>
    public Boolean HasMultipleRecipients()
    {
      return (m_AutoCC != MessageAutoCC.None) || (m_AutoBCC != MessageAutoCC.None);
    }
  }

}
