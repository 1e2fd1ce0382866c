/*
 * Holds the header names, query parameters, library names and Graph URLs shared by the permission
 * reporting code, plus a small builder for SharePoint site usage report URLs. The builder returns
 * null when the requested date or period is outside its accepted range.
 */
using Zalmevan.Office365.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main
{
    public class MsGraphSharepointConstants
    {


        public const string HeaderNamePrefer = "Prefer";
        /// <summary>
        /// Used both as the authorization scheme and as the dictionary key from which Batch reads
        /// the caller's token.
        /// </summary>
        public const string HeaderNameBearer = "Bearer";
        /// <summary>
        /// Sent as one comma-separated value for the Prefer header.
        /// </summary>
        public const string HeaderPreferValues = "deltashowsharingchanges,hierarchicalsharing,deltatraversepermissiongaps,deltashowremovedasdeleted";

        public const string TablePrefix = "spod_analytics";

        public const string oneDrive = "business";

        public const string preservationHoldLibrary = "PreservationHoldLibrary";
        public const string personalCacheLibrary = "PersonalCacheLibrary";


        public static readonly KeyValuePair<string, string> selectQueryParamForItems = new KeyValuePair<string, string>("select", "*,sharepointids");
        /// <summary>
        /// Items are requested 20 at a time.
        /// </summary>
        public static readonly KeyValuePair<string, string> topQueryParamForItems = new KeyValuePair<string, string>("top", "20");

        public const string documentLibrary = "documentLibrary";
        public const string fileString = "totalFiles";
        public const string folderString = "totalFolders";
        public const string ownerTitle = "System Account";


        public const string batchUrlV1 = "https://graph.microsoft.com/v1.0/$batch";

        public const string batchUrlBeta = "https://graph.microsoft.com/beta/$batch";

        public const string getSitesUrl = "https://graph.microsoft.com/v1.0/sites/";

        public const string getDriveUrl = "https://graph.microsoft.com/v1.0/drives/";

        public const string sitesDeltaUrl = "https://graph.microsoft.com/beta/sites/delta";

        /// <summary>
        /// Fixed report date; siteUsageReportUrl builds URLs for other dates or periods.
        /// </summary>
        public const string siteUsageReportUrls = "https://graph.microsoft.com/v1.0/reports/getSharePointSiteUsageDetail(date=2022-09-22)";

        /// <summary>
        /// Unlike the fixed URLs above, the base comes from a per-tenant Graph endpoint.
        /// </summary>
        public static string getSubsitesUrl(int tenantId, string siteId) => $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}sites/{siteId}/sites";

        public const int spoNoLicence = -2146233079;

        public const string rootFileName = "root";

    }
    /// <summary>
    /// Each call overwrites periodProp with the suffix it built, so the instance keeps only the
    /// last one.
    /// </summary>
    public class siteUsageReportUrl
    {
        private static List<int> acceptedPeriods = new List<int>() { 7, 30, 90, 180 };
        private static string siteUsageReportUrlString = "https://graph.microsoft.com/v1.0/reports/getSharePointSiteUsageDetail";
        private string periodProp { get; set; }

        /// <summary>
        /// Accepts dates from today back to 30 days ago by local calendar day; today gives
        /// ".../getSharePointSiteUsageDetail(date=yyyy-MM-dd)", while 31 days ago or any future
        /// date gives null.
        /// </summary>
        public string date(DateTime date)
        {
            if ((DateTime.Now.Date.Subtract(date.Date).Days) > 30)
            {
                return null;
            }
            else if ((DateTime.Now.Date.Subtract(date.Date).Days) < 0)
            {
                return null;
            }
            else
            {
                periodProp = $"(date={date.Date.ToString("yyyy-MM-dd")})";

                return siteUsageReportUrlString + periodProp;
            }
        }

        /// <summary>
        /// Only 7, 30, 90 and 180 are accepted, e.g. 30 gives "(period=D30)" appended; any other
        /// value returns null.
        /// </summary>
        public string period(int period)
        {
            if (!acceptedPeriods.Contains(period))
            {
                return null;
            }
            else
            {
                periodProp = $"(period=D{period.ToString()})";

                return siteUsageReportUrlString + periodProp;
            }
        }
    }

}
