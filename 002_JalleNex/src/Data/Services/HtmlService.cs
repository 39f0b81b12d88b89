using System;
using System.Net;
using System.Text.RegularExpressions;

namespace JalleNex.Data.Services
{
    public static class HtmlService
    {
        /// <summary>
        /// The decoded text of the first &lt;title&gt; element, or null when the HTML has none.
        /// </summary>
        public static string GetTitle(string html)
        {
            var match = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        /// <summary>
        /// With a link redirect address, every http(s) href goes through it as
        /// ?g=campaign&amp;r=recipient&amp;u=original link; with a picture address, a 1x1 picture
        /// with g and r is added before &lt;/body&gt; (or at the end). Blank addresses change nothing.
        /// </summary>
        public static string AddTracking(string html, string linkRedirectUrl, string pictureUrl, string campaignGuid, string recipientGuid)
        {
            string query = "g=" + Uri.EscapeDataString(campaignGuid ?? "") + "&r=" + Uri.EscapeDataString(recipientGuid ?? "");

            if (!string.IsNullOrWhiteSpace(linkRedirectUrl))
            {
                html = Regex.Replace(html, @"href\s*=\s*([""'])(https?://.*?)\1", m =>
                    "href=" + m.Groups[1].Value
                    + WebUtility.HtmlEncode(WithQuery(linkRedirectUrl, query + "&u=" + Uri.EscapeDataString(WebUtility.HtmlDecode(m.Groups[2].Value))))
                    + m.Groups[1].Value, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            if (!string.IsNullOrWhiteSpace(pictureUrl))
            {
                string picture = "<img src=\"" + WebUtility.HtmlEncode(WithQuery(pictureUrl, query)) + "\" width=\"1\" height=\"1\" alt=\"\" />";
                int bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                html = bodyEnd < 0 ? html + picture : html.Insert(bodyEnd, picture);
            }

            return html;
        }

        private static string WithQuery(string url, string query)
        {
            return url + (url.Contains("?") ? "&" : "?") + query;
        }
    }
}
