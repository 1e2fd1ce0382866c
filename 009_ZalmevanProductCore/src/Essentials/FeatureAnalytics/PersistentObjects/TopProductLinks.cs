/*
 * Records how often each user opens product links and reads those counts back as paged link lists.
 * Save keeps one row per product, feature, login, link key and UTC date: it adds a hit to today's
 * row or inserts a new row. GetRecentSearchLinks orders rows by their last search-hit time.
 * GetFrequentLinks sums hits per link key across all dates. Both read getters resolve each key
 * through ProductSearch.productLinks, drop links the current user may not reach, and swallow
 * errors into the log, returning whatever was collected.
 */
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Transform;

using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    /// <summary>
    /// One instance is one user's hit count for one link key on one UTC date; the ISyncTable
    /// members let a row from another table be matched by key and folded into this one.
    /// </summary>
    public class TopProductLinks : ISyncTable
    {
        #region Properties...
        public virtual Guid id { get; set; }
        public virtual DateTime date { get; set; }
        public virtual long loginId { get; set; }
        public virtual string productName { get; set; } = string.Empty;
        public virtual string featureName { get; set; } = string.Empty;
        public virtual string linkName { get; set; } = string.Empty;
        public virtual string linkUrl { get; set; } = string.Empty;
        /// <summary>
        /// Key into ProductSearch.productLinks; rows whose key is not in that cache are left out of
        /// every getter's result.
        /// </summary>
        public virtual string uniqueString { get; set; } = string.Empty;
        /// <summary>
        /// Hits for this row's date only; GetFrequentLinks adds these up across dates per key.
        /// </summary>
        public virtual long hitTotalCount { get; set; }
        public virtual string? details { get; set; } = string.Empty;
        public virtual DateTime recentHitTime { get; set; }
        /// <summary>
        /// Stays null until a Save passes a value, and only non-null rows appear in
        /// GetRecentSearchLinks.
        /// </summary>
        public virtual DateTime? recentSearchHitTime { get; set; }
        public virtual bool isGlobalData { get; set; }
        #endregion

        #region Constructor...
        /// <summary>
        /// The fresh Guid is part of the five-field composite key, so two new rows never share a
        /// key.
        /// </summary>
        public TopProductLinks()
        {
            id = Guid.NewGuid();
        }

        /// <summary>
        /// hitTotalCount and date keep their defaults here; Save sets both before inserting.
        /// </summary>
        public TopProductLinks(long loginId, string productName, string featureName, string uniqueString, string linkName, string linkUrl, string? details, DateTime? recentSearchRecentHitTime = null)
        {
            id = Guid.NewGuid();
            this.loginId = loginId;
            this.productName = productName;
            this.featureName = featureName;
            this.linkName = linkName;
            this.linkUrl = linkUrl;
            this.uniqueString = uniqueString;
            this.details = details;
            // The global-data flag is looked up from the table name, feature and product rather
            // than passed in.
            this.isGlobalData = LinkDetailsTransformer.GetIsGlobalDataFlag(nameof(TopProductLinks), featureName, productName);
            this.recentHitTime = DateTime.UtcNow;
            this.recentSearchHitTime = recentSearchRecentHitTime;
        }

        /// <summary>
        /// The details are applied through the transformer before the count goes up by one.
        /// </summary>
        public virtual void IncrementHitCount(string details)
        {
            LinkDetailsTransformer.Update(this, details);
            hitTotalCount += 1;
        }

        /// <summary>
        /// Scans the list in order and returns the first row with the same uniqueString, or null
        /// when none matches; tableResults must actually be a List&lt;TopProductLinks&gt; or the
        /// cast throws.
        /// </summary>
        public virtual ISyncTable IsExistsInTable<T>(ISyncTable incomingRow, object tableResults)
        {
            TopProductLinks incomingTopProductLinks = (TopProductLinks)incomingRow;
            var data = (List<TopProductLinks>)tableResults;
            foreach (TopProductLinks rowtoCheck in data)
            {
                if (rowtoCheck.uniqueString == incomingTopProductLinks.uniqueString)
                {
                    return rowtoCheck;
                }
            }

            return null;
        }

        /// <summary>
        /// The incoming row's details are merged into this row and its hits are added, e.g. 4 here
        /// plus 3 incoming gives 7.
        /// </summary>
        public virtual void Merge(ISyncTable source)
        {
            TopProductLinks row = (TopProductLinks)source;
            LinkDetailsTransformer.Merge(row, this);
            hitTotalCount += row.hitTotalCount;
        }

        #endregion

        readonly public static object syncLock = new object();
        /// <summary>
        /// Writes one hit: today's row for these keys gets its count raised, otherwise a new row
        /// with a count of 1 is inserted; all failures are logged and not rethrown.
        /// </summary>
        public static void Save(string productName, string featureName, long loginId, string uniqueString, string linkName, string linkUrl = "", string details = "", DateTime? recentSearchHitTime = null)
        {
            try
            {
                using ISession session = DBService.GetSession(false);
                // Matching on the UTC date splits counts by day, so the first hit after midnight
                // UTC starts a new row.
                var result = session.CreateCriteria<TopProductLinks>()
                        .Add(Restrictions.Eq("productName", productName))
                        .Add(Restrictions.Eq("featureName", featureName))
                        .Add(Restrictions.Eq("loginId", loginId))
                        .Add(Restrictions.Eq("uniqueString", uniqueString))
                        .Add(Restrictions.Eq("date", DateTime.UtcNow.Date))
                        .List<TopProductLinks>();


                // Only the first match is updated if several rows share these values.
                if (result != null && result.Count > 0)
                {
                    var curRow = result.First();
                    curRow.uniqueString = uniqueString;
                    curRow.IncrementHitCount(details);
                    curRow.recentHitTime = DateTime.UtcNow;
                    // A null argument keeps the stored recent-search time instead of clearing it.
                    if (recentSearchHitTime != null)
                    {
                        curRow.recentSearchHitTime = recentSearchHitTime;
                    }
                    DBService.Update(curRow, true);
                }
                else
                {
                    // The new row starts at 0 hits and the increment below makes it 1; setting
                    // date to today's UTC date lets the next Save on the same day find it.
                    var newRow = new TopProductLinks(loginId, productName, featureName, uniqueString, linkName, linkUrl, details, recentSearchHitTime);
                    newRow.hitTotalCount++;
                    newRow.recentHitTime = DateTime.UtcNow;
                    newRow.date = DateTime.UtcNow.Date;
                    DBService.Insert(newRow, false);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns up to 20 links the user last reached through search, newest first.
        /// </summary>
        public static List<PSLinkClient> GetRecentSearchLinks(string productName, string featureName, long loginId, int pageIndex)
        {
            string fieldName = nameof(recentSearchHitTime);

            var listTopProductLinks = new List<PSLinkClient>();
            try
            {
                #region Access Check
                DelegationContext delegationContext = DelegationContext.GetCurrentContext();
                // When impersonation is active, the impersonated technician's account is used for
                // both the row filter and the access checks.
                Account user = delegationContext.impersonation.isSet ? AccountManager.GetTechnicianById(delegationContext.impersonation.accountId) : delegationContext.user;

                var detegationItem = new Dictionary<int, HashSet<object>>();
                // Super admins skip the delegation cache and are never checked, so their map stays
                // empty.
                if (!user.isSuperAdmin)
                {
                    detegationItem = DelegatedItemCache.PrepareAccessEntryCache(0);
                }
                int serviceID = MicroserviceContext.GetCurrentContext().GetCurrentProductId(0);
                #endregion

                using ISession session = DBService.GetSession(false);
                // Rows are filtered by the resolved user's id.
                ICriteria crit = session.CreateCriteria(nameof(TopProductLinks))
                            .Add(Restrictions.Eq("productName", productName))
                            .Add(Restrictions.Eq("featureName", featureName))
                            .Add(Restrictions.Eq("loginId", user.id))
                            .Add(Restrictions.IsNotNull(fieldName))
                            .AddOrder(Order.Desc(fieldName));
                // Pages are 20 rows wide: pageIndex 2 reads rows 40 to 59.
                var result = crit.SetFirstResult(pageIndex * 20).SetMaxResults(20).List<TopProductLinks>();


                if (result != null && result.Count > 0)
                {
                    foreach (var row in result)
                    {
                        // A row whose key is missing from productLinks is skipped so the rest
                        // of the page still loads.
                        if (!ProductSearch.ProductSearch.productLinks.ContainsKey(row.uniqueString))
                        {
                            continue;
                        }
                        var tempRow = new PSLinkClient(row.uniqueString, ProductSearch.ProductSearch.productLinks[row.uniqueString]);

                        // A link is kept only for super admins or when the delegation check allows
                        // it.
                        if (user.isSuperAdmin || CheckLinkAccessByDelegation(user.id, tempRow, detegationItem, serviceID))
                        {
                            listTopProductLinks.Add(tempRow);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Product names are rewritten on the collected list, which is empty if the query
            // failed.
            return ProductSearch.ProductSearch.ReplaceProductNameInProductLink(listTopProductLinks);
        }

        /// <summary>
        /// Metod to get product links and report boards which is been searched frequently.
        /// </summary>
        /// <param name="loginId"></param>
        /// <returns></returns>
        public static List<PSLinkClient> GetFrequentLinks(string productName, string featureName, long loginId, int pageIndex)
        {
            // Links are ranked by total hits summed over every stored date for this user.
            string uniqueStringField = nameof(uniqueString);
            string hitTotalCountField = nameof(hitTotalCount);
            var listTopProductLinks = new List<PSLinkClient>();

            try
            {
                #region Access Check

                DelegationContext delegationContext = DelegationContext.GetCurrentContext();
                Account user = delegationContext.impersonation.isSet ? AccountManager.GetTechnicianById(delegationContext.impersonation.accountId) : delegationContext.user;

                var detegationItem = new Dictionary<int, HashSet<object>>();
                if (!user.isSuperAdmin)
                {
                    detegationItem = DelegatedItemCache.PrepareAccessEntryCache(0);
                }
                int serviceID = MicroserviceContext.GetCurrentContext().GetCurrentProductId(0);
                #endregion

                using ISession session = DBService.GetSession(false);

                // Summing per uniqueString merges the daily rows: two days with 3 and 5 hits rank
                // the link at 8.
                AggregateProjection count = Projections.Sum(hitTotalCountField);
                var projectionList = Projections.ProjectionList()
                    .Add(Projections.GroupProperty(uniqueStringField))
                    .Add(count);

                // Sorting is on the summed value, highest first, before the 20-row page is cut.
                var crit = session.CreateCriteria(nameof(TopProductLinks))
                    .Add(Restrictions.Eq("productName", productName))
                    .Add(Restrictions.Eq("featureName", featureName))
                    .Add(Restrictions.Eq("loginId", user.id))
                    .SetProjection(projectionList)
                    .AddOrder(Order.Desc(count));

                var filterResult = crit.SetFirstResult(pageIndex * 20).SetMaxResults(20).List<object>();
                if (filterResult != null && filterResult.Count > 0)
                {
                    foreach (object eachValue in filterResult)
                    {
                        // Each projected row holds the key at index 0 and the summed hits at index
                        // 1.
                        object[] row = (object[])eachValue;
                        // Rows stored with a null key group together and are logged and skipped.
                        if (row[0] == null)
                        {
                            Log.Error($"Some product links does not contain proper uniquestring value : {row.ToJsonString()} May be you missed to provide entry for newly added dashboards in LinksOtherThanReports.json");
                            Log.Error(Environment.StackTrace ?? "");
                            continue;
                        }

                        // A missing key here is logged and skipped instead of aborting the page.
                        if (ProductSearch.ProductSearch.productLinks.ContainsKey(row[0].ToString()))
                        {
                            var tempRow = new PSLinkClient(row[0].ToString(), ProductSearch.ProductSearch.productLinks[row[0].ToString()]);
                            if (user.isSuperAdmin || CheckLinkAccessByDelegation(user.id, tempRow, detegationItem, serviceID))
                            {
                                listTopProductLinks.Add(tempRow);
                            }
                        }
                        else
                        {
                            Log.Error($"Hey Smart Coder, This key {row[0]} does not contain valid productLinks. You need to fix this");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return ProductSearch.ProductSearch.ReplaceProductNameInProductLink(listTopProductLinks);
        }

        /// <summary>
        /// Decides whether the user may open a link: links with a module type need the item in the
        /// delegation set, and other links go through the sidebar admin check; any exception yields
        /// false.
        /// </summary>
        public static bool CheckLinkAccessByDelegation(long userId, PSLinkClient obj, Dictionary<int, HashSet<object>> detegationItem, int serviceID)
        {
            bool status = false;
            try
            {
                if (obj.productLink.urlModuleType != (int)Zalmevan.Configurations.Enums.FeatureType.None)
                {
                    // The module type is mapped to its delegation id; with no entry for that id in
                    // the user's cache the answer is false.
                    int delegationId = DelegatedItemCache.GetDelegationId(obj.productLink.urlModuleType);

                    if (detegationItem.ContainsKey(delegationId))
                    {
                        return detegationItem[delegationId].Contains(obj.productLink.itemId);
                    }

                    return false;
                }

                // A link not found by key is denied.
                var plink = ProductSearch.ProductSearch.GetProductLink(obj.uniqueString);
                if (plink != null)
                {
                    return SidebarLinks.CheckForAdminAccess(plink.data, serviceID);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return status;
        }

        /// <summary>
        /// Equality uses exactly the five composite-key fields mapped below; a non-null object of
        /// another type makes the cast throw.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            TopProductLinks p = (TopProductLinks)obj;
            return id == p.id && this.date == p.date && this.loginId == p.loginId && this.productName == p.productName && this.featureName == p.featureName;
        }

        public override int GetHashCode()
        {
            // The hash joins the same five key fields with "|" so equal rows hash alike.
            return string.Join("|", new List<object> { id, date, loginId, productName, featureName }).GetHashCode();
        }
    }

    public class TopProductLinksMap : ClassMapping<TopProductLinks>
    {
        /// <summary>
        /// The table name is the search table prefix plus the class name in underscore case.
        /// </summary>
        public static string tableName = ProductSearch.ProductSearch.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(TopProductLinks));
        public TopProductLinksMap()
        {
            this.Table(tableName);
            // These five properties together form the primary key, matching Equals and
            // GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.id);
                map.Property(x => x.date);
                map.Property(x => x.loginId);
                map.Property(x => x.productName);
                map.Property(x => x.featureName);
            });
            // Long strings are mapped with length 4001.
            this.Property(x => x.uniqueString, mapping => { mapping.Length(4001); });
            this.Property(x => x.linkName, mapping => { mapping.Length(4001); });
            this.Property(x => x.hitTotalCount);
            this.Property(x => x.linkUrl, mapping => { mapping.Length(4001); });
            this.Property(x => x.details, mapping => { mapping.Length(4001); });
            this.Property(x => x.isGlobalData);
            this.Property(x => x.recentHitTime);
            this.Property(x => x.recentSearchHitTime);
        }
    }
}
