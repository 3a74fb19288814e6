/*
 * Returns the server's models as GtModel objects through a short session: ECDH secret, logon, list
 * command, logout.
 */
using System.Collections.Generic;

namespace Soldebex.Automation
{
  public static class CmdListModel
  {
    public static List<GtModel> Execute(ConnectionInfo AInfo)
    {
      Command.Result r;
      var secret = Command.GetEcdhSecret(AInfo);
      string cookie;
      r = Command.Logon(AInfo, secret, out cookie);
      // A failed logon throws here, before the try, so no logout is attempted for it.
      if (r.Status != Status.NoError) throw new ECommandException(r);
      try
      {
        var cmd = new CommandListModel();
        r = cmd.Execute(AInfo, cookie);
        if (r.Status != Status.NoError) throw new ECommandException(r);
        return cmd.GetListFromResponse(r);
      }
      finally
      {
        var cmd = new CommandLogout();
        cmd.Execute(AInfo, cookie);
      }
    }
  }
}
