namespace Soldebex.GT
{
	using System;

    /// <summary>
    /// Convert object and types.
    /// </summary>
    public static class ConvertUtils
    {

        /// <summary>
        /// Convert a boolean variable to a string.
        /// </summary>
        /// <param name="b">Boolren</param>
        /// <returns>1 for true and 0 for false, into a string.</returns>
        public static string BooleanToStr(bool b)
        {
            // The result matches the "1"/"0" form written by WriteBoolToXml.
            if (b)
            {
                return "1";
            }
            return "0";
        }

        /// <summary>
        /// Convert a string to a boolean variable.
        /// </summary>
        /// <param name="b">integer value, into a string</param>
        /// <returns>true for a non-zero value, false for 0.</returns>
        public static bool StrToBoolean(string b)
        {
            // Any nonzero integer is true; null gives 0 and so false, and text that is not a
            // number throws.
            if (Convert.ToInt32(b) != 0)
            {
                return true;
            }
            return false;
        }

        public static DateTime AsZulu(this System.DateTime ADateTime)
        {
            // The Kind is only relabelled and the clock value stays the same, so a local time is
            // not shifted to UTC.
            return DateTime.SpecifyKind(ADateTime, DateTimeKind.Utc);
        }

        public static string AsZuluStr(this System.DateTime ADateTime)
        {
            // The "s" format has no zone suffix, e.g. 2024-03-31T14:05:00.
            return AsZulu(ADateTime).ToString("s");
        }

        /// <summary>
        /// Converts a date as a date d'arrete using yyyy-MM-dd format.
        /// </summary>
        /// <param name="ADateTime"></param>
        /// <param name="AWithTimePart">if true, returns yyyy-MM-ddT00:00:00 (time part alwys to 0)</param>
        /// <returns></returns>
        public static string ToDateArreteFmt(DateTime ADateTime, bool AWithTimePart)
        {
            System.Globalization.CultureInfo lCulture = System.Globalization.CultureInfo.InvariantCulture;
            // The invariant culture keeps the separators fixed as '-' whatever the thread culture
            // is.
            string retour = ADateTime.ToString("yyyy-MM-dd", lCulture);
            if (AWithTimePart)
                retour += "T00:00:00";
            return retour;
         }
   }
}
