using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Reflection;
using System.Xml.Linq;

namespace Soldebex.GT.Actions {
    /// <summary>
    /// Describes the source table and column names used to create users in bulk, plus the message
    /// sent to them.
    /// </summary>
    internal struct UserCreationConfig
    {
        /// <summary>
        /// nom de la table source
        /// </summary>
        public string m_sourceTable;
        /// <summary>
        /// nom de la colonne contenant le login. Si vide, le login = email
        /// </summary>
        public string m_userNameCol;
        /// <summary>
        /// nom de la colonne contenant l'email.
        /// </summary>
        public string m_emailCol;
        /// <summary>
        /// C'est ce qui est affiché dans l'IHM par défaut
        /// </summary>
        public string m_firstNameCol;
        public string m_lastNameCol;
        /// <summary>
        /// le mail envoyé aux utilisateurs potentiels
        /// </summary>
        public Message m_message;
        /// <summary>
        /// Emptiness is decided by the source table alone, as in the answer-right removal config.
        /// </summary>
        public bool isEmpty()
        {
            return (String.IsNullOrEmpty(m_sourceTable));
        }

        /// <summary>
        /// Column names default to empty strings; a missing Message element makes the configuration
        /// invalid.
        /// </summary>
        public void fromXml(XElement rootNode)
        {
            m_sourceTable = XmlUtils.ReadXmlEltStr(rootNode, "Table", string.Empty);
            m_userNameCol = XmlUtils.ReadXmlEltStr(rootNode, "Login", string.Empty);
            m_emailCol = XmlUtils.ReadXmlEltStr(rootNode, "EMail", string.Empty);
            m_firstNameCol = XmlUtils.ReadXmlEltStr(rootNode, "Firstname", string.Empty);
            m_lastNameCol = XmlUtils.ReadXmlEltStr(rootNode, "Lastname", string.Empty);
            XElement nodem = rootNode.Element("Message");
            if (nodem != null)
            {
                m_message = Message.FromXml(nodem, 0);
            }
            else
            {
                throw new EGtActionInvalidConfig("Missing message");
            }
        }
    }

}
