/*
 * Request bodies for migration operations, each serialized to JSON under the hyphenated names
 * given in its JsonProperty attributes. Every class reports its request kind as a fixed upper-case
 * string through RequestType. IsValid decides whether the request carries enough identifiers:
 * usually a positive id for single-id requests and a non-empty array for list requests.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.IO.Compression;

namespace Soldebex.GT.GtOnline
{
	public class MigrationRequestNewPublication : MigtationRequestParams
	{
		[JsonProperty("campagne-lance-csnt-id")]
		public long campagneLanceCsntId;

		[JsonProperty("email-eml-ids")]
		public long[] emailEmlIds;

		[JsonProperty("notification-ntf-ids")]
		public long[] notificationNtfIds;

		[JsonProperty("qst-envoye-qsnt-ids")]
		public long[] qstEnvoyeQsntIds;

		public override string RequestType()
		{
			return "NEW_PUBLICATION";
		}

		/// <summary>
		/// Only the campaign id is checked, so the id arrays may be absent or empty.
		/// </summary>
		public override bool IsValid()
		{
			return campagneLanceCsntId > 0;
		}
	}

	public class MigrationRequestEditReplyComments : MigtationRequestParams
	{
		[JsonProperty("qst-reponse-qans-id")]
		public long qstReponseQansId;

		public override bool IsValid()
		{
			return qstReponseQansId > 0;
		}

		public override string RequestType()
		{
			return "EDIT_REPLY_COMMENTS";
		}
	}

	public class MigrationRequestNewUsers : MigtationRequestParams
	{
		[JsonProperty("user-usr-ids")]
		public long[] userUsrIds;

		[JsonProperty("password-pwd-ids")]
		public long[] passwordIds;

		public override string RequestType()
		{
			return "NEW_USERS";
		}

		/// <summary>
		/// Only the user ids are checked; password ids are not needed for validity.
		/// </summary>
		public override bool IsValid()
		{
			return userUsrIds.Length > 0;
		}
	}

	public class MigrationRequestNewIntegration : MigtationRequestParams
	{
		// qst-reponse-qans-ids
		[JsonProperty("qst-reponse-qans-ids")]
		public long[] qstReponseQansIds;

		public override string RequestType()
		{
			return "NEW_INTEGRATION";
		}


		public override bool IsValid()
		{
			// An empty array is invalid, but any element value is accepted, including zero.
			return qstReponseQansIds.Length != 0;
		}

	}

	public class MigrationRequestNewProject : MigtationRequestParams
	{
		[JsonProperty("project-pjt-id")]
		public long projectPjtId;

		public override bool IsValid()
		{
			return projectPjtId > 0;
		}

		public override string RequestType()
		{
			return "NEW_PROJECT";
		}
	}

	public class MigrationRequestNewAction : MigtationRequestParams
	{
		[JsonProperty("action-act-id")]
		public long actionActId;

		public override bool IsValid()
		{
			return actionActId > 0;
		}

		public override string RequestType()
		{
			return "NEW_ACTION";
		}
	}

	public class MigrationRequestNewFollowUp : MigtationRequestParams
	{
		[JsonProperty("email-eml-ids")]
		public long[] emailEmlIds;

		[JsonProperty("notification-ntf-ids")]
		public long[] notificationNtfIds;

		public override string RequestType()
		{
			return "NEW_FOLLOW_UP";
		}

		/// <summary>
		/// Valid when at least one of the two lists has an entry; for example, no e-mail ids and
		/// one notification id is valid.
		/// </summary>
		public override bool IsValid()
		{
			return emailEmlIds.Length > 0 || notificationNtfIds.Length > 0;
		}

	}

	public class MigrationRequestDeletePublication : MigtationRequestParams
	{
		[JsonProperty("statement-at")]
		public DateTime statementAt;

		[JsonProperty("modele-mdl-id")]
		public long modeleMdlId;

		[JsonProperty("campaign-type")]
		public string campaingType;

		public override string RequestType()
		{
			return "DELETE_PUBLICATION";
		}

		/// <summary>
		/// The campaign type must match 'COLLECT' or 'RESTITUTION' exactly and with case, so
		/// 'collect' fails.
		/// </summary>
		public override bool IsValid()
		{
			{
				DateTime dt = statementAt;  // not used so far
			}
			return modeleMdlId > 0 && (campaingType == "COLLECT" || campaingType == "RESTITUTION");
		}
	}

	public class MigrationRequestDeleteUser : MigtationRequestParams
	{
		[JsonProperty("user-usr-id")]
		public long userUsrId;

		public override bool IsValid()
		{
			return userUsrId > 0;
		}
		
		public override string RequestType()
		{
			return "DELETE_USER";
		}
	}

		public class MigrationRequestDeleteValidation : MigtationRequestParams
	{
		[JsonProperty("qst-reponse-qans-ids")]
		public long[] qstReponseQansIds;
		
		public override string RequestType()
		{
			return "DELETE_VALIDATION";
		}

		public override bool IsValid()
		{
			return qstReponseQansIds.Length != 0;
		}

	}
}
