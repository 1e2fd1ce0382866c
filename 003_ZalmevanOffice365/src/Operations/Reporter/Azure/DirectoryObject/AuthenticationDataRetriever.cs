/*
 * Collects per-user authentication method data for a tenant from Microsoft Graph. It first counts
 * candidate users, either from UserMfaRegistrationDetail rows with a registered method or from
 * enabled, non-deleted User rows. When there are any, it opens new table partitions, sends one
 * batched request per user id to the beta $batch endpoint, and stores each answer through
 * UserAuthenticationMethodDetail. It then drops the old partitions and records the sync time in
 * the cache. Creating partitions before the writes and deleting the old ones after them is the
 * order this flow keeps.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AuthenticationDataRetriever
    {
        readonly int tenantId;
        private TaskInfo taskInfo;

        AuthenticationDataRetriever(int tenantId)
        {
            this.tenantId = tenantId;
            taskInfo = TaskContext.GetCurrent();
        }

        /// <summary>
        /// Entry point that builds a retriever for the tenant and logs, rather than throws, any
        /// exception.
        /// </summary>
        public static void GetAuthenticationData(int tenantId, Boolean hasMFAData = true)
        {
            try
            {
                AuthenticationDataRetriever authenticationDataRetriever = new AuthenticationDataRetriever(tenantId);
                 authenticationDataRetriever.CollectAuthenticationData(tenantId, hasMFAData);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception occurred in collecting Authentication data :{ex.GetBaseException()}");
            }
        }

        public void CollectAuthenticationData(int tenantId, Boolean hasMFAData = true)
        {
            try
            {
                var parameters = new List<KeyValuePair<string, string>>();
                int userCount = 0;
                var projectionList = Projections.ProjectionList();

                // The projected column and the queried type follow hasMFAData: "id" from
                // UserMfaRegistrationDetail when true, "objectId" from User when false.
                projectionList.Add(Projections.Property(hasMFAData ? "id" : "objectId"));
                AbstractCriterion filterCriteria = Restrictions.And(Restrictions.Eq(hasMFAData ? "tenantId" : "tenantId", tenantId), hasMFAData ? Restrictions.Eq("IsMethodRegistered", true) :
                    Restrictions.And(Restrictions.Eq("accountEnabled", true), Restrictions.Eq("aad_isDeleted", false)));
                using (ISession session = DBService.GetSession())
                {
                    // The count uses the same criteria as the later id fetch, so zero users skips
                    // the partitions, the Graph calls and the sync-time update.
                    userCount = hasMFAData ? session.CreateCriteria<UserMfaRegistrationDetail>().Add(filterCriteria)
                           .SetProjection(Projections.RowCount()).UniqueResult<int>()
                        : session.CreateCriteria<User>()
                           .Add(filterCriteria).SetProjection(Projections.RowCount()).UniqueResult<int>();
                }
                if (userCount > 0)
                {
                    // Each CreateNewPartition here is paired with a DeleteOldPartition after the
                    // batch loop. The UserMfaRegistrationDetail pair runs only on the User path.
                    MultiTenantTableManager.CreateNewPartition<UserAuthenticationMethodDetail>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<UserAuthenticationDetail>(tenantId);
                    Type instanceType = hasMFAData ? typeof(UserMfaRegistrationDetail) : typeof(User);

                    if (instanceType == typeof(User))
                        MultiTenantTableManager.CreateNewPartition<UserMfaRegistrationDetail>(tenantId);

                    IEnumerable<object> userIds = DBService.FetchDatabaseItemsByProjectionForType(instanceType, filterCriteria, projectionList);
                    int index = 1;
                    foreach (var userId in userIds)
                    {
                        // Request ids are sequential strings; three users give ids "1", "2", "3",
                        // each pointing at /users/<id>/authentication/methods.
                        parameters.Add(new KeyValuePair<string, string>((index++).ToString(), $"/users/{userId}/authentication/methods"));
                    }
                    if (parameters.Count > 0)
                    {
                        bool warnedOnMalformedResponse = false;
                        foreach (var response in MSGraphApiHttpClient.GetBatchWithPagingForSingleObjectV2<Dictionary<string, object>>(tenantId, HttpMethod.Post, "https://graph.microsoft.com/beta/$batch", parameters))
                        {
                            // Each response has its own try, so one bad response is logged and the
                            // rest still get processed.
                            try
                            {
                                if (response != null && response.body.Values.Count > 0)
                                {
                                    // Responses without '@odata.context' are skipped; only the first one is logged.
                                    if (response.body.ContainsKey("@odata.context"))
                                    {
                                        // The user id is the text between the first pair of single
                                        // quotes in @odata.context; for
                                        // "...users('abc')/authentication/methods" the split gives
                                        // ["...users(", "abc", ")/..."] and index 1 is "abc".
                                        string userId = response.body["@odata.context"].ToString().Split(new string[] {"'"}, StringSplitOptions.None)[1];
                                        bool isSuccess = UserAuthenticationMethodDetail.UpdateUserAuthenticationMethodInfo(tenantId, userId, response.body["value"].ToString(), instanceType);
                                        if (!isSuccess)
                                            Log.Info($"Unable to Insert the MFA Data for {tenantId}.");
                                    }
                                    else if (!warnedOnMalformedResponse)
                                    {
                                        warnedOnMalformedResponse = true;
                                        Log.Warn("Need to verify the response: " + response.body.ToJsonString(false));
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e);
                            }
                        }
                    }
                    // Old partitions are deleted once the loop ends, even if some responses were
                    // skipped or failed.
                    MultiTenantTableManager.DeleteOldPartition<UserAuthenticationMethodDetail>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<UserAuthenticationDetail>(tenantId);

                    if (instanceType == typeof(User))
                        MultiTenantTableManager.DeleteOldPartition<UserMfaRegistrationDetail>(tenantId);

                    // The sync time is stored only on this path, so a zero count or any exception
                    // leaves the previous value in place.
                    UpdateLastSyncTime(tenantId);
                    parameters.Clear();
                }
            }
            catch (WebException)
            { 
                // Network failures are logged at info level and leave the sync time unchanged.
                Log.Info("Network Issue occurred");
            }
            catch (Exception ex)
            {
                Log.Error($"Exception occurred in collecting Authentication data :{ex.GetBaseException()}");
            }
        }

        public static DateTime GetLastSyncTime(int tenantId)
        {
            // The cache key pads the tenant id to three digits, for example tenant 7 gives
            // "007-authentication-dataCollection". A missing entry returns DateTime.MinValue.
            DateTime? lastSyncTime = (DateTime?)CacheManager.Get(tenantId.ToString("D3") + "-authentication-dataCollection");
            return lastSyncTime ?? DateTime.MinValue;
        }

        public void UpdateLastSyncTime(int tenantId)
        {
            // Stores local time from DateTime.Now under the same key GetLastSyncTime reads.
            CacheManager.Put(tenantId.ToString("D3") + "-authentication-dataCollection", DateTime.Now);
        }
    }
}
