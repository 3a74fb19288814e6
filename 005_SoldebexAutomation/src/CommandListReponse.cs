/*
 * Lists answer entities for a model as of DateArrete and parses them from a response that begins
 * with two tab-ended prefixes.
 */
using System;

namespace Soldebex.Automation
{
    class CommandListReponse : Command
    {

        public Int64 ModelId;
        public DateTime DateArrete;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_LIST_REPONSES;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(ModelId.ToString());
            m_Params.Add(ConvertUtils.ToDateArreteFmt(DateArrete, true));

            m_Params.Add("0");
            m_Params.Add("0");

        }

        public AnswerEntities GetEntitiesFromResponse(Result AResult)
        {
            string content = AResult.ResponseString;
            int tabPos = content.IndexOf('\t');
            if (tabPos >= 0)
            {
                content = content.Substring(tabPos + 1);
            }

            // The second strip repeats the first: "a\tb\t<xml>" loses "a\t" and then "b\t". A
            // missing tab at either step leaves the string as it is for that step.
            tabPos = content.IndexOf('\t');
            if (tabPos >= 0)
            {
                content = content.Substring(tabPos + 1);
            }

            return AnswerEntities.ListFromStringXml(content);
        }


    }
}
