/*
 * Builds user activity and licensing statistics by sending grouped report queries to the internal
 * report API and turning the answers into plain row arrays. Most query methods follow one path.
 * They turn the UserActivityFilter into report rules and set grouping, sorting and an aggregate on
 * a ReportDetails. They then call InternalReportController.internalReportsApi against the base
 * report of either the audit-record model or the UserMFADetailedView model, and hand the response
 * to getResutlFromApiResponse. That helper reads each row's cells in the order of the chosen
 * attribute ids and, through the name-to-number helpers, turns result status, workload and licence
 * text into integers. Query methods log failures and return null or an empty list instead of
 * throwing.
 */
using System;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using System.Collections;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using System.Linq;
using System.ComponentModel;
using Zalmevan.Common.Utils;
using Zalmevan.Common.CoreHttpContext;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.CustomAttributeValues;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Activity.Statistics {
    public class UserStats {
        /// <summary>
        /// Full name of the audit record model as the report and attribute caches know it. It must
        /// stay declared above the next line, because static field initializers run in textual
        /// order and that line reads it.
        /// </summary>
        public static string AuditRecordWithUserDetailFullName = "DynamicallyCreatedClasses.AuditRecordWithUserDetail";
        /// <summary>
        /// Looked up once, when the class is first used. The audit statistics methods send their
        /// grouped report requests to this id.
        /// </summary>
        public static int auditRecordWithUserDetailBaseReportId = GlobalAttributeValue.getGlobalReportIdForPersistantModel(AuditRecordWithUserDetailFullName);
        /// <summary>
        /// Base report for the user detail view. GetUserPhoto, GetUserInfo and GetLicensedUserStat
        /// query it.
        /// </summary>
        public static int userMfaDetailBaseReportId = GlobalAttributeValue.getGlobalReportIdForPersistantModel(typeof(UserMFADetailedView).FullName);

        /// <summary>
        /// Maps the aggregationType accepted by GetAggregatedActivityStat to a fixed report id. The
        /// default string comparer is case-sensitive, so "JobTitle" does not match "jobTitle". A
        /// key not listed here throws KeyNotFoundException, which that method catches and turns
        /// into null.
        /// </summary>
        private static Dictionary<string, int> ReportIds = new Dictionary<string, int>() {
            { "admin", 29903 },
            { "department", 29905 },
            { "city", 29906 },
            { "state", 29907 },
            { "country", 29908 },
            { "jobTitle", 29909 },
            { "companyName", 29910 }
        };
        /* Converting  Report API response to Result list
         */

        public static IList<object> getResutlFromApiResponse(ApiResponse result, List<int> selectedAttributeIds, Dictionary<int, Func<string, int>> transformerFunctions) {
            // Turns a report response into a list of object[] rows, one per compact item, with
            // cell i taken from the item under selectedAttributeIds[i]. The order of the ids is
            // therefore the column order every caller relies on. A non-success status gives an
            // empty list, and so does any exception, which is logged first.
            try {
                if (result.statusCode == (int)ApiResponse.SUCCESS_CODE) {
                    List<object> resultList = new List<object>();
                    if (result.statusCode == ApiResponse.SUCCESS_CODE) {
                        // pagedList is dynamic, so CompactItems and each item's indexer are bound
                        // at run time; an item is indexed by attribute id, not by position.
                        dynamic pagedList = ((ReportsResult)result.data).pagedList;
                        foreach (var item in pagedList.CompactItems) {
                            object[] currentArr = new object[selectedAttributeIds.Count];
                            for (int i = 0; i < selectedAttributeIds.Count; i++) {
                                dynamic value = item[selectedAttributeIds[i]];
                                // When a transformer is registered for the attribute, the cell's
                                // text is converted to an int. Example: with ids [ResultStatusId,
                                // Version] and a transformer on ResultStatusId, an item holding
                                // "Succeeded" and 42 becomes [1, 42]. A null cell makes
                                // value.ToString() throw on the dynamic null, and the whole call
                                // then returns an empty list.
                                if (transformerFunctions != null && transformerFunctions.ContainsKey(selectedAttributeIds[i]))
                                    currentArr[i] = transformerFunctions[selectedAttributeIds[i]](value.ToString());
                                else
                                    currentArr[i] = value;
                            }
                            // Each row is an object[] stored as object; GetLicensedUserStat casts
                            // rows back to object[] to edit them.
                            resultList.Add(currentArr);
                        }
                    }
                    return resultList;
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
            // Reached both for a non-success status and after a caught exception, so both cases
            // hand the caller the same empty list.
            return new List<object>();
        }

        /*
         * Mapping to Workoad Id 
         */

        public static int getWorkloadIdFromName(string name) {
            // Converts a space-separated workload name to camel case with StringUtil and parses it
            // as an AuditLogWorkloadType, returning the member's integer value. Enum.Parse here is
            // case-sensitive and throws ArgumentException for a name that is not a member. Inside
            // getResutlFromApiResponse, that empties the whole result.
            return (int)Enum.Parse(typeof(AuditLogWorkloadType), StringUtil.SpaceSeparatedToCamelCase(name));
        }

        /*
         * Mapping to ResultStatus 
         */

        public static int getResultIdFromName(string resultStatus) {
            // Lower-casing makes the match case-insensitive: "Succeeded" gives 1, "FAILED" gives
            // 0, and any other text gives 2. A null argument throws on ToLower.
            resultStatus = resultStatus.ToLower();
            return resultStatus switch {
                "succeeded" => 1,
                "failed" => 0,
                _ => 2,
            };
        }
        /*
         *Mapping to result 
         */
        public static int getResultFromBoolean(string boolean) {
            // true.ToString() is "True" and string.Equals is ordinal, so only the exact text
            // "True" gives 1; "true", "False" and an empty string all give 0.
            return boolean.Equals((true).ToString()) ? 1 : 0;
        }

        /// <summary>
        /// Fetches one page of ten rows from the fixed report that ReportIds gives for
        /// aggregationType. It applies the filter's rules, its unsaved filter and its mandatory
        /// query rule. pageNumber is zero-based here and reaches the API as pageNumber + 1, so page
        /// 0 requests page 1. filter may be null; the ?. accesses then pass null rather than
        /// throwing here. Any failure, including an unknown aggregationType, is logged and returns
        /// null.
        /// </summary>
        public static object GetAggregatedActivityStat(string aggregationType, int pageNumber, UserActivityFilter filter)
        {
            try
            {
                int pageSize = 10;
                long tenantId = AppAuthenticator.GetLoggedInUserId();
                ReportDetails reportDetails = new ReportDetails()
                {
                    easyFilterForServer = filter?.GetReportRules(ReportConfigCache.GetPersistentModelType(AuditRecordWithUserDetailFullName, true))
                };
                reportDetails.UpdateNotSavedFilter(filter?.unSavedFilterId, filter?.usId);
                reportDetails.mandatoryQueryRules = filter?.queryRule;
                // The total count is asked for, and sent back, only for the first page; the same
                // pageNumber == 0 flags are passed again in the API call below.
                ResultCountSettings resultCountSettings = new ResultCountSettings() { getCount = pageNumber == 0, sendCountInResponse = pageNumber == 0 };                
                // Sorting comes from the cached config of the chosen report rather than being set
                // here, so the row order follows that report's configured sort.
                reportDetails.sortOptions = ReportConfigCache.Get(ReportIds[aggregationType]).sortBy;                
                // Only the data part of the response is returned, so the status code is dropped
                // and callers get whatever object the API placed in data.
                return InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), ReportIds[aggregationType], pageNumber + 1, pageSize, reportDetails, "", "", "", "", pageNumber == 0, pageNumber == 0, "", true).data;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /* Getting success and failure count
         */

        public static IList<object> GetOverallSuccessAndFailureCount(UserActivityFilter filter) {
            // Counts filtered audit records per result status. Each row holds the status id (1
            // succeeded, 0 failed, 2 otherwise) and then the Version cell named by the
            // "count,Version" aggregate on Id, with rows sorted by status. filter must not be
            // null: addFilterConditions is called on it directly, and the resulting exception is
            // logged and yields null.
            try {
                Log.Info("Overall Sucess and failure count");
                List<int> attributeIds = new List<int>();
                List<ReportRule> reportRules = new List<ReportRule>();
                try {
                    filter.addFilterConditions(reportRules);                    
                    Dictionary<int, Func<string, int>> transformerFunctions = new Dictionary<int, Func<string, int>>();
                    ReportDetails reportDetails = new ReportDetails();
                    // Grouping by ResultStatusId together with the aggregate on Id collapses the
                    // records into one row per status.
                    reportDetails.groupBy = new List<string>(new[] { "ResultStatusId" });
                    reportDetails.sortOptions = new Dictionary<string, int>() { { "ResultStatusId", 1 } };
                    reportDetails.aggreagateColumns =
                            new Dictionary<string, string>() {
                    { "Id", "count,Version" }
                            };
                    // Attribute ids are added in the order the cells should appear: status first,
                    // then Version, the column the aggregate spec names.
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "ResultStatusId", false).attributeId);
                    // Status arrives as text such as "Succeeded" and is mapped by
                    // getResultIdFromName, so the row holds 1, 0 or 2 instead.
                    transformerFunctions[AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "ResultStatusId", false).attributeId] = getResultIdFromName;
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "Version", false).attributeId);
                    int baseReportId = auditRecordWithUserDetailBaseReportId;                    
                    reportDetails.easyFilterForServer = reportRules;
                    // A page size of Int32.MaxValue asks for every grouped row in one call rather
                    // than a single page of them.
                    ApiResponse apiResponse = InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), baseReportId, 0, Int32.MaxValue, reportDetails, "", "","",null,false, false);
                    return getResutlFromApiResponse(apiResponse, attributeIds, transformerFunctions);
                } catch (Exception e) {
                    // Logs with this fixed message and falls through to return null.
                    Log.Exception(e, "Error occured in GetActivitySummaryByCategory ");
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// Groups the filtered audit records by UserGuid and returns one row per user: the
        /// UserGuid, then the Version cell of the "count,Version" aggregate, sorted by UserGuid. No
        /// transformers are registered, so cells come back as the API gives them. A null filter
        /// throws inside the inner try, and the method returns null.
        /// </summary>
        public static IList<object> GetFailureCountOfUser(UserActivityFilter filter) {
            try {
                Log.Info("Failure count of user");
                try {
                    List<int> attributeIds = new List<int>();
                    Dictionary<int, Func<string, int>> transformerFunctions = new Dictionary<int, Func<string, int>>();
                    ReportDetails reportDetails = new ReportDetails();
                    List<ReportRule> filterRules = new List<ReportRule>();
                    filter.addFilterConditions(filterRules);
                    reportDetails.groupBy = new List<string>(new[] { "UserGuid" });
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "UserGuid", false).attributeId);
                    reportDetails.aggreagateColumns = new Dictionary<string, string>() { { "Id", "count,Version" } };
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "Version", false).attributeId);
                    reportDetails.sortOptions = new Dictionary<string, int>() { { "UserGuid", 1 } };
                    int baseReportId = auditRecordWithUserDetailBaseReportId;

                    reportDetails.easyFilterForServer = filterRules;
                    ApiResponse apiResponse = InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), baseReportId, 0, Int32.MaxValue, reportDetails, "", "","",null,false, false);
                    return getResutlFromApiResponse(apiResponse, attributeIds, transformerFunctions);
                } catch (Exception e) {
                    Log.Exception(e, "Error occured in GetActivitySummaryByCategory ");
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
            return null;
        }
        /*
         * Function to get user photo
         */

        public static IList<object> GetUserPhoto(UserActivityFilter filter)
        {
            try
            {
                // A database session is held open for the query and disposed when the block ends,
                // including when the query throws.
                using (DBService.GetSession(false))
                {                    
                    List<int> attributeIds = new List<int>();
                    List<ReportRule> filterRules = new List<ReportRule>();
                    try
                    {
                        // Rows are limited to the filter's tenant and, in the next rule, to
                        // objectIds in filter.userIds, sent as a JSON array for
                        // contains_one_of_multiple. A null filter throws here, and the method
                        // returns null.
                        filterRules.Add(new ReportRule()
                        {
                            id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "tenantId", false).attributeId,
                            condition = (int)ComparisonOperator.equal,
                            value = filter.tenantId.ToString()
                        });

                        filterRules.Add(new ReportRule()
                        {
                            id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "objectId", false).attributeId,
                            condition = (int)ComparisonOperator.contains_one_of_multiple,
                            value = filter.userIds.ToJsonString(false)
                        });
                        ReportDetails reportDetails = new ReportDetails();
                        // Grouping on objectId, hasPhoto and photo48 together gives one row per
                        // distinct combination. The attribute ids follow the same order, so each
                        // row reads [objectId, hasPhoto, photo48].
                        reportDetails.groupBy = new List<string>(new[] { "objectId", "hasPhoto", "photo48" });
                        attributeIds.Add(AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "objectId", false).attributeId);
                        attributeIds.Add(AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "hasPhoto", false).attributeId);
                        attributeIds.Add(AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "photo48", false).attributeId);
                        int baseReportId = userMfaDetailBaseReportId;                        
                        reportDetails.easyFilterForServer = filterRules;
                        reportDetails.sortOptions = new Dictionary<string, int>() { { "objectId", 1 } };
                        ApiResponse apiResponse = InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), baseReportId, 0, Int32.MaxValue, reportDetails, "", "","",null,false, false);
                        // No transformer map is passed, so flag and photo values are returned as
                        // the API gives them.
                        return getResutlFromApiResponse(apiResponse, attributeIds, null);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, "Error occured in GetActivitySummaryByCategory ");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /*
         * Function to get failure and success count by various workload types
         */

        public static IList<object> GetSuccessAndFailureCountByWorkload(UserActivityFilter filter) {
            // Counts the filtered audit records per result status and workload. Each row reads
            // [statusId, workloadId, Version cell], with both status and workload turned into
            // integers and rows sorted by status. One workload name that is not an
            // AuditLogWorkloadType member makes the whole result an empty list.
            try {
                Log.Info("Sucess and failure count by workload");
                try {
                    List<ReportRule> filterRules = new List<ReportRule>();
                    filter.addFilterConditions(filterRules);
                    List<int> attributeIds = new List<int>();
                    Dictionary<int, Func<string, int>> transformerFunctions = new Dictionary<int, Func<string, int>>();
                    ReportDetails reportDetails = new ReportDetails();
                    reportDetails.groupBy = new List<string>(new[] { "ResultStatusId", "WorkloadId" });
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "ResultStatusId", false).attributeId);
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "WorkloadId", false).attributeId);
                    transformerFunctions[AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "ResultStatusId", false).attributeId] =
                        getResultIdFromName;
                    transformerFunctions[AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "WorkloadId", false).attributeId] =
                        getWorkloadIdFromName;
                    reportDetails.aggreagateColumns =
                            new Dictionary<string, string>() {
                    { "Id", "count,Version" }
                            };
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "Version", false).attributeId);
                    reportDetails.sortOptions = new Dictionary<string, int>() { { "ResultStatusId", 1 } };
                    int baseReportId = auditRecordWithUserDetailBaseReportId;

                    reportDetails.easyFilterForServer = filterRules;
                    ApiResponse apiResponse = InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), baseReportId, 0, Int32.MaxValue, reportDetails, "", "","",null,false, false);
                    return getResutlFromApiResponse(apiResponse, attributeIds, transformerFunctions);
                } catch (Exception e) {
                    Log.Exception(e, "Error occured in GetActivitySummaryByCategory ");
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// Builds a User from the first row of a user-detail response. It returns null when the
        /// status is ERROR_CODE, when there are no rows, or when reading a cell fails; exceptions
        /// here are swallowed without logging.
        /// </summary>
        public static User convertToUserObject(ApiResponse apiResponse) {
            try {                
                if (apiResponse.statusCode == ApiResponse.ERROR_CODE) {
                    return null;
                }
                ReportsResult reportsResult = (ReportsResult)apiResponse.data;
                dynamic pagedList = reportsResult.pagedList;
                // The order of these ids must match the assignments below, since currentIndex
                // walks them one by one, from hasPhoto at index 0 to photo96 at index 8.
                List<int> attributeIds = new List<int>() {
                    AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "hasPhoto", false).attributeId,
                    AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "displayName",false).attributeId,
                    AttributesCache.GetAttributeInfo("UserMFADetailedView", "mail",false).attributeId,
                    AttributesCache.GetAttributeInfo("UserMFADetailedView","jobTitle",false).attributeId,
                    AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "department",false).attributeId,
                    AttributesCache.GetAttributeInfo("UserMFADetailedView","country",false).attributeId,
                    AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "telephoneNumber",false).attributeId,
                    AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "mobile",false).attributeId,
                    AttributesCache.GetAttributeInfo("UserMFADetailedView", "photo96",false).attributeId
                };

                foreach (var item in pagedList.CompactItems) {
                    User user = new User();
                    int currentIndex = 0;
                    // The casts need matching cell types: hasPhoto must hold a bool, and a null
                    // there throws, which the catch turns into a null result; the string casts
                    // accept null.
                    user.hasPhoto = (bool)item[attributeIds[currentIndex++]];
                    user.displayName = (string)item[attributeIds[currentIndex++]];
                    user.mail = (string)item[attributeIds[currentIndex++]];
                    user.jobTitle = (string)item[attributeIds[currentIndex++]];
                    user.department = (string)item[attributeIds[currentIndex++]];
                    user.country = (string)item[attributeIds[currentIndex++]];
                    user.telephoneNumber = (string)item[attributeIds[currentIndex++]];
                    user.mobile = (string)item[attributeIds[currentIndex++]];
                    user.photo96 = (string)item[attributeIds[currentIndex++]];
                    // Returning inside the loop means only the first row is used; any further rows
                    // are ignored.
                    return user;
                }
            } catch (Exception) {
            }
            return null;
        }
        /*
         * Get User Info
         */
        public static object GetUserInfo(int tenantId, Guid id) {
            // Looks up one user by object id within one tenant on the user-detail report, with a
            // page size of 1, and hands the response to convertToUserObject. Failures are logged
            // and give null, as does a user that is not found.
            try {
                int baseReportId = userMfaDetailBaseReportId;
                ReportDetails reportDetails = new ReportDetails();
                List<ReportRule> filterRules = new List<ReportRule>();
                filterRules.Add(new ReportRule() { id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "objectId", false).attributeId, condition = (int)ComparisonOperator.equal, value = id.ToString() });
                filterRules.Add(new ReportRule() { id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "tenantId", false).attributeId, condition = (int)ComparisonOperator.equal, value = tenantId.ToString() });
                reportDetails.easyFilterForServer = filterRules;
                ApiResponse apiResponse = InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), baseReportId, 0, 1, reportDetails, "", "","",null,false, false);
                return convertToUserObject(apiResponse);
            } catch (Exception e) {
                Log.Exception(e);
            }
            return null;
        }
        /*
         * Activity trend by workload
         */

        public static IList<object> GetActivityTrendByWorkload(UserActivityFilter filter) {
            // Counts filtered audit records per day, result status and workload. Rows read
            // [statusId, LocalTime, workloadId, Version cell], with status and workload turned
            // into integers, and are sorted by LocalTime, then status, then workload. A null
            // filter or an unknown workload name ends in null or an empty list respectively.
            try {
                Log.Info("activity trend by workload");
                try {
                    Dictionary<int, Func<string, int>> transformerFunctions = new Dictionary<int, Func<string, int>>();
                    List<int> attributeIds = new List<int>();
                    ReportDetails reportDetails = new ReportDetails();
                    List<ReportRule> filterRules = new List<ReportRule>();
                    filter.addFilterConditions(filterRules);
                    // The LocalTime group key uses the "LocalTime:daily-LocalTime" form, while
                    // rows are read back by the plain LocalTime attribute id added below.
                    reportDetails.groupBy = new List<string>(new[] { "ResultStatusId", "LocalTime:daily-LocalTime", "WorkloadId" });
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "ResultStatusId", false).attributeId);
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "LocalTime", false).attributeId);
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "WorkloadId", false).attributeId);
                    transformerFunctions[AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "ResultStatusId", false).attributeId] = getResultIdFromName;
                    transformerFunctions[AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "WorkloadId", false).attributeId] = getWorkloadIdFromName;
                    reportDetails.aggreagateColumns = new Dictionary<string, string>() { { "Id", "count,Version" } };
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "Version", false).attributeId);
                    reportDetails.sortOptions = new Dictionary<string, int>() { { "LocalTime", 1 }, { "ResultStatusId", 1 }, { "WorkloadId", 1 } };
                    int baseReportId = auditRecordWithUserDetailBaseReportId;

                    reportDetails.easyFilterForServer = filterRules;
                    ApiResponse apiResponse = InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), baseReportId, 0, Int32.MaxValue, reportDetails, "", "","",null,false, false);
                    return getResutlFromApiResponse(apiResponse, attributeIds, transformerFunctions);
                } catch (Exception e) {
                    Log.Exception(e, "Error occured in GetActivitySummaryByCategory ");
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
            return null;
        }

        /*
         * Function to get activity summary by category
         */

        public static IList<object> GetActivitySummaryByCategory(UserActivityFilter filter) {
            // Groups like GetActivityTrendByWorkload but also by CategoryId, so each row reads
            // [statusId, LocalTime, workloadId, CategoryId, Version cell]. CategoryId has no
            // transformer and keeps its raw value. Sorting here is by status first, then
            // LocalTime, then workload.
            try {
                Log.Info("Get Summary count");
                try {
                    List<ReportRule> filterRules = new List<ReportRule>();
                    filter.addFilterConditions(filterRules);
                    List<int> attributeIds = new List<int>();
                    ReportDetails reportDetails = new ReportDetails();
                    Dictionary<int, Func<string, int>> transformerFunctions = new Dictionary<int, Func<string, int>>();
                    reportDetails.groupBy = new List<string>(new[] { "ResultStatusId", "LocalTime:daily-LocalTime", "WorkloadId", "CategoryId" });
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "ResultStatusId", false).attributeId);
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "LocalTime", false).attributeId);
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "WorkloadId", false).attributeId);
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "CategoryId", false).attributeId);
                    transformerFunctions[AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "ResultStatusId", false).attributeId] = getResultIdFromName;
                    transformerFunctions[AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "WorkloadId", false).attributeId] = getWorkloadIdFromName;
                    reportDetails.aggreagateColumns = new Dictionary<string, string>() { { "Id", "count,Version" } };
                    attributeIds.Add(AttributesCache.GetAttributeInfo(AuditRecordWithUserDetailFullName, "Version", false).attributeId);
                    reportDetails.sortOptions = new Dictionary<string, int>() { { "ResultStatusId", 1 }, { "LocalTime", 1 }, { "WorkloadId", 1 } };
                    int baseReportId = auditRecordWithUserDetailBaseReportId;

                    reportDetails.easyFilterForServer = filterRules;
                    ApiResponse apiResponse = InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), baseReportId, 0, Int32.MaxValue, reportDetails, "", "", "", null, false, false);
                    return getResutlFromApiResponse(apiResponse, attributeIds, transformerFunctions);
                } catch (Exception e) {
                    Log.Exception(e, "Error occured in GetActivitySummaryByCategory ");
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
            return null;
        }

        /* Licensed User Map data
         */

        public static IList<object> GetLicensedUserStat(string aggregationType, UserActivityFilter filter) {
            // Counts users of the filter's tenant in the user-detail view by licensed state,
            // optionally split first by the aggregationType column. Rows read [aggregation value,
            // licensed, manager cell] when aggregationType is given, and [licensed, manager cell]
            // otherwise. Here licensed is 1 only for "True", and the last cell is the one named by
            // the "count,manager" aggregate on objectId. Custom conditions and saved filter rules
            // from the filter narrow the users first.
            try {
                Log.Info("Licensed User Stats");
                List<int> attributeIds = new List<int>();
                ReportDetails reportDetails = new ReportDetails();
                List<ReportRule> reportRules = new List<ReportRule>();
                reportRules.Add(new ReportRule() {
                    id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "tenantId", false).attributeId,
                    condition = (int)ComparisonOperator.equal,
                    value = filter.tenantId.ToString()
                });
                reportDetails.groupBy = new List<string>();
                reportDetails.sortOptions = new Dictionary<string, int>();
                reportDetails.aggreagateColumns = new Dictionary<string, string>();
                // isNull is set only when an aggregation column is grouped; it later tells the
                // code that the first cell of each row is that column.
                bool isNull = false;
                // aggregationType is used as a property name of UserMFADetailedView and goes first
                // into groupBy, sortOptions and attributeIds, so it forms the first cell of every
                // row.
                if (aggregationType != null) {
                    reportDetails.groupBy.Add(aggregationType);
                    reportDetails.sortOptions.Add(aggregationType, 1);
                    isNull = true;
                    attributeIds.Add(AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, aggregationType).attributeId);
                }
                if (filter.customConditions.Any()) {
                    // Each custom condition is a list of three parts: the property name, a
                    // ComparisonOperator given by name or number, and a collection of values. The
                    // values are converted to the type of that property on UserMFADetailedView; a
                    // property name not found there gives a null descriptor and throws.
                    foreach (List<object> item in filter.customConditions) {
                        string propertyName = (string)item[0];
                        ComparisonOperator comparisonOperator = (ComparisonOperator)Enum.Parse(typeof(ComparisonOperator), item[1].ToString());
                        object[] values = ((IEnumerable)item[2]).Cast<object>().Select(x => Convert.ChangeType(x, TypeDescriptor.GetProperties(typeof(UserMFADetailedView))[propertyName].PropertyType)).ToArray();
                        if (comparisonOperator == ComparisonOperator.contains_one_of_multiple) {

                            // This branch needs item[2] to be a JArray, and reads its entries as
                            // strings, so a JSON null stays a null entry in ids.
                            List<string> ids = ((JArray)item[2]).ToObject<List<string>>();
                            Common.Utils.Log.Enabled($"ListValue:{ids.ToJsonString(false)}  NullFound: {ids.Contains(null)}");
                            // A null in the list cannot be matched by contains_one_of_multiple
                            // alone. When one is present, an OR group is built instead, holding an
                            // equal-to-null rule and a contains rule over the values.
                            if (!ids.Contains(null)) {
                                // Without a null, one contains_one_of_multiple rule over the
                                // string ids is enough, and it joins the plain rule list.
                                reportRules.Add(new ReportRule() {
                                    id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, propertyName).attributeId,
                                    condition = (int)ComparisonOperator.contains_one_of_multiple,
                                    value = ids.ToJsonString(false)
                                });
                            } else {
                                // The contains rule inside this OR group takes the type-converted
                                // values rather than the string ids used in the branch above.
                                QueryRule queryRule = new QueryRule() {
                                    type = (int)CriteriaType.OR,
                                    expression = new List<QueryRule>() {
                                        new QueryRule() {
                                            type = QueryRule.RuleType.RULE,
                                            expression = new ReportRule() {
                                                id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, propertyName).attributeId,propertyName=propertyName,
                                                condition = (int)ComparisonOperator.equal,value=null,
                                            }
                                        },
                                        new QueryRule() {
                                            type=QueryRule.RuleType.RULE,
                                            expression= new ReportRule() {
                                                id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, propertyName).attributeId,propertyName=propertyName,
                                                condition=(int)ComparisonOperator.contains_one_of_multiple,value=values.ToJsonString(false)
                                            }
                                        }
                                    }
                                };
                                // The group goes into unsavedQueryRules rather than into
                                // reportRules, ANDed with the group of any earlier such condition.
                                reportDetails.unsavedQueryRules = reportDetails.unsavedQueryRules == null ? queryRule : QueryGenerator.CombineQueryRulesListToSingleQueryRule(new List<QueryRule> { reportDetails.unsavedQueryRules, queryRule }, CriteriaType.AND, false);
                            }
                        } else {
                            // Every other operator becomes a single rule whose value is the
                            // converted values serialized as a JSON array.
                            reportRules.Add(new ReportRule() {
                                id = AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, propertyName).attributeId,
                                condition = (int)comparisonOperator,
                                value = values.ToJsonString(false)
                            });
                        }
                    }
                }
                // Saved filter rules from the filter are matched to the UserMFADetailedView type
                // by CustomFilterHelper and added to the same rule list.
                if (filter.filterRules.Any()) {
                    var fixedFilters = CustomFilterHelper.GetMatchingFilterForType<UserMFADetailedView>(filter.filterRules);
                    reportRules.AddRange(fixedFilters);
                }
                var transformerFunctions = new Dictionary<int, Func<string, int>>();
                // isLicensed is grouped and selected after any aggregation column, and
                // getResultFromBoolean turns its text into 1 or 0. manager is selected last
                // because the aggregate spec on objectId names it.
                attributeIds.Add(AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "isLicensed").attributeId);
                reportDetails.groupBy.Add("isLicensed");
                attributeIds.Add(AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "manager").attributeId);
                // Replaces the empty aggregate dictionary created earlier, so this is the only
                // aggregate sent.
                reportDetails.aggreagateColumns = new Dictionary<string, string>() { { "objectId", "count,manager" } };
                transformerFunctions[AttributesCache.GetAttributeInfo(typeof(UserMFADetailedView).FullName, "isLicensed").attributeId] = getResultFromBoolean;
                reportDetails.sortOptions.Add("isLicensed", 1);
                reportDetails.easyFilterForServer = reportRules;
                try {
                    int reportId = userMfaDetailBaseReportId;                    
                    ApiResponse apiResponse = InternalReportController.internalReportsApi(HttpContextAccessorProxy.GetCurrentContext(), reportId, 0, Int32.MaxValue, reportDetails, "", "","",null,false, false);
                    var result = getResutlFromApiResponse(apiResponse, attributeIds, transformerFunctions);
                    // When an aggregation column was grouped, its first cell is set to null where
                    // it holds the string.Empty instance; after the cast to object, the ==
                    // compares references. Example: a row [string.Empty, 0, 3] becomes [null, 0,
                    // 3].
                    if (isNull) {
                        foreach (object[] item in result)
                        {
                            if (item[0] == (object)string.Empty)
                                item[0] = null;
                        }
                    }
                    return result;
                } catch (Exception e) {
                    // Failures in the call or in the clean-up of rows are logged here, and the
                    // method returns null.
                    Log.Exception(e, "Exception occrued in licenseuserstats");
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
            return null;
        }
    }
}
