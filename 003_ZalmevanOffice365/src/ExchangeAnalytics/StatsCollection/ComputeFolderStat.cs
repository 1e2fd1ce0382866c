/*
 * Keeps running per-folder and per-mailbox message statistics in the ExchangeDataCache up to date
 * as messages are added, deleted, changed or lose their folder. Analyse, DeletedMessage and
 * FullChange find the cached FolderStats for a folder, then reach the MailboxStats through that
 * stat's mailboxCacheId, and hand both to UpdateStats. UpdateStats adds one message's
 * contributions with Op 1 or takes them away with Op -1. LimitedChanges and FullChange move only
 * the counters that a change touches, and the two RemovedXxxForDeletedFolder methods take a whole
 * folder or one message out of the mailbox totals alone. Failures are reported through two public
 * flags, statComputeStatus and referenceIssue, which keep their failed value for the life of the
 * instance.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;

namespace Zalmevan.Office365.ExchangeAnalytics.StatsCollection
{
    /// <summary>
    /// Holds no cached data of its own; its only state is the two status flags at the end, so one
    /// instance can be reused across messages, but the flags then reflect every earlier call on it.
    /// </summary>
    public class ComputeFolderStat
    {
    
        /// <summary>
        /// Adds a new message's contributions to its folder's and mailbox's statistics. If either
        /// cached stat is missing, nothing is counted, statComputeStatus turns false and an error
        /// is logged. The mailbox stat is located through the folder stat's mailboxCacheId, and
        /// thisMailboxCacheId is not read in this method. FullChange also calls it for messages
        /// that have no usable cached copy.
        /// </summary>
        public void Analyse(MailboxMessages newObj, MailboxFolders thisFolder, string thisMailboxCacheId, ExchangeDataCache exchangeDataCache)
        {
           
                // The lookup key is the folder's cacheId. A null result means no stats object is
                // cached for this folder, and the message then goes uncounted; no stats object is
                // created here.
                FolderStats thisFolderStat = new FolderStats().getCachedData(thisFolder.cacheId,exchangeDataCache);
                if (thisFolderStat == null)
                {
                    // Once false, this flag is not set back to true anywhere in this class, so a
                    // caller can check it after a batch of calls to learn whether any lookup
                    // failed.
                    statComputeStatus = false;                    
                    ExchAnalyticsLogger.ExchLog.Error("No Matching FolderStat Found id:"+thisFolder.id);
                }
                else
                {

                    // The mailbox stat is reached through the folder stat, so a folder stat that
                    // points at an uncached mailbox stops the update just as a missing folder stat
                    // does.
                    MailboxStats thisMailboxStat = new MailboxStats().getCachedData(thisFolderStat.mailboxCacheId,exchangeDataCache);
                    if (thisMailboxStat == null)
                    {
                        statComputeStatus = false;                      
                        ExchAnalyticsLogger.ExchLog.Error("No Matching MailboxStat Found");
                    }
                    else
                        UpdateStats(newObj, thisFolder, thisFolderStat, thisMailboxStat,exchangeDataCache,1);


                }
            
        }

        /// <summary>
        /// Applies one message to the counters with sign Op, where 1 counts it in and -1 takes it
        /// out. The same field tests pick the counters in both directions, so an Op -1 call undoes
        /// an earlier add exactly only when the message's fields still hold the values they had
        /// when it was added. Every folder stat counter changed here has a mailbox stat counterpart
        /// that moves with it. The folder object itself carries only the unread, total and size
        /// counters. Both stats are written back with Put at the end, and thisFolder is only
        /// changed in place.
        /// </summary>
        public void UpdateStats(MailboxMessages messObj, MailboxFolders thisFolder, FolderStats thisFolderStat, MailboxStats thisMailboxStat,ExchangeDataCache exchangeDataCache, int Op)
        {
            // Unread is counted when isRead is false. For example, deleting an unread message with
            // Op -1 lowers the unread counters on the folder, the folder stat and the mailbox stat
            // by one each.
            if (!messObj.isRead)
            {
                thisFolder.unreadItemComputed += Op;
                thisFolderStat.unreadItemCountComputed += Op;
                thisMailboxStat.unreadItemCountComputed += Op;
            }

            if (messObj.isDeliveryReceiptRequested == true)
            {
                thisFolderStat.deliveryReceiptRequested += Op;
                thisMailboxStat.deliveryReceiptRequested += Op;
            }

            if (messObj.isReadReceiptRequested == true)
            {
                thisFolderStat.readReceiptRequested += Op;
                thisMailboxStat.readReceiptRequested += Op;
            }

            // Only the three listed flag states have a counter. Any other flagStatus value leaves
            // flagged, notFlagged and complete unchanged, so their sum can fall short of the total
            // item count.
            if (messObj.flagStatus == (int) FlagStatus.Active)
            {
                thisFolderStat.flagged += Op;
                thisMailboxStat.flagged += Op;
            }
            else if (messObj.flagStatus == (int) FlagStatus.NotFlagged)
            {
                thisFolderStat.notFlagged += Op;
                thisMailboxStat.notFlagged += Op;
            }
            else if (messObj.flagStatus == (int) FlagStatus.Complete)
            {
                thisFolderStat.complete += Op;
                thisMailboxStat.complete += Op;
            }

            // The field names differ between the two stats: catagorizedItems on the folder and
            // catagorized on the mailbox. RemovedFolderStatForDeletedFolder uses this same
            // pairing.
            if (messObj.isCatagorized)
            {
                thisFolderStat.catagorizedItems += Op;
                thisMailboxStat.catagorized += Op;
            }

            // Any classification other than Focused lands in othersItems, so every message counted
            // here goes into exactly one of the two buckets.
            if (messObj.emailInferenceClassification == (int) InferenceClassification.Focused)
            {
                thisFolderStat.focusedItems += Op;
                thisMailboxStat.focusedItems += Op;
            }
            else
            {
                thisFolderStat.othersItems += Op;
                thisMailboxStat.othersItems += Op;
            }

            // An importance value other than High, Normal or Low adds to no importance counter.
            if (messObj.importanceFlag == (int)ImportanceFlag.High)
            {
                thisFolderStat.highImportance += Op;
                thisMailboxStat.highImportance += Op;
            }
            else if (messObj.importanceFlag == (int)ImportanceFlag.Normal)
            {
                thisFolderStat.normalImportance += Op;
                thisMailboxStat.normalImportance += Op;
            }
            else if (messObj.importanceFlag == (int)ImportanceFlag.Low)
            {
                thisFolderStat.lowImportance += Op;
                thisMailboxStat.lowImportance += Op;
            }


            // Folder fields are named sensitivityLabel_* and mailbox fields sensitivityLevel_*,
            // with mixed casing. A value outside the four listed levels is not counted.
            if (messObj.sensitivityFlag == (int) Sensitivity.Normal)
            {
                thisFolderStat.sensitivityLabel_normal += Op;
                thisMailboxStat.sensitivityLevel_Normal += Op;
            }
            else if (messObj.sensitivityFlag == (int) Sensitivity.Personal)
            {
                thisFolderStat.sensitivityLabel_Personal += Op;
                thisMailboxStat.sensitivityLevel_Personal += Op;
            }
            else if (messObj.sensitivityFlag == (int) Sensitivity.Private)
            {
                thisFolderStat.sensitivityLabel_Private += Op;
                thisMailboxStat.sensitivityLevel_Private += Op;
            }
            else if (messObj.sensitivityFlag == (int) Sensitivity.Confidential)
            {
                thisFolderStat.sensitivityLabel_confidential += Op;
                thisMailboxStat.sensitivityLevel_confidential += Op;
            }

            // The header-derived counters in this block, from SPF down to direction, are kept only
            // for received messages. Sent, draft and other messages skip the whole block but still
            // reach the totals below it.
            if (messObj.deliveryStatus == (int)DeliveryStatus.Received)
            {
                // At most one SPF counter moves per message, and a value matching none of the
                // seven listed results moves none.
                if (messObj.spf == (int)Header_SpfResult.SpfPass)
                {
                    thisFolderStat.spfPass += Op;
                    thisMailboxStat.spfPass += Op;
                }
                else if (messObj.spf == (int)Header_SpfResult.SpfFail)
                {
                    thisFolderStat.spfFail += Op;
                    thisMailboxStat.spfFail += Op;
                }
                else if (messObj.spf == (int)Header_SpfResult.SpfSoftFail)
                {
                    thisFolderStat.spfSoftfail += Op;
                    thisMailboxStat.spfSoftfail += Op;
                }
                else if (messObj.spf == (int)Header_SpfResult.SpfNeutral)
                {
                    thisFolderStat.spfNeutral += Op;
                    thisMailboxStat.spfNeutral += Op;
                }
                else if (messObj.spf == (int)Header_SpfResult.SpfNone)
                {
                    thisFolderStat.spfNone += Op;
                    thisMailboxStat.spfNone += Op;
                }
                else if (messObj.spf == (int)Header_SpfResult.SpfTempError)
                {
                    thisFolderStat.spfTemperror += Op;
                    thisMailboxStat.spfTemperror += Op;
                }
                else if (messObj.spf == (int)Header_SpfResult.SpfPermerror)
                {
                    thisFolderStat.spfPermerror += Op;
                    thisMailboxStat.spfPermerror += Op;
                }

                // DKIM has three tracked results, and any other value is ignored.
                if (messObj.dkim == (int) Header_DkimResult.DkimPass)
                {
                    thisFolderStat.dkimPass += Op;
                    thisMailboxStat.dkimPass += Op;
                }
                else if (messObj.dkim == (int) Header_DkimResult.DkimFail)
                {
                    thisFolderStat.dkimFail += Op;
                    thisMailboxStat.dkimFail += Op;
                }
                else if (messObj.dkim == (int) Header_DkimResult.DkimNone)
                {
                    thisFolderStat.dkimNone += Op;
                    thisMailboxStat.dkimNone += Op;
                }

                // DMARC follows the same pattern with four tracked results.
                if (messObj.dmarc == (int) Header_DmarcResult.DmarcPass)
                {
                    thisFolderStat.dmarcPass += Op;
                    thisMailboxStat.dmarcPass += Op;
                }
                else if (messObj.dmarc == (int) Header_DmarcResult.DmarcFail)
                {
                    thisFolderStat.dmarcFail += Op;
                    thisMailboxStat.dmarcFail += Op;
                }
                else if (messObj.dmarc == (int) Header_DmarcResult.DmarcBestGuessPass)
                {
                    thisFolderStat.dmarcBestguesspass += Op;
                    thisMailboxStat.dmarcBestguesspass += Op;
                }
                else if (messObj.dmarc == (int) Header_DmarcResult.DmarcNone)
                {
                    thisFolderStat.dmarcNone += Op;
                    thisMailboxStat.dmarcNone += Op;
                }

                // The composite-authentication result has four tracked values, and any other value
                // changes nothing.
                if (messObj.compauth == (int) Header_CompAuthResult.Pass)
                {
                    thisFolderStat.compAuthPass += Op;
                    thisMailboxStat.compAuthPass += Op;
                }
                else if (messObj.compauth == (int) Header_CompAuthResult.Fail)
                {
                    thisFolderStat.compAuthFail += Op;
                    thisMailboxStat.compAuthFail += Op;
                }
                else if (messObj.compauth == (int) Header_CompAuthResult.SoftFail)
                {
                    thisFolderStat.compAuthSoftfail += Op;
                    thisMailboxStat.compAuthSoftfail += Op;
                }
                else if (messObj.compauth == (int) Header_CompAuthResult.None)
                {
                    thisFolderStat.compAuthNone += Op;
                    thisMailboxStat.compAuthNone += Op;
                }

                // Only the two listed IPV values are counted. Any other value leaves ipvNvi and
                // ipvCal alone.
                if (messObj.header_ipv == (int) ASF_IPV.IPV_NoV4BecauseIPv6)
                {
                    thisFolderStat.ipvNvi += Op;
                    thisMailboxStat.ipvNvi += Op;
                }
                else if (messObj.header_ipv == (int) ASF_IPV.IPV_IPv4OK)
                {
                    thisFolderStat.ipvCal += Op;
                    thisMailboxStat.ipvCal += Op;
                }

                // header_cat is cast to uint and matched against the ASF_CAT members, also cast to
                // uint. There is no default case, so an unmatched value changes no counter. The
                // member CAT_OSPM feeds the field named catOsmp.
                switch ((uint)messObj.header_cat)
                {
                    case (uint) ASF_CAT.CAT_Amp:
                        thisFolderStat.catAmp += Op;
                        thisMailboxStat.catAmp += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Bulk:
                        thisFolderStat.catBulk += Op;
                        thisMailboxStat.catBulk += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Dimp:
                        thisFolderStat.catDimp += Op;
                        thisMailboxStat.catDimp += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Gimp:
                        thisFolderStat.catGimp += Op;
                        thisMailboxStat.catGimp += Op;
                        break;
                    case (uint) ASF_CAT.CAT_HPhsh:
                        thisFolderStat.catHphsh += Op;
                        thisMailboxStat.catHphsh += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Hspm:
                        thisFolderStat.catHspm += Op;
                        thisMailboxStat.catHspm += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Malw:
                        thisFolderStat.catMalw += Op;
                        thisMailboxStat.catMalw += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Phsh:
                        thisFolderStat.catPhsh += Op;
                        thisMailboxStat.catPhsh += Op;
                        break;
                    case (uint) ASF_CAT.CAT_OSPM:
                        thisFolderStat.catOsmp += Op;
                        thisMailboxStat.catOsmp += Op;
                        break;
                    case (uint) ASF_CAT.CAT_SAP:
                        thisFolderStat.catSap += Op;
                        thisMailboxStat.catSap += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Spm:
                        thisFolderStat.catSpm += Op;
                        thisMailboxStat.catSpm += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Spoof:
                        thisFolderStat.catSpoof += Op;
                        thisMailboxStat.catSpoof += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Uimp:
                        thisFolderStat.catUimp += Op;
                        thisMailboxStat.catUimp += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Ftbp:
                        thisFolderStat.catFtbp += Op;
                        thisMailboxStat.catFtbp += Op;
                        break;
                    case (uint) ASF_CAT.CAT_INTOS:
                        thisFolderStat.catIntos += Op;
                        thisMailboxStat.catIntos += Op;
                        break;
                    case (uint) ASF_CAT.CAT_Bimp:
                        thisFolderStat.catBimp += Op;
                        thisMailboxStat.catBimp += Op;
                        break;
                }

                // header_sfv uses the same switch shape against ASF_SFV. The Block member maps to
                // sfvBlk, and an unmatched value changes nothing.
                switch ((uint)messObj.header_sfv)
                {
                    case (uint) ASF_SFV.SFV_Block:
                        thisFolderStat.sfvBlk += Op;
                        thisMailboxStat.sfvBlk += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Nspm:
                        thisFolderStat.sfvNspm += Op;
                        thisMailboxStat.sfvNspm += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Sfe:
                        thisFolderStat.sfvSfe += Op;
                        thisMailboxStat.sfvSfe += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Ska:
                        thisFolderStat.sfvSka += Op;
                        thisMailboxStat.sfvSka += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Skb:
                        thisFolderStat.sfvSkb += Op;
                        thisMailboxStat.sfvSkb += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Ski:
                        thisFolderStat.sfvSki += Op;
                        thisMailboxStat.sfvSki += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Skn:
                        thisFolderStat.sfvSkn += Op;
                        thisMailboxStat.sfvSkn += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Skq:
                        thisFolderStat.sfvSkq += Op;
                        thisMailboxStat.sfvSkq += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Sks:
                        thisFolderStat.sfvSks += Op;
                        thisMailboxStat.sfvSks += Op;
                        break;
                    case (uint) ASF_SFV.SFV_Spm:
                        thisFolderStat.sfvSpm += Op;
                        thisMailboxStat.sfvSpm += Op;
                        break;
                }

                // headerBclRange is an already bucketed value compared with the BCL members.
                // RemovedMessageStatForDeletedFolder buckets the raw header_bcl instead, so those
                // buckets must match how headerBclRange was set for a removal to cancel an add.
                switch (messObj.headerBclRange)
                {
                    case (int) BCL.A:
                        thisFolderStat.bclA += Op;
                        thisMailboxStat.bclA += Op;
                        break;
                    case (int) BCL.B:
                        thisFolderStat.bclB += Op;
                        thisMailboxStat.bclB += Op;
                        break;
                    case (int) BCL.C:
                        thisFolderStat.bclC += Op;
                        thisMailboxStat.bclC += Op;
                        break;
                    case (int) BCL.D:
                        thisFolderStat.bclD += Op;
                        thisMailboxStat.bclD += Op;
                        break;
                }

                // There are five SCL buckets, including SCL.Other. A value matching none of them
                // leaves all five unchanged.
                switch (messObj.headerSclRange)
                {
                    case (int) SCL.A:
                        thisFolderStat.sclA += Op;
                        thisMailboxStat.sclA += Op;
                        break;
                    case (int) SCL.B:
                        thisFolderStat.sclB += Op;
                        thisMailboxStat.sclB += Op;
                        break;
                    case (int) SCL.C:
                        thisFolderStat.sclC += Op;
                        thisMailboxStat.sclC += Op;
                        break;
                    case (int) SCL.D:
                        thisFolderStat.sclD += Op;
                        thisMailboxStat.sclD += Op;
                        break;
                    case (int) SCL.Other:
                        thisFolderStat.sclOther += Op;
                        thisMailboxStat.sclOther += Op;
                        break;
                }

                // Direction.none counts in neither direction counter. Any value other than none or
                // Inbound counts as directionalityOther.
                if (messObj.header_dir == (int) Direction.none)
                {
                }
                else if (messObj.header_dir == (int) Direction.Inbound)
                {
                    thisFolderStat.directionalityInb += Op;
                    thisMailboxStat.directionalityInb += Op;
                }
                else
                {
                    thisFolderStat.directionalityOther += Op;
                    thisMailboxStat.directionalityOther += Op;
                }

            }

            // These totals and sizes change for every message, whatever its delivery status or
            // header values.
            thisFolder.totalItemComputed += Op;
            thisFolderStat.totalItemComputed += Op;
            thisMailboxStat.totalItemComputed += Op;

            // A null EmailSize counts as 0 through GetValueOrDefault, so the item is still counted
            // but adds no bytes. For example, Op -1 with EmailSize 2048 lowers each of the three
            // sizes by 2048.
            thisFolder.sizeInBytesComputed += Op * messObj.EmailSize.GetValueOrDefault();
            thisFolderStat.folderSizeOnlyComputed += Op * messObj.EmailSize.GetValueOrDefault();
            thisMailboxStat.folderSizeOnlyComputed += Op * messObj.EmailSize.GetValueOrDefault();

            // Sent and Received are separate values of one field, so a message adds to at most one
            // of these counters. Drafts and other statuses reach neither here.
            if (messObj.deliveryStatus == (int)DeliveryStatus.Sent)
            {
                thisFolderStat.sent += Op;
                thisMailboxStat.sentItems += Op;
            }
            else if (messObj.deliveryStatus == (int)DeliveryStatus.Received)
            {
                thisFolderStat.received += Op;
                thisMailboxStat.receivedItems += Op;
            }

            // EmailType
            if (((EmailType)messObj.EmailType).HasFlag(EmailType.SentInternally))
            {
                // EmailType is treated as a bit set through HasFlag, so one message can raise
                // several of these counters. For example, a value with both SentInternally and
                // Self set adds to sentInternally and to selfSentReceived.
                thisFolderStat.sentInternally += Op;
                thisMailboxStat.sentInternally += Op;
            }

            if (((EmailType)messObj.EmailType).HasFlag(EmailType.SentExternally))
            {
                thisFolderStat.sentExternally += Op;
                thisMailboxStat.sentExternally += Op;
            }

            if (((EmailType)messObj.EmailType).HasFlag(EmailType.ReceivedInternally))
            {
                thisFolderStat.receivedInternally += Op;
                thisMailboxStat.receivedInternally += Op;
            }

            if (((EmailType)messObj.EmailType).HasFlag(EmailType.ReceivedExternally))
            {
                thisFolderStat.receivedExternally += Op;
                thisMailboxStat.receivedExternally += Op;
            }

            // Draft is tested apart from the Sent/Received pair above, so a draft adds here and to
            // neither sent nor received.
            if (messObj.deliveryStatus == (int)DeliveryStatus.Draft)
            {
                thisFolderStat.drafted += Op;
                thisMailboxStat.drafted += Op;
            }

            if (((EmailType)messObj.EmailType).HasFlag(EmailType.Self))
            {
                thisFolderStat.selfSentReceived += Op;
                thisMailboxStat.selfSentReceived += Op;
            }

            if (((EmailType)messObj.EmailType).HasFlag(EmailType.Rss))
            {
                thisFolderStat.RSS_count += Op;
                thisMailboxStat.RSS_count += Op;
            }

            // if email is zaped due to email auth failure
            if (((EmailType)messObj.EmailType).HasFlag(EmailType.ZAP))
            {
                thisFolderStat.zapped += Op;
                thisMailboxStat.zapped += Op;
            }

            // Each of the three auto-response kinds also adds to autoResponded, so autoResponded
            // moves with the sum of the generated, replied and notified counters. For example, one
            // Reply and two Notify messages add 3 to autoResponded. The folder-side fields carry a
            // _count suffix.
            if (messObj.autoResponseType == (int)AutoResponsePredictionFlag.Response)
            {
                thisFolderStat.autoGenerated_count += Op;
                thisFolderStat.autoResponded_count += Op;
                thisMailboxStat.autoGenerated += Op;
                thisMailboxStat.autoResponded += Op;

            }
            else if (messObj.autoResponseType == (int)AutoResponsePredictionFlag.Reply)
            {
                thisFolderStat.autoReplied_count += Op;
                thisFolderStat.autoResponded_count += Op;
                thisMailboxStat.autoReplied += Op;
                thisMailboxStat.autoResponded += Op;
            }
            else if (messObj.autoResponseType == (int)AutoResponsePredictionFlag.Notify)
            {
                thisFolderStat.autoNotified_count += Op;
                thisFolderStat.autoResponded_count += Op;
                thisMailboxStat.autoNotified += Op;
                thisMailboxStat.autoResponded += Op;
            }

            // allAttachmentsCount above zero marks a message with attachments. For example, Op 1
            // with 3 attachments totalling 500 bytes adds 1 to itemWithAttachment, 3 to each total
            // attachment count and 500 to each total attachment size.
            if (messObj.allAttachmentsCount > 0) // attachement exists
            {
                thisFolderStat.itemWithAttachment += Op;
                thisMailboxStat.itemWithAttachment += Op;

                thisFolderStat.totalAttachmentsCount += Op * messObj.allAttachmentsCount;
                thisMailboxStat.totalAttachmentsCount += Op * messObj.allAttachmentsCount;
                thisFolderStat.totalAttachmentsSize += Op * messObj.allAttachmentSize;
                thisMailboxStat.totalAttachmentsSize += Op * messObj.allAttachmentSize;

                // The same count and size are split again by delivery status. Drafts and other
                // statuses add only to the overall attachment totals.
                if (messObj.deliveryStatus == (int)DeliveryStatus.Sent)
                {
                    thisFolderStat.sentAttachmentsCount += Op * messObj.allAttachmentsCount;
                    thisMailboxStat.sentAttachmentsCount += Op * messObj.allAttachmentsCount;

                    thisFolderStat.sentAttachmentsSize += Op * messObj.allAttachmentSize;
                    thisMailboxStat.sentAttachmentsSize += Op * messObj.allAttachmentSize;

                }
                else if (messObj.deliveryStatus == (int)DeliveryStatus.Received)
                {
                    thisFolderStat.receivedAttachmentsCount += Op * messObj.allAttachmentsCount;
                    thisMailboxStat.receivedAttachmentsCount += Op * messObj.allAttachmentsCount;

                    thisFolderStat.receivedAttachmentsSize += Op * messObj.allAttachmentSize;
                    thisMailboxStat.receivedAttachmentsSize += Op * messObj.allAttachmentSize;
                }
            }

            // Only the two stats objects are passed to Put. The changes to thisFolder stay on the
            // object the caller supplied.
            exchangeDataCache.Put(thisFolderStat, false);
            exchangeDataCache.Put(thisMailboxStat, false);
        }

      

        /// <summary>
        /// Takes a deleted message out of its folder's and mailbox's statistics by running
        /// UpdateStats with Op -1 on the cached copy of the message. The subtraction matches the
        /// earlier add only if FetchedObj still carries the field values it was counted with.
        /// </summary>
        public void DeletedMessage(MailboxMessages FetchedObj, MailboxFolders thisFolder, ExchangeDataCache exchangeDataCache)
        {

            // just decreasing as we know "Op=-1"
            if (FetchedObj == null)
            {
                // With no cached copy there is nothing to subtract, so the method only sets
                // referenceIssue and returns. Both branches do the same apart from the log text,
                // which names the folder by wellKnownName for recoverable folders and by
                // maskedFolderReference otherwise.
                if (thisFolder.foldertype == (int)WellKnownFolder.Recoverable)
                {
                    ExchAnalyticsLogger.ExchLog.Warn(" Error : Reference message is null in Recoverable folder "+thisFolder.wellKnownName);
                    // Like statComputeStatus, referenceIssue is only ever set in one direction
                    // here, in this case to true. It therefore reports whether any call so far met
                    // a missing reference.
                    referenceIssue = true;
                    return;
                }
                else
                {
                    ExchAnalyticsLogger.ExchLog.Warn(" Error : Reference message is null "+thisFolder.maskedFolderReference);
                    referenceIssue = true;
                    return;
                }
            }
                
            // From here on the flow matches Analyse, down to the error logging, but with Op -1.
            FolderStats thisFolderStat = new FolderStats().getCachedData(thisFolder.cacheId,exchangeDataCache);
            if (thisFolderStat == null)
            {
                statComputeStatus = false;                
                ExchAnalyticsLogger.ExchLog.Error("No Matching FolderStat Found id:"+thisFolder.id);
            }
            else
            {
                MailboxStats thisMailboxStat = new MailboxStats().getCachedData(thisFolderStat.mailboxCacheId,exchangeDataCache);
                if (thisMailboxStat == null)
                {
                    statComputeStatus = false;                 
                    ExchAnalyticsLogger.ExchLog.Error("No Matching MailboxStat Found");
                }
                else
                    UpdateStats(FetchedObj, thisFolder, thisFolderStat, thisMailboxStat,exchangeDataCache,-1);

            }

            
        }


        /// <summary>
        /// Handles a change that is taken to affect only the read flag. The unread counters of the
        /// folder stat, the mailbox stat and the folder move by one, opposite to the state
        /// FetchedObj holds. If the cached copy is null, the method sets referenceIssue and returns
        /// without touching any counter.
        /// </summary>
        public void LimitedChanges(MailboxMessages FetchedObj, MailboxFolders thisFolder, ExchangeDataCache exchangeDataCache)
        {
            if (FetchedObj == null)
            {
                if (thisFolder.foldertype == (int)WellKnownFolder.Recoverable)
                {
                    ExchAnalyticsLogger.ExchLog.Warn(" Error : Reference message is null for an item from - Recoverable folder - "+thisFolder.wellKnownName);
                    referenceIssue = true;
                    return;
                }
                else
                {
                    ExchAnalyticsLogger.ExchLog.Warn("Error : Reference Message Is null " + thisFolder.maskedFolderReference);
                    referenceIssue = true;
                    return;
                }
            }

            FolderStats thisFolderStat = new FolderStats().getCachedData(thisFolder.cacheId,exchangeDataCache);
            if (thisFolderStat == null)
            {
                statComputeStatus = false;                
                // Missing stats are logged at Info level here rather than Error as in Analyse and
                // DeletedMessage, but statComputeStatus is still cleared.
                ExchAnalyticsLogger.ExchLog.Info("No Matching FolderStat Found id:" + thisFolder.id);
            }
            else
            {
                MailboxStats thisMailboxStat = new MailboxStats().getCachedData(thisFolderStat.mailboxCacheId,exchangeDataCache);
                if (thisMailboxStat == null)
                {
                    statComputeStatus = false;                  
                    ExchAnalyticsLogger.ExchLog.Info("No Matching MailboxStat Found");
                }
                else
                {
                    //only readflag have been changed due to "lastrefresh is null" : so assumed, records in the fulldata
                    if (FetchedObj.isRead)
                    {
                        // FetchedObj holds the state before the change, so a cached copy that was
                        // read is now unread and adds one. For example, an unread counter of 7
                        // becomes 8.
                        thisFolderStat.unreadItemCountComputed += 1;
                        thisMailboxStat.unreadItemCountComputed += 1;
                        thisFolder.unreadItemComputed += 1;
                    }
                    else if (!FetchedObj.isRead)
                    {
                        // This else-if test is the exact negation of the if above, so exactly one
                        // of the two branches runs.
                        thisFolderStat.unreadItemCountComputed -= 1;
                        thisMailboxStat.unreadItemCountComputed -= 1;
                        thisFolder.unreadItemComputed -= 1;
                    }

                    // Both stats are stored even when only the read counters moved. The folder's
                    // unread counter is changed in place only.
                    exchangeDataCache.Put(thisFolderStat, false);
                    exchangeDataCache.Put(thisMailboxStat, false);

                }
            }
        }


        /// <summary>
        /// Applies an updated message. When a cached copy exists and the parent folder is
        /// unchanged, only the parts newobj marks as changed (read, inference, categorized and flag
        /// state) are adjusted by one. The direction comes from the cached copy or from newobj's
        /// current value. When there is no cached copy, or the parent folder differs, the new
        /// message is counted into thisFolder through Analyse with Op 1, and this method takes no
        /// counters away from any other folder. ID is not read here.
        /// </summary>
        public void FullChange(string ID, MailboxMessages newobj, MailboxFolders thisFolder, MailboxMessages fetchedMessage, string thisMailboxCacheId, ExchangeDataCache exchangeDataCache)
        {
            //first check whether the object is available/resolved in cache
            //if yes just make changes based on new object based on which parts are changed
            if (fetchedMessage != null)
            {//objoriginal folderId should be same for new Object,
                // Equal parentFolderId values select the in-place update. A message that now sits
                // in another folder takes the Analyse path at the end.
                if (fetchedMessage.parentFolderId == newobj.parentFolderId)
                {
                    FolderStats thisFolderStat = new FolderStats().getCachedData(thisFolder.cacheId,exchangeDataCache);
                    if (thisFolderStat == null)
                    {
                        statComputeStatus = false;                                         
                        ExchAnalyticsLogger.ExchLog.Info("No Matching FolderStat Found id:"+thisFolder.id);
                    }
                    else
                    {
                        MailboxStats thisMailboxStat = new MailboxStats().getCachedData(thisFolderStat.mailboxCacheId,exchangeDataCache);
                        if (thisMailboxStat == null)
                        {
                            statComputeStatus = false;                            
                            ExchAnalyticsLogger.ExchLog.Info("No Matching MailboxStat Found");
                        }
                        else
                        {

                            // The direction comes from the cached copy. A copy that was read means
                            // the message is now unread, so the unread counters rise by one, and a
                            // copy that was unread lowers them.
                            if (newobj.isChanged_Read)
                            {
                                if (fetchedMessage.isRead)
                                {
                                    thisFolderStat.unreadItemCountComputed += 1;
                                    thisMailboxStat.unreadItemCountComputed += 1;
                                    thisFolder.unreadItemComputed += 1;
                                }
                                else if (!fetchedMessage.isRead)
                                {
                                    thisFolderStat.unreadItemCountComputed -= 1;
                                    thisMailboxStat.unreadItemCountComputed -= 1;
                                    thisFolder.unreadItemComputed -= 1;
                                }

                            }

                            // An inference change is treated as a swap between the two buckets. A
                            // cached Focused message moves one count from focusedItems to
                            // othersItems, and any other cached value moves one count back, so the
                            // sum of the two stays the same.
                            if (newobj.isChanged_Inference)
                            {
                                if (fetchedMessage.emailInferenceClassification == (int) InferenceClassification.Focused)
                                {
                                    thisFolderStat.othersItems += 1;
                                    thisFolderStat.focusedItems -= 1;

                                    thisMailboxStat.othersItems += 1;
                                    thisMailboxStat.focusedItems -= 1;

                                }
                                else
                                {
                                    thisFolderStat.focusedItems += 1;
                                    thisFolderStat.othersItems -= 1;

                                    thisMailboxStat.focusedItems += 1;
                                    thisMailboxStat.othersItems -= 1;
                                }
                            }
                            
                            // Categorized is toggled from the cached copy in the same way. A
                            // message that was categorized before leaves one fewer categorized
                            // item now.
                            if(newobj.isChanged_Catagorized)
                            {
                                if (fetchedMessage.isCatagorized)
                                {
                                    thisFolderStat.catagorizedItems -= 1;
                                    thisMailboxStat.catagorized -= 1;
                                }
                                else
                                {
                                    thisFolderStat.catagorizedItems += 1;
                                    thisMailboxStat.catagorized += 1;
                                }
                            }
                            
                            // Flag changes read the new state from newobj's flagStatus. The code
                            // treats isChanged_Flagged as leaving Active, so a move to Complete,
                            // for example, lowers flagged by one and raises complete by one.
                            // Because of the else-if chain, only the first change flag that is set
                            // is acted on. A new status equal to the old one matches no inner
                            // branch and changes nothing.
                            if(newobj.isChanged_Flagged)
                            {
                                if (newobj.flagStatus == (int) FlagStatus.NotFlagged)
                                {
                                    thisFolderStat.flagged -= 1;
                                    thisFolderStat.notFlagged += 1;

                                    thisMailboxStat.flagged -= 1;
                                    thisMailboxStat.notFlagged += 1;
                                }
                                else if (newobj.flagStatus == (int) FlagStatus.Complete)
                                {
                                    thisFolderStat.flagged -= 1;
                                    thisFolderStat.complete += 1;

                                    thisMailboxStat.flagged -= 1;
                                    thisMailboxStat.complete += 1;
                                }
                            }
                            else if(newobj.isChanged_NotFlagged)
                            {
                                if (newobj.flagStatus == (int) FlagStatus.Active)
                                {
                                    // Leaving NotFlagged moves one count from notFlagged to the
                                    // counter of the new state.
                                    thisFolderStat.notFlagged -= 1;
                                    thisFolderStat.flagged += 1;

                                    thisMailboxStat.notFlagged -= 1;
                                    thisMailboxStat.flagged += 1;
                                }
                                else if (newobj.flagStatus == (int) FlagStatus.Complete)
                                {
                                    thisFolderStat.notFlagged -= 1;
                                    thisFolderStat.complete += 1;

                                    thisMailboxStat.notFlagged -= 1;
                                    thisMailboxStat.complete += 1;
                                }
                            }
                            else if(newobj.isChanged_Complete)
                            {
                                if (newobj.flagStatus == (int) FlagStatus.Active)
                                {
                                    // Leaving Complete moves one count from complete to flagged or
                                    // notFlagged.
                                    thisFolderStat.complete -= 1;
                                    thisFolderStat.flagged += 1;

                                    thisMailboxStat.complete -= 1;
                                    thisMailboxStat.flagged += 1;
                                }
                                else if (newobj.flagStatus == (int) FlagStatus.NotFlagged)
                                {
                                    thisFolderStat.complete -= 1;
                                    thisFolderStat.notFlagged += 1;

                                    thisMailboxStat.complete -= 1;
                                    thisMailboxStat.notFlagged += 1;
                                }
                            }
                            
                            // The stats are written back here only for the in-place path. The
                            // Analyse paths store them through UpdateStats.
                            exchangeDataCache.Put(thisFolderStat, false);
                            exchangeDataCache.Put(thisMailboxStat, false);
                        }
                    }
                }


                // objparentfolderid is not same must triger normal analyse as message is moved to new folder
                // previous object is not found in cache folder
                else
                {
                    // The message now sits in a different folder from its cached copy, so it is
                    // counted fresh in thisFolder with every counter that UpdateStats keeps.
                    Analyse(newobj, thisFolder, thisMailboxCacheId,exchangeDataCache);
                }
            }
            else
            {
                // There is no cached copy, so the message is counted as new, the same way as in
                // the branch above.
                Analyse(newobj, thisFolder, thisMailboxCacheId,exchangeDataCache);
            }
        }


        /// <summary>
        /// Subtracts every counter of a deleted folder's FolderStats from the cached MailboxStats
        /// for mailboxCacheId, field by field, and stores the mailbox stat. The folder stat itself
        /// is neither changed nor stored. The mailbox stat must already be in the cache, because
        /// the lookup result is used without a null test.
        /// </summary>
        public void RemovedFolderStatForDeletedFolder(FolderStats thisFolderStat, string mailboxCacheId,
            ExchangeDataCache exchangeDataCache)
        {
            MailboxStats thisMailboxStat = new MailboxStats().getCachedData(mailboxCacheId,exchangeDataCache);

                // Each line removes the folder's share from the mailbox total. For example, a
                // mailbox flagged count of 10 and a folder flagged count of 4 leave 6. The field
                // pairs follow UpdateStats, so any counter added there needs a matching line here
                // for the mailbox total to drop back correctly.
                thisMailboxStat.unreadItemCountComputed -= thisFolderStat.unreadItemCountComputed;
                thisMailboxStat.deliveryReceiptRequested -= thisFolderStat.deliveryReceiptRequested;
                thisMailboxStat.readReceiptRequested -= thisFolderStat.readReceiptRequested;
                thisMailboxStat.flagged -= thisFolderStat.flagged;
                thisMailboxStat.notFlagged -= thisFolderStat.notFlagged;
                thisMailboxStat.complete -= thisFolderStat.complete;

                // The folder field catagorizedItems pairs with the mailbox field catagorized, as
                // in UpdateStats.
                thisMailboxStat.catagorized -= thisFolderStat.catagorizedItems;

                thisMailboxStat.focusedItems -= thisFolderStat.focusedItems;
                thisMailboxStat.othersItems -= thisFolderStat.othersItems;

                thisMailboxStat.highImportance -= thisFolderStat.highImportance;
                thisMailboxStat.normalImportance -= thisFolderStat.normalImportance;
                thisMailboxStat.lowImportance -= thisFolderStat.lowImportance;

                // The folder's sensitivityLabel_* fields pair with the mailbox's
                // sensitivityLevel_* fields.
                thisMailboxStat.sensitivityLevel_Normal -= thisFolderStat.sensitivityLabel_normal;
                thisMailboxStat.sensitivityLevel_Personal -= thisFolderStat.sensitivityLabel_Personal;
                thisMailboxStat.sensitivityLevel_Private -= thisFolderStat.sensitivityLabel_Private;
                thisMailboxStat.sensitivityLevel_confidential -= thisFolderStat.sensitivityLabel_confidential;

                // UpdateStats added the header counters only for received messages, so these
                // subtractions remove exactly the folder's received-message share.
                thisMailboxStat.spfPass -= thisFolderStat.spfPass;
                thisMailboxStat.spfFail -= thisFolderStat.spfFail;
                thisMailboxStat.spfSoftfail -= thisFolderStat.spfSoftfail;
                thisMailboxStat.spfNeutral -= thisFolderStat.spfNeutral;
                thisMailboxStat.spfNone -= thisFolderStat.spfNone;
                thisMailboxStat.spfTemperror -= thisFolderStat.spfTemperror;
                thisMailboxStat.spfPermerror -= thisFolderStat.spfPermerror;

                thisMailboxStat.dkimPass -= thisFolderStat.dkimPass;
                thisMailboxStat.dkimFail -= thisFolderStat.dkimFail;
                thisMailboxStat.dkimNone -= thisFolderStat.dkimNone;

                thisMailboxStat.dmarcPass -= thisFolderStat.dmarcPass;
                thisMailboxStat.dmarcFail -= thisFolderStat.dmarcFail;
                thisMailboxStat.dmarcBestguesspass -= thisFolderStat.dmarcBestguesspass;
                thisMailboxStat.dmarcNone -= thisFolderStat.dmarcNone;

                thisMailboxStat.compAuthPass -= thisFolderStat.compAuthPass;
                thisMailboxStat.compAuthFail -= thisFolderStat.compAuthFail;
                thisMailboxStat.compAuthSoftfail -= thisFolderStat.compAuthSoftfail;
                thisMailboxStat.compAuthNone -= thisFolderStat.compAuthNone;
                thisMailboxStat.ipvNvi -= thisFolderStat.ipvNvi;
                thisMailboxStat.ipvCal -= thisFolderStat.ipvCal;
                thisMailboxStat.catAmp -= thisFolderStat.catAmp;
                thisMailboxStat.catBulk -= thisFolderStat.catBulk;
                thisMailboxStat.catDimp -= thisFolderStat.catDimp;
                thisMailboxStat.catGimp -= thisFolderStat.catGimp;
                thisMailboxStat.catHphsh -= thisFolderStat.catHphsh;
                thisMailboxStat.catHspm -= thisFolderStat.catHspm;
                thisMailboxStat.catMalw -= thisFolderStat.catMalw;
                thisMailboxStat.catPhsh -= thisFolderStat.catPhsh;
                thisMailboxStat.catOsmp -= thisFolderStat.catOsmp;
                thisMailboxStat.catSap -= thisFolderStat.catSap;
                thisMailboxStat.catSpm -= thisFolderStat.catSpm;
                thisMailboxStat.catSpoof -= thisFolderStat.catSpoof;
                thisMailboxStat.catUimp -= thisFolderStat.catUimp;
                thisMailboxStat.catFtbp -= thisFolderStat.catFtbp;
                thisMailboxStat.catIntos -= thisFolderStat.catIntos;
                thisMailboxStat.catBimp -= thisFolderStat.catBimp;
                thisMailboxStat.sfvBlk -= thisFolderStat.sfvBlk;
                thisMailboxStat.sfvNspm -= thisFolderStat.sfvNspm;
                thisMailboxStat.sfvSfe -= thisFolderStat.sfvSfe;
                thisMailboxStat.sfvSka -= thisFolderStat.sfvSka;
                thisMailboxStat.sfvSkb -= thisFolderStat.sfvSkb;
                thisMailboxStat.sfvSki -= thisFolderStat.sfvSki;
                thisMailboxStat.sfvSkn -= thisFolderStat.sfvSkn;
                thisMailboxStat.sfvSkq -= thisFolderStat.sfvSkq;
                thisMailboxStat.sfvSks -= thisFolderStat.sfvSks;
                thisMailboxStat.sfvSpm -= thisFolderStat.sfvSpm;
                thisMailboxStat.bclA -= thisFolderStat.bclA;
                thisMailboxStat.bclB -= thisFolderStat.bclB;
                thisMailboxStat.bclC -= thisFolderStat.bclC;
                thisMailboxStat.bclD -= thisFolderStat.bclD;
                thisMailboxStat.sclA -= thisFolderStat.sclA;
                thisMailboxStat.sclB -= thisFolderStat.sclB;
                thisMailboxStat.sclC -= thisFolderStat.sclC;
                thisMailboxStat.sclD -= thisFolderStat.sclD;
                thisMailboxStat.sclOther -= thisFolderStat.sclOther;
                thisMailboxStat.directionalityInb -= thisFolderStat.directionalityInb;
                thisMailboxStat.directionalityOther -= thisFolderStat.directionalityOther;
               
                // Subtracting the folder's folderSizeOnlyComputed removes the bytes that
                // UpdateStats added for that folder's messages.
                thisMailboxStat.totalItemComputed -= thisFolderStat.totalItemComputed;
                thisMailboxStat.folderSizeOnlyComputed -= thisFolderStat.folderSizeOnlyComputed;

                // The folder's sent and received fields pair with the mailbox's sentItems and
                // receivedItems.
                thisMailboxStat.sentItems -= thisFolderStat.sent;
                thisMailboxStat.receivedItems -= thisFolderStat.received;

                thisMailboxStat.sentInternally -= thisFolderStat.sentInternally;
                thisMailboxStat.sentExternally -= thisFolderStat.sentExternally;
                thisMailboxStat.receivedInternally -= thisFolderStat.receivedInternally;
                thisMailboxStat.receivedExternally -= thisFolderStat.receivedExternally;
                thisMailboxStat.drafted -= thisFolderStat.drafted;
                thisMailboxStat.selfSentReceived -= thisFolderStat.selfSentReceived;
                thisMailboxStat.RSS_count -= thisFolderStat.RSS_count;
                thisMailboxStat.zapped -= thisFolderStat.zapped;
                // The folder's auto-response fields carry a _count suffix. autoResponded is
                // subtracted in full, which matches the three kind counters because UpdateStats
                // raised it together with each of them.
                thisMailboxStat.autoGenerated -= thisFolderStat.autoGenerated_count;
                thisMailboxStat.autoResponded -= thisFolderStat.autoResponded_count;
                thisMailboxStat.autoReplied -= thisFolderStat.autoReplied_count;
                thisMailboxStat.autoNotified -= thisFolderStat.autoNotified_count;

                thisMailboxStat.itemWithAttachment -= thisFolderStat.itemWithAttachment;
                thisMailboxStat.totalAttachmentsCount -= thisFolderStat.totalAttachmentsCount;
                thisMailboxStat.totalAttachmentsSize -= thisFolderStat.totalAttachmentsSize;
                thisMailboxStat.sentAttachmentsCount -= thisFolderStat.sentAttachmentsCount;
                thisMailboxStat.sentAttachmentsSize -= thisFolderStat.sentAttachmentsSize;
                thisMailboxStat.receivedAttachmentsCount -= thisFolderStat.receivedAttachmentsCount;
                thisMailboxStat.receivedAttachmentsSize -= thisFolderStat.receivedAttachmentsSize;

                // Only the mailbox stat is stored.
                exchangeDataCache.Put(thisMailboxStat, false);
        }
        

        /// <summary>
        /// Takes one message out of the mailbox totals alone and touches no folder stat. It
        /// decrements the same mailbox counters that UpdateStats would change with Op -1.
        /// FetchedObj must not be null, since its fields are read directly. The mailbox stat is
        /// looked up directly by thisMailboxCacheId rather than through a folder stat.
        /// </summary>
        public void RemovedMessageStatForDeletedFolder(MailboxMessages FetchedObj, string thisMailboxCacheId, ExchangeDataCache exchangeDataCache)
        {
           
                // A missing mailbox stat clears statComputeStatus and logs at Info level, and
                // nothing is stored in that case.
                MailboxStats thisMailboxStat = new MailboxStats().getCachedData(thisMailboxCacheId,exchangeDataCache);
                if (thisMailboxStat == null)
                {
                    statComputeStatus = false;                    
                    ExchAnalyticsLogger.ExchLog.Info("No Matching MailboxStat Found");
                }
                else
                {

                    // The item count and the size always move together. A null EmailSize subtracts
                    // 0, and an EmailSize of 4096 lowers folderSizeOnlyComputed by 4096.
                    thisMailboxStat.totalItemComputed--;
                    thisMailboxStat.folderSizeOnlyComputed -= FetchedObj.EmailSize.GetValueOrDefault();

                    // Sent and Received are values of the same field, and Draft is handled
                    // separately below, as in UpdateStats.
                    if (FetchedObj.deliveryStatus == (int)DeliveryStatus.Sent)
                    {
                        thisMailboxStat.sentItems--;
                    }
                    else if (FetchedObj.deliveryStatus == (int)DeliveryStatus.Received)
                    {
                        thisMailboxStat.receivedItems--;
                    }

                    // EmailType
                    if (((EmailType)FetchedObj.EmailType).HasFlag(EmailType.SentInternally))
                    {
                        // Each EmailType flag is tested on its own with HasFlag, so a message with
                        // several flags set lowers several counters.
                        thisMailboxStat.sentInternally--;
                    }
                    if (((EmailType)FetchedObj.EmailType).HasFlag(EmailType.SentExternally))
                    {
                        thisMailboxStat.sentExternally--;
                    }
                    if (((EmailType)FetchedObj.EmailType).HasFlag(EmailType.ReceivedInternally))
                    {
                        thisMailboxStat.receivedInternally--;
                    }
                    if (((EmailType)FetchedObj.EmailType).HasFlag(EmailType.ReceivedExternally))
                    {
                        thisMailboxStat.receivedExternally--;
                    }
                    if (FetchedObj.deliveryStatus == (int)DeliveryStatus.Draft)
                    {
                        thisMailboxStat.drafted--;
                    }
                    if (((EmailType)FetchedObj.EmailType).HasFlag(EmailType.Self))
                    {
                        thisMailboxStat.selfSentReceived--;
                    }
                    if (((EmailType)FetchedObj.EmailType).HasFlag(EmailType.Rss))
                    {
                        thisMailboxStat.RSS_count--;
                    }

                    if (((EmailType)FetchedObj.EmailType).HasFlag(EmailType.ZAP))
                    {
                        thisMailboxStat.zapped--;
                    }

                    // Every auto-response kind also lowers autoResponded, matching the pair that
                    // UpdateStats raised.
                    if (FetchedObj.autoResponseType == (int)AutoResponsePredictionFlag.Response)
                    {
                        thisMailboxStat.autoGenerated--;
                        thisMailboxStat.autoResponded--;
                    }
                    else if (FetchedObj.autoResponseType == (int)AutoResponsePredictionFlag.Reply)
                    {
                        thisMailboxStat.autoReplied--;
                        thisMailboxStat.autoResponded--;
                    }
                    else if (FetchedObj.autoResponseType == (int)AutoResponsePredictionFlag.Notify)
                    {
                        thisMailboxStat.autoNotified--;
                        thisMailboxStat.autoResponded--;
                    }

                    // As in UpdateStats, allAttachmentsCount tells a message with attachments, and
                    // its attachment counts and sizes leave the totals with it.
                    if (FetchedObj.allAttachmentsCount > 0) // attachement exists
                    {
                        thisMailboxStat.itemWithAttachment--;
                        thisMailboxStat.totalAttachmentsCount -= FetchedObj.allAttachmentsCount;
                        thisMailboxStat.totalAttachmentsSize -= FetchedObj.allAttachmentSize;
                        // The split by delivery status matches UpdateStats, so drafts and other
                        // statuses leave the sent and received attachment totals alone. For
                        // example, 2 attachments of 300 bytes on a received message lower
                        // receivedAttachmentsCount by 2 and receivedAttachmentsSize by 300.
                        if (FetchedObj.deliveryStatus == (int)DeliveryStatus.Sent)
                        {
                            thisMailboxStat.sentAttachmentsCount -= FetchedObj.allAttachmentsCount;
                            thisMailboxStat.sentAttachmentsSize -= FetchedObj.allAttachmentSize;
                        }
                        else if (FetchedObj.deliveryStatus == (int)DeliveryStatus.Received)
                        {
                            thisMailboxStat.receivedAttachmentsCount -= FetchedObj.allAttachmentsCount;
                            thisMailboxStat.receivedAttachmentsSize -= FetchedObj.allAttachmentSize;
                        }
                    }

                    // The unread, receipt, flag, inference, category, importance and sensitivity
                    // counters are lowered whatever the delivery status, just as UpdateStats
                    // raises them.
                    if (!FetchedObj.isRead)
                    {
                        thisMailboxStat.unreadItemCountComputed--;
                    }

                    if (FetchedObj.isDeliveryReceiptRequested == true)
                    {
                        thisMailboxStat.deliveryReceiptRequested--;
                    }

                    if (FetchedObj.isReadReceiptRequested == true)
                    {
                        thisMailboxStat.readReceiptRequested--;
                    }

                    if (FetchedObj.flagStatus == (int)FlagStatus.Active)
                    {
                        thisMailboxStat.flagged--;
                    }
                    if (FetchedObj.flagStatus == (int)FlagStatus.NotFlagged)
                    {
                        thisMailboxStat.notFlagged--;
                    }
                    if (FetchedObj.flagStatus == (int)FlagStatus.Complete)
                    {
                        thisMailboxStat.complete--;
                    }

                    // A value other than Focused lowers othersItems, the same split as
                    // UpdateStats, so the two buckets stay in step.
                    if (FetchedObj.emailInferenceClassification == (int)InferenceClassification.Focused)
                    {
                        thisMailboxStat.focusedItems--;
                    }
                    else
                    {
                        thisMailboxStat.othersItems--;
                    }

                    if (FetchedObj.isCatagorized)
                    {
                        thisMailboxStat.catagorized--;
                    }
                    // An importance value outside the three listed ones lowers no counter.
                    if (FetchedObj.importanceFlag == (int)ImportanceFlag.High)
                    {
                        thisMailboxStat.highImportance--;
                    }
                    else if (FetchedObj.importanceFlag == (int)ImportanceFlag.Normal)
                    {
                        thisMailboxStat.normalImportance--;
                    }
                    else if (FetchedObj.importanceFlag == (int)ImportanceFlag.Low)
                    {
                        thisMailboxStat.lowImportance--;
                    }

                    // A sensitivity value outside the four listed levels lowers no counter.
                    if (FetchedObj.sensitivityFlag == (int)Sensitivity.Normal)
                    {
                        thisMailboxStat.sensitivityLevel_Normal--;
                    }
                    else if (FetchedObj.sensitivityFlag == (int)Sensitivity.Personal)
                    {
                        thisMailboxStat.sensitivityLevel_Personal--;
                    }
                    else if (FetchedObj.sensitivityFlag == (int)Sensitivity.Private)
                    {
                        thisMailboxStat.sensitivityLevel_Private--;
                    }
                    else if (FetchedObj.sensitivityFlag == (int)Sensitivity.Confidential)
                    {
                        thisMailboxStat.sensitivityLevel_confidential--;
                    }

                    // Like UpdateStats, these header counters are taken out only for received
                    // messages, the only ones it added them for.
                    if (FetchedObj.deliveryStatus == (int)DeliveryStatus.Received)
                    {
                        // At most one SPF counter is lowered, and a value matching none of the
                        // seven results lowers nothing.
                        if (FetchedObj.spf == (int)Header_SpfResult.SpfPass)
                        {
                            thisMailboxStat.spfPass--;
                        }
                        else if (FetchedObj.spf == (int)Header_SpfResult.SpfFail)
                        {
                            thisMailboxStat.spfFail--;
                        }
                        else if (FetchedObj.spf == (int)Header_SpfResult.SpfSoftFail)
                        {
                            thisMailboxStat.spfSoftfail--;
                        }
                        else if (FetchedObj.spf == (int)Header_SpfResult.SpfNeutral)
                        {
                            thisMailboxStat.spfNeutral--;
                        }
                        else if (FetchedObj.spf == (int)Header_SpfResult.SpfNone)
                        {
                            thisMailboxStat.spfNone--;
                        }
                        else if (FetchedObj.spf == (int)Header_SpfResult.SpfTempError)
                        {
                            thisMailboxStat.spfTemperror--;
                        }
                        else if (FetchedObj.spf == (int)Header_SpfResult.SpfPermerror)
                        {
                            thisMailboxStat.spfPermerror--;
                        }

                        if (FetchedObj.dkim == (int)Header_DkimResult.DkimPass)
                        {
                            thisMailboxStat.dkimPass--;
                        }
                        else if (FetchedObj.dkim == (int)Header_DkimResult.DkimFail)
                        {
                            thisMailboxStat.dkimFail--;
                        }
                        else if (FetchedObj.dkim == (int)Header_DkimResult.DkimNone)
                        {
                            thisMailboxStat.dkimNone--;
                        }

                        if (FetchedObj.dmarc == (int)Header_DmarcResult.DmarcPass)
                        {
                            thisMailboxStat.dmarcPass--;
                        }
                        else if (FetchedObj.dmarc == (int)Header_DmarcResult.DmarcFail)
                        {
                            thisMailboxStat.dmarcFail--;
                        }
                        else if (FetchedObj.dmarc == (int)Header_DmarcResult.DmarcBestGuessPass)
                        {
                            thisMailboxStat.dmarcBestguesspass--;
                        }
                        else if (FetchedObj.dmarc == (int)Header_DmarcResult.DmarcNone)
                        {
                            thisMailboxStat.dmarcNone--;
                        }

                        if (FetchedObj.compauth == (int)Header_CompAuthResult.Pass)
                        {
                            thisMailboxStat.compAuthPass--;
                        }
                        else if (FetchedObj.compauth == (int)Header_CompAuthResult.Fail)
                        {
                            thisMailboxStat.compAuthFail--;

                        }
                        else if (FetchedObj.compauth == (int)Header_CompAuthResult.SoftFail)
                        {
                            thisMailboxStat.compAuthSoftfail--;

                        }
                        else if (FetchedObj.compauth == (int)Header_CompAuthResult.None)
                        {
                            thisMailboxStat.compAuthNone--;
                        }

                        // Only the two listed IPV values lower a counter, as in UpdateStats.
                        if (FetchedObj.header_ipv == (int)ASF_IPV.IPV_NoV4BecauseIPv6)
                        {
                            thisMailboxStat.ipvNvi--;
                        }
                        else if (FetchedObj.header_ipv == (int)ASF_IPV.IPV_IPv4OK)
                        {
                            thisMailboxStat.ipvCal--;
                        }

                        // This uses the same uint matching as UpdateStats, and an unmatched
                        // category changes nothing.
                        switch ((uint)FetchedObj.header_cat)
                        {
                            case (uint)ASF_CAT.CAT_Amp:
                                thisMailboxStat.catAmp--;
                                break;

                            case (uint)ASF_CAT.CAT_Bulk:
                                thisMailboxStat.catBulk--;
                                break;

                            case (uint)ASF_CAT.CAT_Dimp:
                                thisMailboxStat.catDimp--;
                                break;

                            case (uint)ASF_CAT.CAT_Gimp:
                                thisMailboxStat.catGimp--;
                                break;

                            case (uint)ASF_CAT.CAT_HPhsh:
                                thisMailboxStat.catHphsh--;
                                break;

                            case (uint)ASF_CAT.CAT_Hspm:
                                thisMailboxStat.catHspm--;
                                break;

                            case (uint)ASF_CAT.CAT_Malw:
                                thisMailboxStat.catMalw--;
                                break;

                            case (uint)ASF_CAT.CAT_Phsh:
                                thisMailboxStat.catPhsh--;
                                break;

                            case (uint)ASF_CAT.CAT_OSPM:
                                thisMailboxStat.catOsmp--;
                                break;

                            case (uint)ASF_CAT.CAT_SAP:
                                thisMailboxStat.catSap--;
                                break;

                            case (uint)ASF_CAT.CAT_Spm:
                                thisMailboxStat.catSpm--;
                                break;

                            case (uint)ASF_CAT.CAT_Spoof:
                                thisMailboxStat.catSpoof--;
                                break;

                            case (uint)ASF_CAT.CAT_Uimp:
                                thisMailboxStat.catUimp--;
                                break;

                            case (uint)ASF_CAT.CAT_Ftbp:
                                thisMailboxStat.catFtbp--;
                                break;

                            case (uint)ASF_CAT.CAT_INTOS:
                                thisMailboxStat.catIntos--;
                                break;

                            case (uint)ASF_CAT.CAT_Bimp:
                                thisMailboxStat.catBimp--;
                                break;
                        }

                        // Unmatched SFV values fall through with no counter lowered, since there
                        // is no default case.
                        switch ((uint)FetchedObj.header_sfv)
                        {
                            case (uint)ASF_SFV.SFV_Block:
                                thisMailboxStat.sfvBlk--;
                                break;

                            case (uint)ASF_SFV.SFV_Nspm:
                                thisMailboxStat.sfvNspm--;
                                break;

                            case (uint)ASF_SFV.SFV_Sfe:
                                thisMailboxStat.sfvSfe--;
                                break;

                            case (uint)ASF_SFV.SFV_Ska:
                                thisMailboxStat.sfvSka--;
                                break;

                            case (uint)ASF_SFV.SFV_Skb:
                                thisMailboxStat.sfvSkb--;
                                break;

                            case (uint)ASF_SFV.SFV_Ski:
                                thisMailboxStat.sfvSki--;
                                break;

                            case (uint)ASF_SFV.SFV_Skn:
                                thisMailboxStat.sfvSkn--;
                                break;

                            case (uint)ASF_SFV.SFV_Skq:
                                thisMailboxStat.sfvSkq--;
                                break;

                            case (uint)ASF_SFV.SFV_Sks:
                                thisMailboxStat.sfvSks--;
                                break;

                            case (uint)ASF_SFV.SFV_Spm:
                                thisMailboxStat.sfvSpm--;
                                break;
                        }

                        // Here the BCL bucket is taken from the raw header_bcl rather than
                        // headerBclRange. A value of 0 lowers bclA, 1 to 3 lowers bclB, 4 to 7
                        // lowers bclC, and 8 or 9 lowers bclD. Null and any other value lower
                        // nothing. For the subtraction to cancel the add, these buckets must match
                        // how headerBclRange was set.
                        if (FetchedObj.header_bcl == null)
                        {
                        }
                        else
                            switch (FetchedObj.header_bcl)
                            {
                                case 0:
                                    thisMailboxStat.bclA--;
                                    break;

                                case 1:
                                case 2:
                                case 3:
                                    thisMailboxStat.bclB--;
                                    break;

                                case 4:
                                case 5:
                                case 6:
                                case 7:
                                    thisMailboxStat.bclC--;
                                    break;

                                case 8:
                                case 9:
                                    thisMailboxStat.bclD--;
                                    break;
                            }

                        // The SCL buckets come from the raw header_scl. A value of -1 lowers sclA,
                        // 0 or 1 lowers sclB, 5 or 6 lowers sclC, and 9 lowers sclD. The values 2,
                        // 3, 4, 7 and 8 lower sclOther, while null or any value outside -1 to 9
                        // lowers nothing. For example, a header_scl of 6 lowers sclC by one.
                        if (FetchedObj.header_scl == null)
                        {
                        }
                        else
                            switch (FetchedObj.header_scl)
                            {
                                case -1:
                                    thisMailboxStat.sclA--;
                                    break;

                                case 0:
                                case 1:
                                    thisMailboxStat.sclB--;
                                    break;

                                case 5:
                                case 6:
                                    thisMailboxStat.sclC--;
                                    break;

                                case 9:
                                    thisMailboxStat.sclD--;
                                    break;

                                case 2:
                                case 3:
                                case 4:
                                case 7:
                                case 8:
                                    thisMailboxStat.sclOther--;
                                    break;
                            }

                        // A value of none lowers neither direction counter. Any value other than
                        // none or Inbound lowers directionalityOther, as in UpdateStats.
                        if (FetchedObj.header_dir == (int)Direction.none)
                        {
                        }
                        else if (FetchedObj.header_dir == (int)Direction.Inbound)
                        {
                            thisMailboxStat.directionalityInb--;
                        }
                        else
                        {
                            thisMailboxStat.directionalityOther--;
                        }
                    }

                // The mailbox stat is stored whether or not the message was received.
                exchangeDataCache.Put(thisMailboxStat, false);

                }
            
        }


        /// <summary>
        /// Starts true and is only set to false, by a failed FolderStats or MailboxStats lookup.
        /// Nothing in this class resets it.
        /// </summary>
        public bool statComputeStatus = true;
        /// <summary>
        /// Starts false and is only set to true, when DeletedMessage or LimitedChanges receives a
        /// null cached message. It is never reset in this class.
        /// </summary>
        public bool referenceIssue = false; // for removed msgs if ref obj is null ie, folders are deleted
    }
}
