using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalmevan.Common.Utils
{
    public static class ParseUtil
    {
        /// <summary>
        /// Text after the last match of the character, or the whole text when it has none. For
        /// example "Zalmevan.Office365" with '.' gives "Office365".
        /// </summary>
        public static string SubstringAfterMatchingLastCharacter(string str, char character)
        {
            if (str == null)
                return null;
            return str.Substring(str.LastIndexOf(character) + 1);
        }

        /// <summary>
        /// Text before the first match of the character, or the whole text when it has none. For
        /// example "Zalmevan.Server, Version=1.0.0.0" with ',' gives "Zalmevan.Server".
        /// </summary>
        public static string SubstringBeforeMatchingFirstCharacter(string str, char character)
        {
            if (str == null)
                return null;
            int index = str.IndexOf(character);
            return index < 0 ? str : str.Substring(0, index);
        }

        /// <summary>
        /// Part after the '@' of an address, e.g. "jo@contoso.com" gives "contoso.com"; null when
        /// the text has no '@'.
        /// </summary>
        public static string GetDomainNameFromEmail(this string email)
        {
            if (email == null || !email.Contains('@'))
                return null;
            return SubstringAfterMatchingLastCharacter(email, '@');
        }

        /// <summary>
        /// Part before the '@' of an address, e.g. "jo@contoso.com" gives "jo"; text without '@' is
        /// returned as it is.
        /// </summary>
        public static string GetUserNameFromEmail(string email)
        {
            if (email == null)
                return null;
            int index = email.LastIndexOf('@');
            return index < 0 ? email : email.Substring(0, index);
        }

        private static readonly Regex FencedBlock = new Regex(@"^\s*```[^\r\n]*\r?\n(?<body>.*?)\r?\n?```\s*$", RegexOptions.Singleline);

        /// <summary>
        /// A reply that is one fenced Markdown code block ("```json ... ```") gives the text inside
        /// the fence; any other reply is returned trimmed.
        /// </summary>
        public static string MarkDownParser(string markdown)
        {
            if (markdown == null)
                return null;
            var match = FencedBlock.Match(markdown);
            return match.Success ? match.Groups["body"].Value.Trim() : markdown.Trim();
        }

        /// <summary>
        /// Reads a browser user agent into "Device" (Mobile, Tablet or Desktop), "OS" (name and
        /// version where given) and "Platform" (the browser). Parts that are not recognised are
        /// "Other".
        /// </summary>
        public static Dictionary<string, string> UserAgentParser(string userAgent)
        {
            userAgent ??= "";
            return new Dictionary<string, string>
            {
                { "Device", GetDeviceType(userAgent) },
                { "OS", GetOperatingSystem(userAgent) },
                { "Platform", GetBrowser(userAgent) }
            };
        }

        private static string GetDeviceType(string ua)
        {
            if (Regex.IsMatch(ua, "iPad|Tablet|PlayBook|Silk|Kindle", RegexOptions.IgnoreCase)
                || (ua.Contains("Android", StringComparison.OrdinalIgnoreCase) && !ua.Contains("Mobile", StringComparison.OrdinalIgnoreCase)))
                return "Tablet";
            if (Regex.IsMatch(ua, "Mobi|iPhone|iPod|Windows Phone|BlackBerry|Opera Mini", RegexOptions.IgnoreCase))
                return "Mobile";
            return "Desktop";
        }

        private static readonly Dictionary<string, string> WindowsVersions = new Dictionary<string, string>
        {
            { "10.0", "10" }, { "6.3", "8.1" }, { "6.2", "8" }, { "6.1", "7" }, { "6.0", "Vista" }, { "5.1", "XP" }, { "5.2", "XP" }
        };

        private static string GetOperatingSystem(string ua)
        {
            Match match;
            if ((match = Regex.Match(ua, @"Windows Phone(?: OS)? ([\d.]+)")).Success)
                return "Windows Phone " + match.Groups[1].Value;
            if ((match = Regex.Match(ua, @"Windows NT ([\d.]+)")).Success)
                return "Windows " + (WindowsVersions.TryGetValue(match.Groups[1].Value, out var name) ? name : match.Groups[1].Value);
            if (ua.Contains("Windows"))
                return "Windows";
            if ((match = Regex.Match(ua, @"(?:iPhone|CPU) OS ([\d_]+)")).Success)
                return "iOS " + match.Groups[1].Value.Replace('_', '.');
            if ((match = Regex.Match(ua, @"Mac OS X ([\d_.]+)")).Success)
                return "Mac OS X " + match.Groups[1].Value.Replace('_', '.');
            if (ua.Contains("Macintosh"))
                return "Mac OS X";
            if ((match = Regex.Match(ua, @"Android ([\d.]+)")).Success)
                return "Android " + match.Groups[1].Value;
            if (ua.Contains("Android"))
                return "Android";
            if (ua.Contains("CrOS"))
                return "Chrome OS";
            if (ua.Contains("Linux"))
                return "Linux";
            return "Other";
        }

        private static string GetBrowser(string ua)
        {
            // Order matters: Edge and Opera agents also name Chrome, and Chrome agents also name
            // Safari.
            if (Regex.IsMatch(ua, @"Edg(e|A|iOS)?/")) return "Edge";
            if (Regex.IsMatch(ua, @"OPR/|Opera")) return "Opera";
            if (ua.Contains("SamsungBrowser/")) return "Samsung Internet";
            if (Regex.IsMatch(ua, @"Chrome/|CriOS/")) return "Chrome";
            if (Regex.IsMatch(ua, @"Firefox/|FxiOS/")) return "Firefox";
            if (Regex.IsMatch(ua, @"MSIE |Trident/")) return "Internet Explorer";
            if (ua.Contains("Safari/")) return "Safari";
            return "Other";
        }
    }
}
