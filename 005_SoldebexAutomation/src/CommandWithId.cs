using System;
namespace Soldebex.Automation
{
    /// <summary>
    /// Base of the commands whose first parameter is a numeric id.
    /// </summary>
    abstract class CommandWithId : Command
    {
        public Int64 Id;

        protected CommandWithId()
        {
        }

        protected CommandWithId(Int64 AId)
        {
            this.Id = AId;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(Id.ToString());
        }
    }
}
