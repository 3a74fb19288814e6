/*
 * Replaces the comment on one answer, but only when the answer's effective address equals the
 * session user's email. It opens both connections with a transaction on each, validates through
 * Init and the address lookup, and writes the sanitized comment. It then commits both transactions
 * and requests migration of the edit.
 */
using System;
using AngleSharp.Common;
using System.Data.Common;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
	internal class GtCommandEditAnswerComment : GtCommandAnswerValidationStatus
	{
		protected override AnswerValidationStatus Status()
		{
			// This command does not use a status, and calling this method throws.
			throw new InvalidOperationException();
		}

		public override string Execute(string AParams)
		{
			var lParams = ParseParams(RemoveSession(AParams));
			if (lParams == null)
			{
				throw new EGtInvalidParams();
			}

			GetBothConnection(out Database.DB lDB, out Database.DB lReferenceDB);

			try
			{
				lDB.BeginTransaction();
				lReferenceDB.BeginTransaction();

				if (!Init(lDB, lParams.AId))
					throw new EGtCalDataNotFound("Cannot find campagne sent for answer {0}", lParams.AId);

				using (var lCommand = lDB.CreateCommand(string.Format("SELECT A.QANS_EFFECTIVE_ADDRESS FROM {0} A WHERE A.QANS_ID = {1}",
																		lDB.GTTableName(GTDBConsts.GTTable.Answer),
																		lParams.AId))
				)
				using (var lReader = lCommand.ExecuteReader())
				{
					if (!lReader.Read())
						throw new EGtCalDataNotFound("Cannot find answer {0}", lParams.AId);

					var lEMail = lReader.GetString(0);
					// The comparison is exact and case-sensitive, so "A@x" and "a@x" count as
					// different owners.
					if (lEMail != this.Session.User.EMail)
						throw new EGtException("Cannot change comment: answer {0} is not yours, it is {1}'s", lParams.AId, lEMail);
				}

				using (var lCommand = lDB.CreateUpdateCommand(GTDBConsts.GTTable.Answer, "QANS_ID", lParams.AId, new string[] { "QANS_REPCOMMENT" }))
				{
					// The update command has a single parameter, bound to QANS_REPCOMMENT, which
					// receives the comment after HTML sanitizing.
					lCommand.Parameters[0].Value = HTMLSanitizer.Sanitize(lParams.Comment);

					lCommand.ExecuteNonQuery();
				}

				lDB.CommitTransaction();

				lReferenceDB.CommitTransaction();

				// Migration is requested only after both commits succeed, so a failed validation
				// or update never triggers it.
				MigrationRequest.MigrateEditReplyComment(lParams.AId);
				return "OK";
			}
			finally
			{
				DisconnectBoth(lDB, lReferenceDB);
			}
		}
	}
}
