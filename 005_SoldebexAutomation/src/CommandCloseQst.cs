/*
 * Builds the close-question command: the id goes to the CommandWithId base constructor, and
 * BuildParams appends one flag after whatever the base adds.
 */
using System;
namespace Soldebex.Automation
{
    class CommandCloseQst : CommandWithId
    {
        bool PastAndFuture;
        public CommandCloseQst(Int64 AQId, bool APastAndFuture) : base(AQId)
        {
            this.PastAndFuture = APastAndFuture;
        }


        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_CLOSE_QST;
        }


        protected override void BuildParams()
        {
            base.BuildParams();
            // The flag is sent as "1" when PastAndFuture is set and "0" otherwise.
            m_Params.Add(this.PastAndFuture ? "1":"0");

        }
    }
}
