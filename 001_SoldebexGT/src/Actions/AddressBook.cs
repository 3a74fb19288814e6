/*
 * Reads an address book table description from the AddressBook element of a configuration tree. It
 * needs a non-empty TableName, kept as the DBTable name, and a non-empty AxeEMail naming the
 * column that holds email addresses.
 */
using Soldebex.GT.Database;
using System.Xml.Linq;

namespace Soldebex.GT.Actions
{
    public class AddressBook : DBTable
    {
        #region Fields
        private string m_AxeEMail;
        #endregion

        #region Constructor
        /// <summary>
        /// Throws EGtActionInvalidConfig when the element is missing or either value is null or
        /// empty, so a built instance always has both.
        /// </summary>
        public AddressBook(DB ADB, XElement ARoot) : base(ADB)
        {
            XElement xAddrBook = ARoot.Element("AddressBook");
            if (xAddrBook == null)
            {
                throw new EGtActionInvalidConfig("No addressbook found.");
            }
            m_Name = XmlUtils.ReadXmlEltStr(xAddrBook, "TableName");
            if (string.IsNullOrEmpty(m_Name))
            {
                throw new EGtActionInvalidConfig("Invalid addressbook: empty table name.");
            }
            m_AxeEMail = XmlUtils.ReadXmlEltStr(xAddrBook, "AxeEMail");
            if (string.IsNullOrEmpty(m_AxeEMail))
            {
                throw new EGtActionInvalidConfig("Invalid addressbook: empty email axis.");
            }
        }
        #endregion
        #region Properties
        public string AxeEMail
        {
            get
            {
                return m_AxeEMail;
            }
        }
        #endregion
    }
}
