using System;
using Xunit;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.StatsCollection;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Exchange
{
    [Collection("Product start")]
    public class MailAnalyticsStatsTests
    {
        public MailAnalyticsStatsTests(ProductStart start) { }

        // The mail analytics sync takes a message of a deleted folder out of its mailbox's totals
        // (ComputeFolderStat.RemovedMessageStatForDeletedFolder): an unread one leaves the unread count too.
        [Fact]
        public void UnreadMessageOfADeletedFolderLeavesTheMailboxUnreadCount()
        {
            var stats = new MailboxStats { tenantId = Random.Shared.Next(100_000, 1_000_000), mailboxId = Guid.NewGuid(), mailboxStatType = 1, totalItemComputed = 2, unreadItemCountComputed = 1 };
            using (DelegationContext.App)
                Assert.True(TableCache.Put(stats, false));
            var cache = new ExchangeDataCache();

            new ComputeFolderStat().RemovedMessageStatForDeletedFolder(new MailboxMessages { isRead = false }, stats.cacheId, cache);

            var after = cache.Get<MailboxStats>(stats.cacheId);
            Assert.Equal(1, after.totalItemComputed);
            Assert.Equal(0, after.unreadItemCountComputed);
        }

        // A sent message's SPF verdict was never counted (the header counters count received mail only), so taking the
        // message out of the mailbox's totals leaves the SPF counter where it was.
        [Fact]
        public void SentMessageOfADeletedFolderLeavesTheHeaderCounters()
        {
            var stats = Stats(new MailboxStats { totalItemComputed = 1, sentItems = 1 });
            var cache = new ExchangeDataCache();

            new ComputeFolderStat().RemovedMessageStatForDeletedFolder(new MailboxMessages { isRead = true, deliveryStatus = (int)DeliveryStatus.Sent, spf = (int)Header_SpfResult.SpfPass }, stats.cacheId, cache);

            Assert.Equal(0, cache.Get<MailboxStats>(stats.cacheId).spfPass);
        }

        // A message sent to an internal and an external recipient counts in both sent counters; taking it out takes it
        // out of both.
        [Fact]
        public void MessageSentInsideAndOutsideLeavesBothSentCounters()
        {
            var stats = Stats(new MailboxStats { totalItemComputed = 1, sentItems = 1, sentInternally = 1, sentExternally = 1 });
            var cache = new ExchangeDataCache();

            new ComputeFolderStat().RemovedMessageStatForDeletedFolder(new MailboxMessages { isRead = true, deliveryStatus = (int)DeliveryStatus.Sent, EmailType = (int)(EmailType.SentInternally | EmailType.SentExternally) }, stats.cacheId, cache);

            var after = cache.Get<MailboxStats>(stats.cacheId);
            Assert.Equal(0, after.sentInternally);
            Assert.Equal(0, after.sentExternally);
        }

        // A received message with two file attachments (as the sync records them) leaves the attachment counters too.
        [Fact]
        public void MessageWithAttachmentsOfADeletedFolderLeavesTheAttachmentCounters()
        {
            var stats = Stats(new MailboxStats
            {
                totalItemComputed = 1, receivedItems = 1, itemWithAttachment = 1,
                totalAttachmentsCount = 2, totalAttachmentsSize = 500, receivedAttachmentsCount = 2, receivedAttachmentsSize = 500
            });
            var cache = new ExchangeDataCache();

            new ComputeFolderStat().RemovedMessageStatForDeletedFolder(new MailboxMessages
            {
                isRead = true, deliveryStatus = (int)DeliveryStatus.Received, allAttachmentsCount = 2, allAttachmentSize = 500,
                messageAttachmentContext = (int)MessageAttachmentContext.File_As_Link_or_Copy
            }, stats.cacheId, cache);

            var after = cache.Get<MailboxStats>(stats.cacheId);
            Assert.Equal(0, after.itemWithAttachment);
            Assert.Equal(0, after.totalAttachmentsCount);
            Assert.Equal(0, after.totalAttachmentsSize);
            Assert.Equal(0, after.receivedAttachmentsCount);
            Assert.Equal(0, after.receivedAttachmentsSize);
        }

        /// <summary>A mailbox's totals, stored in the table cache under a mailbox of their own.</summary>
        private static MailboxStats Stats(MailboxStats stats)
        {
            stats.tenantId = Random.Shared.Next(100_000, 1_000_000);
            stats.mailboxId = Guid.NewGuid();
            stats.mailboxStatType = 1;
            using (DelegationContext.App)
                Assert.True(TableCache.Put(stats, false));
            return stats;
        }
    }
}
