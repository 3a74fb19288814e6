using System.Globalization;

namespace Soldebex.Automation
{
	/// <summary>
    /// Classe qui fournie des fonctions utilitaires concernant les informations
    /// de cultures (CultureInfo)
    /// </summary>
    public sealed class LocaleUtils
    {
        /// <summary>
        /// A new culture is built on each call, so callers may change it without affecting others.
        /// </summary>
        static public CultureInfo GetAnswerCulture()
        {
            // Retourne une culture fr-FR aux formats de nombres et de dates imposés
            var ci = CultureInfo.CreateSpecificCulture("fr-FR");

            ci.NumberFormat.NumberDecimalSeparator = ",";
            ci.DateTimeFormat.DateSeparator = "/";
            // Dates and times read with this culture must match these patterns, e.g. 05/03/2024
            // and 14:30:00.
            ci.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
            ci.DateTimeFormat.ShortTimePattern = "HH:mm:ss";
            ci.DateTimeFormat.TimeSeparator = ":";
            return ci;
        }
    }
}
