/*
 * Reads and writes the steps of an automated action sequence as XML. A SequenceEntry pairs an
 * Entry, stored as attributes of the element the caller has opened, with EntryParams, stored
 * inside a child "Params" element. FromXml reads that same layout back. SequenceEntryResult reuses
 * the Entry attributes and adds status elements describing one executed step. Booleans are written
 * as "1" or "0".
 */
using System;
using Soldebex.GT;
using static Soldebex.GT.Logs;
using System.Xml;
using System.Xml.Linq;


namespace Soldebex.GT.Actions {
    public class EntryParams {
        public AutoSelectMode SelectMode = AutoSelectMode.None;
        public Message SendMsg;
        public bool DoSign;
        public bool DoCrypt;

        #region Serialization
        /// <summary>
        /// Each setting is overwritten only when its element is present, so missing elements leave
        /// the field defaults (SelectMode None, both flags false). If there is no Message element,
        /// SendMsg stays null and only a debug line is logged.
        /// </summary>
        public void FromXML(XElement root) {
            if (root.Element("AutoSelect") != null)
                SelectMode = (AutoSelectMode)XmlUtils.ReadXmlEltInt32(root, "AutoSelect");
            if (root.Element("DoSign") != null)
                DoSign = XmlUtils.ReadXmlEltBool(root, "DoSign");
            if (root.Element("DoCryptAnswer") != null)
                DoCrypt = XmlUtils.ReadXmlEltBool(root, "DoCryptAnswer");

            XElement msg = root.Element("Message");
            if (msg != null)
                SendMsg = Message.FromXml(msg, 0L);
            else
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "No Message");
        } // FromXML

        /// <summary>
        /// SendMsg is written only when set, so FromXML on this output leaves it null again.
        /// </summary>
        public void ToXml(XmlWriter AWriter) {
            AWriter.WriteElementString("AutoSelect", ((int)SelectMode).ToString());
            AWriter.WriteElementString("DoSign", DoSign ? "1" : "0");
            AWriter.WriteElementString("DoCryptAnswer", DoCrypt ? "1" : "0");

            if (SendMsg != null)
                SendMsg.ToXml(AWriter);
        } // ToXml
        #endregion
    } // EntryParams

    public enum EntryType {
        Action,
        Polling
    } // EntryType

    public enum AutoSelectMode {
        /// <summary>
        /// None is -1, so NoAnswers is 0, Pending 1 and Invalidated 2; these integers are what the
        /// AutoSelect element holds.
        /// </summary>
        None = -1,
        NoAnswers,
        Pending,
        Invalidated
    } // AutoSelectMode

    public class Entry {
        public int ExecutionOrder;
        public EntryType Type;
        public long ActionId;
        public int ActionType;
        public bool Filtered;

        public void FromXml(XElement root) {
            ExecutionOrder = XmlUtils.ReadXmlAttrInt32(root, "Idx");
            Type = (EntryType)XmlUtils.ReadXmlAttrInt32(root, "Type");
            ActionId = XmlUtils.ReadXmlAttrInt32(root, "AId");
            ActionType = XmlUtils.ReadXmlAttrInt32(root, "ActType");
            // The Filters attribute is optional and defaults to 0; any value other than 1 reads as
            // false.
            Filtered = XmlUtils.ReadXmlAttrInt32(root, "Filters", 0) == 1;
        }

        /// <summary>
        /// Writes attributes only, so the caller must have opened an element and not yet written
        /// any content into it.
        /// </summary>
        public void ToXml(XmlWriter AWriter) {
            AWriter.WriteAttributeString("Idx", ExecutionOrder.ToString());
            AWriter.WriteAttributeString("Type", ((int)Type).ToString());
            AWriter.WriteAttributeString("AId", ActionId.ToString());
            AWriter.WriteAttributeString("ActType", ActionType.ToString());
            AWriter.WriteAttributeString("Filters", Filtered ? "1" : "0");
        }
    } // Entry

    public class SequenceEntry {
        public string ActionName;
        public EntryParams ActionParams = new EntryParams();
        public Entry Entry = new Entry();

        public void FromXml(XElement root) {
            ActionName = XmlUtils.ReadXmlEltStr(root, "Name", "");
            Entry.FromXml(root);

            XElement prms = root.Element("Params");
            ActionParams.FromXML(prms);
        }

        public void ToXml(XmlWriter AWriter) {
            // The Entry attributes go first because XmlWriter accepts attributes only before an
            // element's child content.
            Entry.ToXml(AWriter);
            AWriter.WriteStartElement("Params");
            ActionParams.ToXml(AWriter);
            AWriter.WriteEndElement();
        }
    } // SequenceEntry

    internal struct SequenceEntryResult {
        public Entry Entry;
        public long StatusId;
        public GTAction.Status Status;
        public int ErrCode;
        public string ErrMessage;
        public bool HasWarning;

        /// <summary>
        /// As in SequenceEntry, the Entry attributes must come before these child elements.
        /// </summary>
        public void ToXml(XmlWriter AWriter) {
            Entry.ToXml(AWriter);
            AWriter.WriteElementString("ACSId", StatusId.ToString());
            AWriter.WriteElementString("Status", ((int)Status).ToString());
            AWriter.WriteElementString("ErrorCode", ErrCode.ToString());
            AWriter.WriteElementString("ErrorText", ErrMessage);
            AWriter.WriteElementString("HasWarning", HasWarning ? "1" : "0");
        }
    } // SequenceEntryResult

} // Namespace
