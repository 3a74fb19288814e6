/*
 * Inserts a new model from XML sent by a user with at least DEVELOPER privilege and returns its
 * new id. Inside one calibration transaction the model must carry a blob, fit the licence's model
 * counts for its type and have a unique name before InsertDB runs.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandInsertModel : GtCommand
    {
        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[3]
            {
        GtClientDisplayRefreshTab.Actions,
        GtClientDisplayRefreshTab.Models,
        GtClientDisplayRefreshTab.Messages
            };
        }

        public override string Execute(string AParams)
        {
            Soldebex.GT.Database.DB calConnection = this.GetCalConnection();
            try
            {
                // The privilege check sits inside the try, so the connection is closed even when
                // the request is refused.
                if (this.Session.User.Privilege < UserPrivilege.DEVELOPER)
                    throw new EGtCommandInsufficientRights();
                calConnection.BeginTransaction();
                Modele modele = Modele.FromXml(StringToXml(RemoveSession(AParams)), -1L, true);
                // A model without a blob is rejected before any licence or name check runs.
                if (modele.Blob == null)
                    throw new EGtInvalidParams();
                Licence licence = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                // A licence count of -1 skips the limit check for that model type.
                if (modele.Type == Modele.MODELE_QST && licence.nQst != -1)
                    licence.CheckCountsForAddModelelQst(calConnection);
                if (modele.Type == Modele.MODELE_XL && licence.nXls != -1)
                    licence.CheckCountsForAddModelelXls(calConnection);
                modele.CheckDuplicateName(calConnection, modele.Name);
                long nextSequenceVal = modele.InsertDB(calConnection, this.Session.User, true);
                calConnection.CommitTransaction();
                return GtCommand.BuildResponse("OK", nextSequenceVal.ToString());
            }
            finally
            {
                calConnection.Disconnect();
            }
        }
    }
}
