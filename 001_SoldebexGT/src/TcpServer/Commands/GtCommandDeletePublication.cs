/*
 * Deletes a closed publication for one model and cutoff date. Execute opens a transaction and
 * parses tab-separated parameters, loading the model from the database as it goes. It checks
 * rights on the model and requires the campaign status for that date to be Closed.
 * Campaign.DeleteCampaign removes the data and returns temporary directories, and MigrationRequest
 * is told of the deletion. The transaction is committed before those directories are deleted from
 * disk.
 */
using System;
using System.Collections.Generic;


using Soldebex.GT.Database;
using Soldebex.GT.TcpServer;
using static Soldebex.GT.Logs;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandDeletePublication : GtCommand
    {
        class CmdParams
        {
            public Modele Mdl;
            public DateTime DateArrete;
            public bool DeleteHisto;
            public bool isRestitution;
        }

        /// <summary>
        /// Expects a model id and a date, then an optional deleteHisto flag and an optional
        /// isRestitution flag, where any non-zero integer means true. For example "12", a tab, a
        /// date, a tab and "1" sets DeleteHisto and leaves isRestitution false. Fewer than two
        /// fields, or any field that fails to parse, returns null.
        /// </summary>
        CmdParams ParseParams(DB ADB, string AParams)
        {
            var vParams = AParams.Split('\t');
            if(vParams.Length<2)
            {
                return null;
            }
            CmdParams vCmdParams = new CmdParams();

            long vMdlId;
            if(!long.TryParse(vParams[0], out vMdlId))
            {
                return null;
            }
            vCmdParams.Mdl = new Modele();
            // The model is loaded before the date is checked, so this database read happens even
            // when the rest of the parameters turn out to be invalid.
            vCmdParams.Mdl.FromDB(ADB, vMdlId, false, true, false);

            if(!DateTime.TryParse(vParams[1], out vCmdParams.DateArrete))
            {
                return null;
            }
            // The time part is dropped, so the cutoff matches on the calendar day only.
            vCmdParams.DateArrete = vCmdParams.DateArrete.Date;

            if (vParams.Length > 2)
            {
                int vDHValue;
                if(!int.TryParse(vParams[2], out vDHValue))
                {
                    return null;
                }
                vCmdParams.DeleteHisto = (vDHValue != 0);

                if(vParams.Length > 3)
                {
                    int vIsRestValue;
                    if(!int.TryParse(vParams[3], out vIsRestValue))
                    {
                        return null;
                    }
                    vCmdParams.isRestitution = (vIsRestValue != 0);
                }
            }

            return vCmdParams;
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            // Supprimer une publication impacte les campagnes (état des campagnes, et suppression de l'arrêt pour la campagne correspondante)
            // et peut impacter l'historique si l'option 'supprimer les ratio de suivi' est cochée

            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Campaigns, GtClientDisplayRefreshTab.Historique };
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_DELETE_CAMPAIGN;
        }

        public override string Execute(string AParams)
        {
            DB vCalDB = GetCalConnection();
            try
            {
                // The transaction starts before parsing because ParseParams reads the model
                // through this connection.
                vCalDB.BeginTransaction();

                CmdParams vCommandParams = ParseParams(vCalDB, RemoveSession(AParams));
                if (vCommandParams == null)
                {
                    throw new EGtInvalidParams();
                }
                CheckRights(vCommandParams.Mdl.Id, GetCommandBit());

                CampaignStatus vCampStatus = Campaign.GetCampaignStatus(vCalDB, vCommandParams.Mdl.Id, vCommandParams.DateArrete, vCommandParams.isRestitution, true);

                if (vCampStatus != CampaignStatus.Closed)
                {
                    throw new EGtCalDataCampaignNotClosed(vCommandParams.Mdl.Name, vCommandParams.DateArrete);
                }

                List<string> vTmpLocations;
                // DeleteCampaign may return null; the cleanup loop after the commit handles that
                // case.
                vTmpLocations = Campaign.DeleteCampaign(vCalDB, vCommandParams.Mdl.Id, vCommandParams.DateArrete, vCommandParams.isRestitution, vCommandParams.DeleteHisto);

                // Sur Online - suppression campagne
                MigrationRequest.MigrationDeletePublication(vCommandParams.Mdl.Id, vCommandParams.DateArrete, vCommandParams.isRestitution, null);
                // The commit comes before any directory is removed, so a failure earlier in the
                // request leaves the files on disk alongside the data that was kept.
                vCalDB.CommitTransaction();

                if (vTmpLocations != null)
                {
                    foreach (string uploadedLocation in vTmpLocations)
                    {
                        IOUtils.DeleteDirectory(uploadedLocation);
                    }
                }

                return "OK";
            }
            finally
            {
                vCalDB.Disconnect();
            }
        }
    }
}
