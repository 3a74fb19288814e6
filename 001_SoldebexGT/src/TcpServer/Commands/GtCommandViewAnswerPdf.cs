/*
 * Reuses the inherited answer-view command, differing only in reporting that the view has a PDF.
 */
using Soldebex.GT.Interface;
using Oracle.DataAccess.Client;
using Soldebex.GT.Interface.Commands;
using Soldebex.GT.TcpServer.Query;
using Soldebex.GT.TcpServer.Database;
using Soldebex.GT.TcpServer.Export;
using Soldebex.GT.Internal;
using Excel = Microsoft.Office.Interop.Excel;

namespace Soldebex.GT.TcpServer.Commands {
	internal class GtCommandViewAnswerPdf : GtCommandViewAnswer { 

	    /// <summary>
	    /// Constant true; no per-request check is made.
	    /// </summary>
	    protected override bool ViewHasPdf() {
	        return true;
	    }

    }
}
