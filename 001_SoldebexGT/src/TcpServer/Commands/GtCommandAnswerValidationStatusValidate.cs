
/*
 * Overrides Status so that the inherited answer-validation command works with
 * AnswerValidationStatus.Validated.
 */
namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandAnswerValidationStatusValidate : GtCommandAnswerValidationStatus
    {
        protected override AnswerValidationStatus Status()
        {
            return AnswerValidationStatus.Validated;
        }
    }
}
