/*
 * Reuses the inherited GtCommandViewQstEnvoye command, differing only in reporting that the view
 * has a PDF.
 */
using Soldebex.GT.Interface;
using Oracle.DataAccess.Client;
using Soldebex.GT.Interface.Commands;
using Soldebex.GT.TcpServer.Query;
using Soldebex.GT.TcpServer.Database;
using Soldebex.GT.TcpServer.Export;
using Soldebex.GT.Internal;

namespace Soldebex.GT.TcpServer.Commands {
	internal class GtCommandViewQstEnvoyePdf : GtCommandViewQstEnvoye {

	    /// <summary>
	    /// Always true, independent of any input.
	    /// </summary>
	    protected override bool ViewHasPdf() {
	        return true;
	    }

	}

}
