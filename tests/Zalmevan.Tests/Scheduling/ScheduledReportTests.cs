using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Controllers;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Reporting;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Scheduling
{
    [Collection("Product start")]
    public class ScheduledReportTests
    {
        public ScheduledReportTests(ProductStart start) { }

        private static readonly Account Owner = new Account
        {
            id = 7211, objectId = Guid.NewGuid(), displayName = "Schedule Owner", loginName = "schedule.owner@example.com",
            isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
        };

        // A daily 9:30 PM schedule of the admin actions report, created through office365/schedules/reportschedules/create
        // as the owner in the Office 365 portal (product 1).
        private static ScheduledReportInfo Create(string name)
        {
            AdminAuditReport.Define();
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(Owner));
            var schedule = new ScheduledReportInfo
            {
                name = name, scheduleType = (int)PeriodType.Daily, time = "[9,30,1]", status = 1,
                reportsDetailsObject = new Dictionary<int, ReportDetails> { { AdminAuditReport.ReportId, new ReportDetails { reportId = AdminAuditReport.ReportId } } }
            };
            ApiResponse answer;
            using (MicroserviceContext.ForProduct(1))
            using (DelegationContext.User(Owner.id))
                answer = new ScheduledReportsController().create(schedule);
            Assert.Equal(ApiResponse.SUCCESS, answer.status);
            return schedule;
        }

        // The stored schedule is listed, its in-process Quartz job fires next at 21:30 (local time), and delete/{id}
        // removes the row.
        [Fact]
        public void CreatedScheduleIsListedFiresAtItsTimeAndIsDeleted()
        {
            var name = "Daily admin actions " + Guid.NewGuid().ToString("N");
            var schedule = Create(name);

            using (MicroserviceContext.ForProduct(1))
            using (DelegationContext.User(Owner.id))
            {
                var listed = (List<ScheduledReportInfo>)((Dictionary<string, object>)new ScheduledReportsController().getReportschedules(name))["reportschedules"];
                Assert.Equal(schedule.id, Assert.Single(listed).id);
                var next = ScheduleReportOrganizer.GetNextFireTime(schedule.id);
                Assert.Equal(new TimeSpan(21, 30, 0), next.TimeOfDay);
                Assert.InRange(next - DateTime.Now, TimeSpan.Zero, TimeSpan.FromDays(3));

                Assert.Equal(ApiResponse.SUCCESS, new ScheduledReportsController().delete(schedule.id).status);
                Assert.Null(ScheduledReportInfo.GetScheduledReportInfo(schedule.id));
            }
        }

        // reportschedules/nextFireTimes answers the next five runs of a cron expression (local time), one a day for a
        // daily one.
        [Fact]
        public void NextFireTimesOfADailyCronAreTheNextFiveDays()
        {
            var answer = new ScheduledReportsController().getNextFireTime("0 30 21 ? * *", Owner.id);

            Assert.Equal(ApiResponse.SUCCESS, answer.status);
            var times = ((List<string>)answer.data).Select(DateTime.Parse).ToList();
            Assert.Equal(5, times.Count);
            Assert.All(times, t => Assert.Equal(new TimeSpan(21, 30, 0), t.TimeOfDay));
            Assert.InRange(times[0] - DateTime.Now, TimeSpan.Zero, TimeSpan.FromDays(1));
            Assert.All(times.Skip(1).Zip(times), pair => Assert.Equal(TimeSpan.FromDays(1), pair.First - pair.Second));
        }

        // Another admin, signed in, asks to receive the schedule (reportschedules/subscribeRequest: the request is stored
        // before the mail to the owner goes out), the owner approves it (subscribe) and then drops the subscriber
        // (unsubscribe).
        [Fact]
        public void ApprovedSubscriberIsAddedAndUnsubscribeRemovesHim()
        {
            var schedule = Create("Subscribed admin actions " + Guid.NewGuid().ToString("N"));
            var requester = new Account
            {
                id = 7212, objectId = Guid.NewGuid(), displayName = "Report Reader", loginName = "report.reader@example.com", mail = "reader@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(requester));

            using (new SignedInRequest(requester.id))
            {
                using (MicroserviceContext.ForProduct(1))
                    new ScheduledReportsController().SubscribeRequest(schedule.id);
            }
            SchedulerSubscribeDetails request;
            using (DelegationContext.App)
                request = Assert.Single(DBService.FetchDatabaseItems<SchedulerSubscribeDetails>(NHibernate.Criterion.Restrictions.Eq("schedulerId", schedule.id)));
            Assert.Equal("reader@example.com", request.requestedEmail);

            using (MicroserviceContext.ForProduct(1))
            using (DelegationContext.User(Owner.id))
            {
                Assert.Equal(ApiResponse.SUCCESS, new ScheduledReportsController().Subscribe(request.subscribeRequestedId.ToString(), true).status);
                Assert.Equal("reader@example.com", ScheduledReportInfo.GetScheduledReportInfo(schedule.id).subscribersList);

                Assert.Equal(ApiResponse.SUCCESS, new ScheduledReportsController().UnSubscribe(schedule.id, "reader@example.com").status);
                Assert.Equal("", ScheduledReportInfo.GetScheduledReportInfo(schedule.id).subscribersList);
                new ScheduledReportsController().delete(schedule.id);
            }
        }
    }
}
