/*
 * Exposes Office 365 reporting over HTTP: paged report retrieval, saving, updating and deleting
 * named filters, caching unsaved filters per browser tab, storing per-profile column layouts, and
 * starting report exports. Each action takes the caller's id from the authentication cookie,
 * passes the work to ReportHelper or a cache, and records it through Tracker. Filter changes also
 * write an account audit entry. Saved or tab-cached filters are later referenced by filterId, with
 * usId for tab-cached ones, when a report is fetched or downloaded.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Common.Utils;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Constants;
using Zalmevan;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.Office365.Controllers
{
    [RoutePrefix("office365/reports")]
    public class ReportsController : ApiController
    {
        [AcceptVerbs("GET", "POST")]
        [Route("default")]
        public object reports(int reportId, int pageIndex, long pageSize,
            List<ReportRule> customFilters = null, string filterId = "", string usId = "",
            string searchStr = "", string sortBy = null, bool isAscending = true, string sortOptions = null, long profileId = -1)
        {
            try
            {
                // pageIndex is one-based here. Anything below 1 becomes the first page, and it is
                // turned into a zero-based index when passed to GetReport.
                if (pageIndex <= 0)
                    pageIndex = 1;

                // Negative or oversized page sizes are clamped to 200, so 500 and -1 both become
                // 200. A size of 0 is left as it is.
                if (pageSize < 0 || pageSize > 200)
                    pageSize = 200;

                Dictionary<string, int> sortOptionDic = new Dictionary<string, int>();

                // A JSON sortOptions map such as {"name":1,"date":-1} takes precedence over
                // sortBy. Otherwise sortBy alone becomes a one-entry map, with 1 for ascending and
                // -1 for descending. With neither given, the map stays empty.
                if (sortOptions == null)
                {
                    if (sortBy != null)
                        sortOptionDic.Add(sortBy, isAscending ? 1 : -1);
                }
                else
                    sortOptionDic = sortOptions.DeserializeFromJson<Dictionary<string, int>>();

                long cookieProfileId = AppAuthenticator.GetValueFromCookie<long>("id");
                // A requested profileId is kept only when it already equals the cookie id, so the
                // report is always built for the signed-in profile.
                if (profileId == -1 || profileId != cookieProfileId)
                    profileId = cookieProfileId;

                // pageSize is passed by ref, so the value tracked on the next line is whatever
                // GetReport leaves in it.
                object report = ReportHelper.GetReport((int)reportId, pageIndex - 1, ref pageSize, sortOptionDic, isAscending,
                    customFilters, filterId, usId, searchStr, false, true, profileId);
                Tracker.Update("Report-View", $"{ReportConfigCache.Get(reportId).reportName}-{pageIndex}", (int)pageSize);
                return report;
            }
            catch (Exception ex)
            {
                // Any failure is logged with the request parameters, and the action then returns
                // null instead of an error response.
                LogUtil.ExceptionWriter(Logger.Util, ex,
                    $"{reportId}, {pageIndex}, {pageSize}, {customFilters.ToJsonString()}, {searchStr}, {sortBy}, {isAscending}", true);
            }
            return null;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("filters/create")]
        public object createReportFilters(int reportId, string filterName, string description, [FromBody] object filters)
        {
            // The filter body is stored as its JSON text, owned by the user id read from the
            // cookie.
            string filterDetails = filters.ToJsonString();
            long userId = AppAuthenticator.GetValueFromCookie<long>("id");
            ReportsFilter filter = ReportHelper.createReportFilter(reportId, filterName, description, filterDetails, userId);
            Tracker.Update("Report-CreateFilters", filterName);
            AccountAuditTracker.AddAccountAuditTrack(userId, ModulesEnum.Reporting, SubModulesEnum.Filter, ActionName.Create, filter);
            return filter;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("filters/update")]
        public object updateReportFilters(int reportId, int filterId, string filterName, string description, [FromBody] object filters)
        {
            string filterDetails = filters.ToJsonString();
            long userId = AppAuthenticator.GetValueFromCookie<long>("id");
            ReportsFilter filter = ReportHelper.updateReportFilter(reportId, filterId, filterName, description, filterDetails, userId);
            Tracker.Update("Report-CreateFilters", filterName);
            AccountAuditTracker.AddAccountAuditTrack(userId, ModulesEnum.Reporting, SubModulesEnum.Filter, ActionName.Update, filter);
            return filter;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("filters/delete")]
        public int deleteReportFilters(int reportId, int filterId)
        {
            // The filter is loaded before deletion so that the audit entry can record what was
            // removed.
            var filter = ReportHelper.getFilter(filterId);
            int result = ReportHelper.deleteReportFilter(reportId, filterId);
            Tracker.Update("Report-CreateFilters", $"{filterId}");
            AccountAuditTracker.AddAccountAuditTrack(AppAuthenticator.GetValueFromCookie<long>("id"),
                ModulesEnum.Reporting, SubModulesEnum.Filter, ActionName.Delete, filter);
            return result;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("filters/anonymousCreate")]
        public string createAnonymousReportFilters(string usId, string filterId, [FromBody] List<ReportRule> filters)
        {
            // Unsaved filters are kept in BrowserTabCache under the usId and filterId pair. The
            // literal "error" is returned if the put fails; otherwise the filterId is echoed back.
            if (!BrowserTabCache.Put(usId, filterId, filters))
                return "error";
            return filterId;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("update/columns")]
        public bool updateReportColumns(int reportId, [FromBody] List<Dictionary<string, object>> columnConfig)
        {
            int profileId = AppAuthenticator.GetValueFromCookie<int>("id");
            var report = ReportConfigCache.Get(reportId);
            Tracker.Update("Report-UpdateColumns", $"{report.reportName}", columnConfig.Count);

            // The column layout is stored per profile and report under the COLUMN_CONFIG
            // attribute, replacing any earlier layout. getReportColumns reads the same key.
            ProfiledReportAttributesCache.Put(profileId, (int)ReportAttribute.COLUMN_CONFIG, reportId, columnConfig);

            return true;
        }

        [AcceptVerbs("GET")]
        [Route("get/columns")]
        public object getReportColumns(long profileId, int reportId)
        {
            return ProfiledReportAttributesCache.TryGetForUser(profileId, (int)ReportAttribute.COLUMN_CONFIG, reportId);
        }

        [AcceptVerbs("GET", "POST")]
        [Route("download/async/{reportId}/{exportType}")]
        public string DownloadReportAsync(int reportId, int exportType, List<ReportRule> customFilters = null, string filterId = "", 
            string usId = "", string searchStr = "", string sortOptions = null)
        {
            var report = ReportConfigCache.Get(reportId);
            Tracker.Update("Report-Download", $"{report.reportName}-{(FileExtension)exportType}", exportType);

            int profileId = AppAuthenticator.GetValueFromCookie<int>("id");

            // The endpoint is read while still handling the request, so the lambda below can
            // compare it with the one it resolves when it runs.
            string requestContextAppEndpoint = ProductInfo.GetApplicationEndpoint(true);

            Func<object> func = () =>
            {
                JObject downloadObj = ReportHelper.DownloadReport(profileId, reportId, exportType, customFilters, 
                    filterId, usId, searchStr, sortOptions);
                string url = downloadObj.ComputeDownloadUrl();
                string downloadUrlAppEndpoint = ProductInfo.GetApplicationEndpoint(true);
                // If the generated download URL contains the endpoint resolved during the export,
                // that part is rewritten to the endpoint of the original request. Other URLs are
                // returned unchanged.
                if (url.Contains(downloadUrlAppEndpoint))
                    url = url.Replace(downloadUrlAppEndpoint, requestContextAppEndpoint);
                return url;
            };
            // func is not invoked in this method. DataSyncHub.ExecuteAsync decides when it runs,
            // and its string result goes back to the caller.
            return DataSyncHub.ExecuteAsync(func);
        }
    }
}
