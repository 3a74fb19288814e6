/*
 * Replaces a model's definition with XML sent by a client that has at least DEVELOPER privilege.
 * The request "id\txml" is split at the first tab and the XML becomes a Modele carrying that id.
 * Its name is checked against other models, and the update runs inside one calibration
 * transaction. The connection is closed whether or not the commit happens.
 */
using System;
using System.Security.Cryptography;
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandEditModel : GtCommand
    {
        private class CmdParams
        {
            public long MId;
            public string DataXml;

            public static CmdParams FromParams(string AParams)
            {
                CmdParams cmdParams = new CmdParams();
                // Only the first tab separates the id from the XML, so later tabs stay in DataXml:
                // "12\t<Model/>" gives MId 12. No tab at all, or an id that is not a number,
                // returns null, and the caller rejects the request.
                int index = AParams.IndexOf('\t');
                if (index < 0)
                    return null;
                if (!long.TryParse(AParams.Remove(index), out cmdParams.MId))
                    return null;
                cmdParams.DataXml = AParams.Substring(index + 1);
                return cmdParams;
            }
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[4]
            {
        GtClientDisplayRefreshTab.Actions,
        GtClientDisplayRefreshTab.Models,
        GtClientDisplayRefreshTab.Campaigns,
        GtClientDisplayRefreshTab.Messages
            };
        }

        public override string Execute(string AParams)
        {
            if (this.Session.User.Privilege < UserPrivilege.DEVELOPER)
                throw new EGtCommandInsufficientRights();
            GtCommandEditModel.CmdParams cmdParams = GtCommandEditModel.CmdParams.FromParams(RemoveSession(AParams));
            if (cmdParams == null)
                throw new EGtInvalidParams();
            Soldebex.GT.Database.DB calConnection = this.GetCalConnection();
            try
            {
                calConnection.BeginTransaction();
                Modele modele = Modele.FromXml(StringToXml(cmdParams.DataXml), cmdParams.MId, true);
                modele.CheckDuplicateNameForUpdate(calConnection, modele.Name);
                modele.UpdateDB(calConnection, this.Session.User, true);
                calConnection.CommitTransaction();
            }
            finally
            {
                calConnection.Disconnect();
            }
            return "OK";
        }
    }
}
