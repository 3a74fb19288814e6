/*
 * Updates a user on the server in one session: ECDH secret, logon, then an edit command carrying
 * that same secret, then logout.
 */
namespace Soldebex.Automation
{
  public static class CmdEditUser
  {
    public static void Execute(ConnectionInfo AInfo, User AUser)
    {
      Command.Result r;
      var secret = Command.GetEcdhSecret(AInfo);
      string cookie;
      r = Command.Logon(AInfo, secret, out cookie);
      if (r.Status != Status.NoError) throw new ECommandException(r);
      try
      {
        var cmd = new CommandEditUser();
        cmd.User = AUser;
        cmd.Secret = secret;
        r = cmd.Execute(AInfo, cookie);
        if (r.Status != Status.NoError) throw new ECommandException(r);
      }
      finally
      {
        // Runs even if the edit throws; a failed logon throws earlier, so no logout is sent for
        // it.
        var cmd = new CommandLogout();
        cmd.Execute(AInfo, cookie);
      }
    }
  }
}
