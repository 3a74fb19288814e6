/*
 * Replaces [[name]] tags in text with column values and system-variable values, then optionally
 * cleans the result for use as a file name or path. UnTag runs passes of system-variable
 * replacement followed by column replacement. It repeats while any [[ remains and reports whether
 * a SysVarUrlPublish tag was present. The file-name and path variants untag first, then replace
 * '/' in the name part and drop invalid characters.
 */
using System;
using System.Linq;
using System.Collections.Generic;


namespace Soldebex.GT
{
    public sealed class TagUtils
    {
        public const string TAG_START = "[[";
        public const string TAG_END = "]]";
        private const int MAX_TAGS_RECURSIVE_LEVELS = 5;

        /// <summary>
        /// Checks only the first case-insensitive occurrence of the tag. It must start the string
        /// or follow whitespace or '&gt;', and it must end the string or be followed by whitespace,
        /// one of . , ; ! ? or '&lt;'.
        /// </summary>
        private static bool CheckSysVarBlankDelimited(string AString, SysVar ASysVar)
        {
            const char StartTagCars = '<';
            const char EndTagCars = '>';
            char[] StartCars = { ' ', '\r', '\n', '\t', EndTagCars };
            char[] EndCars = { ' ', '\r', '\n', '\t', '.', ',', ';', '!', '?', StartTagCars };
            string Tag = ASysVar.GetTag();

            int pos = AString.IndexOf(Tag, StringComparison.InvariantCultureIgnoreCase);
            if (pos < 0)
                return false;

            if ((pos > 0) && (!StartCars.Contains(AString[pos - 1])))
                return false;
            int end_pos = pos + Tag.Length;
            return (end_pos == AString.Length) || (EndCars.Contains(AString[end_pos]));
        }

        private static string UnTagOne(string AString, string AColName, object AValue)
        {
            if (String.IsNullOrEmpty(AColName))
                return AString;

            if (AValue == null)
                AValue = "";

            // Column tags match case-insensitively, and a null value replaces the tag with an
            // empty string.
            string TagForThis = TAG_START + AColName + TAG_END;
            return StringUtils.ReplaceString(AString, TagForThis, Convert.ToString(AValue), StringComparison.InvariantCultureIgnoreCase);
        }

        public static string UnTagOne(string AString, SysVar ASysVar, out bool AHasTag)
        {
            AHasTag = false;
            if (String.IsNullOrEmpty(AString)) return "";

            string Value = ASysVar.ToString();
            if (Value == null) Value = "";
            string Tag = ASysVar.GetTag();
            AHasTag = AString.IndexOf(Tag, StringComparison.InvariantCultureIgnoreCase) >= 0;
            if (!AHasTag) return AString;
            // In a body not starting with <html>, a publish-URL tag must stand apart from the
            // surrounding text, otherwise EGtActionInvalidConfig is thrown.
            if ((ASysVar is SysVarUrlPublish) &&
                (!AString.StartsWith("<html>", StringComparison.InvariantCultureIgnoreCase)) &&
                (!CheckSysVarBlankDelimited(AString, ASysVar)))
                throw new EGtActionInvalidConfig("Message body: {0} is not delimited.", ASysVar.GetTag());
            return StringUtils.ReplaceString(AString, Tag, Value, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string Tag(string AString)
        {
            // Empty input gives the bare [[]], and text already wrapped is returned unchanged.
            if (String.IsNullOrEmpty(AString))
                return TAG_START + TAG_END;
            if (AString.StartsWith(TAG_START) && AString.EndsWith(TAG_END))
                return AString;
            return TAG_START + AString + TAG_END;
        }

        private static string UnTagRecursive(string AString, string[] AColNames, object[] AValues, 
            List<SysVar> ASysVars, int ALevel, ref bool HasPubURL)
        {
            if (String.IsNullOrEmpty(AString))
                return "";
            // Levels 0 through 5 run, so there are at most six passes. Values that keep producing
            // tags stop there with the tags left in place.
            if (ALevel > MAX_TAGS_RECURSIVE_LEVELS) 
                return AString;

            string ret = AString;

            // Remplacer les sysvars
            if (ASysVars != null)
            {
                foreach (var sysval in ASysVars)
                {
                    bool HasTag;
                    ret = UnTagOne(ret, sysval, out HasTag);
                    if ((sysval is SysVarUrlPublish) && HasTag)
                        HasPubURL = true;
                }
            }

            // Remplacer les colonnes
            if ((AColNames != null) && (AValues != null))
            {
#pragma warning disable S3267
                for (int i = 0; i < AColNames.Length; i++)
                {
                    // Names and values pair by index; names beyond the length of the values array
                    // are skipped.
                    if (i < AValues.Length) 
                        ret = UnTagOne(ret, AColNames[i], AValues[i]);
                }
#pragma warning restore S3267
            }

            // S'il reste des tags relancer la recursion
            return (ret.IndexOf(TAG_START) >= 0) ? 
                UnTagRecursive(ret, AColNames, AValues, ASysVars, ALevel+1, ref HasPubURL) : 
                ret;
        }

        public static String UnTag(string AString, string[] AColNames, object[] AValues,
            List<SysVar> ASysVars, out bool AHasPubURL)
        {
            AHasPubURL = false;
            return UnTagRecursive(AString, AColNames, AValues, ASysVars, 0, ref AHasPubURL);
        }

        public static String UnTagForFileName(string AString, string[] AColNames, object[] AValues, List<SysVar> ASysVars)
        {
            bool HasPubUrl;
            // Slashes become '_' first so that GetValidFileName, which keeps only the text after
            // the last '\' or '/', does not drop text before a slash in a value.
            return IOUtils.GetValidFileName(UnTag(AString, AColNames, AValues, ASysVars, out HasPubUrl).Replace('/', '_'));
        }

        public static String UnTagForPath(string AString, string[] AColNames, object[] AValues, List<SysVar> ASysVars)
        {
            string p1 = IOUtils.GetDirectory(AString);
            bool HasPubURL;
            string p2 = IOUtils.GetFileName(AString);
            string v1 = UnTag(p1, AColNames, AValues, ASysVars, out HasPubURL);
            string v2 = UnTag(p2, AColNames, AValues, ASysVars, out HasPubURL);
            // Directory and name are untagged separately: C:\out\[[Client]].pdf with Client = A/B
            // gives C:\out\A_B.pdf. With no directory part, the result starts with a backslash.
            string rp1 = StringUtils.EnsureLastChar(IOUtils.GetValidDirName(v1), '\\');
            string rp2 = IOUtils.GetValidFileName(v2.Replace('/', '_'));
            return rp1 + rp2;
        }
    }
}
