/*
 * Holds the options for sending one message (an auto-select mode, a sign flag, an encrypt-answer
 * flag and the message itself) and maps them to and from XML elements. Reading leaves a field at
 * its current value when its element is absent. Writing always emits the three option elements and
 * emits the message only when one is set.
 */
namespace Soldebex.GT
{
    using System.Runtime.Serialization;

    public class EntryParams
    {

        public AutoSelectMode SelectMode = AutoSelectMode.None;

        public Message SendMsg;
        public bool DoSign;
        public bool DoCrypt;

        #region [Method(s)]
        public void FromXML(System.Xml.Linq.XElement root)
        {
            if (root.Element("AutoSelect") != null)
                this.SelectMode = (AutoSelectMode)XmlUtils.ReadXmlEltInt32(root, "AutoSelect");

            if (root.Element("DoSign") != null)
                this.DoSign = XmlUtils.ReadXmlEltBool(root, "DoSign");

            if(root.Element("DoCryptAnswer") != null)
                this.DoCrypt = XmlUtils.ReadXmlEltBool(root, "DoCryptAnswer");

            System.Xml.Linq.XElement lMsgnode = root.Element("Message");
            // Without a Message element, SendMsg keeps whatever it held before and only a debug
            // log entry is written.
            if (lMsgnode != null)
                this.SendMsg = Message.FromXml(lMsgnode, 0L);
            else GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "No Message");
        }

        public void ToXml(System.Xml.XmlWriter AWriter)
        {
            AWriter.WriteElementString("AutoSelect", ((int)this.SelectMode).ToString());
            AWriter.WriteElementString("DoSign", DoSign ? "1" : "0");
            AWriter.WriteElementString("DoCryptAnswer", DoCrypt ? "1" : "0");
            if (this.SendMsg != null)
                this.SendMsg.ToXml(AWriter);
        }
        #endregion
    }
}
