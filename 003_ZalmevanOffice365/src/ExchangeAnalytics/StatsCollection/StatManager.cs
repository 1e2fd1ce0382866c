/*
 * Makes sure empty mailbox-level and folder-level stat records exist before statistics are
 * gathered. Each check looks for existing records in TableCache and puts missing defaults into the
 * caller's ExchangeDataCache. It then writes that cache's whole set of the same type to TableCache
 * with one BulkUpdate. As a result, every record of that type already held in the passed cache is
 * written too, not only the new ones.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;


namespace Zalmevan.Office365.ExchangeAnalytics.StatsCollection
{
    public class StatManager
    {
        private static bool AddEmptyMailboxStat(ExchangeMailboxEntity mailbox, ExchangeDataCache exchangeDataCache, bool addViewable,
            bool addHidden)
        {
            var result = false;
            // The && short-circuits: an unrequested kind counts as success without a Put, and a
            // failed Put skips both the later Put and the BulkUpdate. For example, addViewable
            // false and addHidden true puts only the stat built with 2.
            if ((!addViewable || exchangeDataCache.Put(new MailboxStats(mailbox, 1))) &&
                (!addHidden || exchangeDataCache.Put(new MailboxStats(mailbox, 2))))
                result =
                    TableCache.BulkUpdate(exchangeDataCache.GetAll<MailboxStats>(), true);
            return result;
        }

        public static bool CheckMailboxStatExist(ExchangeMailboxEntity Mailbox, ExchangeDataCache exchangeDataCache)
        {
            var result = false;
            // The key suffixes 1 and 2 match the second MailboxStats constructor argument used for
            // the viewable and hidden stats in AddEmptyMailboxStat.
            var visibleStat = TableCache.Get<MailboxStats>($"{Mailbox.cacheId}:{1}");
            var hiddenStat = TableCache.Get<MailboxStats>($"{Mailbox.cacheId}:{2}");
            if (visibleStat == null || hiddenStat == null)
            {
                // Only the missing stat or stats are created. For example, if the :1 entry exists
                // but :2 does not, only the stat built with 2 is added.
                result =
                    AddEmptyMailboxStat(Mailbox, exchangeDataCache, visibleStat == null, hiddenStat == null);
                ExchAnalyticsLogger.ExchLog.Info($" Notice : PreCheck MailboxStat --> Created Empty Stat : {result}");
            }
            else
            {
                ExchAnalyticsLogger.ExchLog.Info(" Notice : PreCheck MailboxStat --> Stat Exist ");
                result = true;
            }

            return result;
        }

        private static bool AddEmptyFolderStat(MailboxFolders Folder, ExchangeDataCache exchangeDataCache)
        {
            // Copies the folder's identifying and status fields into a new FolderStats, and leaves
            // every other field at its default.
            FolderStats myFolderStats = new FolderStats();
            myFolderStats.tenantId = Folder.tenantId;
            myFolderStats.Guid = Folder.Guid;
            myFolderStats.mailboxId = Folder.mailboxId;
            myFolderStats.parentFolderId = Folder.parentFolderId;
            myFolderStats.folderType = Folder.foldertype;
            myFolderStats.folderVisibility = Folder.folderVisibility;
            myFolderStats.id = Folder.id;
            myFolderStats.deletedFolderStat = Folder.deletedFolder;
            myFolderStats.FolderdeletionStatus = Folder.folderDeletionStatus;
            myFolderStats.folderName = Folder.displayName;
            return exchangeDataCache.Put(myFolderStats);
        }

        public static bool CheckFolderStatExist(List<MailboxFolders> allFolders, ExchangeDataCache exchangeDataCache)
        {
            var statAdded = 0;
            foreach (var folder in allFolders)
            {
                // Folder stats are keyed in TableCache by the folder's own cacheId.
                var statExist = TableCache.Get<FolderStats>(folder.cacheId) != null;
                if (!statExist)
                {
                    if (!AddEmptyFolderStat(folder, exchangeDataCache))
                    {
                        ExchAnalyticsLogger.ExchLog.Error(
                            " Error : PreCheck FolderStat --> Failed to create Empty Stat for folder " + folder.maskedFolderReference);
                        // The first failure stops the loop, and no BulkUpdate runs. Stats already
                        // put for earlier folders stay in exchangeDataCache but are not written by
                        // this call.
                        return false;
                    }

                    statAdded++;
                }
            }

            // An empty folder list, or one where every stat exists, ends here with true and no
            // write.
            if (statAdded == 0)
            {
                ExchAnalyticsLogger.ExchLog.Info(" Notice : PreCheck FolderStat --> Stat Exist ");
                return true;
            }
            else
            {
                // With 3 folders of which 2 lack stats, statAdded is 2 and a single BulkUpdate
                // writes every FolderStats in the cache.
                var result = TableCache.BulkUpdate(exchangeDataCache.GetAll<FolderStats>(), true);
                ExchAnalyticsLogger.ExchLog.Info(
                    $" Notice : PreCheck FolderStat --> Created Empty Stat for {statAdded} folders : {result}");
                return result;
            }
        }
    }
}
