/*
 * Inherits the blob-preview command unchanged, except that ViewAsPdf answers true.
 */
namespace Soldebex.GT.TcpServer.Commands {
	internal class GtCommandPreviewBlobActionAsPdf : GtCommandPreviewBlobAction {

        protected override bool ViewAsPdf() {
            return true;
        }

    }
}
