/*
 * Deletes one answer row by its id, for administrators only, inside a transaction on the
 * connection from GetCalConnection. It then tells clients to refresh their campaigns tab. The
 * parameter string, after RemoveSession, must parse as a 64-bit integer, and the connection is
 * disconnected on every exit.
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
  class GtCommandDeleteAnswer : GtCommand
  {
    public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
    {
      return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Campaigns } ;  // For campaigns list to be updated
    }

    public override string Execute(string AParams)
    { 
      // Checks for userPrivilege is Admin
      if (this.Session.User.Privilege != UserPrivilege.ADMIN)
      {
        throw new EGtCommandInsufficientRights();
      }

      // Récupération de l'identifiant de réponse
      long answserId;
      if (!Int64.TryParse(RemoveSession(AParams), out answserId)) {
        throw new EGtInvalidParams();
      }

      // Accès base de données et suppression
      DB db = GetCalConnection();
      try
      {
        db.BeginTransaction();            
        // The id is already a parsed long, so only digits reach the SQL text; an id that matches
        // no row deletes nothing and S_OK is still returned.
        using (DBCommand dbCommand = db.CreateCommand(String.Format("DELETE FROM {0} WHERE QANS_ID = {1}", db.GTTableName(GTDBConsts.GTTable.Answer), answserId)))
        {
          dbCommand.ExecuteNonQuery();
        }

        db.CommitTransaction();

        return GtCommandConsts.S_OK;
      }
      finally
      {
        db.Disconnect();
      }
    }
  }
}
