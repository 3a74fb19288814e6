/*
 * Builds the delete-campaign command from four public fields that callers set before parameters
 * are built, appended in fixed order: model id, formatted DateArrete, DeleteHisto, IsRestitution.
 */
using System;
namespace Soldebex.Automation
{
    class CommandDeleteCampagne : Command
    {
        public Int64 ModelId;
        public DateTime DateArrete;
        public bool DeleteHisto;
        public bool IsRestitution;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_DELETE_CAMPAIGN;
        }


        protected override void BuildParams()
        {
            // The base parameters are added first, so the four values follow them in m_Params.
            base.BuildParams();

            m_Params.Add(ModelId.ToString());
            m_Params.Add(ConvertUtils.ToDateArreteFmt(DateArrete, true));
            m_Params.Add(ConvertUtils.BooleanToStr(DeleteHisto));
            m_Params.Add(ConvertUtils.BooleanToStr(IsRestitution));

        }
    }
}
