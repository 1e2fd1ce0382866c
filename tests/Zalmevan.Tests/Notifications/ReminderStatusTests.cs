using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Controller;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Notifications
{
    [Collection("Product start")]
    public class ReminderStatusTests
    {
        public ReminderStatusTests(ProductStart start) { }

        // The default reminder rule of the Office 365 notification rules workbook (notificationRules.xls) is stored at
        // start with its template, over the users report, as notification/templates answers it.
        [Fact]
        public void TheWorkbooksReminderRuleIsStoredWithItsTemplate()
        {
            using (MicroserviceContext.ForProduct(1))
            using (DelegationContext.App)
            {
                var template = Assert.Single(NTemplateHandler.GetTemplates(), t => t.profileId == 1);
                var rule = Assert.Single(template.notificationRules);
                Assert.Equal((-1L, 812501), (rule.ruleId, rule.reportId));
            }
        }

        // A reminder sent to a user keeps its assignee type when it is stored and read back.
        [Fact]
        public void AStoredReminderKeepsItsAssigneeType()
        {
            var reminder = new TemplateNotification
            {
                productType = 1, id = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L, templateId = 1, entityDisplayName = "Guest user",
                notifiedTime = DateTime.UtcNow, assignees = 1, assigneeType = (int)ReminderAssigneeType.User
            };
            using (DelegationContext.App)
            {
                Assert.True(DBService.Insert(reminder));
                Assert.Equal((int)ReminderAssigneeType.User, TemplateNotification.Get(reminder.id, 1).assigneeType);
            }
        }

        // A policy that sends its user mails and, later the same day, its recipient mails keeps a daily count of its
        // own for each mail type.
        [Fact]
        public void EachMailTypeKeepsItsOwnDailyCount()
        {
            var template = new NotifierTemplate { profileId = 900000 + Math.Abs(Guid.NewGuid().GetHashCode() % 100000) };
            using (DelegationContext.App)
            {
                TemplateNotificationCount.UpdateNotificationCount(template, MailTemplateType.user, 2);
                TemplateNotificationCount.UpdateNotificationCount(template, MailTemplateType.recipient, 3);
                TemplateNotificationCount.UpdateNotificationCount(template, MailTemplateType.user, 1);
                var counts = NTemplateHandler.GetTemplateNotificationCounts(new List<int> { template.profileId });
                Assert.Equal(new[] { (0, 3), (1, 3) }, counts.OrderBy(c => c.mailType).Select(c => (c.mailType, c.notificationCount)));
            }
        }

        // A sent reminder of the Office 365 portal (product 1) that will resolve is disabled through
        // notification/reminder/updateStatus/{id}: it is stored disabled and moved back to Created, so that enabling
        // it later restores it.
        [Fact]
        public void DisablingARealizedReminderStoresItDisabledAndBackInCreated()
        {
            var admin = new Account
            {
                id = 7281, objectId = Guid.NewGuid(), displayName = "Reminder Admin", loginName = "reminder.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            var reminder = new TemplateNotification
            {
                productType = 1, id = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L, templateId = 1, entityDisplayName = "Guest user",
                notifiedTime = DateTime.UtcNow, status = 1, resolveStatus = (int)ReminderResolveStatus.RealizedWillResolve
            };
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(admin));
                Assert.True(DBService.Insert(reminder));
            }

            using (MicroserviceContext.ForProduct(1))
            using (DelegationContext.User(admin.id))
                Assert.Equal(ApiResponse.SUCCESS, new NotificationController().UpdateAtiveStatus(reminder.id, 0).status);

            using (DelegationContext.App)
            {
                var stored = DBService.FetchDatabaseFirstItem<TemplateNotification>(Restrictions.And(Restrictions.Eq("productType", 1), Restrictions.Eq("id", reminder.id)));
                Assert.Equal(0, stored.status);
                Assert.Equal((int)ReminderResolveStatus.Created, stored.resolveStatus);
            }
        }

        // A usage monitor entry, as the reminders by assignee register one, made for a type not yet known keeps the
        // back-track types it is given: its stored row lists them.
        [Fact]
        public void ANewUsageMonitorEntryKeepsItsBackTrackTypes()
        {
            var name = "Zalmevan.Tests.Notifications.Plan" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                ObjectUsageMonitorMetaInfo.AddMetaInfo(name, new HashSet<string> { "Zalmevan.Tests.Notifications.Policy" }, new HashSet<string> { "Zalmevan.Tests.Notifications.Group" });
                Assert.Equal("Zalmevan.Tests.Notifications.Group", DBService.FetchDatabaseFirstItem<ObjectUsageMonitorMetaInfo>(Restrictions.Eq("Name", name)).BackTrackOn);
            }
        }

        // A usage monitor entry, as a notification template registers one for its report's model, whose used-on type
        // is not a known persistent model: the monitored type's configuration is still loaded.
        [Fact]
        public void AUsageMonitorEntryUsedOnAnUnknownTypeIsLoaded()
        {
            using (DelegationContext.App)
            {
                ObjectUsageMonitorMetaInfo.AddMetaInfo(typeof(ProductDriveConsumption).FullName,
                    new HashSet<string> { "Zalmevan.Tests.Notifications.Unknown" + Guid.NewGuid().ToString("N") }, new HashSet<string>(),
                    MonitoringType.Manual, false);
                Assert.True(ObjectUsageMonitorConfig.IsObjectConfigExists(typeof(ProductDriveConsumption), false));
            }
        }

        // The summary table of such an entry gives the unknown used-on type one column under the default category.
        [Fact]
        public void ASummaryTableUsedOnAnUnknownTypeHasItsColumn()
        {
            var config = new ObjectUsageMonitorConfig { Type = typeof(ProductDriveConsumption), UsedOn = new HashSet<string> { "Zalmevan.Tests.Notifications.Unknown" } };
            Assert.Contains("Unknown", ObjectUsageMonitoringInfo.GetSummaryTableNormalProperties(config, false).Keys);
        }
    }
}
