/*
 * Base for run-action-by-name commands: BuildParams appends the action Name and then one XML
 * string. Subclasses add their own elements through AddXmlParams and choose the message type they
 * accept through MessageType. The base returns Unassigned, so a Message set on this class, or on a
 * subclass that keeps that default, is never written.
 */
using System;
using System.IO;
using System.Xml;

namespace Soldebex.Automation
{
    class CommandExecuteAction : Command
    {

        public string Name;
        public Message Message;

        /// <summary>
        /// The message type the subclass expects; Unassigned turns message serialization off
        /// entirely.
        /// </summary>
        protected virtual Message.MessageType MessageType()
        {
            return Message.MessageType.Unassigned;
        }

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_EXECUTE_ACTION_BYNAME;
        }

        protected virtual void AddXmlParams(XmlWriter AWriter)
        {

        }

        protected override void BuildParams()
        {
            base.BuildParams();

            //Params
            m_Params.Add(Name);

            MemoryStream stream;

            using (XmlWriter writer = XmlUtils.GetNewWriter(out stream))
            {
                writer.WriteStartElement("root");

                AddXmlParams(writer);

                if ((Message != null) && (MessageType() != Message.MessageType.Unassigned))
                {
                    // A Message whose Type differs from the expected one throws; Name has already
                    // been added to m_Params at that point.
                    if (Message.Type != MessageType())
                    {
                        throw new Exception(string.Format("Invalid message type {0} instead of {1}", Message.Type, MessageType()));
                    }
                    Message.ToXml(writer, MessageType());
                }

                writer.WriteFullEndElement();
                writer.Close();

                m_Params.Add(StringUtils.StreamToString(stream));
            }
        }
    }
}
