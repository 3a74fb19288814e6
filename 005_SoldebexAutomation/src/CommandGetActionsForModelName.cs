/*
 * Requests the actions defined for a model name: HasSession returns false for this command,
 * ModelName is appended as given, and GetListFromResponse hands the raw response string to
 * GtAction.ListFromStringXml.
 */
using System.Collections.Generic;
namespace Soldebex.Automation
{
    class CommandGetActionsForModelName : Command
    {
        public string ModelName;

        protected override bool HasSession()
        {
            return false;
        }

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_SYS_GETACTIONS_FOR_MODELNAME;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(ModelName);
        }

        public List<GtAction> GetListFromResponse(Result AResult)
        {
            return GtAction.ListFromStringXml(AResult.ResponseString);
        }
    }
}
