using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System.Collections.Generic;

namespace Zalmevan.Office365.Azure.Msol.Operations.LocalCache
{
    /// <summary>
    /// Per-tenant map of lower-cased domain name to password policy, filled once from the database
    /// unless forced.
    /// </summary>
    public class MsolPasswordPolicyCache
    {
        private static Dictionary<int, Dictionary<string, MsolPasswordPolicy>> tenantVsPasswordPolicyInfo = new Dictionary<int, Dictionary<string, MsolPasswordPolicy>>();
        public static void UpdateCache(int tenantId, bool force = false, Dictionary<string, MsolPasswordPolicy> domainVsPoliciesList = null)
        {
            //Getting an updated password policy list. 
            //This operation can be done for the first time or force update in this method.
            lock (LockUtil.GetLockObject($"{tenantId}-{typeof(MsolPasswordPolicyCache)}"))
            {
                // Without force, an existing tenant entry is kept even when a fresh list is passed
                // in.
                if (force == false && tenantVsPasswordPolicyInfo.ContainsKey(tenantId)) return;

                // A supplied dictionary is stored as is, with no lower-casing, so its keys must
                // already be lower case to match lookups.
                if (domainVsPoliciesList != null)
                {
                    //Updating the cache with domainVsPoliciesList given in argument
                    tenantVsPasswordPolicyInfo[tenantId] = domainVsPoliciesList;
                }
                else
                {
                    Dictionary<string, MsolPasswordPolicy> domainVsLicenseInfo = new Dictionary<string, MsolPasswordPolicy>();

                    ICriterion criteriaToGetLicenseInfoOfParticularTenant = Restrictions.Eq("TenantId", tenantId);

                    // Fetch is capped at 1000 rows; policies past that limit are not cached.
                    foreach (var item in DBService.FetchDatabaseItems<MsolPasswordPolicy>(criteriaToGetLicenseInfoOfParticularTenant, null, 1000))
                    {
                        // Keys are lower-cased so lookups ignore case; with duplicate domains, the
                        // last row wins.
                        domainVsLicenseInfo[item.DomainName.ToLower()] = item;
                    }

                    tenantVsPasswordPolicyInfo[tenantId] = domainVsLicenseInfo;
                }

            }

        }

        public static MsolPasswordPolicy GetPasswordPolicy(int tenantId, string domainName)
        {
            Dictionary<string, MsolPasswordPolicy> domainVsPasswordPolicyInfo = GetAllPwdPolicies(tenantId);

            // A domain added after the last sync is simply missing and gives null, not an error.
            if (domainVsPasswordPolicyInfo.ContainsKey(domainName.ToLower()))
            {
                return domainVsPasswordPolicyInfo[domainName.ToLower()];
            }

            else { return null; }
        }

        public static Dictionary<string, MsolPasswordPolicy> GetAllPwdPolicies(int tenantId)
        {
            //If cache not found, then do refresh
            //IMPORTANT: the domain may not be in the tenant data that we have, if the domain was added after initial sync we perform!
            //This is not an exceptional condition.
            if (tenantVsPasswordPolicyInfo.ContainsKey(tenantId) == false)
            {
                // Takes the same lock again before UpdateCache takes it too; Monitor locks are
                // re-entrant, so this does not deadlock.
                lock (LockUtil.GetLockObject($"{tenantId}-{typeof(MsolPasswordPolicyCache)}"))
                {
                    UpdateCache(tenantId);
                }
            }

            return tenantVsPasswordPolicyInfo[tenantId];
        }
    }
}
