/*
 * Keeps an in-memory map from tenant number to that tenant's lowercased accepted domain names, and
 * answers whether an address or host belongs to a tenant. Initialize loads every AcceptedDomain
 * row into a new map and puts it in place with one assignment, so readers see either the old map
 * or the new one, not a half-built one. The lookups parse addresses with MailAddress, lowercase
 * the host and test it against the tenant's set. The classifiers return 1 for an accepted domain
 * and 2 otherwise, and the rule callback also returns 0 for a value it rejects.
 */
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Reflection;

namespace Zalmevan.Office365.Operations.LocalCache
{
    public class AcceptedDomainCache
    {
        /// <summary>
        /// Only Initialize and the static constructor assign this, and both replace the whole map;
        /// volatile makes the new reference visible to other threads at once.
        /// </summary>
        private static volatile Dictionary<int, HashSet<string>> AcceptedDomains;

        static AcceptedDomainCache()
        {
            AcceptedDomains = new Dictionary<int, HashSet<string>>();
            // Runs the first load when the class is first used; if the load fails, the empty map
            // from the line above stays in place and lookups find no domain.
            Initialize();
        }
        public static void Initialize()
        {
            try
            {
                Log.Info("Initializing AcceptedDomain Cache");
                // Built as a local map so that a load failing partway leaves the previous map
                // untouched.
                Dictionary<int, HashSet<string>> acceptedDomainCache = new Dictionary<int, HashSet<string>>();
                IList<AcceptedDomain> allAcceptedDomains = DBService.FetchDatabaseItems<AcceptedDomain>().ToList();
                foreach (var acceptedDomain in allAcceptedDomains)
                {
                    if (!acceptedDomainCache.ContainsKey(acceptedDomain.TenantId))
                        acceptedDomainCache[acceptedDomain.TenantId] = new HashSet<string>();
                    // Names are stored lowercased and the set uses the default case-sensitive
                    // comparer, so a lookup must lowercase its host first; duplicate rows collapse
                    // into one entry.
                    acceptedDomainCache[acceptedDomain.TenantId].Add(acceptedDomain.DomainName.ToLower());
                }
                AcceptedDomains = acceptedDomainCache;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns false when the tenant has no entry, and domains is then null.
        /// </summary>
        private static bool DoesMatchHost(int key, string value, out HashSet<string> domains)
        {
            if (AcceptedDomains.TryGetValue(key, out domains))
            {
                return domains.Contains(value);
            }
            return false;
        }

        /// <summary>
        /// Checks if email id belongs to any accepted domains
        /// </summary>
        /// <param name="emailId"></param>
        /// <returns></returns>
        public static bool DoesMatchEmailId(int tenantId, string emailId)
        {
            try
            {
                if (emailId == null || !emailId.Contains('@'))
                {
                    return false;
                }
                // A tenant with no domains returns false without the address being parsed.
                if (AcceptedDomains.ContainsKey(tenantId) && AcceptedDomains[tenantId].Count > 0)
                {
                    string recipientEmailHost = new MailAddress(emailId).Host.ToLower();


                    return DoesMatchHost(tenantId, recipientEmailHost, out _);
                }
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, emailId);
                return false;
            }
        }

        /// <summary>
        /// Checks if email host belongs to accepted domains
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public static bool DoesMatchHost(int tenantId, string hostName)
        {
            try
            {
                if (hostName == null)
                {
                    return false;
                }

                // The host is compared as given against lowercased entries, so only a lowercase
                // host can match.
                return DoesMatchHost(tenantId, hostName, out _);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, hostName);
                return false;
            }
        }

        public static int ClassifyDomainTypeFromAddressOrHostDomain(int tenantId, string emailId, bool isHostDomain)
        {
            try
            {
                // Null input is sent to the FormatException handler, so it is classed as 2.
                if (emailId == null)
                    throw new FormatException();

                string emailHost = (isHostDomain ? emailId : new MailAddress(emailId).Host).ToLower();

                return DoesMatchHost(tenantId, emailHost, out _) ? 1 : 2;
            }
            catch (FormatException)
            {
                return 2; //external
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "input : " + emailId);
                return 2;
            }
        }
        /// <summary>
        /// Scans every tenant's set with a case-insensitive compare, so the cost grows with the
        /// total number of domains. If more than one tenant accepts the same domain, the tenant met
        /// first in dictionary order is returned.
        /// </summary>
        public static int? GetTenantIdByDomain(string domain)
        {
            // Search through each tenant and their domains
            foreach (var tenantDomains in AcceptedDomains)
            {
                // Check if the domain set contains the target domain
                if (tenantDomains.Value.Any(d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)))
                {
                    return tenantDomains.Key; // Return the tenant sequence Id
                }
            }
            Log.Warn("Domain not found in accepted domain cache. Domain:" + domain);
            // Return null if domain is not found
            return null;
        }
        /// <summary>
        /// Hook for a property-update rule. It takes the value to classify from newValue, or, when
        /// that is null, empty or "0", from the row property named by the rule's split-values
        /// attribute. It returns 0 for a bracketed value, otherwise 1 or 2 from
        /// ClassifyDomainTypeFromAddressOrHostDomain, and any exception, including one from a
        /// missing attribute, ends in 2.
        /// </summary>
        public static object DoesMatchEmailIdOrHost(object? newValue, object puTableRow, PuRule puRule, dynamic auditRowObject, Type auditLogRecordType)
        {
            string emailId = null;
            string emailHost = null;
            try
            {
                // Read from the dynamic row at run time; a missing or non-int member throws and is
                // caught below, returning 2.
                int tenantId = auditRowObject.tenantId;
                if (newValue == null || newValue.ToString().IsNullOrEmpty() || newValue.ToString() == "0")
                {
                    var attribute = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.Where(x => x.splitValuesToRows).FirstOrDefault();
                    var puInfoPi = puTableRow.GetType().GetProperty(attribute.attributeName);
                    emailId = puInfoPi.GetValue(puTableRow).ToString();
                    // A value holding both brackets is treated as unsplit list text and rejected
                    // with 0 instead of being classified.
                    if (emailId.Contains("[") && emailId.Contains("]"))
                    {
                        ExchAnalyticsLogger.ExchLog.Warn($"In computing domain type input {emailId} seems incorrect from ruleId {puRule.id} & attibuteId {attribute.attributeId}");
                        return 0;
                    }
                }
                else
                {
                    emailId = newValue?.ToString();
                }
                emailHost = !(emailId == null || !emailId.Contains('@')) ? new MailAddress(emailId).Host.ToLower() : emailId;
                return ClassifyDomainTypeFromAddressOrHostDomain(tenantId, emailHost, true);
            }
            catch (FormatException)
            {
                return 2; //external
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex, $"ruleId{puRule.id} and emailId: {emailId} & emailHost: {emailHost}");
                return 2;
            }
        }

    }
}
