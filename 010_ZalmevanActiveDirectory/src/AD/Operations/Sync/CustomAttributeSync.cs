/*
 * Counts the objects in a tenant's domain that match a filter built from computed properties,
 * loading one named attribute for each match. CollectData takes the tenant's domain settings from
 * the table cache and opens the domain root. It then builds a subtree searcher, which searchResult
 * fills with the attribute and runs. The result is the match count, or -1 if any step throws.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using System;
using System.DirectoryServices;

namespace Zalmevan.ActiveDirectory.AD.Operations.Sync
{
    public class CustomAttributeSync
    {
        public static int CollectData(string lDAPDisplayName, string DisplayName, int tenantID,string computedProperties)
        {
            try
            {
                ADDomains dco = TableCache.Get<ADDomains>(tenantID.ToString()).DeepCopy<ADDomains>();
                using (DirectoryEntry root = ADCommonFunctions.rootEntry(dco))
                {
					string domainGuid = root.Guid.ToString();
                    Log.Info("ActiveDirectory Custom Attribute Sync started_AD");

					using (DirectorySearcher search = new DirectorySearcher(root))
					{
						byte[] cookie = null;
						search.Filter = ADCommonFunctions.SearchFilter(computedProperties);

						search.SearchScope = SearchScope.Subtree;

                        // Accounts not flagged NormalUser get a DirectorySynchronization control
                        // built from a null cookie with no options, which asks the server for a
                        // full DirSync result rather than changes since an earlier cookie.
                        if (!dco.NormalUser)
                        {
                            DirectorySynchronization syncObj = new DirectorySynchronization();
                            syncObj = new DirectorySynchronization(cookie);
                            syncObj.Option = DirectorySynchronizationOptions.None;
                            search.DirectorySynchronization = syncObj;
                        }

                        SearchResultCollection results = searchResult(search, lDAPDisplayName, dco.TenantId, dco.NormalUser);
						return results.Count;
					}
				}
            }
            catch (Exception)
            {
               
                // Every exception, including a missing cache entry or a failed bind, becomes -1,
                // so callers must tell -1 apart from a real count of 0.
                return -1;
            }
        }
        public static SearchResultCollection searchResult(DirectorySearcher searcher, string attributeDetails = null, int id = 0, bool normaluser = false)
        {

            // The attribute is added before FindAll so that it is loaded on each returned result.
            searcher.PropertiesToLoad.Add(attributeDetails);

            SearchResultCollection results = searcher.FindAll();
            Log.Info($"result count for check : {results.Count}");

            return results;
        }
    }
}
