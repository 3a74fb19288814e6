/*
 * Returns the whole answer setup file from its configured path as base64 XML, labelled
 * SetupAnswer.exe, with status OK.
 */
namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandGetAnswerSetup : GtCommandNoSessionCheck
  {
    public override string Execute(string AParams)
    {
      byte[] lBytes = IOUtils.FileToBytes(GTEnvironment.Instance.PathSetupAnswer);
      return GtCommand.BuildResponse("OK", new string[] { ByteArrayToXml(lBytes, "root", "Data", "BlobName", "SetupAnswer.exe") });
    }
  }
}
