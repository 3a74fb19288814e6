/*
 * Turns a pull-style XmlReader into push callbacks: parse reads node by node and calls
 * startElement, elementText and endElement, which subclasses implement. A stack of open element
 * names pairs each end tag with its start, and text is reported under the innermost open element.
 * A subclass may call StopReading from a callback to end parsing early; otherwise parse throws if
 * elements are still open when the input ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Soldebex.GT
{
    abstract class SAXReader
    {
        private XmlReader m_Reader;
        private readonly Stack<string> m_currentEltNames = new Stack<string>();
        private bool m_Stopped;

        public SAXReader(XmlReader AReader)
        {
            m_Reader = AReader;
        }

        public void parse()
        {
            m_currentEltNames.Clear();
            // The stop flag is tested after Read, so once StopReading is called the next node is
            // read but not dispatched, and the open-element check at the end is skipped.
            while (m_Reader.Read() && !m_Stopped)
            {
                switch (m_Reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (m_Reader.IsStartElement())
                        {
                            string name = m_Reader.Name;
                            SAXReader.Attributes attributes;
                            if (m_Reader.HasAttributes)
                            {
                                // Attributes are copied before the callback because the reader has
                                // to move onto each one; MoveToElement brings it back so
                                // IsEmptyElement below refers to the element.
                                attributes = new SAXReader.Attributes(m_Reader.AttributeCount);
                                for (int i = 0; i < m_Reader.AttributeCount; i++)
                                {
                                    m_Reader.MoveToAttribute(i);
                                    attributes.setAttribute(i, m_Reader.Name, m_Reader.Value);
                                }
                                m_Reader.MoveToElement(); // Moves the reader back to the element node.
                            }
                            else
                            {
                                attributes = new SAXReader.Attributes(0);
                            }

                            // A self-closing element gets both callbacks at once and is never
                            // pushed, since the reader produces no EndElement node for it.
                            if (m_Reader.IsEmptyElement)
                            {
                                this.startElement(name, attributes);
                                this.endElement(name);
                            }
                            else
                            {
                                m_currentEltNames.Push(name);
                                this.startElement(name, attributes);
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (m_currentEltNames.Count() > 0)
                        {
                            // An end tag that does not match the top of the stack is ignored and
                            // produces no callback.
                            if (m_Reader.Name == m_currentEltNames.Peek())
                            {
                                this.endElement(m_currentEltNames.Pop());
                            }
                        }
                        break;
                    // Only Text nodes are reported; CDATA, whitespace and other node types fall to
                    // default and are dropped, as is text outside any element.
                    case XmlNodeType.Text:
                        if (m_currentEltNames.Count() > 0)
                        {
                            elementText(m_currentEltNames.Peek(), m_Reader.Value);
                        }
                        break;
                    default:
                        break;
                }
            }
            if (!m_Stopped)
            {
                if (m_currentEltNames.Count != 0)
                {
                    throw new EGtException("SAX reader stack: {0}", m_currentEltNames.Count);
                }
            }
        }

        public abstract void startElement(string name, SAXReader.Attributes attributes);

        public abstract void elementText(string name, string value);

        public abstract void endElement(string name);

        public class Attributes
        {
            private readonly SAXReader.Attribute[] m_Attributes;

            /// <summary>
            /// A zero length leaves the array null, which both getters treat as having no
            /// attributes.
            /// </summary>
            public Attributes(int ALength)
            {
                if (ALength > 0)
                {
                    m_Attributes = new Attribute[ALength];
                }
                else
                {
                    m_Attributes = null;
                }
            }
            public void setAttribute(int AIndex, string AName, string AValue)
            {
                // Attribute is a struct, so the array element is updated in place through its
                // index.
                m_Attributes[AIndex].Name = AName;
                m_Attributes[AIndex].Value = AValue;
            }
            public String GetStringAttribute(string AName)
            {
                if (m_Attributes == null)
                {
                    return null;
                }
                foreach (Attribute attrib in m_Attributes)
                {
                    if (AName == attrib.Name)
                    {
                        return attrib.Value;
                    }
                }
                return null;
            }

            /// <summary>
            /// Uses the first attribute with exactly that name; a missing or non-integer value
            /// gives ADefault, so "12a" yields 0 with the default.
            /// </summary>
            public int GetIntAttribute(string AName, int ADefault = 0)
            {
                if (m_Attributes == null)
                {
                    return ADefault;
                }
                foreach (Attribute attrib in m_Attributes)
                {
                    if (AName == attrib.Name)
                    {
                        int val;
                        if (int.TryParse(attrib.Value, out val))
                        {
                            return val;
                        }
                        else
                        {
                            return ADefault;
                        }
                    }
                }
                return ADefault;
            }
        }

        public struct Attribute
        {
            public string Name;
            public string Value;
        }

        protected void StopReading()
        {
            m_Stopped = true;
        }
    }
}
