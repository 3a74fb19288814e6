/*
 * Answers a pre-logon query with the authentication type and the server's ECDH public key as
 * base64-encoded PEM. When OAuth is configured, the response also carries the OIDC URLs, scope,
 * client identifier, profile URL, logon-allowed flag, portal name and client secret.
 */
using System;
using System.Text;

namespace Soldebex.GT.TcpServer.Commands
{

	internal class GtCommandLogonGetInfo : GtCommandNoSessionCheck
	{
		/// <summary>
		/// Returning false lets this command answer even when the caller must change their
		/// password.
		/// </summary>
		protected override bool BlockIfMustChangePwd()
		{
			return false;
		}

		public override string Execute(string AParams)
		{
			// Fields are positional: both branches put the type at index 0 and the key at index 1,
			// so a non-OAuth response is a prefix of an OAuth one.
			if (GTEnvironment.Instance.Config.Auth.Type == GTEnvConfig.CAuthentication.AuthType.OAUTH)
			{
				var lData = new[] { 
					((int)GTEnvironment.Instance.Config.Auth.Type).ToString()
					, Convert.ToBase64String(Encoding.UTF8.GetBytes(EncryptionHelper.ECDHCngKeyToPulicKeyPem(GTEnvironment.Instance.EcdhPrivateKey))),
					GTEnvironment.Instance.Config.Auth.OidcAuthorizationUrl,
					GTEnvironment.Instance.Config.Auth.OidcAccessTokenUrl,
					GTEnvironment.Instance.Config.Auth.OidcScope,
					GTEnvironment.Instance.Config.Auth.OidcClientIdentifier,
					GTEnvironment.Instance.Config.Auth.OidcProfileUrl,
					GTEnvironment.Instance.Config.Auth.AllowGTLogon.ToString(),
					GTEnvironment.Instance.Config.Auth.OidcPortalName,
					GTEnvironment.Instance.Config.Auth.OidcClientSecret,
				};
				return BuildResponse("OK", lData);
			}
			else
			{
				var lData = new[] { 
					((int)GTEnvironment.Instance.Config.Auth.Type).ToString(),
					Convert.ToBase64String(Encoding.UTF8.GetBytes(EncryptionHelper.ECDHCngKeyToPulicKeyPem(GTEnvironment.Instance.EcdhPrivateKey))),
				};
				return BuildResponse("OK", lData);
			}
		}
	}
}
