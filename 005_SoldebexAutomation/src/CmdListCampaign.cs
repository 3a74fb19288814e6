/*
 * Lists campaigns in one short session: ECDH secret, logon, list command sent with the returned
 * cookie, parsed response, then logout.
 */
using System.Collections.Generic;

namespace Soldebex.Automation
{
  public static class CmdListCampaign
  {
    public static List<Campaign> Execute(ConnectionInfo AInfo)
    {
      Command.Result r;
      var secret = Command.GetEcdhSecret(AInfo);
      string cookie;
      r = Command.Logon(AInfo, secret, out cookie);
      if (r.Status != Status.NoError) throw new ECommandException(r);
      try
      {
        var cmd = new CommandListCampagne();
        r = cmd.Execute(AInfo, cookie);
        if (r.Status != Status.NoError) throw new ECommandException(r);
        // The list is built from the response before the finally block logs out.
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
