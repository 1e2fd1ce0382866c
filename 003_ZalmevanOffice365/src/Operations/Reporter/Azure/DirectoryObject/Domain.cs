/*
 * Holds a tenant's domain and its password policy, built from a Graph password-policy dictionary.
 * It also keeps a cache of these domains per tenant, shared across threads and keyed by
 * lower-cased name. UpdateDomainPropertiesAfterCollection reloads that cache from the database and
 * counts active users per domain as applied or bypassed. It then saves the domains, puts the
 * refreshed dictionary back in the cache and writes a tenant-wide flag telling whether every
 * domain shares the default domain's policy. GetAllDomain, GetDomain and GetDefaultDomain read
 * through the cache, which GetAllDomain loads on first use under a per-tenant lock.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class Domain : DirectoryObject, IPartitionRecord
    {
        /// <summary>
        /// Maps a tenant id to a dictionary keyed by lower-cased DomainName. The cache methods
        /// replace each inner dictionary whole rather than editing it.
        /// </summary>
        static ConcurrentDictionary<int, Dictionary<string, Domain>> tenantVsDomainInfo = new ConcurrentDictionary<int, Dictionary<string, Domain>>();

        public Domain()
        { }

        public virtual long partitionId { get; set; }
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        public virtual string DomainName { get; set; }
        public virtual string authenticationType { get; set; }
        public virtual string availabilityStatus { get; set; }
        public virtual bool isAdminManaged { get; set; }
        public virtual bool isDefault { get; set; }
        public virtual bool isInitial { get; set; }
        public virtual bool isRoot { get; set; }
        public virtual bool isVerified { get; set; }
        public virtual string supportedServices { get; set; }
        public virtual string state { get; set; }
        public virtual long NotificationDays { get; set; }
        public virtual long? ValidityPeriod { get; set; }
        public virtual int PolicyAppliedUsers { get; set; }
        public virtual int PolicyBypassedUsers { get; set; }
        public virtual bool PasswordNeverExpires { get; set; }
        public virtual bool hasOrgWidePolicy { get; set; }

        /// <summary>
        /// https://learn.microsoft.com/en-us/graph/api/resources/password-policies?view=graph-rest-1.0
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="passwordPolicyObject"></param>
        public Domain(int tenantId, Dictionary<string, object> passwordPolicyObject)
        {
            // Every key read below must exist in the dictionary, since the indexer is used; the ?.
            // guards only handle a key whose value is null.
            this.tenantId = tenantId;
            DomainName = passwordPolicyObject["id"].ToString();
            authenticationType = passwordPolicyObject["authenticationType"].ToString();
            availabilityStatus = passwordPolicyObject["availabilityStatus"]?.ToString();
            isAdminManaged = (bool)passwordPolicyObject["isAdminManaged"];
            isDefault = (bool)passwordPolicyObject["isDefault"];
            isInitial = (bool)passwordPolicyObject["isInitial"];
            isRoot = (bool)passwordPolicyObject["isRoot"];
            isVerified = (bool)passwordPolicyObject["isVerified"];
            supportedServices = passwordPolicyObject["supportedServices"].ToString();
            state = passwordPolicyObject["state"]?.ToJsonString();
            // A null notification window leaves 0 here, which the defaulting step below turns into
            // 14 unless the password never expires.
            NotificationDays = passwordPolicyObject["passwordNotificationWindowInDays"] != null ? (long)passwordPolicyObject["passwordNotificationWindowInDays"] : default;
            ValidityPeriod = (long?)passwordPolicyObject["passwordValidityPeriodInDays"];

            // A period of int.MaxValue days, 2147483647, marks a never-expiring password; a null
            // period does not match, because Equals on an empty nullable is false for a boxed
            // long.
            if (ValidityPeriod.Equals((long)int.MaxValue)) // Password never expires domain
            {
                PasswordNeverExpires = true;
            }

            // When both values are missing the policy object carried no window and no period; this
            // is only logged, and the defaults below still apply.
            if (NotificationDays == 0 && !ValidityPeriod.HasValue)
            {
                Log.Enabled($"No PasswordPolicy found for {id}. Default domain policy is used instead, in reports.");
            }
            // Defaults apply only to expiring passwords: a null window and a null period become 14
            // and 90, and a period of -1 also becomes 90. A never-expiring domain keeps its window
            // as given, possibly 0.
            if (!PasswordNeverExpires)
            {
                if (NotificationDays == 0) NotificationDays = 14;
                if (ValidityPeriod == null || ValidityPeriod == -1) ValidityPeriod = 90;
            }
        }

        /// <summary>
        /// Equality and the hash both use partitionId, tenantId and the inherited id, so they stay
        /// consistent with each other in hashed collections.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            Domain objAsType = (Domain)obj;
            return this.partitionId == objAsType.partitionId && this.tenantId == objAsType.tenantId && this.id.Equals(objAsType.id);
        }

        public override int GetHashCode()
        {
            return $"{partitionId}-{tenantId}-{id}".GetHashCode();
        }

        public virtual string GetTableName()
        {
            return DomainMap.tableName;
        }

        public static void UpdateDomainPropertiesAfterCollection(int tenantId)
        {
            using (var session = DBService.GetSession())
            {
                // Counts only users of this tenant not marked deleted, with one count for each
                // pair of domain name and PasswordNeverExpiresSource flags.
                var userAccountResult = session.Query<User>().Where(x => x.aad_isDeleted == false && x.tenantId == tenantId).GroupBy(UserTable => new
                {
                    UserTable.DomainName,
                    UserTable.PasswordNeverExpiresSource
                }).Select(UserResultTab => new
                {
                    UserResultTab.Key,
                    Count = UserResultTab.Count()
                });

                // The forced reload replaces the cached dictionary with fresh database rows before
                // counts are added. GetDefaultDomain then resolves through that same dictionary,
                // so the fallback domain is one of the objects saved below.
                UpdateDomainCache(tenantId, true);
                var tenantDomains = GetAllDomain(tenantId);
                Domain domain = GetDefaultDomain(tenantId);

                foreach (var dom in userAccountResult)
                {
                    try
                    {
                        // User domain names are lower-cased to match the cache keys; users whose
                        // domain is not found count toward the default domain.
                        var d = tenantDomains.GetValueOrDefault(dom.Key.DomainName.ToLower());
                        d = d == null ? domain : d;
                        // A group whose flags include the UserProfile bit, even combined with
                        // other bits, counts as bypassing the policy; every other group counts as
                        // applying it.
                        if ((dom.Key.PasswordNeverExpiresSource & (int)Data.PasswordNeverExpiresSource.UserProfile) == (int)Data.PasswordNeverExpiresSource.UserProfile)
                        {
                            d.PolicyBypassedUsers += dom.Count;
                        }
                        else
                        {
                            d.PolicyAppliedUsers += dom.Count;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing group is logged with its domain name and skipped, so the
                        // remaining groups still get counted.
                        Log.Exception(e);
                        Log.Error($"For Domain: {dom?.Key?.DomainName}");
                    }
                }

                // The dictionary whose objects now carry the counts is saved and then stored back
                // as the cache entry, so readers see the counted values without another load.
                DBService.BulkInsertOrUpdate<Domain>(tenantDomains.Values.ToList(), true);
                UpdateDomainCache(tenantId, true, tenantDomains);

                var hasOrgWidePolicy = HasOrgWidePolicyOnly(tenantId);
                // Column names come from the property names through the camelCase-to-underscore
                // helper, and the flag is set on every domain row of the tenant in one statement.
                string sqlQuery = $"update {GetTableName(typeof(Domain))} set {StringUtil.CamelCaseToUnderscroreCase("hasOrgWidePolicy")} = {hasOrgWidePolicy} where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} = {tenantId}";
                session.CreateSQLQuery(sqlQuery).ExecuteUpdate();

                ChangeTrackPuRule.BulkUpdate(tenantDomains.Values.ToList<object>(), typeof(Domain), AuditDataModule.DirectoryObjects);
            }
        }
        public static Domain GetDefaultDomain(int tenantId)
        {
            var domainName = TenantInfo.GetDefaultDomain(tenantId);
            return Domain.GetDomain(tenantId, domainName);
        }

        /// <summary>
        /// True only if every cached domain of the tenant has the same ValidityPeriod and
        /// NotificationDays as the default domain. A default of 90 and 14 with another domain at 60
        /// and 14 gives false, and two null periods count as equal.
        /// </summary>
        public static bool HasOrgWidePolicyOnly(int tenantId)
        {
            var domain = GetDefaultDomain(tenantId);
            var workDaysToCalculateUPE = domain.ValidityPeriod;
            var workDaysToNotifyUPE = domain.NotificationDays;
            var tenantDomainList = Domain.GetAllDomain(tenantId);
            foreach (var dom in tenantDomainList.Values)
            {
                if (!dom.ValidityPeriod.Equals(workDaysToCalculateUPE) || !dom.NotificationDays.Equals(workDaysToNotifyUPE))
                {
                    return false;
                }
            }
            return true;
        }

        public static void UpdateDomainCache(int tenantId, bool force = false, Dictionary<string,Domain> domainList = null)
        {
            // The lock object is keyed by tenant id and type, so different tenants load
            // independently.
            lock (LockUtil.GetLockObject($"{tenantId}-{typeof(Domain)}"))
            {
                // Without force an existing entry is kept, so a caller that waited on the lock
                // skips a repeat load.
                if (!force && tenantVsDomainInfo.ContainsKey(tenantId)) return;

                if(domainList != null)
                {
                    // A supplied dictionary becomes the cache entry itself, so later changes to
                    // its objects show in the cache.
                    tenantVsDomainInfo[tenantId] = domainList;
                    return;
                }

                var domainTable = new Dictionary<string, Domain>();
                var criterion = Restrictions.Eq("tenantId", tenantId);
                var domainInfo = DBService.FetchDatabaseItems<Domain>(criterion);
                foreach (var domain in domainInfo)
                {
                    // Keys are lower-cased names; if two rows differ only by case, the later row
                    // wins.
                    domainTable[domain.DomainName.ToLower()] = domain;
                }

                tenantVsDomainInfo[tenantId] = domainTable;
            }
        }

        public static Domain GetDomain(int tenantId, string domainName)
        {
            Dictionary<string, Domain> domains = Domain.GetAllDomain(tenantId);
            // The lookup ignores case by lower-casing the name, and an unknown name yields null.
            if (domains.ContainsKey(domainName.ToLower()))
            {
                return domains[domainName.ToLower()];
            }
            return null;
        }

        public static Dictionary<string, Domain> GetAllDomain(int tenantId)
        {
            // The key is checked outside the lock first for the common cached case.
            // UpdateDomainCache checks it again under the lock, so concurrent first callers load
            // the tenant only once.
            if (!tenantVsDomainInfo.ContainsKey(tenantId))
            {
                lock (LockUtil.GetLockObject($"{tenantId}-{typeof(Domain)}"))
                {
                    UpdateDomainCache(tenantId, false);
                }
            }
            return tenantVsDomainInfo[tenantId];
        }
    }
}
