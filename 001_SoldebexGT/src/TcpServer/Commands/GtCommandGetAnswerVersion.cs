/*
 * Reports the answer setup file's product version as "Version major.minor.build" followed by "b"
 * and the private part, for example "Version 3.2.1b7".
 */
using System;
using System.Diagnostics;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandGetAnswerVersion : GtCommandNoSessionCheck
  {
    private const string SVersion = "Version";

    public override string Execute(string AParams)
    {
      FileVersionInfo lInfos = FileVersionInfo.GetVersionInfo(GTEnvironment.Instance.PathSetupAnswer);
      return GtCommand.BuildResponse("OK", new string[] { string.Format("{0} {1}.{2}.{3}b{4}", SVersion, lInfos.ProductMajorPart, lInfos.ProductMinorPart, lInfos.ProductBuildPart, lInfos.ProductPrivatePart) });
    }
  }
}
