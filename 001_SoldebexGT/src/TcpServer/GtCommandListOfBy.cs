/*
 * Lists items selected by one integer ID. Execute checks rights, parses the ID and runs the
 * subclass query in one transaction. It replies "OK", the total row count and the rows as XML.
 */
using System;
using System.Collections.Generic;
using Soldebex.GT.Database;
using System.Data.Common;


namespace Soldebex.GT.TcpServer
{
  abstract class GtCommandListOfBy : GtCommandListOf
  {
    protected class CmdParams
    {
      public int ID;
    }

    protected CmdParams Params;
    protected CmdParams ParseParams(string AParams)
    {
      CmdParams Res = new CmdParams();

      // Exactly one field must follow the session: "sess\t42" gives ID 42, while "sess\t42\tx" or
      // "sess\tabc" gives null.
      string[] AParamsTab = RemoveSession(AParams).Split('\t');
      if (AParamsTab.Length != 1)
        return null;

      if (!int.TryParse(AParamsTab[0], out Res.ID))
        return null;

      return Res;
    }

    public override string Execute(string AParams)
    {
      DoCheckRights();

      Params = ParseParams(AParams);
      if (Params == null)
        throw new EGtInvalidParams();

      DB CalDB = GetCalConnection();
      try {
        CalDB.BeginTransaction();

        string OrderBy;
        string SQLQuery = GetSQLCommand(CalDB, out OrderBy);

        string rows;
        int maxrows;
        using (DBCommand cmd = CalDB.CreateCommand(CalDB.SQLAddOrderByAndLimit(SQLQuery, OrderBy, 0, 0)))
        {
          using (DbDataReader reader = cmd.ExecuteReader())
          {
            rows = XmlUtils.ReaderToXml(reader, "List", "Item", GetColumnDateArrete(), false, SkipXmlEmptyElt(), GetAdditionalAttributes());
          }
        }

        // The count query is built from the same SQL without the order clause.
        using (DBCommand cmd = CalDB.CreateCommand(DB.SQLTransformToCount(SQLQuery)))
        {
          maxrows = Convert.ToInt32(cmd.ExecuteScalar());
        }

        CalDB.CommitTransaction();

        // The fields are tab-joined, as in "OK\t17\t<List>...".
        return BuildResponse("OK", maxrows.ToString(), rows);
      }
      finally {
        CalDB.Disconnect();
      }
    }
  } //class
} //namespace
