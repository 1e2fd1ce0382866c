using System;
using System.Collections.Generic;
using System.Reflection;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Alerting.Controllers;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Reporting;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Alerts
{
    [Collection("Product start")]
    public class AlertPolicyRunTests
    {
        public AlertPolicyRunTests(ProductStart start) { }

        private static readonly Account Admin = new Account
        {
            id = 7002, objectId = Guid.NewGuid(), displayName = "Alert Admin", loginName = "alert.admin@example.com",
            isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
        };

        // A "new events" policy over the admin audit rows of one target, created through api/alerts/policy/create
        // as the Office 365 portal (product 1) calls it.
        private static AlertPolicy Create(string target)
        {
            AdminAuditReport.Define();
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(Admin));
            var policy = new AlertPolicy
            {
                name = "Admin actions " + target, severity = 20,
                reportDetails = new ReportDetails
                {
                    reportId = AdminAuditReport.ReportId,
                    unSavedFilterRules = new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) }
                },
                alertSettings = new AlertSettings { type = AlertSettingsType.NewEvents, alertRaiseMethod = AlertRaiseMethod.Single }
            };
            using (MicroserviceContext.ForProduct(1))
            using (DelegationContext.User(Admin.id))
                new AlertsController().create(policy);
            return TableCache.Get<AlertPolicy>(policy.id.ToString());
        }

        // On an unlicensed installation the new policy is put on hold, and its scheduled job refuses to start it.
        [Fact]
        public void PolicyCreatedUnlicensedIsHeldAndItsJobRefusesToStart()
        {
            var policy = Create("held-" + Guid.NewGuid().ToString("N"));

            Assert.Equal((int)AlertPolicyHandler.Status.OnHoldCreated, policy.status);
            Assert.False(new ScheduledAlertJob().CanStart((int)policy.id).isSuccess);
        }

        // Policy ids are counted in memory and shifted into a custom range; after a restart (the counter reset) the
        // next id follows the stored policies, their shift taken off once.
        [Fact]
        public void NextPolicyIdAfterARestartFollowsTheStoredPolicies()
        {
            var policy = Create("ids-" + Guid.NewGuid().ToString("N"));

            SequenceIdGenerator.Reset<AlertPolicy>();
            using (DelegationContext.App)
                Assert.Equal(policy.id + 1, AlertEngine.GetNextAlertPolicyId());
        }

        // An export of an alert with two filter groups (ExportNow with filtersInfo) keys each group's details by its
        // filter and all by the alert's one report: the schedule info made for the export holds that report once.
        [Fact]
        public void ExportInfoOfTwoFilterGroupsHoldsTheirReportOnce()
        {
            var policy = new AlertPolicy { id = 7003, name = "Two groups", addedBy = Admin.id };
            var groups = new Dictionary<string, ReportDetails>
            {
                { "Mailbox a", new ReportDetails { reportId = AdminAuditReport.ReportId } },
                { "Mailbox b", new ReportDetails { reportId = AdminAuditReport.ReportId } }
            };

            var info = ScheduledAlertJob.PrepareScheuleReportInfoObject(policy, groups);

            Assert.Equal(AdminAuditReport.ReportId, Assert.Single(info.reportsDetailsObject).Key);
        }

        // The job's run (Start, as the task manager calls it once CanStart passes) checks the window from the
        // last check (set back as api/alerts/policy/updateLastCheckedTime sets it) to the audit collection delay
        // (60 minutes) before now, and stores one alert for the audit rows in it: their count, first and last time.
        [Fact]
        public void RunStoresOneAlertForTheRowsInItsWindow()
        {
            var target = "alert-" + Guid.NewGuid().ToString("N");
            // Times are stored and compared to the second.
            var now = DateTime.UtcNow;
            Action<int> store = minutesAgo =>
            {
                using (DelegationContext.App)
                    Assert.True(DBService.Insert(new AccountAudit
                    {
                        actionName = "Edit policy", whoDidAccountId = Admin.id, targetName = target, whatTime = now.AddMinutes(-minutesAgo)
                    }));
            };
            var policy = Create(target);
            Assert.True(AlertPolicyHandler.UpdateLastCheckedTime(policy, now.AddHours(-3)));
            store(200);
            store(150);
            store(100);
            store(30);

            using (TaskContext.SetTaskContext(TaskInfo.Get<ScheduledAlertJob>((int)policy.id).PrepareNew(Admin.id, policy.name)))
                new ScheduledAlertJob().Start((int)policy.id);

            using (DelegationContext.App)
            {
                var alert = Assert.Single(DBService.FetchDatabaseItems<Zalmevan.ProductCore.Essentials.Alerting.Alerts>(
                    Restrictions.Eq(Zalmevan.ProductCore.Essentials.Alerting.Alerts.Fields.alertPolicyId, policy.id)));
                Assert.Equal(2, alert.count);
                Assert.Equal(now.AddMinutes(-150), alert.startDateTime, TimeSpan.FromSeconds(1));
                Assert.Equal(now.AddMinutes(-100), alert.endDateTime, TimeSpan.FromSeconds(1));
            }

            // The policies overview (api/alerts/policy/overview) counts that alert for its policy.
            using (MicroserviceContext.ForProduct(1))
            using (DelegationContext.User(Admin.id))
            {
                var overview = (Dictionary<string, object>)new AlertsController().GetAlertPoliciesOverView();
                Assert.Equal(1, ((Dictionary<long, Dictionary<int, AlertStatProps>>)overview["PolicyWiseAlertStatus"])[policy.id][-1].count);
            }
        }

        // A policy that mails its alerts to one recipient (its notify profile's e-mail channel, as the policy screen
        // saves it).
        private static AlertPolicy Notifying(string recipient)
        {
            var policy = Create("summary-" + Guid.NewGuid().ToString("N"));
            using (DelegationContext.App)
            {
                var notify = new Notify("Summary " + recipient, "", false);
                notify.PrepareNew<Notify>(ConfigurationProfileType.Notify);
                notify.SendNotifyOn.Add(NotifyType.Email);
                notify.Notifies[NotifyType.Email] = new EmailNotifyInfo { IsEnabled = true, Recipients = new EmailRecipients { ToRecipients = { new RecipientIdentity { Email = recipient } } } };
                Assert.True(DBService.Insert(notify));
                policy.NotifyId = notify.profileId;
                Assert.True(DBService.Update(policy));
            }
            return policy;
        }

        // The summary of yesterday's alerts that the daily morning job mails (SendTemplateMail.TriggerSummaryForLimitExceededPolicies),
        // per recipient, with the filter that job gives for the recipients' policies.
        private static Dictionary<NotifyType, Dictionary<string, dynamic>> Summary(Func<List<AlertPolicyToRecipient>, Dictionary<string, DateTime>, List<AlertPolicyToRecipient>> policyFilter)
        {
            using (DelegationContext.App)
                return (Dictionary<NotifyType, Dictionary<string, dynamic>>)typeof(SendTemplateMail).GetMethod("GetAlertSummaryContent", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { "", "1", policyFilter });
        }

        // A recipient whose policies raised no alert yesterday gets no summary; the summaries of the others are made.
        [Fact]
        public void DailySummaryLeavesOutARecipientWhosePoliciesRaisedNoAlert()
        {
            var recipient = "summary-" + Guid.NewGuid().ToString("N") + "@example.com";
            Notifying(recipient);

            Assert.DoesNotContain(recipient, Summary(null)[NotifyType.Email].Keys);
        }

        // The job's filter (with includeOnlyExceeded, the policies that reached their notification limit) is given each
        // recipient's policies, and a recipient whose policies it drops gets no summary.
        [Fact]
        public void DailySummaryGivesTheRecipientsPoliciesToTheFilterAndLeavesOutThoseItDrops()
        {
            var recipient = "summary-" + Guid.NewGuid().ToString("N") + "@example.com";
            var policy = Notifying(recipient);
            var given = new List<AlertPolicyToRecipient>();

            var summary = Summary((policyToRecipients, dateValue) => { given.AddRange(policyToRecipients); return new List<AlertPolicyToRecipient>(); });

            Assert.Contains(new AlertPolicyToRecipient(policy.id, recipient), given);
            Assert.DoesNotContain(recipient, summary[NotifyType.Email].Keys);
        }
    }
}
