/*
 * Returns the log for one poll id from inside its own session: ECDH secret, logon, log request,
 * then logout.
 */
using System;

namespace Soldebex.Automation
{
  public static class CmdGetPollingLog
  {
    public static string Execute(ConnectionInfo AInfo, Int64 APollId)
    {
      Command.Result r;
      var secret = Command.GetEcdhSecret(AInfo);
      string cookie;
      r = Command.Logon(AInfo, secret, out cookie);
      if (r.Status != Status.NoError) throw new ECommandException(r);
      try
      {
        var cmd = new CommandGetPollingLog();
        cmd.Id = APollId;
        r = cmd.Execute(AInfo, cookie);
        if (r.Status != Status.NoError) throw new ECommandException(r);
        // The log is parsed before the finally block logs out, and logout runs whatever the
        // outcome once logon succeeded.
        return cmd.GetLogFromResponse(r);
      }
      finally
      {
        var cmd = new CommandLogout();
        cmd.Execute(AInfo, cookie);
      }
    }
  }
}
