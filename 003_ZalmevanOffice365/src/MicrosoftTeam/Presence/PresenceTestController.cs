/*
 * HTTP endpoints under the Presence route for exercising presence code by hand. automate1 runs one
 * of three test actions and reports how long it took, and timelinedata computes timeline component
 * data for the caller's scope.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Operations;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace Zalmevan.Office365.MicrosoftTeam.Presence
{
    [Route("Presence")]
    [ApiController]
    public class PresenceTestController : ControllerBase
    {
        public static bool useSqlAggregation = true;
        public PresenceTestController()
        {
            Log.RegisterLogContextForCurrentThread(TeamsAnalyticsCPanel.logger.CustomLog);
        }

        /// <summary>
        /// Any exception from act propagates, so the timed success response is produced only when
        /// the action completes.
        /// </summary>
        public static ApiResponse ReturnWthTimer(Action act)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            act.Invoke();
            sw.Stop();
            return ApiResponse.Success("success and elapsed time1 : " + sw.Elapsed);
        }

        [AcceptVerbs("Post", "GET")]
        [Route("automate1/{option}")]
        public ApiResponse automate1(int option = 1 , int tenantId = 1)
        {
            // postBody stays null, so option 1 always builds the test presence.
            string postBody = null;
            return ReturnWthTimer(() =>
            {
                if (option == 1)
                {
                    if (postBody == null)
                    {
                        var obj = new TestTeamsPresence(1);
                        obj.userId = new Guid("64a2f8f0-3e1e-40c8-ae77-c08591e5e638");
                        obj.populateDateinfoByWindowSize(DateTime.Now.Date, DateTime.Now.Date.AddDays(1),300);
                        Dictionary<int, List<DateTime>> populatedata = new();
                        List<DateTime> date = new List<DateTime>();
                        // Builds two intervals for key 1 on today's date: 09:00 to 11:00, and,
                        // after date1 moves to 13:00, 13:00 to 16:00.
                        var date1 = DateTime.Now.Date.AddHours(9);
                        date.Add(date1);
                        date.Add(date1.AddHours(2));
                        date1 = date1.AddHours(4);
                        date.Add(date1);
                        date.Add(date1.AddHours(3));
                        populatedata.Add(1, date);
                        obj.populate(populatedata);
                    }
                }

                if (option == 2)
                {
					// Random profile photos are generated only in dev mode; elsewhere option 2
					// does nothing but still reports success.
					if (AppConfig.IsDevMode)TestTeamsPresence.PopulateRandomProfilePhoto();
                }
                if (option == 3)
                {
                    // Aggregates for the tenantId from the request, which defaults to 1. Any
                    // option other than 1, 2 or 3 does nothing and still returns success.
                    DailyPresenceDataByUserProperties.AggregateData(tenantId);
                }
            });
        }

        [AcceptVerbs("POST")]
        [Route("timelinedata")]
        public object GetTimeLineData(Dictionary<string, object> reportDetails, string dataSources, DateTime? date = null, PeriodType periodType = default, int ThumbnailUserPageSize = 10, long dataPointer = 3)
        {
            // Forces bit 4 on: the default 3 becomes 7, and a value that already has that bit is
            // unchanged.
            dataPointer = dataPointer | 4;
            // The raw report details are placed in the request items before the timeline operation
            // object is built.
            HttpContext.Items["payload"] = reportDetails;
            int loggedInUserId = AppAuthenticator.GetLoggedInUserId();
            int scopeId = DynamicScopeManager.GetScopeId(1);
            var data = Operations.Statistics.ComponentDataModelHelper.TimeLineDataModelStaticOperation.GetTimeLineOperationObject(99, scopeId, loggedInUserId, DateTime.MinValue, DateTime.MinValue);
            // A null date becomes DateTime.MinValue. If no operation object is returned, nothing
            // is computed and the endpoint returns null.
            data?.Compute(dataSources, new { periodType, thumbnailUserPageSize = ThumbnailUserPageSize, dataPointer, constantDate = date?.Date ?? DateTime.MinValue });

            return data?.CustomResponseBag;
        }
    }
}
