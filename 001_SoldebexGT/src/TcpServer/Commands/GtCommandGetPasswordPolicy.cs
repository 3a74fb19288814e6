/*
 * Serialises the configured password policy as XML and returns it in an OK response, and it
 * overrides BlockIfMustChangePwd to return false.
 */
using System.IO;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetPasswordPolicy : GtCommand
    {
        protected override bool BlockIfMustChangePwd() { return false; }

        public override string Execute(string AParams)
        {
            MemoryStream ms;
            using (XmlWriter xw = XmlUtils.GetNewWriter(out ms, false))
            {
                GTEnvironment.Instance.Config.PasswordPolicy.ToXml(xw);
            }
            // The writer is disposed at the end of the using block, which flushes its output into
            // ms before the stream is read.
            return BuildResponse("OK", StringUtils.StreamToString(ms));
        }
    }
}
