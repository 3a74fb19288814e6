/*
 * Queries a model's last answer date at a statement date with no logon, passing an empty cookie.
 */
using System;

namespace Soldebex.Automation
{
  public static class CmdLastAnswerDateForCampaign
  {
    public static DateTime Execute(ConnectionInfo AInfo, string AModelName, DateTime AStatementDate)
    {
      var cmd = new CommandGetLastAnswerDate();
      cmd.ModelName = AModelName;
      cmd.DateArrete = AStatementDate;
      var ret = cmd.Execute(AInfo, "");
      if (ret.Status != Soldebex.Automation.Status.NoError) throw new ECommandException(ret);
      // Parsed with current-culture rules; text it cannot read throws FormatException.
      return DateTime.Parse(ret.ResponseString);
    }
  }
}
