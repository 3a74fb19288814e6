using System;
using System.Data.Common;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands {
    /// <summary>
    /// Cette commande permet de récupérer le statut et le commentaire d'une réponse à un questionnaire
    /// spécifique.
    /// </summary>
    internal class GtCommandViewAnswerStatus : GtCommand {
        /// <summary>
        /// Retourne le mot de 32 bits représentant les droits nécessaires pour exécuter cette commande.
        /// </summary>
        public override int GetCommandBit() { return GtCommandConsts.BIT_VIEW_ANSWER; }
        /// <summary>
        /// Permet d'exécuter la commande.
        /// </summary>
        /// <param name="AParams">Un entier : l'identifiant de la réponse souhaitée.</param>
        /// <returns>
        /// Un flux XML contenant définissant un objet XmlCmdResponse contenant les informations
        /// telles que décrites dans la documentation.
        /// </returns>
        public override String Execute(string AParams) {
            DB dbCal, dbCli;
            GetBothConnection(out dbCal, out dbCli);
            try {
                // Both transactions are opened before any read; they are neither committed nor
                // rolled back here, leaving that to disconnection.
                dbCal.BeginTransaction();
                dbCli.BeginTransaction();
                long id;
                if (!long.TryParse(RemoveSession(AParams), out id))
                    throw new EGtInvalidParams();
                // The model id is fetched first so rights are checked before the status or comment
                // is read.
                long modId;
                object kvValue;
                using (var cmd = dbCal.CreateCommand(
                    String.Format("SELECT M.MDL_ID, A.QANS_KV_AXES_VALUES FROM {0} M INNER JOIN {1} C ON M.MDL_ID = C.MDL_ID "
                    + "INNER JOIN {2} Q ON Q.CSNT_ID = C.CSNT_ID INNER JOIN {3} A ON A.QSNT_ID = Q.QSNT_ID "
                    + "WHERE A.QANS_ID = {4}", dbCal.GTTableName(GTDBConsts.GTTable.Modele), dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent),
                    dbCal.GTTableName(GTDBConsts.GTTable.QstSent), dbCal.GTTableName(GTDBConsts.GTTable.Answer), id)))
                using (var reader = cmd.ExecuteReader()) {
                    if (!reader.Read())
                        throw new EGtCalDataNotFound("Cannot find answer {0}", id);
                    modId = Convert.ToInt64(reader.GetValue(0));
                    kvValue = reader.GetValue(1);
                }
                // Unlike the answer view, being a replier in the model does not bypass this check.
                CheckRights(modId, GetCommandBit());
                var filter = Session.User.GetFilterForModelAndBit(dbCal, modId, GetCommandBit());
                using (var cmd = dbCal.CreateCommand(string.Format(
                      "SELECT    M.MDL_NAME AS \"{0}\" " +
                      "  , A.QANS_VALIDATIONSTATUS AS \"{1}\" " +
                      "  , A.QANS_VALIDATIONCOMMENT AS \"{2}\" " +
                      "  , A.QANS_KV_AXES_VALUES AS \"TOTO\" " + // On sélectionne les kv-values aussi pour des raisons de check si le filtre s'applique 
                      "FROM {3} M INNER JOIN {4} C ON M.MDL_ID = C.MDL_ID " +
                      "INNER JOIN {5} Q ON Q.CSNT_ID = C.CSNT_ID " +
                      "INNER JOIN {6} A ON A.QSNT_ID = Q.QSNT_ID " +
                      "WHERE A.QANS_ID = {7}"
                      , "ModelName", "Status", "Comment", dbCal.GTTableName(GTDBConsts.GTTable.Modele),
                                         dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent), dbCal.GTTableName(GTDBConsts.GTTable.QstSent),
                                         dbCal.GTTableName(GTDBConsts.GTTable.Answer), id)))
                using (var reader = cmd.ExecuteReader()) {
                    // HasRows is used because ReaderToXml consumes the reader itself.
                    if (!reader.HasRows)
                        throw new EGtCalDataNotFound("Cannot find answer {0}", id);
                    var retVal = XmlUtils.ReaderToXml(reader, "root");
                    if (filter != null) {
                        // The kv-values were read with the model id, since ReaderToXml
                        // consumes this reader.
                        var kv = AxesValues.GetNewFromXml((byte[])kvValue);
                        filter.CheckRightsForKVValues(dbCli, Session.User.Identifier, kv);
                    }
                    // The XML is built before the filter check, but it is returned only if that
                    // check does not throw.
                    return GtCommand.BuildResponse("OK", retVal);
                }
            } finally {
                DisconnectBoth(dbCal, dbCli);
            }
        }
    }
}
