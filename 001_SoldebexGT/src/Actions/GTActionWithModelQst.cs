/*
 * Specializes the model-based action for questionnaire models. The model is created as ModeleQST
 * and, once loaded, its blob is parsed into the Questionnaire exposed by Qst; a parse failure
 * stops configuration. Helpers write the kernel axis names for the closing date and group
 * validated answers by their value keys.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using static Soldebex.GT.Database.DB;
using Soldebex.GT.QstX;

namespace Soldebex.GT.Actions
{
    abstract class GTActionWithModelQst : GTActionWithModel
    {
        private readonly Questionnaire m_Qst = new Questionnaire();

        protected override Type ModelClass()
        {
            return typeof(ModeleQST);
        }

        protected override void OnModelLoaded()
        {
            base.OnModelLoaded();
            string errMsg;
            if (!this.Qst.LoadFromBytes(this.Model.Blob, AnswerMode.None, out errMsg))
                throw new EGtCalDataQstLoad(errMsg);
        }

        /// <summary>
        /// Writes a KernelCols element with one C child per kernel axis, or nothing at all when
        /// there are none.
        /// </summary>
        protected void GetKernelAxesToXml(XmlWriter AWriter)
        {
            var kernelAxes = Campaign.GetKernelAxes(this.dbCal, Model.Id, m_DateArrete);
            if (kernelAxes.Count == 0)
            {
                return;
            }
            AWriter.WriteStartElement("KernelCols");
            foreach (var kaName in kernelAxes)
                XmlUtils.WriteStringToXml(AWriter, "C", kaName);
            AWriter.WriteFullEndElement();
        }

        /// <summary>
        /// Collects accepted answers at m_DateArrete, optionally narrowed by this action's value
        /// filter and, when full, extended with sent questionnaires. It groups them by value array
        /// and keeps the groups found in ASelected, or all of them when ASelected is null. Result
        /// keys compare by array content through ObjectArrayComparer.
        /// </summary>
        protected Dictionary<object[], List<FilteredAnswers.AnswerData>> GetListByValidation(HashSet<object[]> ASelected, bool ADoFilterValues, bool full = false /*GT2 : return Sent also*/)
        {
            var agg = new FilteredAnswers(this.Session, this.dbCal, this.dbCli, Model);
            if (ADoFilterValues)
                agg.AddFilterHash(FilteredAnswers.FilterHashType.Values, this.ActionBit());
            var answerData = agg.GetAnswerDatas(m_DateArrete, FilteredAnswers.FilterStatus.Accepted, false, true, true);
            if (full)//GT2 : return Sent also
                answerData.AddRange(agg.GetQstSentDatas(m_DateArrete));
            var valListes = FilteredAnswers.ToValItemsDictionary(answerData);
            var result = new Dictionary<object[], List<FilteredAnswers.AnswerData>>(ComparerUtils.ObjectArrayComparer);
            foreach (var kv in valListes.Keys)
                if (ASelected == null || ASelected.Contains(kv))
                    result.Add(kv, valListes[kv]);
            return result;
        }

        public GTActionWithModelQst(DBParams calParams, DBParams cliParams, long AId)
            : base(calParams, cliParams, AId)
        {
        }

        public Questionnaire Qst
        {
            get
            {
                return this.m_Qst;
            }
        }
    }
}
