/*
 * Lists the restitutions sent for one model and closing date, keeps only those the session user
 * may see, and returns them as XML. Execute parses a tab-separated model id and date and loads the
 * model. It then queries the sent questionnaires inside transactions on both the cal and cli
 * connections, commits, and writes the kept rows as Item children of a root element. The response
 * carries OK, the row count, the model name and the XML.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml;

using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandListSentRestitutions: GtCommand
  {
    /// <summary>
    /// Parsed command input: the model loaded from the cal database and the closing date as given.
    /// </summary>
    protected class CmdParams
    {
      public Modele   Model;
      public DateTime DateArrete;
    }
    /// <summary>
    /// One sent questionnaire row as read by GetSentRestitutions. The nullable fields keep their
    /// defaults (zero, null or the default DateTime) when the query returns no value for them.
    /// </summary>
    protected class SentRestitution
    {
      public long       Id;
      public DateTime   DateSent;
      public DateTime   DateSeen;
      public AxesValues SentKVValues;
      public AxesValues KVValues;
      public string     Email;
      public long       CsntId;
      public bool       Seen;
      public string     FileName;
      public long       UserFromId;
      public string     UserFromLogin;
      public byte[]     UserFromPhoto;

      /// <summary>
      /// Writes the row as child elements of the caller's open element. KVValues goes out under
      /// Kernel and SentKVValues is not written. DateSeen is written even when it still holds the
      /// default DateTime. UserFromPhoto is added as base64 CDATA only when a photo was read.
      /// </summary>
      public void ToXml(XmlWriter AWriter)
      {
        XmlUtils.WriteStringToXml(AWriter, "Id",                Id.ToString());
        XmlUtils.WriteStringToXml(AWriter, "DateEnvoi",         ConvertUtils.AsZuluStr(DateSent));
        XmlUtils.WriteStringToXml(AWriter, "DateReception",     ConvertUtils.AsZuluStr(DateSeen));
        KVValues.SaveToXml(AWriter, "Kernel");
        XmlUtils.WriteStringToXml(AWriter, "EMail",             Email);
        XmlUtils.WriteStringToXml(AWriter, "CId",               CsntId.ToString());
        XmlUtils.WriteStringToXml(AWriter, "Read",              Seen ? "1" : "0");
        XmlUtils.WriteStringToXml(AWriter, "FileName",          FileName);
        XmlUtils.WriteStringToXml(AWriter, "UserIdFrom",        UserFromId.ToString());
        XmlUtils.WriteStringToXml(AWriter, "UserFromLogin",     UserFromLogin);

        if (UserFromPhoto != null)
        {
          AWriter.WriteStartElement("UserFromPhoto");
          AWriter.WriteCData(Convert.ToBase64String(UserFromPhoto));
          AWriter.WriteFullEndElement();
        }
      }
    }

    /// <summary>
    /// Expects exactly two tab-separated fields after the session is removed: a model id, then a
    /// date. Any other count, or a value that does not parse, gives null. The model is loaded from
    /// ADB before the date is checked, so a bad date still costs that read.
    /// </summary>
    protected CmdParams ParseParams(DB ADB, string AParams)
    {
      CmdParams result  = new CmdParams();

      string[] ss = RemoveSession(AParams).Split('\t');
      if (ss.Length != 2) return null;
      if (!Int64.TryParse(ss[0], out Int64 id)) return null;
      result.Model = new Modele();
      result.Model.FromDB(ADB, id, false, true, false);
      if (!DateTime.TryParse(ss[1], out DateTime date)) return null;
      result.DateArrete = date;
      return result;
    }

    /// <summary>
    /// Bit value passed to the filter lookups in GetSentRestitutions.
    /// </summary>
    public override int GetCommandBit() { return 4; }

    /// <summary>
    /// Selects the restitution questionnaires of one model and date. The action status join is a
    /// left join bounded by the status time window, so a row sent outside every window still
    /// appears, with a null user id, login and photo. Rows come newest campaign first, then by
    /// email ascending.
    /// </summary>
    protected List<SentRestitution> GetSentRestitutions(DB ACalDB, DB ACliDB, long AModelId, DateTime ADateArrete)
    {
      string strDATE      = ACalDB.SQLMakeParam("CSNT_DATE");
      string strREST      = ACalDB.SQLMakeParam("CSNT_RESTITUTION");
      string orderBy      = ACalDB.SQLGetOrderBy(new DB.OrderInfo(null, "C", "CSNT_ID",  DB.OrderDirection.Desc),
                                                 new DB.OrderInfo(null, "Q", "QSNT_EMAIL", DB.OrderDirection.Asc));
      string SQLStatement = 
        $@"SELECT Q.QSNT_ID, Q.QSNT_SENT, Q.QSNT_KV_AXES_VALUES, Q.QSNT_EMAIL, 
                  C.CSNT_ID, Q.QSNT_READ, Q.QSNT_DATESEEN, Q.QSNT_ATTACHFILENAME, 
                  S.USR_ID, U.USR_LOGIN, U.USR_PHOTO 
             FROM {ACalDB.GTTableName(GTDBConsts.GTTable.QstSent)} Q 
               INNER JOIN {ACalDB.GTTableName(GTDBConsts.GTTable.CampagneSent)} C ON Q.CSNT_ID = C.CSNT_ID 
               LEFT JOIN {ACalDB.GTTableName(GTDBConsts.GTTable.ActionStatus)} S ON S.ACT_ID = C.ACT_ID AND S.ACS_DATEARRETE = C.CSNT_DATEARRETE AND Q.QSNT_SENT >= S.ACS_START_TIME AND Q.QSNT_SENT <= S.ACS_END_TIME 
               LEFT JOIN {ACalDB.GTTableName(GTDBConsts.GTTable.User)} U ON U.USR_ID = S.USR_ID 
            WHERE C.MDL_ID = {AModelId} 
              AND C.CSNT_DATEARRETE = {strDATE} 
              AND C.CSNT_RESTITUTION = {strREST} {orderBy}";

      using (DBCommand cmd = ACalDB.CreateCommand(SQLStatement))
      {
        // Only the date part is bound, so a time of day in ADateArrete has no effect.
        cmd.AddParameter(strDATE, ADateArrete.Date);
        cmd.AddParameter(strREST, true);

        List<SentRestitution> result = new List<SentRestitution>();

        using (DbDataReader reader = cmd.ExecuteReader())
        {
          while (reader.Read())
          {
            SentRestitution rest     = new SentRestitution
            {
              Id = Convert.ToInt64(reader.GetValue(0)),
              DateSent = ConvertUtils.AsZulu(reader.GetDateTime(1)),
              SentKVValues = AxesValues.GetNewFromXml((byte[])reader.GetValue(2))
            };
            // The sort happens before the copy, so KVValues, which the rights checks and the XML
            // use, is in sorted column order.
            rest.SentKVValues.SortByColumnNames(true);
            rest.KVValues            = rest.SentKVValues.Copy();
            rest.Email               = Convert.ToString(reader.GetValue(3));
            rest.CsntId              = Convert.ToInt64(reader.GetValue(4));
            rest.Seen                = Convert.ToBoolean(reader.GetValue(5));
            // Columns 6, 8 and 10 come from nullable or left-joined values and are assigned only
            // when they are not DBNull.
            object date              = reader.GetValue(6);
            if (date != null && !Convert.IsDBNull(date)) rest.DateSeen = ConvertUtils.AsZulu(Convert.ToDateTime(date));
            rest.FileName            = Convert.ToString(reader.GetValue(7));
            object id                = reader.GetValue(8);
            if (id != null && !Convert.IsDBNull(id)) rest.UserFromId = Convert.ToInt64(id);
            rest.UserFromLogin       = Convert.ToString(reader.GetValue(9));
            object bytes             = reader.GetValue(10);
            if (bytes != null && !Convert.IsDBNull(bytes)) rest.UserFromPhoto = (byte[])bytes;
            // Rights are tried in order. Admins see the row, and so does a user whose trimmed
            // email is in the row's address list. Next, a validator sees it when the model filter
            // for this bit covers the row's values. Last, the stored item filter is checked
            // against the cli database. Rows that pass none of these are dropped.
            if (Session.User.Privilege >= UserPrivilege.ADMIN ||
                (!string.IsNullOrEmpty(Session.User.EMail) &&
                 User.IsInAddressList(rest.Email, Session.User.EMail.Trim())))
            {
              result.Add(rest);
            }
            else
            if (Session.User.Privilege >= UserPrivilege.VALIDATOR &&
                Session.User.AppearsInFilterForModel(AModelId, GetCommandBit(), rest.KVValues))
            {
              result.Add(rest);
            }
            else
            {
              // A null filter drops the row.
              ItemFilter filter = Session.User.GetFilterForModelAndBit(ACalDB, AModelId, GetCommandBit());

              if (filter != null && filter.hasRightsForKVValues(ACliDB, Session.User.Identifier, rest.KVValues)) result.Add(rest);
            }
          }
          return result;
        }
      }
    }

    /// <summary>
    /// Builds the XML in memory. An empty list gives a root element with no Item children.
    /// </summary>
    protected string ToXml(CmdParams AParams, List<SentRestitution> AList)
    {
      XmlWriter writer = XmlUtils.GetNewWriter(out System.IO.MemoryStream stream, false);

      writer.WriteStartElement("root");
      if (AList.Count > 0)
      {
        for (int i = 0; i < AList.Count; i++)
        {
          writer.WriteStartElement("Item");
          AList[i].ToXml(writer);
          writer.WriteFullEndElement();
        }
      }

      writer.WriteFullEndElement();
      writer.Close();

      return StringUtils.StreamToString(stream);
    }

    public override string Execute(string AParams)
    {
      // Both transactions stay open while the model is loaded and the rows are filtered. The XML
      // is built only after both commits.
      GetBothConnection(out DB calDB, out DB cliDB);
      try
      {
        calDB.BeginTransaction();
        cliDB.BeginTransaction();

        CmdParams arg = ParseParams(calDB, AParams);
        if (arg == null) throw new EGtInvalidParams();

        List<SentRestitution> list = GetSentRestitutions(calDB, cliDB, arg.Model.Id, arg.DateArrete);

        calDB.CommitTransaction();
        cliDB.CommitTransaction();

        string xml = ToXml(arg, list);

        return BuildResponse("OK", list.Count.ToString(), arg.Model.Name, xml);
      }
      finally
      {
        DisconnectBoth(calDB, cliDB);
      }
    }
  }
}
