/*
 * Collects string helpers: suffix and quote checks, class-name extraction, replacement with a
 * chosen comparison, control-character masking, byte, stream and file decoding, and joining a list
 * into one separated string. The decoding overloads default to UTF-8 and all pass through
 * BytesToString, which trims the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Soldebex.Automation
{
    /// <summary>
    /// Utilitaires pour le type string
    /// </summary>
    internal sealed class StringUtils
    {
        public static string RemoveLastStr(string ASource, string AEnd)
        {
            // Removes a single trailing occurrence: ("a.txt.txt", ".txt") gives "a.txt"; an empty
            // suffix leaves the source as is.
            if (string.IsNullOrEmpty(AEnd) || !ASource.EndsWith(AEnd))
                return ASource;
            return ASource.Remove(ASource.Length - AEnd.Length);
        }

        public static string EnsureLastChar(string ASource, char AEnd)
        {
            if (!string.IsNullOrEmpty(ASource) && (ASource[ASource.Length - 1] == AEnd))
                return ASource;

            // A null or empty source becomes the one-character string.
            if (string.IsNullOrEmpty(ASource))
                return Convert.ToString(AEnd);
            return ASource + AEnd.ToString();
        }

        public static string RemoveLastChar(string ASource, char AEnd)
        {
            // Only one matching character is removed, so "ab;;" with ';' gives "ab;".
            if (string.IsNullOrEmpty(ASource) || (ASource[ASource.Length - 1] != AEnd))
                return ASource;
            return ASource.Remove(ASource.Length - 1);
        }

        public static bool IsQuotedString(string ASource, string AQuoteChar)
        {
            // A source that is just one quote character also counts, since it both starts and ends
            // with it.
            return ASource.StartsWith(AQuoteChar) && ASource.EndsWith(AQuoteChar);
        }

        public static bool IsQuotedString(string ASource, char AQuoteChar)
        {
            return IsQuotedString(ASource, AQuoteChar.ToString());
        }

        public static string ExtractClassName(object AObj)
        {
            //  Extraction du nom de classe
            string typ = AObj.GetType().ToString();
            // Everything after the last dot is kept, so a nested type shown as Ns.Outer+Inner
            // yields Outer+Inner.
            int i = typ.LastIndexOf('.');

            return ((i < 0) ? typ : typ.Substring(i + 1));
        }

        public static string ReplaceString(string AString, string AOldValue, string ANewValue, StringComparison AComparison)
        {
            // Remplacement par ANewValue de toutes les occurences de AOldValue trouvées dans la chaine.
            // La comparaison est indiquée par AComparison
            if (string.IsNullOrEmpty(AOldValue))
                return AString;

            StringBuilder sb = new StringBuilder();

            int prev = 0;
            // Each search resumes after the last replacement, so inserted text is never rescanned;
            // with OrdinalIgnoreCase, ("aXbx", "x", "-") gives "a-b-". An empty AOldValue is
            // returned early above because IndexOf would find it at every position without
            // advancing.
            for (int pos = AString.IndexOf(AOldValue, AComparison); pos != -1; pos = AString.IndexOf(AOldValue, pos, AComparison))
            {
                sb.Append(AString.Substring(prev, pos - prev));
                sb.Append(ANewValue);
                pos += AOldValue.Length;
                prev = pos;
            }
            // Copie de la partie restante de la chaîne
            sb.Append(AString.Substring(prev));
            return sb.ToString();
        }

        public static string ReplaceControlChars(string AString, Char AReplaceChar)
        {
            // Retourne une chaîne sans caractère de contrôle.
            // Chaque caractère de contrôle est remplacé par AReplaceChar
            StringBuilder ret = new StringBuilder("");

            foreach (Char c in AString)
            {
                // Replacement is one for one, so length is kept: a carriage return and line feed
                // become two AReplaceChar characters.
                if (Char.IsControl(c))
                    ret.Append(AReplaceChar);
                else
                    ret.Append(c);
            }
            return ret.ToString();
        }

        public static string FileToString(string AFileName)
        {
            return FileToString(AFileName, Encoding.UTF8);
        }

        public static string FileToString(string AFileName, Encoding AEncoding)
        {
            byte[] buffer = System.IO.File.ReadAllBytes(AFileName);

            // A UTF-8 byte order mark decodes to U+FEFF, so it is stripped before the leading
            // whitespace behind it.
            return BytesToString(buffer, AEncoding).TrimStart('\uFEFF').TrimStart();
        }

        public static string StreamToString(MemoryStream AStream)
        {
            return StreamToString(AStream, Encoding.UTF8);
        }

        public static string StreamToString(MemoryStream AStream, Encoding AEncoding)
        {
            // ToArray copies the whole buffer whatever the stream's Position.
            return BytesToString(AStream.ToArray(), AEncoding);
        }

        public static String BytesToString(byte[] ABuffer)
        {
            return BytesToString(ABuffer, Encoding.UTF8);
        }

        public static String BytesToString(byte[] ABuffer, Encoding AEncoding)
        {
            // Trims whitespace at both ends, so every decoding overload returns trimmed text.
            return AEncoding.GetString(ABuffer, 0, ABuffer.Length).Trim();
        }

        public static string ListToString<T>(List<T> AList)
        {
            return ListToString<T>(AList, ';');
        }

        public static string ListToString<T>(List<T> AList, char ASeparator)
        {
            // An empty list gives ""; otherwise items are joined through ToString, so [1,2,3]
            // gives "1;2;3" and a null item throws NullReferenceException.
            if (AList.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder(AList[0].ToString());
            for (int index = 1; index < AList.Count; index++)
            {
                sb.Append(ASeparator);
                sb.Append(AList[index].ToString());
            }
            return sb.ToString();
        }
    }
}
