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
        static HTMLSanitizer()
        {
            // AngleSharp registers the CodePages encoding provider, which asks Kernel32 for the system
            // code page (0); on Mono that call fails, and every later Encoding.GetEncoding(0) with it
            // (SharpZipLib's, when NPOI writes an .xlsx). A provider registered before it answers 0.
            System.Text.Encoding.RegisterProvider(new SystemCodePageProvider());
        }

        private sealed class SystemCodePageProvider : System.Text.EncodingProvider
        {
            public override System.Text.Encoding GetEncoding(int codepage)
            {
                return codepage == 0 ? System.Text.Encoding.Default : null;
            }

            public override System.Text.Encoding GetEncoding(string name)
            {
                return null;
            }
        }

        public static string Sanitize(string html)
        {
            // A new sanitizer per call, so no configuration is shared between callers.
            var sanitizer = NewSanitizer();
            return sanitizer.Sanitize(html);
        }

        internal static HtmlSanitizer NewSanitizer()
        {
            return new HtmlSanitizer();
        }
    }

}
