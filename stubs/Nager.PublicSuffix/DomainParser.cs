// Stands in for Nager.PublicSuffix (not served): DomainParser, WebTldRuleProvider, DomainInfo and
// ParseException, the members that TopLevelDomainData calls. The rules are the public suffix list's
// text format, read from the given address; the longest matching rule wins, an exception rule ("!")
// before the others, and "*" when none matches. The registrable domain is the suffix plus one label.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Nager.PublicSuffix
{
    public interface ITldRuleProvider
    {
        IEnumerable<string> GetRules();
    }

    public class WebTldRuleProvider : ITldRuleProvider
    {
        private readonly string url;

        public WebTldRuleProvider(string url)
        {
            this.url = url;
        }

        public IEnumerable<string> GetRules()
        {
            using var client = new HttpClient();
            string text = client.GetStringAsync(url).GetAwaiter().GetResult();
            return text.Split('\n')
                .Select(line => line.Trim().Split(' ')[0])
                .Where(line => line.Length > 0 && !line.StartsWith("//"));
        }
    }

    public class DomainInfo
    {
        public string RegistrableDomain { get; set; }
    }

    public class ParseException : Exception
    {
        public ParseException(string message) : base(message) { }
    }

    public class DomainParser
    {
        private readonly HashSet<string> rules;

        public DomainParser(ITldRuleProvider ruleProvider)
        {
            rules = new HashSet<string>(ruleProvider.GetRules().Select(r => r.ToLowerInvariant()));
        }

        public DomainInfo Parse(string domain)
        {
            string[] labels = domain.Trim().TrimEnd('.').ToLowerInvariant().Split('.');
            if (labels.Any(string.IsNullOrEmpty))
            {
                throw new ParseException("Invalid domain name: " + domain);
            }
            int suffixLength = 1;
            for (int n = labels.Length; n >= 1; n--)
            {
                string[] tail = labels.Skip(labels.Length - n).ToArray();
                string name = string.Join(".", tail);
                if (rules.Contains("!" + name))
                {
                    suffixLength = n - 1;
                    break;
                }
                string wildcard = n > 1 ? "*." + string.Join(".", tail.Skip(1)) : null;
                if (suffixLength < n && (rules.Contains(name) || (wildcard != null && rules.Contains(wildcard))))
                {
                    suffixLength = n;
                }
            }
            return new DomainInfo
            {
                RegistrableDomain = labels.Length > suffixLength ? string.Join(".", labels.Skip(labels.Length - suffixLength - 1)) : null
            };
        }
    }
}
