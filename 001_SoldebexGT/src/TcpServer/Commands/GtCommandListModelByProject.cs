/*
 * Supplies the SQL for listing the models of one project, with creator and updater logins and a
 * count of their publications, to the GtCommandListOfBy base that runs it. Rows are restricted to
 * project Params.ID plus any model filter from the base, and are ordered by model name ascending.
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
  class GtCommandListModelByProject:GtCommandListOfBy
  {
    protected override string GetColumnDateArrete()
    {
      return null;
    }

    protected override string GetSQLCommand(DB ADB, out string AOrderBy)
    {
      AOrderBy = ADB.SQLGetOrderBy(new DB.OrderInfo(null, "M", "MDL_NAME", DB.OrderDirection.Asc));

      // Both user joins read the same user table, once per role. K counts the CampagneSent rows of
      // each model, so a model with no rows there gets a null NbPublications rather than 0.
      String SQLCommand =
          String.Format(
              "SELECT M.MDL_NAME AS \"{0}\" ," +
                      "M.MDL_BLOBNAME AS \"{1}\", " +
                      "M.MDL_TYPE AS \"{2}\", " +
                      "M.MDL_ID AS \"{3}\", " +
                      "M.MDL_CREATE_TIME AS \"{4}\", " +
                      "C.USR_LOGIN AS \"{5}\", " +
                      "M.MDL_UPDATE_TIME AS \"{6}\", " +
                      "U.USR_LOGIN AS \"{7}\" , " +
                      "M.PJT_ID AS \"{8}\" , " +
                      "K.NB_PUB AS \"{9}\"" +
                        "FROM {10} M " +
                            "LEFT OUTER JOIN {11} C ON M.USR_ID_CREATE = C.USR_ID " +
                            "LEFT OUTER JOIN {11} U ON M.USR_ID_UPDATE = U.USR_ID " +
                            "LEFT OUTER JOIN (SELECT COUNT(*) AS NB_PUB, MDL_ID FROM {12} L GROUP BY L.MDL_ID) K ON K.MDL_ID = M.MDL_ID " +
                      "WHERE M.PJT_ID = {13}",
                      "Name", "BlobName", "Type", "MId", "CreateTimeStamp", "CreateLogin", "UpdateTimeStamp", "UpdateLogin", "ProjectId", "NbPublications",
                      ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.User), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), Params.ID);

      // An empty filter adds nothing; otherwise the filter is parenthesised so it combines with
      // the project condition by AND.
      string filter = GetSQLModelFilter(ADB, "M", false);
      if (!string.IsNullOrEmpty(filter))
      {
        SQLCommand += " AND (" + filter + ")";
      }

      return SQLCommand;
    }

    public override int GetCommandBit()
    {
      return GtCommandConsts.BIT_LIST_MODEL;
    }
  }
}
