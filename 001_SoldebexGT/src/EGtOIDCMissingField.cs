namespace Soldebex.GT {
    /// <summary>
    /// Signale qu'un champ attendu est absent du profil utilisateur OpenID Connect.
    /// </summary>
    internal class EGtOIDCMissingField : EGtCommand {
        public override int ErrCode() {
            return 3039; 
        }
        public EGtOIDCMissingField(string field) : base("Invalid User profile exepect a field named \"{0}\"", field) {
        }
    }
}
