/*
 * Resets a forgotten password when the feature is enabled and the login and email pair matches a
 * user. A random password is generated to fit that user's privilege policy and emailed. Only after
 * the email is sent is the password stored, followed by a migration request. If the mail cannot be
 * sent, the stored password stays unchanged.
 */
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;
using Soldebex.GT.SMTP;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Soldebex.GT.TcpServer.Commands
{
  internal class GtCommandForgotPassword : GtCommandNoSessionCheck
  {
    /// <summary>
    /// Returns the user id, privilege and must-change flag of the first row whose login equals
    /// ALogin exactly, or -1 when no row matches. The C# comparison is case-sensitive, so a row the
    /// database matched with different letter case is skipped.
    /// </summary>
    private static long ExtractUserIdFromUser(DB dbCal, string ALogin, string email, out UserPrivilege priv, out bool MustChangePwd)
    {
      priv = UserPrivilege.REPLIER;
      MustChangePwd = false;

      // extraction user id, login, email
      string lEmailParam = dbCal.SQLMakeParam("USR_EMAIL");
      string lLoginParam = dbCal.SQLMakeParam("USR_LOGIN");
      string lQuery = String.Format("SELECT USR_ID, USR_PRIVILEGE, USR_LOGIN, USR_MUSTCHANGE_PWD FROM {0} WHERE USR_LOGIN = {1} AND USR_EMAIL = {2}",
                  dbCal.GTTableName(GTDBConsts.GTTable.User), lLoginParam, lEmailParam);
      using (DBCommand lCommand = dbCal.CreateCommand(lQuery))
      {
        // params values
        lCommand.AddParameter(lLoginParam, ALogin);
        lCommand.AddParameter(lEmailParam, email);

        using (DbDataReader lReader = lCommand.ExecuteReader())
          while (lReader.Read())
          {
            string lDBLogin = Convert.ToString(lReader.GetValue(2));
            if (lDBLogin == ALogin)
            {
              long lUsrId = Convert.ToInt64(lReader.GetValue(0));
              int lUsrPriv = Convert.ToInt32(lReader.GetValue(1));
              priv = (UserPrivilege)lUsrPriv;
              MustChangePwd = Convert.ToInt32(lReader.GetValue(3)) != 0;
              return lUsrId;
            }

          } // while (lReader.Read())
      }
      return -1;
    }

    /// <summary>
    /// Maps a byte from 0 to 255 to the index floor(length × byte / 256), which is always below
    /// length. For example, with 10 characters, byte 255 gives 9.96, which floors to index 9, and
    /// byte 0 gives index 0. A null or empty set throws.
    /// </summary>
    private static char GetFromValid(string valid, byte rand)
    {
      if (String.IsNullOrEmpty(valid))
        throw new EGtException("Internal error");

      double r = Convert.ToDouble(rand) / 256.0;
      int i = Convert.ToInt32(Math.Floor(valid.Length * r));
      return valid[i];
    }

    /// <summary>
    /// The length is the mean of the policy's minimum and maximum, but at least 4. For example, 8
    /// and 12 give 10. The first four characters guarantee a lowercase letter, an uppercase letter,
    /// a symbol and a digit. The rest come from the combined pool, and the result is then shuffled.
    /// </summary>
    public static string GenerateRandomPassword(UserPrivilege priv, string user = "")
    {
      PasswordPolicy pp = GTEnvironment.Instance.Config.PasswordPolicy;
      PasswordChecker pc;
      // With constraints disabled, a default PasswordChecker supplies the character sets and
      // lengths.
      if (!pp.EnableConstraints)
        pc = new PasswordChecker();
      else
        pc = pp.PasswordCheckerForPrivilege(priv);

      int length = (pc.MinimumLength + pc.MaximumLength) / 2;
      if (length <= 4)
        length = 4;

      byte[] randomBytes = new byte[length];
      RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
      rngCsp.GetBytes(randomBytes);

      string general = pc.MinusChars + pc.MinusChars.ToUpperInvariant() + "0123456789" + pc.Symbols;
      bool success = true;
      do
      {
        StringBuilder sb = new StringBuilder();
        sb.Append(GetFromValid(pc.MinusChars, randomBytes[0]));
        sb.Append(GetFromValid(pc.MinusChars.ToUpperInvariant(), randomBytes[1]));
        sb.Append(GetFromValid(pc.Symbols, randomBytes[2]));
        sb.Append(GetFromValid("0123456789", randomBytes[3]));

        for (int i = 4; i < length; i++)
          sb.Append(GetFromValid(general, randomBytes[i]));

        string ret = Extensions.Shuffle(sb.ToString()).Trim();

        // The login check runs only when enabled and when user is non-empty, and it is a
        // case-sensitive substring test.
        if (pp.EnableCheckVsLogin && user != "")
          success = !ret.Contains(user);

        if (success && pp.EnableDictionary)
          success = pp.CheckDictionaryConstraints(ret);

        if (success)
          return ret;
      } while (!success);

      return "";
    }

    private static bool SendEmailWithNewPassword(string userEmail, string newPassword)
    {
      SMTPSender sender = new SMTPSender();
      SMTPSender.Item item = new SMTPSender.Item();
      item.To = userEmail;
      item.Subject = "New password / Nouveau Mot de passe ";
      item.BodyText = "Here is your new password / Voici votre nouveau mot de passe : " + newPassword;
      sender.Items.Add(item);

      Dictionary<long, bool> flags;
      // Success means Send returned 1 for the single queued item.
      return sender.Send(out flags) == 1;
    }

    public override string Execute(string AParams)
    {
      if (!GTEnvironment.Instance.Config.PasswordPolicy.EnableForgot)
        throw new EGtCalDataForgotPasswordFeatureDisabled();

      // Exactly two tab-separated parts are required: the login, then the email.
      string[] lParams = AParams.Split(new char[] { '\t' });
      if (lParams.Count() != 2)
        throw new EGtInvalidParams();

      string login = lParams[0];
      string email = lParams[1];
      if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(email))
        throw new EGtCalDataNoValidUserEmailException();
      
      DB dbCal = GetCalConnection();
      try
      {
        UserPrivilege priv;
        bool mustChangePwd;
        long userid = ExtractUserIdFromUser(dbCal, login, email, out priv, out mustChangePwd);
        // This also covers the -1 that the lookup returns when no user matches.
        if (userid <= 0)
          throw new EGtCalDataNoValidUserEmailException();

        string newPassword = GenerateRandomPassword(priv, login);

        if (!SendEmailWithNewPassword(email, newPassword))
          throw new EGtCalDataUnableToSendMail();

        // The password is stored only after the email went out.
        long lPwdId = User.InsertNewPassword(dbCal, userid, priv, true, newPassword, null);
        MigrationRequest.MigrateNewUsers(new long[] { userid }, new long[] { lPwdId }, null);
      }
      finally
      {
        dbCal.Disconnect();
      }

      return "OK";
    }
  }
}
