/*
 * Resolves a model name to its id without a session; the response string itself is the id.
 */
using System;
namespace Soldebex.Automation
{
    class CommandGetModelIdFromName : Command
    {
        public string ModelName;

        protected override bool HasSession()
        {
            return false;
        }

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_SYS_GETMODELIDFROMNAME;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(ModelName);
        }

        public Int64 GetIdFromResponse(Result AResult)
        {
            // Convert.ToInt64 returns 0 for a null string and throws FormatException for
            // non-numeric text.
            return Convert.ToInt64(AResult.ResponseString);
        }
    }
}
