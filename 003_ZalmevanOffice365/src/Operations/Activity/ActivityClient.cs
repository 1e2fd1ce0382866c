/*
 * Talks to the tenant's management activity feed over HTTP. StartSubscription posts a start
 * request for each content type listed by ActivityContentType. FetchContent walks the paged
 * listing of content blobs for each type, downloads each blob's audit records and inserts the
 * recognised ones into the database. Every request carries a bearer token from GetAccessToken.
 * FetchContent keeps a per-content-type watermark through GetActivityUpdateTime and
 * SetActivityUpdateTime, so a later run asks for a time window that begins just after the newest
 * blob it already processed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Management;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using static System.TimeSpan;
using static System.Threading.Thread;
using static Zalmevan.Common.Utils.HttpUtil;

namespace Zalmevan.Office365.Operations.Activity
{
    public class ActivityClient
    {
        /// <summary>
        /// Composite format string: {0} takes the tenant id, and callers append a subscriptions
        /// path that carries its own {0} for the content type.
        /// </summary>
        public static string tenantUrlTemplate = "https://manage.office.com/api/v1.0/{0}/activity/feed/";

        /// <summary>
        /// Posts one start request per content type and logs each response. The try wraps the whole
        /// loop, so the first exception is logged and the remaining content types are not attempted
        /// in that call.
        /// </summary>
        public static void StartSubscription(string tenantId)
        {
            try
            {
                // The path is appended after FormatWith has filled the tenant id, so its {0}
                // survives to be filled with the content type below.
                var urlTemplate = tenantUrlTemplate.FormatWith(tenantId) + "subscriptions/start?contentType={0}";
                foreach (var contentType in ActivityContentType.GetEnumerable())
                {
                    var url = urlTemplate.FormatWith(contentType);
                    var response = Post(url, null, GetHeaders(tenantId));
                    Log.Info($"{contentType} : {response}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Nothing here catches exceptions, so a failed download or parse propagates to the caller
        /// and skips the remaining content types.
        /// </summary>
        public static void FetchContent(string tenantId)
        {
            var urlTemplate = tenantUrlTemplate.FormatWith(tenantId) + "subscriptions/content?contentType={0}";
            foreach (var contentType in ActivityContentType.GetEnumerable())
            {
                var url = urlTemplate.FormatWith(contentType);
                // A default DateTime means no watermark is stored yet; in that case the request
                // carries no startTime or endTime.
                var lastSyncTime = GetActivityUpdateTime(1, contentType);

                if (lastSyncTime != default)
                {
                    // The window starts one second after the watermark, and both bounds use an
                    // invariant second-precision UTC format. For example, a watermark of 10:00:00
                    // gives startTime=10:00:01 and endTime set to the current UTC time.
                    url += "&startTime=" + lastSyncTime.AddSeconds(1).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) +
                           "&endTime=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                }

                // Each pass downloads one page of the listing, then follows the NextPageUrl
                // response header until it is absent.
                do
                {
                    // A new WebClient is created for each page, and its ResponseHeaders are read
                    // at the end of the pass to find the next page.
                    var webClient = new WebClient();
                    webClient.Headers["Authorization"] = GetAccessToken(tenantId);

                    var result = webClient.DownloadData(url);

                    if (result != null)
                    {
                        var response = Encoding.UTF8.GetString(result);
                        Log.Info($"{contentType} : {result}");
                        // Each entry describes one content blob, giving its contentUri and its
                        // contentCreated time.
                        var data = response.DeserializeFromJson<List<SubscriptionContentResponse>>();
                        if (data.Count > 0)
                        {
                            foreach (var subscriptionContent in data)
                            {
                                var items = Get(subscriptionContent.contentUri, null, GetHeaders(tenantId), true);
                                if (items != null)
                                {
                                    Log.Info(items ?? "");

                                    // The same JSON is parsed twice: as typed AuditRecord to read
                                    // RecordType, and as raw objects so that ll[i] can be
                                    // re-serialised into the record-type-specific class. The index
                                    // i keeps the two lists aligned.
                                    var auditLogs = items.DeserializeFromJson<List<AuditRecord>>();
                                    var ll = items.DeserializeFromJson<List<object>>();
                                    var i = 0;
                                    foreach (var item in auditLogs)
                                    {
                                        // Only the three record types in the switch are inserted;
                                        // any other RecordType matches no case and is skipped,
                                        // while i still advances.
                                        var auditRecordType = (AuditLogRecordType)item.RecordType;
                                        switch (auditRecordType)
                                        {
                                            case AuditLogRecordType.AzureActiveDirectory:
                                                var aad = ll[i].ToJsonString().DeserializeFromJson<AzureActiveDirectory>();
                                                DBService.Insert(aad);
                                                break;
                                            case AuditLogRecordType.AzureActiveDirectoryAccountLogon:
                                                var l = ll[i].ToJsonString()
                                                    .DeserializeFromJson<AzureActiveDirectoryStsLogon>();
                                                DBService.Insert(l);
                                                break;
                                            case AuditLogRecordType.AzureActiveDirectoryStsLogon:
                                                var sts = ll[i].ToJsonString()
                                                    .DeserializeFromJson<AzureActiveDirectoryStsLogon>();
                                                DBService.Insert(sts);
                                                break;
                                        }
                                        i++;
                                    }

                                    // The watermark is saved after each blob's records are
                                    // inserted and only moves forward, so blobs listed out of
                                    // order cannot move it back. If a later blob fails, the value
                                    // saved for earlier blobs remains.
                                    if (lastSyncTime < subscriptionContent.contentCreated)
                                    {
                                        lastSyncTime = subscriptionContent.contentCreated;
                                        SetActivityUpdateTime(1, contentType, lastSyncTime);
                                    }
                                }
                            }
                        }
                    }

                    //get nextPageUrl
                    url = webClient.ResponseHeaders?["NextPageUrl"];
                    // When the header is missing, url is null at this point and the do-while ends
                    // for this content type.
                    Log.Info("NextPage: " + url);
                } while (url != null);
            }
        }

        /// <summary>
        /// Stores the watermark under "Activity-LastDataCollection-" plus the content type (for
        /// example "Activity-LastDataCollection-Audit.Exchange") in the Audit module's per-tenant
        /// profile store.
        /// </summary>
        private static void SetActivityUpdateTime(int tenantId, string activityType, DateTime updateTime)
        {
            var key = "Activity-LastDataCollection-" + activityType;
            ProfileTypeTenantManager.Put(key, ModulesEnum.Audit, updateTime, tenantId);
        }

        /// <summary>
        /// Reads the key written by SetActivityUpdateTime; FetchContent treats a default DateTime
        /// result as having no watermark yet.
        /// </summary>
        private static DateTime GetActivityUpdateTime(int tenantId, string activityType)
        {
            var key = "Activity-LastDataCollection-" + activityType;
            return ProfileTypeTenantManager.Get<DateTime>(key, ModulesEnum.Audit, tenantId);
        }

        /// <summary>
        /// A fresh token is requested every time headers are built, that is, once per HTTP call.
        /// </summary>
        private static Dictionary<string, string> GetHeaders(string tenantId) => new Dictionary<string, string>
        {
            {"Authorization", GetAccessToken(tenantId)}
        };

        /// <summary>
        /// Gets a service-to-service token for the management resource using the "AuditApp"
        /// registration, with the authority built from that entry's own tenantId.
        /// </summary>
        private static string GetAccessToken(string tenantId)
        {
            try
            {
                var authInfo = AzureAppInfo.Items["AuditApp"];
                var resource = "https://manage.office.com";
                var accessToken =
                    AzureApplication.GetS2SAccessToken("https://login.microsoftonline.com/" + authInfo.tenantId, resource, authInfo.clientId);
                return "Bearer " + accessToken;
            }
            catch (Exception ex)
            {
                // Failures are logged and null is returned, so callers get a null Authorization
                // value instead of an exception.
                Log.Exception(ex);
            }

            return null;
        }
    }
}
