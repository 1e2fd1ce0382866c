using System;
using System.Collections.Generic;
using System.Threading;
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
        // on hold. The window its run checks (GetIntervalFilter: after the last check, before the run's end)
        // holds the audit rows stored after the policy and not the one stored before it.
        [Fact]
        public void NewEventsPolicyIsHeldForLicenceAndItsWindowHoldsTheRowsStoredAfterIt()
        {
            AdminAuditReport.Define();
            var admin = new Account
            {
                id = 7002, objectId = Guid.NewGuid(), displayName = "Alert Admin", loginName = "alert.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            var target = "alert-" + Guid.NewGuid().ToString("N");
            Action<string> store = action =>
            {
                using (DelegationContext.App)
                    Assert.True(DBService.Insert(new AccountAudit
                    {
                        actionName = action, whoDidAccountId = admin.id, targetName = target, whatTime = DateTime.UtcNow
                    }));
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(admin));

            store("Before policy");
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
            // Times are stored and compared to the second.
            Thread.Sleep(1100);
            store("Create policy");
            store("Edit policy");
            Thread.Sleep(1100);

            var window = stored.GetIntervalFilter(DateTime.UtcNow);
            Assert.Equal(2, window.Count);
            Assert.All(window, rule => Assert.Equal(AdminAuditReport.WhatTime, rule.id));
            using (DelegationContext.App)
                Assert.Equal(2, ReportHelper.GetCount(new ReportDetails
                {
                    reportId = AdminAuditReport.ReportId, intelligentFilters = window,
                    easyFilterForServer = new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) }
                }));
        }
    }
}
