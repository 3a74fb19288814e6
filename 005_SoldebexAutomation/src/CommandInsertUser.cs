/*
 * Builds the insert-user command: a Base64 key string taken from Secret, then an XML root holding
 * the new user serialized with Secret.secret.
 */
namespace Soldebex.Automation
{
    class CommandInsertUser : Command
    {
        public NewUser User;
        internal ECDiffieHellman Secret;
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_INSERT_USER;
        }


        protected override void BuildParams()
        {
            base.BuildParams();

            // Unlike the edit command, there is no separate id parameter; Secret must be set,
            // since it is dereferenced before User is checked.
            m_Params.Add(EncryptionHelper.ECDHPublicKeyToBase64(Secret.privateKey));

            System.IO.MemoryStream stream;
            using (System.Xml.XmlWriter writer = XmlUtils.GetNewWriter(out stream))
            {
                writer.WriteStartElement("root");

                if (User != null)
                {
                    User.ToXml(writer, Secret.secret);
                }
                writer.Close();
                m_Params.Add(StringUtils.StreamToString(stream));
            }
        }
    }
}
