/*
 * Asks for the last answer date of a model as of DateArrete; HasSession returns false, and the
 * parameters are ModelName followed by the formatted date.
 */
using System;
namespace Soldebex.Automation
{
    class CommandGetLastAnswerDate : Command
    {
        public string ModelName;
        public DateTime DateArrete;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_SYS_GETLASTANSWERDATE;
        }

        protected override bool HasSession()
        {
            return false;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(ModelName);
            m_Params.Add(ConvertUtils.ToDateArreteFmt(DateArrete, true));

        }
    }
}
