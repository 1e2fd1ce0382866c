using System;
using System.Collections.Generic;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Alerting.Controllers;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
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

        // A "new events" policy created through api/alerts/policy/create on an unlicensed installation is put
        // on hold, and its scheduled job (ScheduledAlertJob) refuses to start it. The window its run checks runs
        // from the last check (set back as api/alerts/policy/updateLastCheckedTime sets it) to the audit
        // collection delay (60 minutes) before the run: it holds the rows stored inside it, not the one before
        // the last check nor the one still within the delay.
        [Fact]
        public void HeldPolicyIsRefusedAndItsWindowEndsAtTheAuditCollectionDelay()
        {
            AdminAuditReport.Define();
            var admin = new Account
            {
                id = 7002, objectId = Guid.NewGuid(), displayName = "Alert Admin", loginName = "alert.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            var target = "alert-" + Guid.NewGuid().ToString("N");
            var now = DateTime.UtcNow;
            Action<string, int> store = (action, minutesAgo) =>
            {
                using (DelegationContext.App)
                    Assert.True(DBService.Insert(new AccountAudit
                    {
                        actionName = action, whoDidAccountId = admin.id, targetName = target, whatTime = now.AddMinutes(-minutesAgo)
                    }));
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(admin));

            var policy = new AlertPolicy
            {
                name = "Admin actions " + target, severity = 20,
                reportDetails = new ReportDetails { reportId = AdminAuditReport.ReportId },
                alertSettings = new AlertSettings { type = AlertSettingsType.NewEvents, alertRaiseMethod = AlertRaiseMethod.Single }
            };
            using (DelegationContext.User(admin.id))
                new AlertsController().create(policy);
            var stored = TableCache.Get<AlertPolicy>(policy.id.ToString());
            Assert.Equal((int)AlertPolicyHandler.Status.OnHoldCreated, stored.status);
            Assert.True(AlertPolicyHandler.UpdateLastCheckedTime(stored, now.AddHours(-3)));
            store("Before last check", 200);
            store("Create policy", 150);
            store("Edit policy", 100);
            store("Delete policy", 30);

            Assert.False(new ScheduledAlertJob().CanStart((int)policy.id).isSuccess);

            var window = stored.GetIntervalFilter(now.AddMinutes(-AlertScheduler.auditCollectionDelay));
            using (DelegationContext.App)
                Assert.Equal(2, ReportHelper.GetCount(new ReportDetails
                {
                    reportId = AdminAuditReport.ReportId, intelligentFilters = window,
                    easyFilterForServer = new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) }
                }));
        }
    }
}
