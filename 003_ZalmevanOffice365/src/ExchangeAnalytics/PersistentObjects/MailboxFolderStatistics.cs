/*
 * Holds one mailbox folder's statistics row, keyed by tenant, mailbox, folder and partition, and
 * turns its text size fields into byte counts and size percentages. Transform is the entry point:
 * it stamps the owning mailbox's tenant and id, parses FolderSize and FolderAndSubfolderSize
 * through SeperateAndStoreSizeValue, and then hands off to PercenatgeCalculation for folders whose
 * TargetQuota is System or User when a root is supplied. Both percentage methods read byte totals
 * already stored on the root folder and on a parent taken from the shared psFolderCache, so those
 * folders must have been transformed first. PercenatgeCalculationForRecoverable uses the same
 * three-case layout but is not called from Transform.
 */
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.ProductCore.Essentials.Reporting;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// Row type stored through IPartitionRecord; GetTableName supplies the table and
    /// Equals/GetHashCode define row identity.
    /// </summary>
    public class MailboxFolderStatistics : IPartitionRecord
    {

        /// <summary>
        /// Part of the identity used by Equals and GetHashCode, along with TenantId, MailboxId and
        /// FolderId.
        /// </summary>
        public virtual long partitionId { get; set; }

        [SubPartitionId]
        public virtual int TenantId { get; set; }

        [SubPartitionScope]
        public virtual System.Guid MailboxId { get; set; }

        public virtual string ArchivePolicy { get; set; }
        public virtual string AssociatedIPMFolderPath { get; set; }
        public virtual string AuditAuxMailboxGuid { get; set; }
        public virtual string AuditFolderStubSize { get; set; }
        public virtual string CompliancePolicy { get; set; }
        public virtual string ContainerClass { get; set; }
        public virtual bool ContentFolder { get; set; }
        public virtual string ContentMailboxGuid { get; set; }
        public virtual string ConversationNamespace { get; set; }
        public virtual DateTime CreationTime { get; set; }
        public virtual string CurrentSchemaVersion { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual int DeletedItemsInFolder { get; set; }
        public virtual int DeletedItemsInFolderAndSubfolders { get; set; }
        public virtual string DeletePolicy { get; set; }
        public virtual string DiagnosticInfo { get; set; }
        public virtual string Diagnostics { get; set; }
        public virtual string Flags { get; set; }
        public virtual string FolderAndSubfolderSize { get; set; }
        public virtual string FolderId { get; set; }
        public virtual string FolderPath { get; set; }
        /// <summary>
        /// Raw size text, the input to SeperateAndStoreSizeValue; it must contain a parenthesised
        /// byte count unless it is exactly "Unlimited".
        /// </summary>
        public virtual string FolderSize { get; set; }
        public virtual string FolderType { get; set; }
        public virtual int HiddenItemsInFolder { get; set; }
        public virtual string Identity { get; set; }
        public virtual string IsFailedMovedFolder { get; set; }
        public virtual string IsValid { get; set; }
        public virtual int ItemsInFolder { get; set; }
        public virtual int ItemsInFolderAndSubfolders { get; set; }
        public virtual DateTime LastModifiedTime { get; set; }
        public virtual DateTime LastMovedTimeStamp { get; set; }
        public virtual string LowLatencyContainerFlags { get; set; }
        public virtual string LowLatencyContainerId { get; set; }
        public virtual string LowLatencyContainerQuota { get; set; }
        public virtual string ManagedFolder { get; set; }
        public virtual bool Movable { get; set; }
        public virtual string Name { get; set; }
        public virtual DateTime NewestDeletedItemLastModifiedDate { get; set; }
        public virtual DateTime NewestDeletedItemReceivedDate { get; set; }
        public virtual DateTime NewestItemLastModifiedDate { get; set; }
        public virtual DateTime NewestItemReceivedDate { get; set; }
        public virtual string ObjectState { get; set; }
        public virtual DateTime OldestDeletedItemLastModifiedDate { get; set; }
        public virtual DateTime OldestDeletedItemReceivedDate { get; set; }
        public virtual DateTime OldestItemLastModifiedDate { get; set; }
        public virtual DateTime OldestItemReceivedDate { get; set; }
        public virtual string ParentFolderId { get; set; }
        public virtual string RawContentMailboxGuid { get; set; }
        public virtual bool RecoverableItemsFolder { get; set; }
        public virtual string RetentionFlags { get; set; }
        public virtual bool SearchFolder { get; set; }
        public virtual string SearchFolders { get; set; }
        public virtual string StorageQuota { get; set; }
        public virtual string StorageWarningQuota { get; set; }
        /// <summary>
        /// Only the values "System" and "User" let Transform compute percentages; any other value
        /// leaves both percentage fields null.
        /// </summary>
        public virtual string TargetQuota { get; set; }
        public virtual int TopClientInfoCountForSubject { get; set; }
        public virtual string TopClientInfoForSubject { get; set; }
        public virtual string TopSubject { get; set; }
        public virtual string TopSubjectClass { get; set; }
        public virtual int TopSubjectCount { get; set; }
        public virtual string TopSubjectFrom { get; set; }
        public virtual string TopSubjectPath { get; set; }
        public virtual DateTime TopSubjectReceivedTime { get; set; }
        public virtual string TopSubjectSize { get; set; }
        public virtual int VisibleItemsInFolder { get; set; }

        //Teams Folder
        public virtual string LastScannedDocumentId { get; set; }
        public virtual string ElcTeamsScanCompleted { get; set; }
        public virtual string ElcRecrawlState { get; set; }
        public virtual string ElcRecrawlStateReadMode { get; set; }
        public virtual DateTime WhenLabeled { get; set; }

        public virtual string SearchFolderState { get; set; }



        //Additional property for storing converted folder size
        public virtual long FolderSizeInBytes { get; set; }
        /// <summary>
        /// Text before the '(' of FolderSize, kept as given (trailing space included), next to the
        /// parsed FolderSizeInBytes.
        /// </summary>
        public virtual string FolderSizeAggregated { get; set; }

        /// <summary>
        /// The total used as numerator and denominator by both percentage methods, so a root or
        /// parent must have this set before its children are calculated.
        /// </summary>
        public virtual long FolderSizeAndSubfolderSizeInBytes { get; set; }
        public virtual string FolderSizeAndSubfolderSizeAggregated { get; set; }


        /// <summary>
        /// Null for a root folder, for a folder whose parent is not found in the cache, and when
        /// Transform skips the calculation.
        /// </summary>
        public virtual double? PercentageToParentFolder { get; set; }
        public virtual double? PercentageToRootFolder { get; set; }

        //Entry ID and Parent Entry ID
        public virtual string EntryId { get; set; }
        public virtual string ParentEntryId { get; set; }

        //Rest ID and Parent Rest ID
        public virtual string RestId { get; set; }
        public virtual string ParentRestId { get; set; }

        //Encoded Rest IDs
        public virtual string RestIdEncoded { get; set; }
        public virtual string ParentRestIdEncoded { get; set; }


        /// <summary>
        /// Two rows are equal when tenant, mailbox, folder id and partition all match, which lets a
        /// row act as a key in hashed collections.
        /// </summary>
        public override bool Equals(object obj)
        {
            MailboxFolderStatistics other = (MailboxFolderStatistics)obj;
            return (other is not null) && other.TenantId == TenantId && other.MailboxId == MailboxId && other.FolderId == FolderId && other.partitionId == partitionId;
        }
        /// <summary>
        /// Hash is built from the same four fields as Equals, joined by '|', so equal rows always
        /// hash alike; a null FolderId joins as an empty string.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId.ToString() + "|" + MailboxId.ToString() + "|" + FolderId + "|" + partitionId.ToString()).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return MailboxFolderStatisticsMap.tableName;
        }

        //Converting string values to their numeric equivalents
        public virtual void Transform(ExchangeMailboxEntity Mailbox,MailboxFolderStatistics Root, Dictionary<string,MailboxFolderStatistics> psFolderCache)
        {
            // Tenant and mailbox come from the mailbox entity, overwriting whatever the row held,
            // so equality and hashing use them only after this.
            this.TenantId = Mailbox.TenantId;
            this.MailboxId = Mailbox.Id;
            // Item1 is the readable size text and Item2 the digit string; for "Unlimited" both
            // items are that word.
            var temp = SeperateAndStoreSizeValue(this.FolderSize);
            this.FolderSizeAggregated = temp.Item1;
            // The own-folder byte count must be set here before PercenatgeCalculation, which uses
            // it in the root-folder case.
            this.FolderSizeInBytes = Int64.Parse(temp.Item2);


            var temp1 = SeperateAndStoreSizeValue(this.FolderAndSubfolderSize);
            this.FolderSizeAndSubfolderSizeAggregated = temp1.Item1;
            this.FolderSizeAndSubfolderSizeInBytes = Int64.Parse(temp1.Item2);


            //Get Percentage Calculation
            if ((this.TargetQuota == "System" || this.TargetQuota == "User") && Root is not null)
            {
            
                // Root must already hold its parsed FolderSizeAndSubfolderSizeInBytes, since that
                // total is the denominator for every case.
                this.PercenatgeCalculation(Root,psFolderCache);
            }
            else
            {
                // Explicit reset so a row that fails the quota or root check ends with no
                // percentages.
                this.PercentageToParentFolder = null;
                this.PercentageToRootFolder = null;
            }
        }

        /// <summary>
        /// Splits a size string into its display text and its plain digit count, returned as
        /// strings for the caller to parse.
        /// </summary>
        public virtual Tuple<String,String> SeperateAndStoreSizeValue(string Input)
        {
            if (Input == "Unlimited")
            {
                return new Tuple<string, string>(Input, Input);
            }
            // Splitting on both brackets puts the bracketed text at index 1, e.g. "1.5 MB
            // (1,572,864 bytes)" gives "1,572,864 bytes".
            string temp = Input.Split(new char[] { '(', ')' })[1];

            // Drops the last six characters of the bracketed text and strips commas; the example
            // becomes ("1.5 MB ", "1572864").
            var CorrectedInput = new Tuple<string, string>(Input.Substring(0, Input.IndexOf('(')), temp.Remove(temp.Length - 6).Replace(",", ""));
            return CorrectedInput;
        }

        //Get Percentage Calculation (Folder and its subfolder value Input)
        public virtual void PercenatgeCalculation(MailboxFolderStatistics Root, Dictionary<string, MailboxFolderStatistics> psFolderCache)
        {

            //Root folder case
            if (this.FolderId == Root.FolderId)
            {
                // For the root itself only its own items count, e.g. 200 own bytes of a 1000-byte
                // tree gives 20.
                this.PercentageToRootFolder = ((double)this.FolderSizeInBytes / Root.FolderSizeAndSubfolderSizeInBytes) * 100;
                this.PercentageToParentFolder = null;
            }
            //Foldres that directly under Root folder
            else if (this.ParentFolderId == Root.FolderId)
            {
                // A direct child's parent is the root, so both percentages are the same value,
                // e.g. 250 of 1000 bytes gives 25 for each.
                this.PercentageToParentFolder = this.PercentageToRootFolder = ((double)this.FolderSizeAndSubfolderSizeInBytes / Root.FolderSizeAndSubfolderSizeInBytes) * 100;
            }

            //Folders that deeply nested under root Folder level
            else
            {
                // Deeper folders measure their whole subtree against the root total before the
                // parent is looked up.
                this.PercentageToRootFolder = ((double)this.FolderSizeAndSubfolderSizeInBytes / Root.FolderSizeAndSubfolderSizeInBytes) * 100;
                MailboxFolderStatistics ParentFolder;
                try
                {
                    // Scans cached values for a folder with matching FolderId; First throws when
                    // none matches, which the catch below handles.
                    ParentFolder =  psFolderCache.Values.Where(x => x.FolderId == this.ParentFolderId).First();
                }
                catch
                {
                    // A missing parent is logged with the folder name and leaves the root
                    // percentage already set, with the parent percentage null.
                    ExchAnalyticsLogger.ExchLog.Troubleshoot(" INFO : Issue in getting Parent of current Folder : "+this.Name);

                    this.PercentageToParentFolder = null;

                    return;
                }
                // When both totals are zero the result is set to 0 rather than dividing, which
                // would give NaN.
                if (this.FolderSizeAndSubfolderSizeInBytes == 0 && ParentFolder.FolderSizeAndSubfolderSizeInBytes == 0)
                    this.PercentageToParentFolder = 0;
                    
                else
                    this.PercentageToParentFolder = ((double)this.FolderSizeAndSubfolderSizeInBytes / ParentFolder.FolderSizeAndSubfolderSizeInBytes) * 100;
            }
        }

        //For Recoverable Items Folders
        public virtual void PercenatgeCalculationForRecoverable(MailboxFolderStatistics RecoverableFolder, Dictionary<string, MailboxFolderStatistics> psFolderCache)
        {
            //Only when considering when the folder is root folder 
            if (this.FolderId == RecoverableFolder.FolderId)
            {
                // Same rule as the main root case: own size over the recoverable root's full tree
                // total.
                this.PercentageToRootFolder = ((double)this.FolderSizeInBytes / RecoverableFolder.FolderSizeAndSubfolderSizeInBytes) * 100;
                this.PercentageToParentFolder = null;
            }

            //Foldres that directly under Root folder
            else if (this.ParentFolderId == RecoverableFolder.FolderId)
            {
                // Direct children of the recoverable root get equal parent and root percentages,
                // as in PercenatgeCalculation.
                this.PercentageToParentFolder = this.PercentageToRootFolder = ((double)this.FolderSizeAndSubfolderSizeInBytes / RecoverableFolder.FolderSizeAndSubfolderSizeInBytes) * 100;



            }

            //Folders that deeply nested under root Folder level
            else
            {
                // Subtree total over the recoverable root's total, set before the parent lookup so
                // it survives a failed lookup.
                this.PercentageToRootFolder = ((double)this.FolderSizeAndSubfolderSizeInBytes / RecoverableFolder.FolderSizeAndSubfolderSizeInBytes) * 100;
                MailboxFolderStatistics ParentFolder;
                try
                {
                    // Same linear scan of the cache by FolderId as the main method; no match
                    // raises and falls into the catch.
                    ParentFolder = psFolderCache.Values.Where(x => x.FolderId == this.ParentFolderId).First();
                }
                catch
                {
                    // Logged at Info level, unlike the Troubleshoot call in PercenatgeCalculation.
                    ExchAnalyticsLogger.ExchLog.Info("Error in getting Parent of current Folder : " + this.Name);
                    this.PercentageToParentFolder = null;

                    return;
                }
                // Divides by the parent's stored subtree total, e.g. 50 of 200 bytes gives 25.
                this.PercentageToParentFolder = ((double)this.FolderSizeAndSubfolderSizeInBytes / ParentFolder.FolderSizeAndSubfolderSizeInBytes) * 100;
            }
        }
    }
}
