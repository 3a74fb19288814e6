using Soldebex.GT.Database;

using static Soldebex.GT.Logs;


namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Commande serveur ListPublicationsByModel
    /// </summary>
    class GtCommandListPublicationsByModel: GtCommandListCampEnCours {

        /// <summary>
        /// The publications of the given model, without filtering by the user's rights.
        /// </summary>
        protected override System.Collections.Generic.List<GtCommandListCampEnCours.Campaign> GetListCampaign(DB ADB, CmdParams AParams, out int n) {

            return base.GetListCampaign(ADB, AParams, /*idFilter=*/true, /*rightsFilter=*/false, out n);
           
        }


    }

}
