using System;
using System.Collections.Generic;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class SignedInReportTests
    {
        public SignedInReportTests(ProductStart start) { }

        // An Office 365 super admin signs in (AppAuthenticator.CreateSession issues the product's forms cookie);
        // the next request carries that cookie and calls api/reports/default with no delegation context of its
        // own, so the read runs in the signed-in account's context, with the report's default columns as the
        // reports-attributes sheet gives them (profile 0).
        [Fact]
        public void SignedInSuperAdminReadsTheRowsOfAReport()
        {
            AdminAuditReport.Define();
            var target = "signedin-" + Guid.NewGuid().ToString("N");
            var admin = new Account
            {
                id = 7161, objectId = Guid.NewGuid(), sourceObjectId = Guid.NewGuid(), dataSourceType = 1, dataSourceTypeId = 1,
                displayName = "Report Admin", loginName = "report.admin@example.com", isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(admin));
                foreach (var column in new[] { AdminAuditReport.WhatTime, AdminAuditReport.ActionName, AdminAuditReport.TargetName })
                    ProfiledReportAttributesCache.Put(new ProfiledReportAttributes(0, 1, ProfiledAttributesConfigTypes.Report,
                        new ReportsAttributes { configTypeId = AdminAuditReport.ReportId, attributeId = column, priority = column - AdminAuditReport.WhatTime + 1 }));
                for (var i = 0; i < 3; i++)
                    Assert.True(DBService.Insert(new AccountAudit { actionName = "Enable", targetName = target, whatTime = DateTime.UtcNow.AddMinutes(-i) }));
            }

            using (new SignedInRequest(admin.id))
            {
                Assert.Equal(admin.id, DelegationContext.GetCurrentContext().userId);
                var result = (ReportsResult)new ReportsController().reports(AdminAuditReport.ReportId, 1, 10, new ReportDetails
                {
                    easyFilterForServer = new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) }
                }, getCount: true);
                Assert.Equal(3, ((IPagedList)result.pagedList).CompactItems.Count);
            }
        }
    }
}
