using Soldebex.GT.Database;

using static Soldebex.GT.Logs;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandListMyPublicationsByModel: GtCommandListPublicationsByModel {

        /// <summary>
        /// Same as the parent command, but filtered by the user's rights.
        /// </summary>
        protected override System.Collections.Generic.List<GtCommandListCampEnCours.Campaign> GetListCampaign(DB ADB, CmdParams AParams, out int n) {

            return base.GetListCampaign(ADB, AParams, /*idFilter=*/true, /*rightsFilter=*/true, out n);

        }

        /// <summary>
        /// No command-bit check here; access rests on the filtering of the list itself.
        /// </summary>
        protected override void DoCheckRights() {
           
        }
    }
}
