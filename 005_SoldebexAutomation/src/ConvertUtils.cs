/*
 * Converts booleans to and from "1"/"0" text, and dates to and from the yyyy-MM-dd form used for
 * DateArrete values.
 */
using System;

namespace Soldebex.Automation
{
    /// <summary>
    /// Utilitaires de conversions - géré à la manière de Convert
    /// </summary>
    internal sealed class ConvertUtils
    {
        public static string BooleanToStr(bool b)
        {
            return (b ? "1" : "0");
        }

        public static bool StrToBoolean(string b)
        {
            // Any nonzero integer text is true; non-numeric text throws FormatException.
            return Convert.ToInt32(b) != 0;
        }

        public static string ToDateArreteFmt(DateTime ADateTime, bool AWithTimePart)
        {
            string ret = ADateTime.ToString("yyyy-MM-dd", null);

            if (AWithTimePart)
                ret += "T00:00:00";
            return ret;
        }

        public static DateTime FromDateArreteFmt(string AString)
        {
            // Accepts only the bare yyyy-MM-dd form, not the variant with the T00:00:00 suffix.
            return DateTime.ParseExact(AString, "yyyy-MM-dd", null);
        }
    }
}
