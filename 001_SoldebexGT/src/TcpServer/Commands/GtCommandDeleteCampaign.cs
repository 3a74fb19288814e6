/*
 * Deletes one model's campaign at a given closing date. It parses the tab-separated parameters and
 * checks the session's delete right. It then confirms the campaign is closed, deletes it inside a
 * database transaction, and afterwards removes the folders that the deletion returns.
 */
using System;
using System.Collections.Generic;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
	/// <summary>
	/// Summary description for GtCommandDeleteCampaign.
	/// </summary>
	/// <remarks>
	/// Params :
	///	Id		ModId
	/// DateStr	Date d'arrêté
	/// DeleteHisto	(optional) 0 to keep the history, any other value to delete it
	/// 
	/// Response:
	/// - "OK" when the campaign has been deleted
	/// </remarks>
	internal class GtCommandDeleteCampaign : GtCommand
	{
		class CmdParams
		{
			public Modele Mdl = null;
			public DateTime DateArrete;
			public bool DeleteHisto = false;
		}

		/// <summary>
		/// Returns null when there are fewer than two fields or any field fails to parse, which
		/// Execute turns into EGtInvalidParams. The model is loaded from the database before the
		/// date field is validated.
		/// </summary>
		private CmdParams ParseParams(DB ADB, string AParams)
		{
			string[] strs = AParams.Split('\t');
			if (strs.Length < 2)
				return null;
			CmdParams olRet = new CmdParams();
			long lModId;
			if (!long.TryParse(strs[0], out lModId))
				return null;
			olRet.Mdl = new Modele();
			olRet.Mdl.FromDB(ADB, lModId, false, true);
			if (!DateTime.TryParse(strs[1], out olRet.DateArrete))
				return null;
			// Only the day is kept: a value parsed with a time of 14:30 becomes midnight of the
			// same day, so status lookup and deletion work on whole days.
			olRet.DateArrete = olRet.DateArrete.Date;
			if (strs.Length > 2)
			{
				int status;
				if (!int.TryParse(strs[2], out status))
					return null;
				// For example, "0" keeps the history and "2" deletes it. A non-numeric third field
				// rejects the whole request rather than using the default.
				olRet.DeleteHisto = status != 0;
			}
			return olRet;
		}

		public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
		{
			return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Campaigns, GtClientDisplayRefreshTab.Historique };
		}
		public override int GetCommandBit()
		{
			return (int)Soldebex.GT.TcpServer.Session.SessionRights.Delete_campaign;
		}

		public override string Execute(string AParams)
		{
			DB olDB = GetCalConnection();
			string sRet;

			try
			{
				olDB.BeginTransaction();
				CmdParams olParams = ParseParams(olDB, RemoveSession(AParams));
				if (olParams == null)
					throw new EGtInvalidParams();

				CheckRights(olParams.Mdl.Id, GetCommandBit());

				CampaignStatus status = Campaign.GetCampaignStatus(olDB, olParams.Mdl.Id, olParams.DateArrete, true);
				if (status != CampaignStatus.Closed)
					throw new EGtCalDataCampaignNotClosed(olParams.Mdl.Name, olParams.DateArrete);

				List<string> olList = Campaign.DeleteCampaign(olDB, olParams.Mdl.Id, olParams.DateArrete, olParams.DeleteHisto);
				olDB.CommitTransaction();

				// Folders are removed only after the commit. If the status check or the deletion
				// throws, this point is never reached and no files are touched.
				if (olList != null)
				{
					foreach (string sFolder in olList)
						IOUtils.DeleteDirectory(sFolder);
				}
				sRet = "OK";
			}
			finally
			{
				// Runs on success and on any exception, so the connection is released in both
				// cases.
				olDB.Disconnect();
			}
			return sRet;
		}
	}
}
