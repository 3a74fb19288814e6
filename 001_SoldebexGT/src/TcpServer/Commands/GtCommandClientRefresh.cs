/*
 * Answers a display-refresh query without a session check. The parameter is an integer tab code,
 * and any unparsable or undefined code gets "OK\t0" instead of GtTcpServer's refresh value for
 * that tab.
 */
using System;
using System.Linq;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandClientRefresh : GtCommandNoSessionCheck
    {
        private string NullResponse()
        {
            return "OK" + "\t" + "0";
        }

        public override string Execute(string AParams)
        {
            int lInt = 0;
            if (!int.TryParse(AParams, out lInt)) return NullResponse();
            GtClientDisplayRefreshTab lTab = (GtClientDisplayRefreshTab)lInt;
            if (!Enum.GetValues(typeof(GtClientDisplayRefreshTab)).Cast<GtClientDisplayRefreshTab>().Contains(lTab)) return NullResponse();
            return BuildResponse("OK", GtTcpServer.GetDiplayRefresh(lTab));
        }
    }
}
