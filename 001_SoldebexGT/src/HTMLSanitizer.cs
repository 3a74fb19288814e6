using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Ganss.Xss;

namespace Soldebex.GT
{
    /// <summary>
    /// Wraps HtmlSanitizer with its default allowed tags and attributes.
    /// </summary>
    public class HTMLSanitizer
    {
        public static string Sanitize(string html)
        {
            // A new sanitizer per call, so no configuration is shared between callers.
            var sanitizer = new HtmlSanitizer();
            return sanitizer.Sanitize(html);
        }
    }

}
