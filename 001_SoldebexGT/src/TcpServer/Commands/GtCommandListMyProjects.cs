using System.Collections.Generic;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Commande serveur ListMyProjects
    /// </summary>
    class GtCommandListMyProjects: GtCommandListProjects
    {

        /// <summary>
        /// Same list as the parent, but limited to projects with at least one model the user has
        /// rights on.
        /// </summary>
        protected override List<Project> GetProjects(DB ADB, CmdParams AParams, out int n) {
            return base.GetProjects(ADB, AParams, /*filter=*/true, out n);
        }

        protected override void DoCheckRights() {
            // No need to check rights for this function. It is restricted at lower level by the GetModels function.
        }
    }
}
