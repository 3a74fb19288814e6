/*
 * Builds the edit-user command: after the base parameters it appends a Base64 key string taken
 * from Secret, the user's id, and an XML document whose root element holds the user's serialized
 * form.
 */
namespace Soldebex.Automation
{
    class CommandEditUser : Command
    {
        public User User;
        internal ECDiffieHellman Secret;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_EDIT_USER;
        }


        protected override void BuildParams()
        {
            base.BuildParams();

            // Secret must be set before BuildParams runs, since it is dereferenced here before
            // anything else is added.
            m_Params.Add(EncryptionHelper.ECDHPublicKeyToBase64(Secret.privateKey));

            m_Params.Add(User.Id.ToString());
            
            System.IO.MemoryStream stream;
            using (System.Xml.XmlWriter writer = XmlUtils.GetNewWriter(out stream))
            {
                writer.WriteStartElement("root");

                if (User != null)
                {
                    // User.ToXml gets null as its second argument here, whereas the insert command
                    // passes Secret.secret.
                    this.User.ToXml(writer, null);
                }
                writer.Close();
                m_Params.Add(StringUtils.StreamToString(stream));
            }

        }
    }
}
