/*
 * Holds a password policy: minimum and maximum length, plus minimum counts of lowercase letters,
 * uppercase letters, digits and symbols, drawn from configurable character sets. The policy can be
 * copied, written to and read from XML, and used to check a password.
 */
namespace Soldebex.GT
{
    using System;
    using System.Xml;

    public class PasswordChecker
    {
        public int MinimumLength;
        public int MaximumLength;
        public int MinimumMinusCount;
        public int MinimumMajusCount;
        public int MinimumNumCount;
        public int MinimumSymbolCount;
        public string MinusChars;
        public string Symbols;

        #region [Method(s)]
        /// <summary>
        /// The defaults give a length of 8 to 16 and require at least one character of each kind.
        /// </summary>
        private void SetDefault()
        {
            MinimumLength = 8;
            MaximumLength = 16;
            MinimumMinusCount = 1;
            MinimumMajusCount = 1;
            MinimumNumCount = 1;
            MinimumSymbolCount = 1;
            MinusChars = "abcdefghijklmnopqrstuvwxyz";
            Symbols = "!@#$%^&*()_-+=[{]};:.?";
        }

        public PasswordChecker()
        {
            this.SetDefault();
        }

        /// <summary>
        /// Copies every field. The two strings end up shared with the source object, which is
        /// harmless because strings cannot be changed.
        /// </summary>
        public void Assign(PasswordChecker AChecker)
        {
            MinimumLength = AChecker.MinimumLength;
            MaximumLength = AChecker.MaximumLength;
            MinimumMinusCount = AChecker.MinimumMinusCount;
            MinimumMajusCount = AChecker.MinimumMajusCount;
            MinimumNumCount = AChecker.MinimumNumCount;
            MinimumSymbolCount = AChecker.MinimumSymbolCount;
            MinusChars = AChecker.MinusChars;
            Symbols = AChecker.Symbols;
        }

        public void ToXml(XmlWriter AWriter, String ANodeName)
        {
            AWriter.WriteStartElement(ANodeName);
            {
                XmlUtils.WriteIntToXml(AWriter, "PwdLenMin", MinimumLength);
                XmlUtils.WriteIntToXml(AWriter, "PwdLenMax", MaximumLength);
                XmlUtils.WriteIntToXml(AWriter, "PwdMinusCount", MinimumMinusCount);
                XmlUtils.WriteIntToXml(AWriter, "PwdMajusCount", MinimumMajusCount);
                XmlUtils.WriteIntToXml(AWriter, "PwdNumCount", MinimumNumCount);
                XmlUtils.WriteIntToXml(AWriter, "PwdSymbolCount", MinimumSymbolCount);
                XmlUtils.WriteStringToXml(AWriter, "PwdChars", MinusChars);
                XmlUtils.WriteStringToXml(AWriter, "PwdSymbols", Symbols);
            }
            AWriter.WriteFullEndElement();
        }

        /// <summary>
        /// Resets to the defaults first, so a null node or any missing element keeps the default
        /// value. A minimum below 4 is raised to 4, and a minimum above the maximum is swapped with
        /// it. For example, 20 and 10 become 10 and 20, while 2 and 3 become 4 and 3 and then 3 and
        /// 4.
        /// </summary>
        public void LoadFromXml(System.Xml.Linq.XElement ANode)
        {
            this.SetDefault();
            if (ANode == null)
                return;

            MinimumLength = XmlUtils.ReadXmlEltInt32(ANode, "PwdLenMin", 8);
            MaximumLength = XmlUtils.ReadXmlEltInt32(ANode, "PwdLenMax", 16);

            if (MinimumLength < 4)
                MinimumLength = 4;
            if (MinimumLength > MaximumLength)
            {
                Int32 lTmp = MinimumLength;
                MinimumLength = MaximumLength;
                MaximumLength = lTmp;
            }

            MinimumMinusCount = XmlUtils.ReadXmlEltInt32(ANode, "PwdMinusCount", 1);
            MinimumMajusCount = XmlUtils.ReadXmlEltInt32(ANode, "PwdMajusCount", 1);
            MinimumNumCount = XmlUtils.ReadXmlEltInt32(ANode, "PwdNumCount", 1);
            MinimumSymbolCount = XmlUtils.ReadXmlEltInt32(ANode, "PwdSymbolCount", 1);

            // Only an element that is present replaces the default set.
            if (ANode.Element("PwdChars") != null)
                MinusChars = XmlUtils.ReadXmlEltStr(ANode, "PwdChars");
            else MinusChars = "abcdefghijklmnopqrstuvwxyz";

            if (ANode.Element("PwdSymbols") != null)
                Symbols = XmlUtils.ReadXmlEltStr(ANode, "PwdSymbols");
            else Symbols = "!@#$%^&*()_-+=[{]};:.?";
        }

        /// <summary>
        /// Vérifie qu'un mot de passe répond aux critères de sécurité
        /// </summary>
        /// <param name="pwd"></param>
        /// <returns></returns>
        internal bool CheckPwd(String pwd)
        {
            // A null password throws EGtInvalidParams, and a length outside the configured bounds
            // fails at once. For example, "Abcdef1!" has length 8 and counts 5 lowercase, 1
            // uppercase, 1 digit and 1 symbol, so it passes the defaults.
            if (pwd == null)
                throw new EGtInvalidParams();
            if (pwd.Length < this.MinimumLength || pwd.Length > this.MaximumLength)
                return false;

            Int32 lMinusCount = 0;
            Int32 lMajusCount = 0;
            Int32 lNumCount = 0;
            Int32 lSymbolCount = 0;
            // The uppercase set is derived from MinusChars, so only the uppercase forms of the
            // configured lowercase characters count as uppercase.
            String lMajus = MinusChars.ToUpperInvariant();
            for (Int32 i = 0; i < pwd.Length; ++i)
            {
                // Each character counts in the first set that contains it, in the order lowercase,
                // uppercase, digit, symbol. Digits are only '0' to '9'. Characters in none of the
                // sets count toward the length but toward no category.
                if (MinusChars.Contains(pwd[i].ToString()))
                    ++lMinusCount;
                else if (lMajus.Contains(pwd[i].ToString()))
                    ++lMajusCount;
                else if ((pwd[i] >= '0') && (pwd[i] <= '9'))
                    ++lNumCount;
                else if (Symbols.Contains(pwd[i].ToString()))
                    ++lSymbolCount;
            }

            return (lMinusCount >= MinimumMinusCount)
                && (lMajusCount >= MinimumMajusCount)
                && (lNumCount >= MinimumNumCount)
                && (lSymbolCount >= MinimumSymbolCount);
        }
        #endregion
    }
}
