/*
 * Static string helpers: unique temporary names, suffix and enclosing-character trimming,
 * replacement with a chosen comparison, control-character cleanup, byte and file decoding, list
 * joining and hex conversion. Logs uses ReplaceControlChars and TagUtils uses ReplaceString. The
 * only shared state is the temporary-name counter and its lock.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;


namespace Soldebex.GT
{
    /// <summary>
    /// Classe utilitaire pour la gestion de <tt>String</tt>.
    /// </summary>
    public static class StringUtils
	{
        private static readonly object lockThis = new object();
        private static int m_TmpCounter = 0;
        /// <summary>
        /// The UTC time to the millisecond plus a process-wide counter, so names made within the
        /// same millisecond still differ. The counter is read inside the lock.
        /// </summary>
        public static string GetTmpName()
        {
            int counter;
            lock (lockThis)
            {
                m_TmpCounter += 1;
                counter = m_TmpCounter;
            }
#pragma warning disable S3878 // Arrays should not be created for params at calls
            // Produces T, then the UTC time formatted as yyyyMMddTHHmmssfffZ, then the counter
            // with no separator.
            return $"T{DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ")}{counter.ToString()}";
#pragma warning restore S3878 // Arrays should not be created for params at calls
        }


        /// <summary>
        /// Remove AEnd if end of ASource 
        /// </summary>
        public static string RemoveLastStr(this string ASource, string AEnd)
        {
            // An empty or null AEnd leaves the source unchanged; otherwise one trailing occurrence
            // is cut.
            if (String.IsNullOrEmpty(AEnd) || !ASource.EndsWith(AEnd))
                return ASource;
            return ASource.Remove(ASource.Length - AEnd.Length);
        }

        /// <summary>
        /// Ensure end of ASource 
        /// </summary>
        public static string EnsureLastChar(string ASource, char AEnd)
        {
            // if chaine avec une terminaison déjà présente
            if (!String.IsNullOrEmpty(ASource) && (ASource[ASource.Length - 1] == AEnd))
                return ASource;

            // si vide, retourner avec la terminaison
            if (String.IsNullOrEmpty(ASource))
                return System.Convert.ToString(AEnd);

            // For example, C:\out with '\' gives C:\out\, and an empty or null source gives just
            // the character.
            return ASource + AEnd.ToString();
        }

        /// <summary>
        /// Remove AEnd if end of ASource 
        /// </summary>
        public static string RemoveLastChar(this string ASource, char AEnd)
        {
            // Removes at most one trailing occurrence: abc// with '/' gives abc/.
            if (!String.IsNullOrEmpty(ASource) && (ASource[ASource.Length - 1] == AEnd))
                return ASource.Remove(ASource.Length - 1);
            return ASource;
        }


        /// <summary>
        /// Teste si une chaine est cernée par des quotes ou double-quotes.
        /// </summary>
        public static bool IsQuotedString(string ASource, string AQuoteChar)
        {
            // A string made of the single quote character alone counts as quoted, since it both
            // starts and ends with it.
            return (ASource.StartsWith(AQuoteChar) && ASource.EndsWith(AQuoteChar));
        }

        public static bool IsQuotedString(string ASource, char AQuoteChar)
        {
            return IsQuotedString(ASource, AQuoteChar.ToString());
        }

        public static String ExtractClassName(object AObj)
        {
            // Keeps the text after the last dot of the runtime type name, so a nested type comes
            // out as Outer+Inner.
            string TypeName = AObj.GetType().ToString();
            int LastPos = TypeName.LastIndexOf('.');
            if (LastPos < 0)
                return TypeName;
            return TypeName.Substring(LastPos + 1);
        }

        /// <summary>
        /// En remplaçant le StringReplace existant
        /// </summary>
        public static string ReplaceString(string AString, string AOldValue, string ANewValue, StringComparison AComparison)
        {
            StringBuilder builder = new StringBuilder();
            int startIndex = 0;
            while (true)
            {
                // Each search resumes after the previous replacement, so inserted text is never
                // rescanned. With OrdinalIgnoreCase, replacing [[name]] by Bob in Hi [[NAME]]
                // gives Hi Bob.
                int index = AString.IndexOf(AOldValue, startIndex, AComparison);
                if (index == -1)
                    break;
                builder.Append(AString.Substring(startIndex, index - startIndex));
                builder.Append(ANewValue);
                index += AOldValue.Length;
                startIndex = index;
            }
            builder.Append(AString.Substring(startIndex));
            return builder.ToString();
        }

        /// <summary>
        /// Remplacer les caractères de controle
        /// </summary>
        public static string ReplaceControlChars(string AString, char AReplaceChar, bool ASkipTabs=false)
        {
            StringBuilder st = new StringBuilder("");
            foreach (Char aChar in AString)
            {
                if (Char.IsControl(aChar))
                {
                    // With ASkipTabs, tabs are kept; every other control character, including CR
                    // and LF, becomes AReplaceChar.
                    if (!ASkipTabs || (aChar != '\t'))
                        st.Append(AReplaceChar);
                    else
                        st.Append(aChar);
                }
                else
                    st.Append(aChar);
            }
            return st.ToString();
        }

        public static string FileToString(string AFileName)
        {
            return FileToString(AFileName, System.Text.Encoding.UTF8);
        }

        public static string FileToString(string AFileName, Encoding AEncoding)
        {
            return BytesToString(File.ReadAllBytes(AFileName), AEncoding);
        }

        public static string StreamToString(this MemoryStream AStream)
        {
            return StreamToString(AStream, System.Text.Encoding.UTF8);
        }

        public static string StreamToString(this MemoryStream AStream, Encoding AEncoding)
        {
            return BytesToString(AStream.ToArray(), AEncoding);
        }

        public static string BytesToString(byte[] ABuffer)
        {
            return BytesToString(ABuffer, System.Text.Encoding.UTF8);
        }

        public static string BytesToString(byte[] ABuffer, Encoding AEncoding)
        {
            // The decoded text is trimmed of leading and trailing whitespace.
            return AEncoding.GetString(ABuffer, 0, ABuffer.Length).Trim();
        }

        public static string ListToString<T>(List<T> AList)
        {
            return ListToString<T>(AList, ';');
        }

        /// <summary>
        /// Joins the ToString of each item: [1,2,3] with ';' gives 1;2;3, and an empty list gives
        /// an empty string.
        /// </summary>
        public static string ListToString<T>(List<T> AList, char ASeparator)
        {
            if (AList.Count == 0)
                return "";
            StringBuilder res = new StringBuilder(AList[0].ToString());
            for (int i=1; i<AList.Count; i++)
            {
                res.Append(ASeparator);
                res.Append(AList[i].ToString());
            }
            return res.ToString();
        }

        /// <summary>
        /// Enlever des caractères encadrant 
        /// </summary>
        public static string RemoveEnclosingChars(string AString, char Ch)
        {
            if (String.IsNullOrEmpty(AString)) return "";
            // A single character is never stripped even if it equals Ch. For "ab" enclosed in
            // double quotes with '"' the result is ab.
            if (AString.Length < 2) return AString;
            if ((AString[0] == Ch) && (AString[AString.Length - 1] == Ch))
                return AString.Substring(1, AString.Length - 2);
            return AString;
        }

        public static string ByteArrayToHexString(byte[] array)
        {
            StringBuilder Str = new StringBuilder("");
            foreach (byte val in array)
                Str.Append(val.ToString("x2"));
            return Str.ToString();
        }


        public static byte[] HexStringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            // Reads two characters per byte: 0aff gives 0x0a and 0xff.
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

    }
}
