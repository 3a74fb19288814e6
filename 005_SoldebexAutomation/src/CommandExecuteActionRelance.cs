/*
 * Follow-up action that accepts only FollowUp messages. Its XML always carries DateArrete, then
 * either automatic-selection criteria or an explicit list of ids built from SelectedEntities, then
 * an optional Params block with the attachment flags.
 */
using System;
using System.Xml;
using System.Collections.Generic;
namespace Soldebex.Automation
{
    class CommandExecuteActionRelance : CommandExecuteAction
    {
        public DateTime DateArrete;
        public bool AttachQst;
        public bool AttachHisto;
        public bool SelectNoAnswers;
        public bool SelectPending;
        public bool SelectInvalidated;

        /// <summary>
        /// Null means automatic selection; a non-null list, even an empty one, switches to an
        /// explicit IdList.
        /// </summary>
        public List<AnswerEntity> SelectedEntities;

        public bool UseDefaultActionSettings = true;


        protected override Message.MessageType MessageType()
        {
            return Message.MessageType.FollowUp;
        }

        protected override void AddXmlParams(XmlWriter AWriter)
        {
            XmlUtils.WriteStringToXml(AWriter, "DateArrete",
                ConvertUtils.ToDateArreteFmt(DateArrete, true));

            if (SelectedEntities == null)
            {
                // In automatic mode the three Select flags are sent as criteria and no ids are
                // sent.
                XmlUtils.WriteBoolToXml(AWriter, "AutoSelect", true);
                XmlUtils.WriteBoolToXml(AWriter, "AutoSelectNoAnswers", SelectNoAnswers);
                XmlUtils.WriteBoolToXml(AWriter, "AutoSelectPending", SelectPending);
                XmlUtils.WriteBoolToXml(AWriter, "AutoSelectInvalidated", SelectInvalidated);
            }
            else
            {
                XmlUtils.WriteBoolToXml(AWriter, "AutoSelect", false);
                // Ids are gathered into two lists first, so every QId is written before every AId
                // whatever the order of the entities.
                List<Int64> qIdList = new List<Int64>();
                List<Int64> aIdList = new List<Int64>();
                foreach (AnswerEntity ent in SelectedEntities)
                {
                    // An entity with answers contributes only its first answer's id and none of
                    // its sent questionnaires; one without answers contributes every QstSentId.
                    // Example: A with answers 7 and 8, and B with no answers and sent ids 3 and 4,
                    // give QId 3, QId 4, AId 7.
                    if (ent.Answers.Count > 0)
                    {
                        aIdList.Add(ent.Answers[0].AnwserId);
                        continue;
                    }
                    foreach (QstSent qst in ent.QstSents)
                    {
                        qIdList.Add(qst.QstSentId);
                    }
                }
                AWriter.WriteStartElement("IdList");
                foreach (Int64 qId in qIdList)
                {
                    XmlUtils.WriteObjectToXml(AWriter, "QId", qId);
                }
                foreach (Int64 aId in aIdList)
                {
                    XmlUtils.WriteObjectToXml(AWriter, "AId", aId);
                }
                AWriter.WriteFullEndElement();

            }

            // AttachQst and AttachHisto are sent only when UseDefaultActionSettings has been set
            // to false.
            if (!UseDefaultActionSettings)
            {
                AWriter.WriteStartElement("Params");
                XmlUtils.WriteBoolToXml(AWriter, "AttachQst", AttachQst);
                XmlUtils.WriteBoolToXml(AWriter, "AttachHisto", AttachHisto);
                AWriter.WriteFullEndElement();
            }
        }

    }
}
