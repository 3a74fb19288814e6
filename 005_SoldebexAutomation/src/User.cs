/*
 * Models users for XML exchange: AbstractUser writes and reads the fields common to all users,
 * NewUser adds a cyphered password and, for validators and managers, model and group rights, and
 * User adds an id plus Locked and IsGest flags read back from XML. User.ListFromStringXml turns
 * each child of a root element into one User through FromXml.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.Automation
{
    public abstract class AbstractUser
    {
        public enum UserPrivilege : int
        {
            REPLIER = 0,
            VALIDATOR = 1,
            MANAGER = 2,
            DEVELOPPER = 3,
            ADMIN = 4
        };

        public string Login;
        public UserPrivilege Privilege;
        public string Identifier;
        public string EMail;
        public bool MustChangePwd;

        internal virtual void ToXml(XmlWriter AWriter, byte[] aesKey = null)
        {
            AWriter.WriteElementString("Login", Login);
            // Privilege travels as its integer value, for example MANAGER as 2, and FromXml casts
            // it back.
            AWriter.WriteElementString("Privilege", ((int)Privilege).ToString());
            AWriter.WriteElementString("Identifier", Identifier);
            AWriter.WriteElementString("EMail", EMail);
            AWriter.WriteElementString("MustChangePwd", (MustChangePwd ? "1" : "0"));
        }

        internal virtual void FromXml(XElement AElement)
        {
            Login = XmlUtils.ReadXmlEltStr(AElement, "Login");
            Identifier = XmlUtils.ReadXmlEltStr(AElement, "Identifier");
            EMail = XmlUtils.ReadXmlEltStr(AElement, "EMail");
            Privilege = (UserPrivilege)XmlUtils.ReadXmlEltInt32(AElement, "Privilege");
            string str = XmlUtils.ReadXmlEltStr(AElement, "MustChangePwd");

            // Only the exact text "1" gives true; a missing element, "0" or "true" all give false.
            MustChangePwd = str == "1" ? true : false;
        }
    }

    public class NewUser : AbstractUser
    {
        public string Password;

        public class ModelGroupCouple
        {
            public string ModelName;
            public string GroupName;

            public ModelGroupCouple() { }

            public ModelGroupCouple(string AModelName, string AGroupName)
            {
                ModelName = AModelName;
                GroupName = AGroupName;
            }
        }

        public System.Collections.Generic.List<ModelGroupCouple> Rights = new System.Collections.Generic.List<ModelGroupCouple>();

        internal override void ToXml(XmlWriter AWriter, byte[] aesKey)
        {
            // The base ignores aesKey, so it is not passed on.
            base.ToXml(AWriter);
            string cypheredPwd;
            string cypheredInit;

            // Command.cypher fills the two out strings from Password and aesKey; both are written
            // as elements.
            Command.cypher(Password, aesKey, out cypheredPwd, out cypheredInit);
            AWriter.WriteElementString("CypheredPwd", cypheredPwd);
            AWriter.WriteElementString("CypheredInit", cypheredInit);
            // Rights are written only for VALIDATOR and MANAGER; for other privileges the Rights
            // list is ignored. An empty list still yields an explicit UserRights start and end
            // tag.
            if (Privilege == UserPrivilege.VALIDATOR || Privilege == UserPrivilege.MANAGER)
            {
                AWriter.WriteStartElement("UserRights");
                foreach (var right in Rights)
                {
                    // Each couple becomes an empty Data element carrying Model and Group
                    // attributes.
                    AWriter.WriteStartElement("Data");
                    AWriter.WriteAttributeString("Model", right.ModelName);
                    AWriter.WriteAttributeString("Group", right.GroupName);
                    AWriter.WriteEndElement();
                }
                AWriter.WriteFullEndElement();
            }
        }
    }

    public class User : AbstractUser
    {
        public int Id;
        /// <summary>
        /// IsLocked and IsGest are set only by FromXml, and ToXml does not write them back.
        /// </summary>
        public bool IsLocked { get; private set; }
        public bool IsGest { get; private set; }

        internal override void ToXml(XmlWriter AWriter, byte[] aesKey = null)
        {
            base.ToXml(AWriter, aesKey);
            AWriter.WriteElementString("UId", Id.ToString());
        }

        internal override void FromXml(XElement AElement)
        {
            base.FromXml(AElement);
            // A missing UId gives 0, since Convert.ToInt32 maps null to 0; non-numeric text
            // throws.
            Id = XmlUtils.ReadXmlEltInt32(AElement, "UId");
            string str = XmlUtils.ReadXmlEltStr(AElement, "Locked");

            IsLocked = str == "1" ? true : false;
            str = XmlUtils.ReadXmlEltStr(AElement, "IsGest");
            IsGest = str == "1" ? true : false;
        }

        public static System.Collections.Generic.List<User> ListFromStringXml(string AXmlString)
        {
            System.Collections.Generic.List<User> users = new System.Collections.Generic.List<User>();
            XElement xml;

            using (XmlReader xr = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlString))))
            {
                xml = XElement.Load(xr);
                // Only direct children of the root are read, one User per child.
                foreach (XElement user in xml.Elements())
                {
                    User gtUser = new User();
                    gtUser.FromXml(user);
                    users.Add(gtUser);
                }
            }
            return (users);
        }
    }

}
