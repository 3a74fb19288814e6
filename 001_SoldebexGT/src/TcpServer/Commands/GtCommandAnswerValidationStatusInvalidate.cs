
/*
 * Overrides Status so that the inherited answer-validation command works with
 * AnswerValidationStatus.Invalidated.
 */
namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandAnswerValidationStatusInvalidate : GtCommandAnswerValidationStatus
    {
        protected override AnswerValidationStatus Status()
        {
            return AnswerValidationStatus.Invalidated; 
        }
    }
}
