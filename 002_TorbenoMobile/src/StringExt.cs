using System.Net;
using System.Text.RegularExpressions;

namespace Torbeno.Mobile
{
    public static class StringExt
    {
        /// <summary>
        /// The text of an HTML fragment: tags dropped, entities decoded ("<b>Riss</b> &amp; Fleck"
        /// gives "Riss & Fleck").
        /// </summary>
        public static string clearHtml(this string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        }
    }
}
