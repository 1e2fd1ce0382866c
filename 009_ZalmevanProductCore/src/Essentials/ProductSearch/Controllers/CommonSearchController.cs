/*
 * Exposes search endpoints under api/search and static helpers that run report-based queries
 * through ReportHelper and NHibernate criteria. The users and GetSites actions both lead to
 * GetResults, which builds a ReportDetails with the search text, the unsaved rules and, for sites,
 * a template filter, then fetches a page from the user or site report. columnsList returns
 * distinct values of one attribute for filter pickers. It picks one of several paths: an
 * alert-specific path through SplHandling, an account-transformer path that gathers and pages
 * values in memory, the custom and global attribute value providers, or a default ILIKE query.
 * GetPhoto and GetPhotoBulk read photo and profile columns of a caller-chosen entity type, and on
 * any exception they log it and return null.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomAttributeValues;
using Zalmevan.ProductCore.Essentials.Reporting;

using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using System.Reflection;
using System.Web;
using Zalmevan.ProductCore.Utils;


using Zalmevan.ProductCore.Essentials.CallContext;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.ProductSearch.Controllers
{
    [Route("api/search")]
    [ApiController]
    public class CommonSearchController : ControllerBase
    {
        /// <summary>
        /// Static, so one instance serves every request. columnsList asks it, when psEnumValue is
        /// set, whether the attribute is a custom enum attribute before trying the global provider
        /// and the default query.
        /// </summary>
        public static ICustomAttributeValue customAttributeValue = new CustomPsEnumValues();

        /// <summary>
        /// Tried by columnsList after the custom enum check. The out value it produces is passed
        /// back unchanged into its own getUniqueValuesInColumn.
        /// </summary>
        public static ICustomAttributeValue globalAttibuteValue =new GlobalAttributeValue();

        /// <summary>
        /// Always queries the user report, because GetResults is called without isSite and so takes
        /// its default of false.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("users")]
        
        [CancelableQuery]
        public object users(String searchStr, int pageIndex, List<ReportRule> reportRules, bool isSite)
        {
            return GetResults(searchStr, pageIndex, reportRules);
        }

        /// <summary>
        /// Site search. isSite true selects the site report id, and a non-empty templates list adds
        /// a templateId IN filter.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("sites")]
        public object GetSites(String searchStr, int pageIndex, List<String> templates)
        {   
            return GetResults(searchStr, pageIndex, templates: templates, isSite: true);
        }

        /// <summary>
        /// Non-super-admins get null rather than an error. pageSize starts at 20 and is passed by
        /// ref, so ReportHelper may change it. The total result count is always requested.
        /// </summary>
        public static object GetResults(String searchStr, int pageIndex,
                                        List<ReportRule> reportRules = null,
                                        List<String> templates = null,
                                        bool isSite = false)
        {
            if (!DelegationContext.GetCurrentContext().user.isSuperAdmin)
                return null;
            if (searchStr == null)
            {
                searchStr = "";
            }                
            // Decoding turns an encoded value such as 'a%20b' into 'a b' before it is searched and
            // tracked.
            searchStr = HttpUtility.UrlDecode(searchStr);

            // The report id depends on both the installation product of the current call context
            // and isSite, so users and sites are read from different reports.
            int reportId = AppSettings.getUserReportId(CallContext.MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId(), isSite);
            long pageSize = 20;
            bool needTotalResultCount = true;

            long loggedInUserId = AppAuthenticator.GetLoggedInUserId();

            ReportDetails reportDetails = new ReportDetails();
            reportDetails.searchStr = searchStr;
            reportDetails.unSavedFilterRules = reportRules;
            // The template filter is added only for site searches with at least one template. A
            // null or empty list leaves the search unfiltered by template.
            if(isSite && templates!=null && templates.Count!=0)
            {
                String persistentClass = ReportConfigCache.GetPersistentModel(reportId);
                Type persistentClassType = ReportConfigCache.GetPersistentModelTypeForFullName(persistentClass, true);
                // ReportRule.Create is generic over the report's persistent model, which is only
                // known at run time. The closed method is therefore built by reflection and
                // invoked as a static method with a null target.
                MethodInfo method = typeof(ReportRule).GetMethod("Create").MakeGenericMethod(persistentClassType);
                // Builds the rule templateId IN (templates) and places it in globalFilters, apart
                // from the caller-supplied unSavedFilterRules.
                dynamic appliedReportRule = method.Invoke(null, new object[]{"templateId", ComparisonOperator.IN, templates});
                reportDetails.globalFilters = new List<ReportRule>();
                reportDetails.globalFilters.Add(appliedReportRule);
            }
            var items = ReportHelper.GetReport(pageIndex, ref pageSize, reportId, null,
                                                loggedInUserId, reportDetails, ResultFormatSettings.Default, null, -1, needTotalResultCount);
            // Records only the length of the decoded search text, not the text itself.
            Tracker.UpdateUserEvent("Technicians", "Add-Search", searchStr.Length);
            return items;
        }

        /// <summary>
        /// Loads the T row matching tenantIdProp = tenantId and objectIdProp = userGuid and returns
        /// the value of the property named photoPropertyName. Returns null when T has no such
        /// property. If no row matches, indexing the empty list throws, and the catch logs the
        /// tenant and guid and returns null.
        /// </summary>
        public static object GetPhoto<T>(int tenantId, Guid userGuid, String tenantIdProp, String objectIdProp, String photoPropertyName) where T : class
        {
            try
            {
                if (!DelegationContext.GetCurrentContext().user.isSuperAdmin)
                    return null;
                Conjunction clause = new Conjunction();
                clause.Add(Restrictions.Eq(tenantIdProp, tenantId));
                clause.Add(Restrictions.Eq(objectIdProp, userGuid));
                // The using block disposes the session before returning, including when the query
                // throws.
                using (ISession session = DBService.GetSession(false))
                {
                    ICriteria criteria = session.CreateCriteria<T>();
                    criteria.Add(clause);
                    // Only the first match is read; any further rows with the same tenant and guid
                    // are ignored.
                    var queryResult = criteria.List<T>()[0];
                    var photoObj = typeof(T).GetProperty(photoPropertyName);
                    return photoObj?.GetValue(queryResult);
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, $"tenantId:{tenantId} userGuid:{userGuid}");
                return null;
            }
        }

        /// <summary>
        /// Request body for GetPhotoBulk: one tenant and the list of user guids to look up.
        /// </summary>
        public class PhotoBulkRequest
        {
            public int TenantId { get; set; }
            public List<Guid> UserGuid { set; get; }
        }

        /// <summary>
        /// Target of AliasToBean in GetPhotoBulk. Its property names must match the projection
        /// aliases exactly, or the transformer cannot fill them.
        /// </summary>
        public class UserInfoBulk
        {
            public Guid userId { get; set; }
            public bool hasPhoto { set; get; }
            public string photo48 { set; get; }
            public string photo96 { set; get; }
            public string displayName { get; set; }
            public string userPrincipleName { get; set; }
        }

        /// <summary>
        /// Fetches in one query the id, photo flag, both photo sizes, display name and mail of
        /// every T row in the tenant whose id is in dataSource.UserGuid. Guids with no row are
        /// simply absent from the list. Exceptions are logged with the tenant id and give null.
        /// </summary>
        public static object GetPhotoBulk<T>(PhotoBulkRequest dataSource, String tenantIdProp, String objectIdProp, String hasPhotoProp, String photo48Prop, String photo96Prop,String displayNameProp,String mailProp) where T : class
        {
            try
            {
                using (ISession session = DBService.GetSession(false))
                {
                    // Only the six named columns are projected, each aliased to a UserInfoBulk
                    // property; the mail column fills userPrincipleName.
                    var queryResult =
                            session.CreateCriteria<T>()
                            .Add(Restrictions.In(objectIdProp, dataSource.UserGuid))
                            .Add(Restrictions.Eq(tenantIdProp, dataSource.TenantId))
                            .SetProjection(Projections.ProjectionList()
                            .Add(Projections.Property(objectIdProp), "userId")
                            .Add(Projections.Property(hasPhotoProp), "hasPhoto")
                            .Add(Projections.Property(photo48Prop), "photo48")
                            .Add(Projections.Property(photo96Prop), "photo96")
                            .Add(Projections.Property(displayNameProp), "displayName")
                            .Add(Projections.Property(mailProp), "userPrincipleName")
                            )
                            .SetResultTransformer(Transformers.AliasToBean<UserInfoBulk>())
                            .List<UserInfoBulk>();
                    return queryResult.ToList();
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, $"tenantId:{dataSource.TenantId}");
                return null;
            }
        }
        /// <summary>
        /// Returns one page of distinct values of attribute uniqueResultForAttributeId, either
        /// inside a report (access checked first) or inside a directly named persistent class. The
        /// incoming pageIndex is treated as 1-based: every branch passes pageIndex - 1 onward, with
        /// a fixed page size of 100. Any exception is logged and yields null.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("uniqueValueInColumn")]
        
        [CancelableQuery]

        public object columnsList(int uniqueResultForAttributeId, int pageIndex, String searchStr, int reportId=0, string persistentClass = "", bool psEnumValue = false, string optionType = "row")
        {
            // The text "undefined" is treated the same as no class given.
            if (persistentClass == "undefined")
                persistentClass = "";
            try
            {
                if (reportId != 0)
                {
                    if (!ReportAccessVerifier.Verify(reportId))
                    {
                        Log.Error($"User don't have access to report:{reportId}");
                        return null;
                    }
                }
                // With reportId 0 and no class there is no source to read values from.
                if (reportId == 0 && persistentClass == "")
                {
                    Log.Error($"Either reportId or persistence class need to get data for the attribute {uniqueResultForAttributeId}");
                    return null;
                }
                if (searchStr == null)
                {
                    searchStr = "";
                }
                long pageSize = 100;
                var atts = AttributesCache.GetAttributeObj(uniqueResultForAttributeId);
                String attributeDisplayName = atts?.attributeDisplayName;
                // The tracked event records the report, class, attribute label and page, plus the
                // search length.
                Tracker.UpdateUserEvent("EasyFilter", $"{reportId} - {persistentClass} - {attributeDisplayName} : Page - {pageIndex}", searchStr.Length);
                
                var persistentModel = ReportConfigCache.GetPersistentModel(reportId);
                // These two attribute ids are handled separately. Their values are first fetched
                // without a filter; when search text is given, the matches are looked up by
                // SplHandling against the alert policy's key and value columns.
                if (persistentModel == "Zalmevan.ProductCore.Essentials.Alerting.Alerts" && uniqueResultForAttributeId == 801006
                    || persistentModel == "Zalmevan.ProductCore.Essentials.Alerting.AlertNotificationCount" && uniqueResultForAttributeId == 803000)
                {
                    var itemsForAlert = ReportHelper.GetUniqueValueInColumn(pageIndex - 1, pageSize, null, uniqueResultForAttributeId, reportId, persistentClass);
                    if (!searchStr.IsNullOrEmpty())
                    {
                        // The raw values of this unfiltered page become the IN list that
                        // SplHandling searches within. If the page is empty, the unfiltered result
                        // is returned as is.
                        object[] alertData = Enumerable.ToArray<object>(((dynamic)itemsForAlert).RawItems.Values);
                        if (alertData.Any())
                        {
                            var spplResult = SplHandling<Essentials.Alerting.AlertPolicy>("Zalmevan.ProductCore.Essentials.Alerting.AlertPolicy", 800900, 800901, searchStr, alertData, pageIndex - 1);
                            return spplResult;
                        }
                    }
                    return itemsForAlert;
                }

                // With a report, the attribute is resolved in that report's context; otherwise its
                // global definition is used.
                var attribute      = reportId != 0 ? AttributesCache.GetAttributeInfo(reportId, uniqueResultForAttributeId) 
                                                   : AttributesCache.GetAttributeObj(uniqueResultForAttributeId);
                // Account-transformer attributes take the in-memory path. The path is generic over
                // the entity type of the class, or of the report when reportId is set.
                if(attribute != null && !atts.clientTransformer.IsNullOrEmpty()
                    && attribute.clientTransformer.Equals("IdTransformer_Account", StringComparison.OrdinalIgnoreCase))
                {
                    return accountTranformerAttributeCaseForType( reportId == 0 ? ReportConfigCache.GetPersistentModelType(persistentClass,true):
                                                                                  ReportConfigCache.Get(reportId).classType,
                                                                                pageIndex - 1, (int)pageSize, uniqueResultForAttributeId, searchStr, reportId, persistentClass);
                }

                // for Psxy custom attributes enum value
                if (psEnumValue && customAttributeValue.isCustomValueAttribute(atts, out dynamic psxyColumnName))
                {
                    // getting attribute values from tenant-level settings table
                    return customAttributeValue.getUniqueValuesInColumn(pageIndex - 1, (int)pageSize, searchStr, atts, reportId, new List<string>() { persistentClass, psxyColumnName?.ToString() });
                }

                dynamic? globalData = null;
                if(globalAttibuteValue.isCustomValueAttribute(atts, out globalData, reportId, persistentClass))
                {
                    return globalAttibuteValue.getUniqueValuesInColumn(pageIndex - 1, (int)pageSize, searchStr, atts, reportId, globalData);
                }

                // Default path: the search text becomes one ILIKE rule on the same attribute.
                // optionType is forwarded only on this path.
                List<ReportRule> criterions = new List<ReportRule>();
                criterions.Add(ReportRule.CreateReportRule(uniqueResultForAttributeId, (int)ComparisonOperator.ILIKE, searchStr));
                var items = ReportHelper.GetUniqueValueInColumn(pageIndex - 1, pageSize, criterions, uniqueResultForAttributeId, reportId, persistentClass, optionType);
                return items;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, "");
            }
            return null;
        }

        /// <summary>
        /// Closes accountTranformerAttributeCase over a run-time Type so that callers holding only
        /// a Type can call it. The boxed arguments follow the generic method's parameter order.
        /// </summary>
        public static object accountTranformerAttributeCaseForType(Type type, int pageIndex, int pageSize, int uniqueResultForAttributeId, 
                                                String searchString, int reportId, string persistentClass)
        {
            MethodInfo method = accountTranformerAttributeCaseMethodInfo.MakeGenericMethod(type);
            object[] parameters = new object[] { pageIndex, pageSize, uniqueResultForAttributeId, searchString, reportId, persistentClass };
            return method.Invoke(null, parameters);
        }
        /// <summary>
        /// Resolved once by name when the class initialises; the string must match the public
        /// static method below.
        /// </summary>
        public static MethodInfo accountTranformerAttributeCaseMethodInfo = typeof(CommonSearchController).GetMethod("accountTranformerAttributeCase",
                                                                                        BindingFlags.Static | BindingFlags.Public);
        /// <summary>
        /// Reads every distinct value of the attribute in batches of 10000, keeps those whose text
        /// contains the search string ignoring case, and pages the result itself. Values are keyed
        /// by text in a case-insensitive SortedDictionary, so the output is sorted and values
        /// differing only in case collapse into the first one seen. Any exception gives an empty
        /// PagedList.
        /// </summary>
        public static PagedList<T> accountTranformerAttributeCase<T>(int pageIndex, int pageSize, int uniqueResultForAttributeId, String searchString, int reportId, string persistentClass)
        {
            try
            {
                long batchSize = 10000;

                PagedList<T>? tempResult = null; 

                SortedDictionary<string, dynamic> result = new SortedDictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);

                int pageNumber = 0;
                // The loop ends after a batch shorter than batchSize, or when the as cast gives
                // null. Example: 23000 values arrive as 10000, 10000 and 3000, so three calls are
                // made.
                do
                {
                    tempResult = (ReportHelper.GetUniqueValueInColumn(pageNumber, batchSize, new List<ReportRule>(), uniqueResultForAttributeId, reportId, persistentClass) 
                                                    as PagedList<T>);
                    if (tempResult?.Items != null)
                    {
                        // Lower-casing both the search string and each value makes Contains
                        // case-insensitive. A null or empty search keeps every value.
                        if(!searchString.IsNullOrEmpty())
                            searchString = searchString.ToLowerInvariant();
                        for (int i = 0; i < tempResult.Items.Count; i++)
                        {
                            var res = tempResult.Items[i]?.ToString();
                            if (res == null)
                                continue;
                            var temp = res.ToLowerInvariant();
                            if (searchString.IsNullOrEmpty() || temp.Contains(searchString))
                                result.TryAdd((string)res, (object)tempResult.RawItems[i]);
                        }
                    }
               
                    pageNumber += 1;
                } while (tempResult != null && tempResult.Items.Count()==batchSize);

                // pageIndex is 0-based here. Example: pageIndex 2 with pageSize 100 skips 200
                // keys; with 250 keys the page holds 50 items whose raw values are re-keyed 0 to
                // 49. If skipValues is at or beyond the count, an empty page is returned.
                int skipValues = pageIndex * pageSize;
                var items = new List<dynamic>();
                var rawItems = new Dictionary<int, dynamic>();
                if (result.Count > skipValues)
                {
                    var pageData = result.Skip(skipValues).Take(pageSize).ToList();
                    for (int i = 0; i < pageData.Count; i++)
                    {
                        items.Add(pageData[i].Key);
                        rawItems[i] = pageData[i].Value;
                    }
                }
                return new PagedList<T>(items, rawItems, pageIndex, pageSize);
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return new PagedList<T>();
            }
        }

        /// <summary>
        /// Queries the entity named by persistentClass for rows whose value column matches
        /// searchStr by ILIKE and whose key column is in itemsToSearch. Rows are sorted ascending
        /// by value and paged with a 0-based pageIndex. Partition and delegation rules are applied
        /// to the criteria before it runs.
        /// </summary>
        public static object SplHandling<T>(string persistentClass, int keyColumn, int valueColumn, String searchStr, object[] itemsToSearch, int pageIndex, int pageSize = 100)
        {
            using (ISession session = DBService.GetSession(false))
            {
                Type classType = ReportConfigCache.GetPersistentModelType(persistentClass,true);
                ICriteria criteria = session.CreateCriteria(classType);
                var keyAttribute = AttributesCache.GetAttributeInfo(persistentClass, keyColumn);
                var valueAttribute = AttributesCache.GetAttributeInfo(persistentClass, valueColumn);
                Conjunction restrictions = new Conjunction();
                restrictions.Add(ReportHelper.GetRestriction(valueAttribute.attributeName, ComparisonOperator.ILIKE, searchStr));
                restrictions.Add(Restrictions.In(keyAttribute.attributeName, itemsToSearch));
                criteria.Add(restrictions);
                criteria.AddOrder(new Order(valueAttribute.attributeName, true));
                PartitionRecordManager.UpdatePartitionIdInCriteria<Essentials.Alerting.AlertPolicy>(criteria);
                DelegationRuleManager.UpdateDelegationRules(criteria, true);
                // Example: pageIndex 1 with pageSize 100 reads rows 100 to 199 of the ordered
                // result.
                var items = criteria.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List<object>();
                var pagedList = new PagedList<Essentials.Alerting.AlertPolicy>(items, pageIndex, pageSize, keyAttribute, valueAttribute);
                return pagedList;
            }
        }
    }
}
