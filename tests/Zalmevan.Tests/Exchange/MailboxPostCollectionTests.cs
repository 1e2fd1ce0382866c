using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Exchange
{
    [Collection("Product start")]
    public class MailboxPostCollectionTests
    {
        public MailboxPostCollectionTests(ProductStart start) { }

        // An interrupted Exchange sync resumes (ExchangeSyncJob.Start with saved progress) on the mailbox rows
        // already stored in the updating partition: the processor takes every mailbox of the tenant through
        // the per-mailbox pass, stores it back marked done and on hold where a hold is set, and writes the day's
        // trend row of each. The tenant has no Exchange Online access here, so each per-mailbox cmdlet returns
        // nothing and a mailbox counts as never logged in.
        [Fact]
        public void ResumedCollectionStoresEachMailboxDoneWithItsHoldAndTrend()
        {
            // A tenant of its own each run: the trend row is written on the tenant's first sync of the day only.
            int tenantId = Random.Shared.Next(100_000, 1_000_000);
            var held = new Mailbox { TenantId = tenantId, Guid = Guid.NewGuid(), Alias = "held", DisplayName = "Held Box", UserPrincipalName = "held@contoso.example", RecipientTypeDetails = (long)RecipientTypeDetails.UserMailbox, LitigationHoldEnabled = true, InPlaceHolds = "[]" };
            var removed = new Mailbox { TenantId = tenantId, Guid = Guid.NewGuid(), Alias = "removed", DisplayName = "Removed Box", UserPrincipalName = "removed@contoso.example", RecipientTypeDetails = (long)RecipientTypeDetails.UserMailbox, LitigationHoldEnabled = true, InPlaceHolds = "[]", MailboxDeletionType = (int)MailboxDeletionType.SoftDeletedByRemove };
            var plain = new Mailbox { TenantId = tenantId, Guid = Guid.NewGuid(), Alias = "plain", DisplayName = "Plain Box", UserPrincipalName = "plain@contoso.example", RecipientTypeDetails = (long)RecipientTypeDetails.UserMailbox, InPlaceHolds = "[]" };

            var task = TaskInfo.Get<ExchangeSyncJob>(tenantId).PrepareInterrupted();
            using (DelegationContext.App)
            using (TaskContext.SetTaskContext(task))
            {
                // What the interrupted run left: its new partitions, with the mailboxes that Get-Mailbox gave.
                foreach (var type in new[] { typeof(Mailbox), typeof(MailboxPermission), typeof(InboxRule), typeof(MailboxMessageConfiguration), typeof(MobileDevice), typeof(ForwardingRecipient), typeof(MailboxPermissionOneToOne), typeof(UsersWisePermission) })
                    MultiTenantTableManager.CreateNewPartitionForType(type, tenantId);
                Assert.True(MultiTenantTableManager.Insert(held));
                Assert.True(MultiTenantTableManager.Insert(plain));
                Assert.True(MultiTenantTableManager.Insert(removed));

                var progress = new Dictionary<string, object>
                {
                    { "initiator", 0L },
                    { "dataCollectionProgress", new DataCollectionProgress(tenantId, false, true) },
                    { "postCollection", true }
                };
                task.Start();
                new ExchangeDataProcessor(tenantId, 0).Collect(progress);

                var stored = DBService.FetchDatabaseItems<Mailbox>(Restrictions.In(nameof(Mailbox.Guid), new[] { held.Guid, plain.Guid, removed.Guid })).ToDictionary(m => m.Alias);
                Assert.Equal(new[] { "held", "plain", "removed" }, stored.Keys.OrderBy(a => a));
                Assert.All(stored.Values, m => Assert.True(m.HasDonePostDataCollection && m.HasDonePostDataCollectionJob && m.IsNeverLoggedIn));
                Assert.True(stored["held"].OnHold);
                Assert.False(stored["plain"].OnHold);
                Assert.False(stored["removed"].OnHold);

                // A soft-deleted mailbox gets neither a hold mark nor a trend row.
                var trends = DBService.FetchDatabaseItems<MailboxTrend>(Restrictions.In(nameof(MailboxTrend.Guid), new[] { held.Guid, plain.Guid, removed.Guid }));
                Assert.Equal(new[] { held.Guid, plain.Guid }.OrderBy(g => g), trends.Select(t => t.Guid).OrderBy(g => g));
            }
        }

        // The per-mailbox pass merges each mailbox's statistics into it (Mailbox.UpdateMailboxStatistics): deleted items
        // above the recoverable items quota, and above its warning quota, mark the mailbox over them.
        [Fact]
        public void DeletedItemsOverTheRecoverableItemsQuotaMarkTheMailboxOverIt()
        {
            var mailbox = new Mailbox { RecoverableItemsQuota = 100, RecoverableItemsWarningQuota = 80 };
            mailbox.UpdateMailboxStatistics(new MailboxStatistics { TotalDeletedItemSize = 120 }, true, false);
            Assert.True(mailbox.IsOverRecoverableItemsQuota);
            Assert.True(mailbox.IsOverRecoverableItemsWarningQuota);
        }
    }
}
