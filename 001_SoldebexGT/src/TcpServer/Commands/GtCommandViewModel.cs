using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands {
    /// <summary>
    /// Cette commande permet de récupérer le détail décrivant un modèle de questionnaire.
    /// </summary>
    internal class GtCommandViewModel : GtCommand {
        /// <summary>
        /// Retourne le mot de 32 bits représentant les droits nécessaires pour exécuter cette commande.
        /// </summary>
        /// <returns>Valeur correspondant au bit ubSrvModelView.</returns>
        public override int GetCommandBit() { return GtCommandConsts.BIT_VIEW_MODEL; }
        /// <summary>
        /// Permet d'exécuter la commande.
        /// </summary>
        /// <param name="AParams">Un entier : l'identifiant du modèle souhaité.</param>
        /// <returns>
        /// Un flux XML contenant définissant un objet XmlCmdResponse contenant les informations
        /// telles que décrites dans la documentation.
        /// </returns>
        public override String Execute(String AParams) {
            DB db = GetCalConnection();
            try {
                Modele mdl = new Modele();
                long id;
                if (!long.TryParse(RemoveSession(AParams), out id))
                    throw new EGtInvalidParams();
                // The model is loaded before the right check, so an unknown id fails in FromDB
                // rather than with a rights error.
                mdl.FromDB(db, id, true, true, false);
                CheckRights(id, GetCommandBit());
                // The repository GUID is sent with the model so the client can tell which
                // repository it came from.
                return GtCommand.BuildResponse("OK", db.GetRepoGUID(), mdl.ToXml("Model", true, false));
            } finally {
                db.Disconnect();
            }
        }
    }
}
