/*
 * Provides domain-name helpers: a table of top-level domain details read from a spreadsheet, and
 * registrable-domain extraction through a public suffix parser. The static constructor runs
 * Initialize. Initialize builds the parser with rules from the public suffix list URL and loads
 * each sheet row, as an instance of this class, into TLDInfo via prepare. GetTld extracts the last
 * label, GetTldType and GetTldTypeManager read details by that key, and GetRootDoamin delegates to
 * the parser.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Nager.PublicSuffix;

namespace Zalmevan.ProductCore.Essentials
{
    public class TopLevelDomainData
    {
        /// <summary>
        /// Keyed by name as read from the sheet; lookups are case-sensitive, so a key hits only
        /// when it matches the caller's text exactly, such as GetTld's ".com" with its dot.
        /// </summary>
        private static Dictionary<string, TopLevelDomainData> TLDInfo;
        private static DomainParser domainParser;
        private string name { get; set; }
        private string type { get; set; }
        private string manager { get; set; }

        static TopLevelDomainData()
        {
            Initialize();
        }
        /// <summary>
        /// Errors, including from parser setup, are logged and not rethrown, leaving any later
        /// field assignments undone.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                domainParser = new DomainParser(new WebTldRuleProvider("https://publicsuffix.org/list/public_suffix_list.dat"));
                string filePath = Plugin.Essentials.configDirectory + "/TopLevelDomainData.xls";
                Log.Info("TopLevelDomainData is Initializing...");
                TLDInfo = new Dictionary<string, TopLevelDomainData>();
                ExcelLoader.LoadExcelSheet1<TopLevelDomainData>(filePath, "TopLevelDomainData", prepare);
                Log.Info("TopLevelDomainData is Initialized");
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while loading TopLevelDomainData.xls", true);
            }
        }
        /// <summary>
        /// First row for a name wins and duplicates are skipped; a null name throws inside
        /// ContainsKey, is logged with the row as JSON, and returns false.
        /// </summary>
        public static bool prepare(TopLevelDomainData obj)
        {
            try
            {
                if (TLDInfo.ContainsKey(obj.name) == false)
                {
                    TLDInfo.Add(obj.name, obj);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, obj.ToJsonString(), true);
            }
            return false;
        }
        /// <summary>
        /// Example: "mail.example.co.uk" gives ".uk", keeping the dot; a name without a dot is
        /// returned whole. A null input throws inside the try and is logged, returning null.
        /// </summary>
        public static string GetTld(string domainName)
        {
            try
            {
                var index = domainName.LastIndexOf('.');
                if (index == -1)
                {
                    return domainName;
                }
                else
                {
                    return domainName.Substring(index);
                }
            }
            catch (Exception e)
            {
                Log.Error(" Exception : " + e.Message + " - inputs : " + domainName);
                return domainName;
            }
        }
        /// <summary>
        /// A miss logs a warning and returns the tld itself rather than null; a null tld throws
        /// from ContainsKey, outside any catch.
        /// </summary>
        public static string GetTldType(string tld)
        {
            if (TLDInfo.ContainsKey(tld))
            {
                return TLDInfo[tld].type;
            }
            else
            {
                Log.Warn("The TopLevelDomain :" + tld + " is not found in TopLevelDomainData.xls");
                return tld;
            }
        }
        /// <summary>
        /// Same miss behaviour as GetTldType, returning the manager column on a hit.
        /// </summary>
        public static string GetTldTypeManager(string tld)
        {
            if (TLDInfo.ContainsKey(tld))
            {
                return TLDInfo[tld].manager;
            }
            else
            {
                Log.Warn("The TopLevelDomain :" + tld + " is not found in TopLevelDomainData.xls");
                return tld;
            }
        }

        /// <summary>
        /// Public suffix rules mean "sub.example.co.uk" gives "example.co.uk", not "co.uk". Null or
        /// empty input, or any failure, returns the input unchanged; ParseException logs as a
        /// warning, anything else as an error.
        /// </summary>
        public static string GetRootDoamin(string domainName)
        {
            try
            {

                if (domainName.IsNullOrEmpty() == false)
                {
                    DomainInfo domain = domainParser.Parse(domainName);
                    return domain.RegistrableDomain;
                }
            }
            catch (ParseException pe)
            {
                Log.Warn(" Exception : " + pe.Message + " - inputs : " + domainName);
            }
            catch (Exception e)
            {
                Log.Error(" Exception : " + e.Message + " - inputs : " + domainName);
            }
            return domainName;
        }
    }
}
