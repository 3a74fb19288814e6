namespace Soldebex.GT {
    /// <summary>
    /// Signale qu'un champ attendu est absent du profil utilisateur OpenID Connect.
    /// </summary>
    internal class EGtOIDCMissingField : EGtCommand {
        public override int ErrCode() {
            return GtErrors.ERR_CALDATA_TOKEN_AUTHENTIFICATION_ERROR_MISSING_FIELD; 
        }
        /// <summary>
        /// The field name is substituted into the {0} placeholder of the error message.
        /// </summary>
        public EGtOIDCMissingField(string field) : base("Invalid User profile exepect a field named \"{0}\"", field) {
        }
    }
}
