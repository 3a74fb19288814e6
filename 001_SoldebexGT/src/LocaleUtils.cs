namespace Soldebex.GT
{
	using System.Data.Common;
	using System.Globalization ;

    /// <summary>
    /// Provides instances of CultureInfo specific to Soldebex.
    /// </summary>
    public sealed class LocaleUtils
    {
        /// <summary>
        /// Builds a culture info with specific format for Soldebex applciations.
        /// </summary>
        /// <returns></returns>
        public static CultureInfo GetFRCulture()
        {
            // Créer un CultureInfo FR.
            CultureInfo lCultureFR = CultureInfo.CreateSpecificCulture("fr-FR");
            // ATTENTION : Modifier la norme française il la met à la norme
            lCultureFR.NumberFormat.NumberDecimalSeparator = ",";
            // A new instance is built on each call, so changing it never affects other callers.
            lCultureFR.DateTimeFormat.DateSeparator = "/";
            // Short dates come out as e.g. 31/03/2024 and short times as 14:05:00, with seconds.
            lCultureFR.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
            lCultureFR.DateTimeFormat.ShortTimePattern = "HH:mm:ss";
            lCultureFR.DateTimeFormat.TimeSeparator = ":";

            return lCultureFR;
        }
    }
}
