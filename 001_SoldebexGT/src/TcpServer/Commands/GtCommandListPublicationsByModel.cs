using Soldebex.GT.Database;

using static Soldebex.GT.Logs;


namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Commande serveur ListPublicationsByModel
    /// </summary>
    class GtCommandListPublicationsByModel: GtCommandListCampEnCours {

        /// <summary>
        /// The filter is on, and publications are not restricted to those sent to the user.
        /// </summary>
        protected override System.Collections.Generic.List<GtCommandListCampEnCours.Campaign> GetListCampaign(DB ADB, CmdParams AParams, out int n) {

            return base.GetListCampaign(ADB, AParams, /*filter=*/true, /*isUserSent=*/false, out n);
           
        }


    }

}
