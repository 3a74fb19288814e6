/*
 * Moves a closed campaign back to Opened. The campaign is identified by model id, cut-off date and
 * a restitution flag, sent tab-separated. Parsing, the rights check with BIT_REOPEN_CAMPAIGN, the
 * status check and the update all run inside one transaction, and clients are asked to refresh the
 * Campaigns tab.
 */
using System;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandReopenCampaign : GtCommand
    {
        private class CmdParams
        {
            public Modele Mdl;
            public DateTime DateArrete;
            public bool IsRestitution;
        }

        /// <summary>
        /// Needs at least a model id and a date. An optional third integer sets IsRestitution when
        /// it is non-zero. The model is loaded from the database before the date is parsed, and the
        /// date keeps only its day part.
        /// </summary>
        private CmdParams ParseParams(Database.DB ADB, string AParams)
        {
            CmdParams res = new CmdParams();
            string[] components = AParams.Split('\t');
            if (components.Length < 2) return null;
            long mId;
            if (!long.TryParse(components[0], out mId)) return null;
            res.Mdl = new Modele();
            res.Mdl.FromDB(ADB, mId, false, true, false);
            if (!DateTime.TryParse(components[1], out res.DateArrete)) return null;
            res.DateArrete = res.DateArrete.Date;
            if (components.Length > 2)
            {
                int i;
                if (!int.TryParse(components[2], out i)) return null;
                res.IsRestitution = i != 0;
            }
            return res;
        }

        private void ReopenCampaign(Database.DB ADB, CmdParams AParams)
        {
            // Any status other than Closed raises the not-closed error with the model name and the
            // date, before anything is written.
            if(Campaign.GetCampaignStatus(ADB, AParams.Mdl.Id, AParams.DateArrete, AParams.IsRestitution, true) != 
                Soldebex.GT.CampaignStatus.Closed)
                throw new EGtCalDataCampaignNotClosed(AParams.Mdl.Name, AParams.DateArrete);
            Campaign.SetCampaignStatus(ADB, AParams.Mdl.Id, AParams.DateArrete, AParams.IsRestitution, CampaignStatus.Opened);
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab []{ GtClientDisplayRefreshTab.Campaigns };
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_REOPEN_CAMPAIGN;
        }

        public override string Execute(string AParams)
        {
            Database.DB db = GetCalConnection();
            try
            {
                db.BeginTransaction(); // Protection contre les accès croisés
                CmdParams cmdParams = ParseParams(db, RemoveSession(AParams));
                if (cmdParams == null) throw new EGtInvalidParams();
                // Rights can only be checked after parsing, because the model id comes from the
                // parameters.
                CheckRights(cmdParams.Mdl.Id, GetCommandBit());
                ReopenCampaign(db, cmdParams);
                // The commit is reached only when the status check and the update both succeed;
                // finally closes the connection either way.
                db.CommitTransaction();
                return "OK";
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
