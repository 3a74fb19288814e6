/*
 * Returns the blob of one sent questionnaire, with its attachment name, for an id given as the
 * parameter. Execute starts transactions on both connections and resolves the model through the
 * campaign. Repliers in that model skip the bit check, while the item filter is applied to the KV
 * values returned with the blob. GtCommandViewQstEnvoyeForModif requires a different bit and flips
 * the flag passed to GetQstEnvoyeBlob.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands {
    /// <summary>
    /// Cette commande permet de récupérer un questionnaire envoyé (contenant une réponse)
    /// </summary>
    internal class GtCommandViewQstEnvoye : GtCommand {
        /// <summary>
        /// Finds the model through the questionnaire's campaign and throws EGtCalDataNotFound when
        /// the questionnaire id has no match.
        /// </summary>
        long GetModelId(DB ADB, long QId)
        {
            using (var cmd = ADB.CreateCommand(String.Format("SELECT C.MDL_ID FROM {0} C INNER JOIN {1} Q " +
                                                            "ON Q.CSNT_ID = C.CSNT_ID WHERE Q.QSNT_ID = {2}", ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                ADB.GTTableName(GTDBConsts.GTTable.QstSent), QId)))
            using (var reader = cmd.ExecuteReader())
            {
                if (!reader.Read())
                    throw new EGtCalDataNotFound("Cannot find sent qst {0}", QId);
                return Convert.ToInt64(reader.GetValue(0));
            }
        }
        protected virtual bool ViewForModif() { return false; }
        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_VIEW_QSTENVOYE;
        }
        /// <summary>
        /// Permet d'exécuter la commande.
        /// </summary>
        /// <param name="AParams">Un entier : l'identifiant du questionnaire envoyé souhaité.</param>
        /// <returns>
        /// Un flux XML contenant définissant un objet XmlCmdResponse contenant les informations
        /// telles que décrites dans la documentation.
        /// </returns>
        public override String Execute(String AParams)
        {
            DB dbCal, dbCli;
            GetBothConnection(out dbCal, out dbCli);
            try
            {
                long id;
                if (!long.TryParse(RemoveSession(AParams), out id))
                    throw new EGtInvalidParams();
                dbCal.BeginTransaction();
                dbCli.BeginTransaction();
                long modId = GetModelId(dbCal, id);
                // Repliers of the model skip the command-bit check.
                if (!Session.User.IsReplierInModel(dbCal, modId))
                    CheckRights(modId, GetCommandBit());

                AxesValues answerKv;
                string blobName;
                // Plain viewing passes true and the modification subclass false. The blob is
                // fetched before the filter check, which uses the KV values this call returns.
                byte[] qstEnvoyeData = FilteredAnswers.GetQstEnvoyeBlob(dbCal, id, !ViewForModif(), out blobName, out answerKv);

                // The filter applies to repliers too and can still reject the questionnaire after
                // it was read.
                ItemFilter filter = Session.User.GetFilterForModelAndBit(dbCal, modId, GetCommandBit());
                if (filter != null)
                    filter.CheckRightsForKVValues(dbCli, Session.User.Identifier, answerKv);

                return GtCommand.BuildResponse("OK",
                    ByteArrayToXml(qstEnvoyeData, "Answer", "Data", "BlobName", blobName));
            }
            finally {
                // Both connections are released even when parsing or a rights check throws.
                DisconnectBoth(dbCal, dbCli);
            }
        }
    }
    /// <summary>
    /// Same flow, but requires the modification bit and passes false to GetQstEnvoyeBlob.
    /// </summary>
    internal class GtCommandViewQstEnvoyeForModif : GtCommandViewQstEnvoye {
        protected override bool ViewForModif() { return true; }
        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_VIEW_QSTENVOYE_FOR_MODIF;
        }
    }
}
