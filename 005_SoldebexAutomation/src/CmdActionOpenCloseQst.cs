/*
 * Wraps an optional statement date into a new CommandExecuteActionOpenCloseQst each time
 * GetCommand is called.
 */
using System;

namespace Soldebex.Automation
{
  public sealed class CmdActionOpenCloseQst : CmdExecuteAction
  {
    public DateTime? StatementDate;

    internal override CommandExecuteAction GetCommand()
    {
      var cmd = new CommandExecuteActionOpenCloseQst();
      cmd.DateArrete = this.StatementDate;
      return cmd;
    }
  }
}
