/*
 * Returns, without a session check, the name, type and id of every action belonging to the model
 * whose name equals AParams. The results come back as a List of Item elements with status OK. The
 * model name is bound as a parameter.
 */
using Soldebex.GT.Database;
using System.Data.Common;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandGetActionsForModelName : GtCommandNoSessionCheck
  {
    public override string Execute(string AParams)
    {
      string lModelName = AParams;
      DB lCalDB = GetCalConnection();
      try
      {
        string mNameParam = lCalDB.SQLMakeParam("MDL_NAME");
        // The aliases Name, Type and AId are the column names that the reader exposes to
        // ReaderToXml.
        using (DBCommand lCommand = lCalDB.CreateCommand(
            "SELECT  A.ACT_NAME AS \"{0}\", A.ACT_TYPE AS \"{1}\", A.ACT_ID AS \"{2}\" FROM {3} A INNER JOIN {4} M ON A.MDL_ID = M.MDL_ID WHERE M.MDL_NAME = {5}",
            "Name", "Type", "AId", lCalDB.GTTableName(GTDBConsts.GTTable.Action), lCalDB.GTTableName(GTDBConsts.GTTable.Modele), mNameParam))
        {
          lCommand.AddParameter(mNameParam, lModelName);

          using (DbDataReader lReader = lCommand.ExecuteReader())
          {
            string lActinoListXml = XmlUtils.ReaderToXml(lReader, "List", "Item");
            return GtCommand.BuildResponse("OK", lActinoListXml);
          }          
        }
      }
      finally
      {
        lCalDB.Disconnect();
      }
    }
  }
}
