/*
 * Builds per-tenant report payloads from stored Office 365 mail and usage data and puts them in
 * the cache. Each Crunch method queries one NHibernate entity for the instance's tenant, reshapes
 * the rows where needed, and hands the result to PutData, which wraps it with the crunch date
 * under a key made from the tenant and report name. The multi-period crunchers loop over
 * dateSettings, built once per instance. The static constructor builds the shared column and
 * projection lists before any instance exists. Do dispatches by report type name to lambdas set up
 * in the constructor, and RecomputeStatistics chains a table rebuild with that dispatch.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject.CrunchedReportObject;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Web;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService
{
    public class DataCruncher
    {
        /// <summary>
        /// Maps a report type's simple name to the action that aggregates it from a given date. It
        /// is filled only in the constructor and read by Do.
        /// </summary>
        Dictionary<string, Action<DateTime>> crunchers;
        /// <summary>
        /// Date windows per period, computed in the constructor. The crunchers read Value[0] as the
        /// inclusive start and Value[1] as the inclusive end of each window.
        /// </summary>
        Dictionary<DatePeriod, List<DateTime>> dateSettings;
        private int tenantId;

        /// <summary>
        /// Per-row trend projection over the summary columns, built by
        /// GetProjectionList_ForMailTrafficTrend despite its name, and used by GetMailTrafficTrend.
        /// </summary>
        private static ProjectionList projectionList_mailTrafficTop10;
        /// <summary>
        /// Aggregated summary projection built by GetProjectionList_ForMailTrafficSummary and used
        /// by GetMailTrafficSummary.
        /// </summary>
        private static ProjectionList projectionList_mailTraficTopSummary;

        /// <summary>
        /// Columns that both mail-traffic projections read. They must be filled before either
        /// projection is built, because both builders iterate this list.
        /// </summary>
        private static List<string> columns_mailTrafficSummary;
        /// <summary>
        /// Columns ranked by GetMailTrafficTop10Stat. Their order is the order of the "top10" list
        /// that CrunchMailTraffic caches.
        /// </summary>
        private static List<string> columns_mailTrafficTopSummary;

        /// <summary>
        /// Runs once per process before the first use of the type, so the static lists and
        /// projections exist before any constructor or crunch method reads them.
        /// </summary>
        static DataCruncher()
        {
            Initialize();
        }

        /// <summary>
        /// Stores the tenant, computes the period windows and registers the type-keyed aggregation
        /// lambdas. The lambdas capture the constructor's tenantId argument, which is the same
        /// value as the field.
        /// </summary>
        public DataCruncher(int tenantId)
        {
            this.tenantId = tenantId;
            InitializeDateSettings();
            crunchers = new Dictionary<string, Action<DateTime>>();
            // Aggregates MailDetailATP data into the MailTrafficSummaryCrunch shape for this
            // tenant only. The start is converted to local time and cut to its date, so the time
            // of day is dropped. ExceptionUtil.Try wraps the work, unlike the spoof entry below.
            crunchers[typeof(MailDetailATP).Name] = crunchFrom =>
            {
                ExceptionUtil.Try(() =>
                {
                    var mapping = new ProjectionDecorationMapping<MailTrafficSummaryTransform, MailTrafficSummaryCrunch>();
                    mapping.AddScopeCondition("TenantId", tenantId);
                    mapping.AggregateStats(crunchFrom.ToLocalTime().Date);
                });
            };

            // Aggregates SpoofMailReport rows from the exact instant given, with no local-time
            // conversion. There is no wrapper here, so any exception reaches the caller of Do.
            crunchers[typeof(SpoofMailReport).Name] = crunchFrom =>
            {
                var mapping = new ProjectionDecorationMapping<SpoofMailReport, SpoofMailReportCrunch>();
                mapping.AddScopeCondition("TenantId", tenantId);
                mapping.AggregateStats(crunchFrom);
            };
        }

        private void InitializeDateSettings()
        {
            // AddTicks(-1) on today's UTC midnight gives the last tick of yesterday in UTC, so the
            // windows end at yesterday's close. Only the duration part of the result is kept.
            dateSettings = DateRangeUtil.Compute(DateTime.UtcNow.Date.AddTicks(-1)).duration;
            // Yesterday, Today and ThisMonth are removed, so none of the Crunch loops emits an
            // entry for those periods.
            dateSettings.Remove(DatePeriod.Yesterday);
            dateSettings.Remove(DatePeriod.Today);
            dateSettings.Remove(DatePeriod.ThisMonth);
        }

        /// <summary>
        /// Public, so it can be called again to rebuild the static state. The two column lists are
        /// assigned before the projection builders are called, because the builders enumerate them.
        /// </summary>
        public static void Initialize()
        {
            columns_mailTrafficTopSummary = new()
            {
                "IbTopMailUser",
                "IbTopMalware",
                "IbTopMalwareUser",
                "IbTopSpamUser",
                "ObTopMailUser",
                "ObTopMalware",
                "ObTopMalwareUser",
                "ObTopSpamUser",
            };

            columns_mailTrafficSummary = new()
            {
                "IbGoodMail",
                "IbMalware",
                "IbTopMalwareUser",
                "IbSpam_ContentScanFiltered",
                "ObGoodMail",
                "ObMalware",
                "ObTopMalwareUser",
                "ObSpam_ContentScanFiltered",
            };

            projectionList_mailTrafficTop10 = GetProjectionList_ForMailTrafficTrend();
            projectionList_mailTraficTopSummary = GetProjectionList_ForMailTrafficSummary();
        }

        /// <summary>
        /// A type name with no registered cruncher is ignored with no log and no exception. The
        /// registered lambdas use the instance's tenant.
        /// </summary>
        public void Do(string type, int tenantId, DateTime date)
        {
            if (crunchers.ContainsKey(type))
                crunchers[type](date);
        }

        /// <summary>
        /// The cache key is built from the tenant and the report key. For example, tenant 42 and
        /// key "MailTraffic" give "42-o365-report-db-exch-MailTraffic". The stored value is a
        /// two-entry dictionary, and that same dictionary is returned.
        /// </summary>
        private static object PutData(int tenantId, string key, DateTime date, object data)
        {
            var value = new Dictionary<string, object>();
            value["date"] = date; // Cache-updated date
            value["data"] = data;

            CacheManager.Put($"{tenantId}-o365-report-db-exch-{key}", value);

            return value;
        }

        /// <summary>
        /// Builds one cache entry that holds every period. Each period carries its duration, the
        /// aggregated summary row, the per-row trend and one top-10 list for each ranked column.
        /// The helpers catch their own errors and return empty lists, so a failed query still
        /// leaves the entry written with blanks.
        /// </summary>
        public void CrunchMailTraffic(DateTime date)
        {
            try
            {
                var jsonData = new Dictionary<string, Dictionary<string, object>>();
                // "conf" starts empty and nothing in this method fills it, but it is still
                // serialized with the rest of the entry.
                jsonData["conf"] = new();

                foreach (var duration in dateSettings)
                {
                    // Period keys are the enum names as strings, so the cached JSON has keys such
                    // as the remaining DatePeriod names beside "conf".
                    jsonData[duration.Key.ToString()] = new();
                    var typeData = jsonData[duration.Key.ToString()];

                    typeData.Add("duration", duration.Value);

                    var tenantSummary = GetMailTrafficSummary(duration.Value[0], duration.Value[1]);
                    var tenantTrend = GetMailTrafficTrend(duration.Value[0], duration.Value[1]);

                    typeData.Add("tenantSummary", tenantSummary);
                    typeData.Add("tenantTrend", tenantTrend);

                    var top10 = new List<object>();
                    // Runs one database query per ranked column and period. The eight columns
                    // times the remaining periods set how many sessions this method opens.
                    foreach (var column in columns_mailTrafficTopSummary)
                    {
                        var d = GetMailTrafficTop10Stat(column, duration.Value[0], duration.Value[1]);
                        top10.Add(d);
                    }
                    typeData.Add("top10", top10);
                }

                // The whole payload is cached under MailTraffic, with the date passed in, not the
                // window ends.
                PutData(tenantId, typeof(MailTraffic).Name, date, jsonData);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Column order of each result row: the max Date first, then one sum per entry of
        /// columns_mailTrafficSummary, then TenantId from the group-by. With eight columns that is
        /// a ten-value row.
        /// </summary>
        static ProjectionList GetProjectionList_ForMailTrafficSummary()
        {
            var projectionList = Projections.ProjectionList();

            projectionList.Add(Projections.Max("Date"));

            foreach (var columnName in columns_mailTrafficSummary)
            {
                projectionList.Add(Projections.Sum(columnName));
            }

            // Grouping by TenantId, with the query also filtered to one tenant, yields at most one
            // row, which GetMailTrafficSummary returns as the summary.
            projectionList.Add(Projections.GroupProperty("TenantId"));

            return projectionList;
        }

        /// <summary>
        /// No aggregation or grouping, so the query returns one row per stored record in the
        /// window: Date followed by the raw summary columns.
        /// </summary>
        static ProjectionList GetProjectionList_ForMailTrafficTrend()
        {
            var projectionList = Projections.ProjectionList();

            projectionList.Add(Projections.Property("Date"));

            foreach (var columnName in columns_mailTrafficSummary)
            {
                projectionList.Add(Projections.Property(columnName));
            }

            return projectionList;
        }

        /// <summary>
        /// Returns the single aggregated row (an object array laid out as in
        /// GetProjectionList_ForMailTrafficSummary). If no row matches or the query throws, it
        /// returns an empty list, so callers get either a row or an empty collection.
        /// </summary>
        object GetMailTrafficSummary(DateTime startDate, DateTime endDate)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var result = session.CreateCriteria<MailTrafficTransform>()
                            .SetProjection(projectionList_mailTraficTopSummary)
                            .Add(Restrictions.Eq("TenantId", tenantId))
                            .Add(Restrictions.Ge("Date", startDate))
                            .Add(Restrictions.Le("Date", endDate))
                            .List<object>();
                    if (result != null && result.Count > 0)
                        return result[0];
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return new List<object> { };
        }

        /// <summary>
        /// Returns the matching rows in whatever order the database gives, since no ordering is
        /// applied. On an exception it logs and returns an empty list.
        /// </summary>
        object GetMailTrafficTrend(DateTime startDate, DateTime endDate)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var result = session.CreateCriteria<MailTrafficTransform>()
                            .SetProjection(projectionList_mailTrafficTop10)
                            .Add(Restrictions.Eq("TenantId", tenantId))
                            .Add(Restrictions.Ge("Date", startDate))
                            .Add(Restrictions.Le("Date", endDate))
                            .List<object>();
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return new List<object> { };
        }

        /// <summary>
        /// Ranks names by one counter column within the window and returns at most 10 rows of
        /// [Name, Count], highest first.
        /// </summary>
        object GetMailTrafficTop10Stat(string topColumn, DateTime startDate, DateTime endDate)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var projectionList = Projections.ProjectionList();
                    SimpleExpression restriction;

                    // Only the day-of-month values are compared. When they differ, the counter is
                    // summed per Name across days and the zero filter applies to that column's
                    // projection. When they match, each row is returned as stored.
                    if (startDate.Day != endDate.Day)
                    {
                        projectionList.Add(Projections.GroupProperty("Name"))
                            .Add(Projections.Alias(Projections.Sum(topColumn), "Count"));
                        restriction = Restrictions.Gt(Projections.Property(topColumn), 0);
                    }
                    else
                    {
                        projectionList.Add(Projections.Property("Name"))
                            .Add(Projections.Alias(Projections.Property(topColumn), "Count"));
                        restriction = Restrictions.Gt(topColumn, 0);
                    }

                    var result = session.CreateCriteria<MailTrafficTopTransform>()
                        .SetProjection(projectionList)
                        .Add(Restrictions.Eq("TenantId", tenantId))
                        .Add(Restrictions.Ge("Date", startDate))
                        .Add(Restrictions.Le("Date", endDate))
                        .Add(restriction)
                        .AddOrder(Order.Desc("Count"))
                        .SetMaxResults(10)
                        .List<object>();

                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return new List<object> { };
        }

     
        /// <summary>
        /// Builds the per-period email client summary and trend and caches them as
        /// ConnectionbyClientType. The dictionary keys are DatePeriod values instead of strings.
        /// </summary>
        public void CrunchClientConnections(DateTime date)
        {
            try
            {
                Log.Info("Crunching ClientConnections...");
                var jsonData = new Dictionary<DatePeriod, Dictionary<string, object>>();
                foreach (var setting in dateSettings)
                {
                    var _d = setting.Key;
                    var startDate = setting.Value[0];
                    var endDate = setting.Value[1];

                    IList<object> tenantSummary, tenantTrend;

                    Dictionary<string, object> values = new();

                    // Max reportDate plus nine per-client sums with no group-by. An aggregate
                    // query without grouping returns one row even when no records match, with
                    // nulls for the values, which is why tenantSummary[0] below is read without a
                    // count check.
                    var summaryProjection = Projections.ProjectionList()
                        .Add(Projections.Max(nameof(EmailAppUsageUserCounts.reportDate)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.mailForMac)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.outlookForMac)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.outlookForWindows)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.outlookForWeb)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.outlookForMobile)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.otherForMobile)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.pop3App)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.imap4App)))
                        .Add(Projections.Sum(nameof(EmailAppUsageUserCounts.smtpApp)));

                    // Same ten columns without aggregation: one row per daily record in the
                    // window.
                    var trendProjection = Projections.ProjectionList()
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.reportDate)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.mailForMac)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.outlookForMac)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.outlookForWindows)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.outlookForWeb)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.outlookForMobile)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.otherForMobile)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.pop3App)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.imap4App)))
                        .Add(Projections.Property(nameof(EmailAppUsageUserCounts.smtpApp)));

                    using (var session = DBService.GetSession())
                    {
                        var criteria = session.CreateCriteria<EmailAppUsageUserCounts>()
                            .Add(Restrictions.Ge(nameof(EmailAppUsageUserCounts.reportDate), startDate))
                            .Add(Restrictions.Le(nameof(EmailAppUsageUserCounts.reportDate), endDate))
                            .Add(Restrictions.Eq(nameof(EmailAppUsageUserCounts.tenantId), tenantId));

                        tenantSummary = criteria.SetProjection(summaryProjection).List<object>();

                        // SetProjection on the same criteria replaces the summary projection. The
                        // second query reuses the date and tenant filters added above.
                        tenantTrend = criteria.SetProjection(trendProjection).List<object>();
                    }

                    values["tenantSummary"] = tenantSummary[0];
                    values["tenantTrend"] = tenantTrend;

                    // The raw [start, end] window is stored with the data so the payload records
                    // which range it covers.
                    values["duration"] = setting.Value;

                    jsonData.Add(_d, values);
                }

                PutData(tenantId, typeof(ConnectionbyClientType).Name, date, jsonData);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Caches one day of browser rows for the tenant in the nested name-to-version map that
        /// CompactBrowserOrOsData builds.
        /// </summary>
        public void CrunchBrowserUsage(DateTime date)
        {
            try
            {
                Log.Info("Crunching BrowserUsage...");

                var projectionList = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(ClientSoftwareBrowserSummary.Name)))
                    .Add(Projections.Property(nameof(ClientSoftwareBrowserSummary.Version)))
                    .Add(Projections.Property(nameof(ClientSoftwareBrowserSummary.Category)))
                    .Add(Projections.Property(nameof(ClientSoftwareBrowserSummary.Count)));

                using (var session = DBService.GetSession())
                {
                    var data = session.CreateCriteria<ClientSoftwareBrowserSummary>()
                        .SetProjection(projectionList)
                        .Add(Restrictions.Eq(nameof(ClientSoftwareBrowserSummary.TenantId), tenantId))
                        .Add(Restrictions.Eq(nameof(ClientSoftwareBrowserSummary.Date), date))
                        .Add(Restrictions.Gt(nameof(ClientSoftwareBrowserSummary.Count), 0L))
                        .List<object>();

                    // When no rows match, nothing is written and any earlier cache entry for this
                    // key stays in place.
                    if (data.Count > 0)
                    {
                        var browserData = CompactBrowserOrOsData(data);
                        PutData(tenantId, typeof(ClientSoftwareBrowserSummary).Name, date, browserData);
                    }
                    else
                    {
                        Log.Info($"No Data to Crunch for {tenantId} on {date}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Reads the tenant's Outlook version counts for one report date and caches the compacted
        /// form. The column order set here is the index order that CompactOutlookData relies on.
        /// </summary>
        public void CrunchOutlookUsage(DateTime date)
        {
            try
            {
                Log.Info("Crunching Outlook Versions Usage...");

                // Index order: 0 = 2016, 1 = 2013, 2 = 2010, 3 = 2007, 4 = M365, 5 = 2019, 6 =
                // undetermined.
                var projectionList = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(EmailAppUsageVersionsUserCounts.outlook2016)))
                    .Add(Projections.Property(nameof(EmailAppUsageVersionsUserCounts.outlook2013)))
                    .Add(Projections.Property(nameof(EmailAppUsageVersionsUserCounts.outlook2010)))
                    .Add(Projections.Property(nameof(EmailAppUsageVersionsUserCounts.outlook2007)))
                    .Add(Projections.Property(nameof(EmailAppUsageVersionsUserCounts.outlookM365)))
                    .Add(Projections.Property(nameof(EmailAppUsageVersionsUserCounts.outlook2019)))
                    .Add(Projections.Property(nameof(EmailAppUsageVersionsUserCounts.undetermined)));

                using (var session = DBService.GetSession())
                {
                    var data = session.CreateCriteria<EmailAppUsageVersionsUserCounts>()
                        .SetProjection(projectionList)
                        .Add(Restrictions.Eq(nameof(EmailAppUsageVersionsUserCounts.tenantId), tenantId))
                        .Add(Restrictions.Eq(nameof(EmailAppUsageVersionsUserCounts.reportDate), date))
                        .List<object>();

                    if (data.Count > 0)
                    {
                        var outlookData = CompactOutlookData(data);
                        PutData(tenantId, typeof(EmailAppUsageVersionsUserCounts).Name, date, outlookData);
                    }
                    else
                    {
                        Log.Info($"No Data to Crunch for {tenantId} on {date}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Same flow as CrunchBrowserUsage, but over the OS summary entity and under its own cache
        /// key.
        /// </summary>
        public void CrunchOsUsage(DateTime date)
        {
            try
            {
                Log.Info("Crunching OSUsage...");

                var projectionList = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(ClientSoftwareOSSummary.Name)))
                    .Add(Projections.Property(nameof(ClientSoftwareOSSummary.Version)))
                    .Add(Projections.Property(nameof(ClientSoftwareOSSummary.Category)))
                    .Add(Projections.Property(nameof(ClientSoftwareOSSummary.Count)));

                using (var session = DBService.GetSession())
                {
                    IList<object> data = session.CreateCriteria<ClientSoftwareOSSummary>()
                        .SetProjection(projectionList)
                        .Add(Restrictions.Eq(nameof(ClientSoftwareOSSummary.TenantId), tenantId))
                        .Add(Restrictions.Eq(nameof(ClientSoftwareOSSummary.Date), date))
                        .Add(Restrictions.Gt(nameof(ClientSoftwareOSSummary.Count), 0L))
                        .List<object>();

                    if (data.Count > 0)
                    {
                        var osData = CompactBrowserOrOsData(data);

                        PutData(tenantId, typeof(ClientSoftwareOSSummary).Name, date, osData);

                    }
                    else
                    {
                        Log.Info($"No Data to Crunch for {tenantId} on {date}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Only the first row is used. It is round-tripped through JSON into a list of ints so it
        /// can be read by index. For example, the values [10,5,0,2,7,3,4] give Outlook {SUMMARY:17,
        /// v2016:10, v2013:5, v2007:2} and Undetermined {Undetermined:4, SUMMARY:4}. An exception,
        /// such as a null value that cannot become an int, is logged, and the dictionary built so
        /// far is returned.
        /// </summary>
        static object CompactOutlookData(IList<object> data)
        {
            var vJson = new Dictionary<string, Dictionary<string, int>>();

            try
            {

                var _d = data[0].ToJsonString().DeserializeFromJson<List<int>>();

                // The SUMMARY total adds only indexes 0 through 3. A zero total leaves out the
                // Outlook key entirely, and a version with a zero count gets no entry.
                var total = _d[3] + _d[2] + _d[1] + _d[0];
                //  ====> Outlook {SUMMARY}
                if (total > 0)
                {
                    vJson["Outlook"] = new Dictionary<string, int> { { "SUMMARY", total } };
                    if (_d[0] > 0)
                        vJson["Outlook"]["v2016"] = _d[0];
                    if (_d[1] > 0)
                        vJson["Outlook"]["v2013"] = _d[1];
                    if (_d[2] > 0)
                        vJson["Outlook"]["v2010"] = _d[2];
                    if (_d[3] > 0)
                        vJson["Outlook"]["v2007"] = _d[3];
                }

                // ====> Undetermined {[SUMMARY]}
                var undt = _d[6];
                // The undetermined count appears both as its own entry and as the SUMMARY of its
                // group, so every group has a SUMMARY key.
                if (undt > 0)
                {
                    vJson["Undetermined"] = new Dictionary<string, int> { { "Undetermined", undt }, { "SUMMARY", undt } };
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return vJson;
        }

        /// <summary>
        /// Rows are [Name, Version, Category, Count]. They are grouped by name, and each count is
        /// keyed by version unless the category is "SUMMARY". For example, ("A","1.0","X",5) and
        /// ("A","","SUMMARY",9) give {"A":{"1.0":5,"SUMMARY":9}}.
        /// </summary>
        static object CompactBrowserOrOsData(IList<object> data)
        {
            var vJson = new Dictionary<string, Dictionary<string, long>>();

            try
            {
                foreach (object[] result in data)
                {
                    var name = result[0].ToString();
                    var version = result[1].ToString();
                    var category = result[2].ToString();
                    var count = (long)result[3];
                    if (!vJson.ContainsKey(name))
                        vJson[name] = new();
                     // Dictionary.Add throws on a repeated key, such as two rows with the same
                     // name and version. The catch then logs it and returns only the rows
                     // processed before it.
                     vJson[name].Add(category.Equals("SUMMARY") ? category : version, count);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return vJson;
        }


        /// <summary>
        /// Caches the latest 180 daily rows of [reportDate, active, inactive], newest first, under
        /// the MailboxStatView name. The date argument is used only as the cache timestamp, not as
        /// a filter.
        /// </summary>
        public void CrunchMailboxUsage(DateTime date)
        {
            try
            {
                Log.Info("Crunching MailboxUsage...");

                var projectionList = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(MailboxUsageMailboxCounts.reportDate)))
                    .Add(Projections.Property(nameof(MailboxUsageMailboxCounts.active)))
                    .Add(Projections.Property(nameof(MailboxUsageMailboxCounts.inactive)));

                using (var session = DBService.GetSession())
                {
                    var data = session.CreateCriteria<MailboxUsageMailboxCounts>()
                        .SetProjection(projectionList)
                        .Add(Restrictions.Eq(nameof(MailboxUsageMailboxCounts.tenantId), tenantId))
                        .AddOrder(Order.Desc(nameof(MailboxUsageMailboxCounts.reportDate)))
                        .SetMaxResults(180)
                        .List<object>();

                    if (data.Count > 0)
                    {
                        PutData(tenantId, typeof(MailboxStatView).Name, date, data);
                    }
                    else
                    {
                        Log.Info($"No Data to Crunch for {tenantId} on {date}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Caches the tenant's 10 mailboxes with the most inactive days. It writes even when the
        /// list is empty, so an old entry is replaced.
        /// </summary>
        public void CrunchStaleMailbox(DateTime date)
        {
            try
            {
                Log.Info("Crunching Inactive Mailboxes...");

                var projectionList = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(Mailbox.WindowsEmailAddress)))
                    .Add(Projections.Property(nameof(Mailbox.InactiveDays)));

                using (var session = DBService.GetSession())
                {
                    IList<object> data = session.CreateCriteria<Mailbox>()
                            .SetProjection(projectionList)
                            .Add(Restrictions.Eq(nameof(Mailbox.TenantId), tenantId))
                            .Add(Restrictions.Not(Restrictions.Eq(nameof(Mailbox.InactiveDays), int.MaxValue)))
                            .Add(Restrictions.Not(Restrictions.Eq(nameof(Mailbox.InactiveDays),0)))
                            .Add(PartitionRecordManager.GetPartitionRestriction<Mailbox>())
                            .AddOrder(Order.Desc(nameof(Mailbox.InactiveDays)))
                            .SetMaxResults(10)
                            .List<object>();

                    PutData(tenantId, typeof(StaleMailboxDetail).Name, date, data);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Runs the stale-mailbox crunch first, then caches two top-10 lists: by MailboxSize and by
        /// UsedPercentage. CrunchStaleMailbox has its own catch, so its failure does not stop the
        /// size and percentage lists.
        /// </summary>
        public void CrunchMailboxUsageDetail(DateTime date)
        {
            try
            {
                CrunchStaleMailbox(date);
                Log.Info("Crunching MailBoxUsageBySize...");

                var projectionList = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(Mailbox.WindowsEmailAddress)))
                    .Add(Projections.Property(nameof(Mailbox.MailboxSize)));

                using (var session = DBService.GetSession())
                {
                    IList<object> data = session.CreateCriteria<Mailbox>()
                            .SetProjection(projectionList)
                            .Add(Restrictions.Eq(nameof(Mailbox.TenantId), tenantId))
                            .Add(PartitionRecordManager.GetPartitionRestriction<Mailbox>())
                            .AddOrder(Order.Desc(nameof(Mailbox.MailboxSize)))
                            .SetMaxResults(10)
                            .List<object>();

                    // String keys are used here because both lists come from the same entity and
                    // need separate cache entries.
                    PutData(tenantId, "MailboxUsageDetailSize", date, data);
                }

                Log.Info("Crunching MailBoxUsageByPercentage...");

                projectionList = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(Mailbox.WindowsEmailAddress)))
                    .Add(Projections.Property(nameof(Mailbox.UsedPercentage)));

                using (var session = DBService.GetSession())
                {
                    IList<object> data = session.CreateCriteria<Mailbox>()
                            .SetProjection(projectionList)
                            .Add(Restrictions.Eq(nameof(Mailbox.TenantId), tenantId))
                            .Add(Restrictions.Gt(nameof(Mailbox.MailboxSize), 0L))
                            .Add(PartitionRecordManager.GetPartitionRestriction<Mailbox>())
                            .AddOrder(Order.Desc(nameof(Mailbox.UsedPercentage)))
                            .SetMaxResults(10)
                            .List<object>();

                    PutData(tenantId, "MailboxUsageDetailPercent", date, data);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

       

        /// <summary>
        /// Caches the latest 180 rows of [Date, GroupCreated, GroupDeleted], newest first. Nothing
        /// is written when the tenant has no rows.
        /// </summary>
        public void CrunchGroupActivity(DateTime date)
        {
            try
            {
                Log.Info("Crunching GroupActivity...");

                var projectionList = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(ReportObject.GroupActivity.Date)))
                    .Add(Projections.Property(nameof(ReportObject.GroupActivity.GroupCreated)))
                    .Add(Projections.Property(nameof(ReportObject.GroupActivity.GroupDeleted)));

                using (var session = DBService.GetSession())
                {
                    var data = session.CreateCriteria<ReportObject.GroupActivity>()
                        .SetProjection(projectionList)
                        .Add(Restrictions.Eq(nameof(ReportObject.GroupActivity.TenantId), tenantId))
                        .AddOrder(Order.Desc(nameof(ReportObject.GroupActivity.Date)))
                        .SetMaxResults(180)
                        .List<object>();

                    if (data.Count > 0)
                    {
                        PutData(tenantId, typeof(ReportObject.GroupActivity).Name, date, data);
                    }
                    else
                    {
                        Log.Info($"No Data to Crunch for {tenantId} on {date}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void GetTimeline<T>() where T : BaseReportObject
        {
        }

        /// <summary>
        /// Counts the distinct dates in the derived table U and clears it. It then rebuilds U from
        /// source type T through DataTransformer starting at DateTime.MinValue, counts again, and
        /// runs this class's cruncher for T from T's latest date. Returns and logs a tab-separated
        /// summary of the counts.
        /// </summary>
        public static string RecomputeStatistics<T, U>(int tenantId)
            where T : BaseReportObject
            where U : BaseReportObject
        {
            // -1 marks a count that was never reached. If an exception stops the sequence, the
            // message still shows which steps ran.
            var preDateCount = -1;
            var preRowCount = -1;
            var postDateCount = -1;
            var postRowCount = -1;

            // Stays at today's date unless the max-Date query for T succeeds.
            var latestDataDate = DateTime.Today;
            try
            {
                DataCruncher dc = new DataCruncher(tenantId);
                var session = DBService.GetSession();
                {
                    preDateCount = session.CreateCriteria<U>()
                                            .SetProjection(Projections.GroupProperty("Date"))
                                            .List<object>().Count();
                    // The value that DeleteTableData returns is reported as preRowCount. The
                    // distinct-date count above must be read before this call, because the table
                    // is cleared here.
                    preRowCount = DBService.DeleteTableData(typeof(U));
                    Log.Info($"{typeof(T).Name}:{preRowCount}");

                    // The latest source date is read before the rebuild so that the cruncher below
                    // starts from the newest data present in T.
                    latestDataDate = session.CreateCriteria<T>()
                                    .SetProjection(Projections.Max("Date"))
                                    .UniqueResult<DateTime>();
                    Log.Info(latestDataDate.ToJsonString());

                    // DateTime.MinValue as the start makes the transformer process all of T's
                    // history for this tenant.
                    DataTransformer.Do(typeof(T).Name, tenantId, DateTime.MinValue);

                    postDateCount = session.CreateCriteria<U>()
                                            .SetProjection(Projections.GroupProperty("Date"))
                                            .List<object>().Count();
                    // Counted through LINQ on the same session after the rebuild, to compare with
                    // the row count taken before deletion.
                    postRowCount = session.Query<U>().Count();

                    // Dispatches through the crunchers map. This runs only for the MailDetailATP
                    // and SpoofMailReport type names and does nothing for any other T.
                    dc.Do(typeof(T).Name, tenantId, latestDataDate);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Example output: "X >>
            // preRowCount:120\tpostRowCount:118\tpreDateCount:30\tpostDateCount:30\tlatestDataDate:..."
            // followed by a newline.
            var message = $"{typeof(T).Name} >> {nameof(preRowCount)}:{preRowCount}\t{nameof(postRowCount)}:{postRowCount}\t{nameof(preDateCount)}:{preDateCount}\t{nameof(postDateCount)}:{postDateCount}\t{nameof(latestDataDate)}:{latestDataDate}\n";
            Log.Info(message);

            return message;
        }
    }
}
