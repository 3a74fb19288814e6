namespace Soldebex.GT
{
    using System;

    #region Rights
    /// <summary>
    /// The user rights using 128 bits.
    /// </summary>
    public class Rights
    {
        protected const int BIT_LENGTH = 128;

        #region [Field(s)]

        private UserPrivilege m_privilege;
        private readonly bool[] m_Rights = new bool[BIT_LENGTH];

        #endregion (Field(s))

        #region [Constructor(s)]

        /// <summary>
        /// Constructeur
        /// </summary>
        public Rights()
        {
        }

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="AR"></param>
        public Rights(Rights AR)
        {
            // The array is copied, so the new object does not share bits with AR. The privilege
            // field is not copied.
            System.Array.Copy(AR.m_Rights, m_Rights, BIT_LENGTH);
        }

        #endregion (Constructor(s))

        #region [Methode(s) statique(s)]

        /// <summary>
        /// Mets à FALSE tous les droits
        /// </summary>
        public void Clear()
        {
            for (int lBit = 0; lBit < BIT_LENGTH; ++lBit)
                this[lBit] = false;
        }

        public static Rights Null()
        {
            Rights lRights = new Rights();
            lRights.Clear();
            return lRights;
        }

        /// <summary>
        /// Renseigne les droits utilisateurs contenus dans AString.
        /// </summary>
        /// <param name="AString"></param>
        /// <returns></returns>
        public static Rights FromBitString(string AString)
        {
            // Null, empty, and 128 characters of blanks all fail here or below. Whitespace is
            // trimmed only after the empty check.
            if (string.IsNullOrEmpty(AString))
                throw new EGtException("Invalid empty rights.");

            AString = AString.Trim();
            if (AString.Length > BIT_LENGTH)
                throw new EGtException("Invalid rights length {0}", AString.Length);

            // A shorter string is left-padded with '0', so missing high bits are cleared. A string
            // longer than 128 characters is rejected, not truncated.
            if (AString.Length < BIT_LENGTH)
                AString = new string('0', BIT_LENGTH - AString.Length) + AString;

            Rights lRights = new Rights();
            // Bit i is read from the character at (127 - i), so the rightmost character is bit 0.
            // Example: "101" pads to 125 zeros + "101", setting bits 0 and 2. Any character other
            // than '0' counts as set.
            for (int lIx = (BIT_LENGTH - 1); lIx >= 0; --lIx)
                lRights[BIT_LENGTH - 1 - lIx] = (AString[lIx] != '0');
            return lRights;
        }

        #endregion

        #region [Method(s)]

        /// <summary>
        /// Renvoi les droits converti sous forme d'une chaîne de bits
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string lResult = "";
            // Prepending makes bit 0 the last character, so ToString and FromBitString round-trip.
            for (int i = 0; i < BIT_LENGTH; ++i)
            {
                if (this.IsBitSet(i))
                    lResult = "1" + lResult;
                else lResult = "0" + lResult;
            }
            return lResult;
        }

        private bool IsBitSet(int ABit)
        {
            return m_Rights[ABit];
        }

        private void SetBitValue(int ABit, bool AValue)
        {
            m_Rights[ABit] = AValue;
        }

        /// <summary>
        /// Combine les 2 droits utilisateurs avec un ET binaire
        /// Renvoi le résultat dans un nouvel objet
        /// </summary>
        /// <param name="AR"></param>
        /// <returns></returns>
        public Rights And(Rights AR)
        {
            // A new object is returned, and neither operand is modified.
            Rights lRights = new Rights();
            for (int i = 0; i < BIT_LENGTH; ++i)
                lRights[i] = m_Rights[i] && AR[i];
            return lRights;
        }

        /// <summary>
        /// Combine les 2 droits utilisateurs avec un OU binaire (méthode non commutative)
        /// Renvoi le résultat des droits modifiés
        /// </summary>
        /// <param name="AR"></param>
        /// <returns></returns>
        public Rights Or(Rights AR)
        {
            // This object is mutated in place and returned, so a caller holding a default profile
            // alters it. Only this object's bits change, not AR's.
            for (int i = 0; i < BIT_LENGTH; ++i)
                this[i] = this[i] || AR[i];
            return this;
        }

        #endregion

        #region [Propertie(s)]

        /// <summary>
        /// Accesseur des bits
        /// </summary>
        /// <param name="ABit"></param>
        /// <returns></returns>
        public bool this[int ABit]
        {
            get { return m_Rights[ABit]; }
            set { this.SetBitValue(ABit, value); }
        }

        /// <summary>
        /// This recomputes and overwrites any value set through setPrivilege. Any bit outside
        /// RightsReplier gives at least VALIDATOR. Any bit outside RightsValidatorOnly gives
        /// MANAGER. Example: bits {4,21} give REPLIER, adding 60 gives VALIDATOR, and adding 3
        /// gives MANAGER.
        /// </summary>
        public virtual UserPrivilege Privilege()
        {
            m_privilege = UserPrivilege.REPLIER;
            var lRightsReplier = new RightsReplier();

            for (int i = 0; i < BIT_LENGTH; ++i)
            {
                if (m_Rights[i] && !lRightsReplier[i])
                {
                    m_privilege = UserPrivilege.VALIDATOR;
                    break;
                }
            }

            // A REPLIER result skips the second scan.
            if (m_privilege != UserPrivilege.VALIDATOR)
                return m_privilege;

            var lRightsValidatorOnly = new RightsValidatorOnly();

            for (int i = 0; i < BIT_LENGTH; ++i)
            {
                if (m_Rights[i] && !lRightsValidatorOnly[i])
                {
                    m_privilege = UserPrivilege.MANAGER;
                    break;
                }
            }

            return m_privilege;
        }

        /// <summary>
        /// The stored value is replaced on the next Privilege() call unless a subclass override
        /// ignores the field.
        /// </summary>
        public void setPrivilege(UserPrivilege privilege)
        {
            this.m_privilege = privilege;
        }
        #endregion
    }

    /// <summary>
    /// Les droits pour un groupe gestionnaire
    /// </summary>
    public sealed class RightsDefaultGestionnaire : Rights
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public RightsDefaultGestionnaire()
        {
            // Every one of the 128 bits is set, so this profile passes any And test.
            for (int lIx = 0; lIx < BIT_LENGTH; ++lIx)
                this[lIx] = true;
        }

        public override UserPrivilege Privilege()
        {
            return UserPrivilege.MANAGER;
        }
    }

    /// <summary>
    /// Les droits pour un groupe gestionnaire de suivi
    /// </summary>
    public sealed class RightsDefaultGestionnaireSuivi : Rights
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public RightsDefaultGestionnaireSuivi()
        {
            // Clear first, then set only the listed bits. The order of the assignments below does
            // not matter.
            this.Clear();
            this[60] = true; //Peut activer/Désactiver un utilisateur
            this[43] = true; //Porte une signature manuscrite            
            this[04] = true; //Consulter suivi
            this[21] = true; //Envoyer messages de suivi
            this[20] = true; //Modifier suivi (par exemple statutER)
            this[23] = true; //Enlever un destinataire d'un suivi
            this[09] = true; //Voir la validation
            this[03] = true; //Peut importer des suivis depuis un fichier
            this[61] = true; //Peut ajouter un utilisateur
            this[62] = true; //Peut modifier un utilisateur
            this[63] = true; //Peut réinitialiser les mots de passe
            this[64] = true; //Peut gérer les groupes d'un utilisateur
        }

        public override UserPrivilege Privilege()
        {
            return UserPrivilege.MANAGER;
        }
    }

    /// <summary>
    /// Les droits pour un groupe visualiseur
    /// </summary>
    public sealed class RightsViewOnly : Rights
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public RightsViewOnly()
        {
            this.Clear();
            this[04] = true; //Consulter suivi 
            this[21] = true; //Envoyer messages de suivi 
            this[20] = true; //Modifier suivi (par exemple statutER) 
            this[23] = true; //Enlever un destinataire d'un suivi 
            this[09] = true; //Voir la validation 
            this[03] = true; //Peut importer des suivis depuis un fichier 
        }

        public override UserPrivilege Privilege()
        {
            return UserPrivilege.VALIDATOR;
        }
    }

    /// <summary>
    /// Les droits pour un groupe valideur
    /// </summary>
    public sealed class RightsValidatorOnly : Rights
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public RightsValidatorOnly()
        {
            // This set is the VALIDATOR ceiling used by Rights.Privilege. A bit added here stops
            // promoting holders to MANAGER.
            this.Clear();
            this[60] = true; //Peut activer/Désactiver un utilisateur
            this[43] = true; //Porte une signature manuscrite
            this[04] = true; //Consulter suivi
            this[21] = true; //Envoyer messages de suivi
            this[20] = true; //Modifier suivi (par exemple statutER)
            this[23] = true; //Enlever un destinataire d'un suivi
            this[63] = true; //Peut réinitialiser les mots de passe
            this[64] = true; //Peut gérer les groupes d'un utilisateur
        }

        public override UserPrivilege Privilege()
        {
            return UserPrivilege.VALIDATOR;
        }
    }

    /// <summary>
    /// Les droits pour un groupe répondant
    /// </summary>
    public sealed class RightsReplier : Rights
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public RightsReplier()
        {
            Clear();
            // This set is the REPLIER threshold used by Rights.Privilege. Changing it shifts which
            // users rank above REPLIER.
            this[04] = true; // Consulter suivi
            this[21] = true; // Envoyer des messages de suivi.
        }
    }
    #endregion
}
