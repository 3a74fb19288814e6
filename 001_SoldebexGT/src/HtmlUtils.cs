/*
 * Converts HTML to plain text: it replaces script blocks, style blocks and then every remaining
 * tag with line breaks, splits on line breaks, trims and HTML-decodes each line, and joins the
 * non-empty lines with \n.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Soldebex.GT
{
	public static class HtmlUtils
	{
		public static string HtmlToPlainText ( string html )
		{
			foreach (Regex regex in _htmlReplaces)
				html = regex.Replace(html, "\n");
			string[] lines = html.Split(new char[] { '\r', '\n' })
				.Select(a => WebUtility.HtmlDecode(a.Trim()))
				.Where(a => a.Length > 0)
				.ToArray();
			return string.Join("\n", lines);
		}
		/// <summary>
		/// Order matters: script and style blocks are removed whole before the generic tag pattern
		/// runs. That pattern alone would strip only their tags and leave their contents as text.
		/// The first two patterns throw RegexMatchTimeoutException after one second.
		/// </summary>
		private static Regex[] _htmlReplaces = new Regex[]
		{
			new Regex(@"<script\b[^<]*(?:(?!</script>)<[^<]*)*</script>", RegexOptions.Compiled | RegexOptions.Singleline, System.TimeSpan.FromSeconds(1)),
			new Regex(@"<style\b[^<]*(?:(?!</style>)<[^<]*)*</style>", RegexOptions.Compiled | RegexOptions.Singleline, System.TimeSpan.FromSeconds(1)),
			new Regex(@"<[^>]*>", RegexOptions.Compiled),
		};
	}
}
