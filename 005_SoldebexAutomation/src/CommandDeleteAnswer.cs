/*
 * Delete-answer command that only supplies its command constant; the answer id is handed to the
 * CommandWithId base unchanged.
 */
namespace Soldebex.Automation
{
    class CommandDeleteAnswer : CommandWithId
    {
        public CommandDeleteAnswer(long AId)
            : base(AId)
        {
        }

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_DELETE_ANSWER;
        }

    }
}
