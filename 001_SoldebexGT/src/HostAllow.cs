/*
 * Decides whether an IPv4 address may connect, using allow and deny lists parsed from an
 * allow-host file. Each line has the form "allow [except deny1,deny2,...]". An entry is either a
 * dotted pattern with "*" wildcards or an address with a /prefix. The lists are static and shared,
 * and LoadFromFile clears and refills them. Allow rejects any address that matches a deny entry,
 * accepts one that matches an allow entry, and accepts everything when both lists are empty.
 */
namespace Soldebex.GT
{
    using static Soldebex.GT.Logs;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    internal sealed class HostAllow
    {
        #region [Inner Class(es)]
        /// <summary>
        /// An address matches when (ip &amp; mask) == address. A wildcard byte has a mask byte of
        /// 0, so any value in that position matches.
        /// </summary>
        private class MaskedIPv4Address
        {
            private UInt32 m_Address = UInt32.MinValue;
            private UInt32 m_Mask = UInt32.MinValue;

            private MaskedIPv4Address()
            {
            }

            private string InternalToString(UInt32 AInt)
            {
                string lResult = "";
                for (int i = 0; i < 4; ++i)
                {
                    UInt32 l = (AInt & 0xFF);
                    if (string.IsNullOrEmpty(lResult))
                        lResult = l.ToString();
                    else lResult = l.ToString() + "." + lResult;
                    AInt = AInt >> 8;
                }
                return lResult;
            }

            /// <summary>
            /// In wildcard mode, missing trailing parts are padded with "*", and a "*" or empty
            /// part gives address byte 0 and mask byte 0. For example, "10.1" gives address
            /// 0x0A010000 and mask 0xFFFF0000. More than four parts, or a part that is not 0 to
            /// 255, fails.
            /// </summary>
            private static bool TryParseMaskedIPv4(string AString, bool AFullIP, 
                out UInt32 AIP, out UInt32 AIPMask)
            {
                AIP = 0;
                AIPMask = 0;
                if (string.IsNullOrEmpty(AString))
                    return false;

                if (!AFullIP)
                {
                    List<string> lComponents = new List<string>(AString.Split('.'));
                    while (lComponents.Count < 4)
                        lComponents.Add("*");

                    if (lComponents.Count != 4)
                        return false;

                    for (int i = 0; i < 4; ++i)
                    {
                        byte b = 0;
                        UInt32 m = 0;
                        if(!string.IsNullOrEmpty(lComponents[i]) && (lComponents[i] != "*"))
                        {
                            if (!byte.TryParse(lComponents[i], out b))
                                return false;
                            m = 0xFF;
                        }

                        AIP = AIP << 8;
                        AIP = AIP + b;

                        AIPMask = AIPMask << 8;
                        AIPMask = AIPMask + m;
                    }

                    return true;
                }

                // In full-IP mode the mask is left at 0 here; TryParse then sets it from the
                // prefix length.
                return HostAllow.TryParseIPv4(AString, out AIP);
            }

            /// <summary>
            /// Without '/', the text is parsed as a wildcard pattern. With '/', it must be a full
            /// four-part address followed by a prefix length of at most 32. Any exception is caught
            /// and reported as a failed parse.
            /// </summary>
            public static bool TryParse(string AString, out MaskedIPv4Address AAddress)
            {
                AAddress = new MaskedIPv4Address();
                try
                {
                    if (string.IsNullOrEmpty(AString))
                        return false;

                    int p = AString.IndexOf('/');
                    if (p < 0)
                        return TryParseMaskedIPv4(AString, false, 
                            out AAddress.m_Address, out AAddress.m_Mask);

                    if (!TryParseMaskedIPv4(AString.Remove(p), true, 
                        out AAddress.m_Address, out AAddress.m_Mask))
                        return false;

                    byte b;
                    if (!byte.TryParse(AString.Substring(p + 1), out b))
                        return false;

                    if (b > 32)
                        return false;

                    // The host mask is (1 << (32 - b)) - 1, and the network mask is its
                    // complement. For example, b = 24 gives 0xFF, and its complement is
                    // 0xFFFFFF00.
                    int lHostMask = (1 << (32 - b) ) - 1;
                    AAddress.m_Mask = (UInt32)(~lHostMask);

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            public bool Match(UInt32 AIP)
            {
                return ((AIP & m_Mask) == m_Address);
            }

            public string IPToString()
            {
                return InternalToString(m_Address);
            }

            public string MaskToString()
            {
                return InternalToString(m_Mask);
            }
        }
        #endregion

        #region [Field(s)]
        /// <summary>
        /// The spaces on both sides keep the keyword from matching inside another word.
        /// </summary>
        private const string S_EXCEPT = " except ";
        /// <summary>
        /// These lists are static and shared by every caller. Only ParseLine adds to them, and only
        /// LoadFromFile clears them.
        /// </summary>
        private static readonly List<MaskedIPv4Address> m_Allow = new List<MaskedIPv4Address>();
        private static readonly List<MaskedIPv4Address> m_Deny = new List<MaskedIPv4Address>();
        #endregion

        #region [Method(s)]
        /// <summary>
        /// Requires exactly four parts, each between 0 and 255. The first part ends up in the top
        /// byte.
        /// </summary>
        private static bool TryParseIPv4(string AString, out UInt32 AIP)
        {
            AIP = UInt32.MinValue;
            if (string.IsNullOrEmpty(AString))
                return false;

            string[] lArray = AString.Split('.');
            if (lArray.Length != 4)
                return false;

            for (int i = 0; i < 4; ++i)
            {
                byte b;
                if (!byte.TryParse(lArray[i], out b))
                    return false;
                AIP = AIP << 8;
                AIP = AIP + Convert.ToUInt32(b);
            }

            return true;
        }

        /// <summary>
        /// Strips everything from '#' onward, trims the line, and lowercases it so that "EXCEPT" is
        /// also recognised. Problems are logged as warnings with the line number, and the line is
        /// then dropped.
        /// </summary>
        public static void ParseLine(string ALine, int ALineNumber)
        {
            if (string.IsNullOrEmpty(ALine))
                return;

            // Delete comment
            int lPos = ALine.IndexOf('#');
            if (lPos >= 0)
                ALine = ALine.Remove(lPos);

            ALine = ALine.Trim();
            if (string.IsNullOrEmpty(ALine))
                return;

            string lLine = ALine.ToLowerInvariant();
            string lAllow = "";
            string lDeny = "";

            lPos = lLine.IndexOf(S_EXCEPT);
            if (lPos >= 0)
            {
                lAllow = lLine.Remove(lPos).Trim();
                lDeny = lLine.Substring(lPos + S_EXCEPT.Length).Trim();
            }
            else lAllow = lLine.Trim();

            if (string.IsNullOrEmpty(lAllow))
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning, "allow.host line {0}: except without allow.", ALineNumber);
                return;
            }

            MaskedIPv4Address lAddress;

            if (!MaskedIPv4Address.TryParse(lAllow, out lAddress))
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Warning, "allow.host line {0}: {1} invalid.", ALineNumber, lAllow);
                return;
            }

            if (string.IsNullOrEmpty(lDeny))
            {
                m_Allow.Add(lAddress);
                return;
            }

            // Every deny entry is parsed before anything is added. A single bad entry therefore
            // drops the whole line, including its allow entry.
            string[] lDenyArray = lDeny.Split(',');
            List<MaskedIPv4Address> lDenyToAdd = new List<MaskedIPv4Address>();
            foreach(string lD in lDenyArray)
            {
                MaskedIPv4Address lDA;
                if (!MaskedIPv4Address.TryParse(lD, out lDA))
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning, "allow.host line {0}: {1} invalid.", ALineNumber, lD);
                    return;
                }
                lDenyToAdd.Add(lDA);
            }

            // Deny entries are not tied to the allow entry on their line. Allow checks every deny
            // entry before any allow entry, so a deny entry rejects its address even when another
            // line allows it.
            m_Allow.Add(lAddress);
            m_Deny.AddRange(lDenyToAdd);
        }

        public static void LoadFromFile(string AFileName)
        {
            // Reloading replaces the previous lists once the file is open. If it cannot be opened,
            // the previous lists stay in force.
            using (TextReader lTReader = new StreamReader(AFileName, Encoding.Default, true))
            {
                m_Allow.Clear();
                m_Deny.Clear();

                string lLine = null;
                int lLineNumber = 1;
                // Line numbers start at 1 and are used only in the warnings.
                while((lLine = lTReader.ReadLine()) != null)
                {
                    ParseLine(lLine, lLineNumber);
                    ++lLineNumber;
                }
                    
            }
        }

        public static bool Allow(string AIPStr)
        {
            if ((m_Allow.Count == 0) && (m_Deny.Count == 0))
                return true;

            UInt32 lIP = UInt32.MinValue;
            if (!TryParseIPv4(AIPStr, out lIP))
                return false;

            foreach (MaskedIPv4Address i in m_Deny)
            {
                if (i.Match(lIP))
                    return false;
            }
            foreach (MaskedIPv4Address i in m_Allow)
            {
                if (i.Match(lIP))
                    return true;
            }

            return false;
        }
        #endregion
    }
}
