/*
 * Holds one mailbox folder as a persisted record that merges three sources into one row: folder
 * details from Microsoft Graph, output of Get-MailFolderStatistics (the Ps-prefixed members), and
 * attributes of the owning user. Every member is virtual, so a runtime-generated subclass can
 * override any of them. Equality and hashing use only the tenant, the mailbox and the folder's
 * REST id, so two rows with the same key match in sets and dictionaries even when their other data
 * differs.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

public class MailFolderView
{
    /// <summary>
    /// First of the three key parts that Equals and GetHashCode compare.
    /// </summary>
    public virtual int tenantId { get; set; }

    public virtual Guid Guid { get; set; }

    /// <summary>
    /// Second key part, identifying the owning mailbox within the tenant.
    /// </summary>
    public virtual Guid mailboxId { get; set; }
    public virtual string ParentFolderIdRestId { get; set; }
    
    // Generated from Microsoft Graph
    public virtual string folderNameGraph { get; set; }
    public virtual string ParentFolderName { get; set; }
    /// <summary>
    /// Third key part. A null value still takes part in equality, and two null ids count as equal.
    /// </summary>
    public virtual string folderIdRestId { get; set; }
    public virtual int foldertypeOwn { get; set; }
    public virtual int folderVisibility { get; set; }
    public virtual long folderSizeGraphFolder { get; set; }
    public virtual int totalItemCount { get; set; }
    public virtual int unreadItemCount { get; set; }
    public virtual int childFolderCount { get; set; }
    public virtual string wellKnownName { get; set; }
    public virtual bool isDefault { get; set; }
    public virtual bool isSupported { get; set; }
    public virtual bool isHidden { get; set; }
    public virtual bool deletedFolder { get; set; }
    public virtual int folderDeletionStatus { get; set; }
    /// <summary>
    /// The nullable timestamps can be left empty. The non-nullable DateTime members below stay at
    /// DateTime.MinValue until they are assigned.
    /// </summary>
    public virtual DateTime? lastEmailReceivedTime { get; set; }
    public virtual DateTime? lastEmailModifiedTime { get; set; }
    public virtual DateTime lastSyncTime { get; set; }
    public virtual DateTime lastSuccessfulSyncTime { get; set; }
    public virtual DateTime? lastEmailSentTime { get; set; }
    public virtual int inactiveDays { get; set; }
    /// <summary>
    /// The Computed counts and size are stored apart from the Graph-reported totalItemCount,
    /// unreadItemCount and folderSizeGraphFolder above, so both sets of values can be kept side by
    /// side.
    /// </summary>
    public virtual int totalItemComputed { get; set; }
    public virtual long sizeInBytesComputed { get; set; }
    public virtual int unreadItemComputed { get; set; }
    
    // From Get-MailFolderStatistics 
    public virtual string PsArchivePolicy { get; set; }
    public virtual string PsAssociatedIPMFolderPath { get; set; }
    public virtual string PsAuditAuxMailboxGuid { get; set; }
    public virtual string PsAuditFolderStubSize { get; set; }
    public virtual string PsCompliancePolicy { get; set; }
    public virtual string PsContainerClass { get; set; }
    public virtual bool PsContentFolder { get; set; }
    public virtual string PsContentMailboxGuid { get; set; }
    public virtual string PsConversationNamespace { get; set; }
    public virtual DateTime PsCreationTime { get; set; }
    public virtual string PsCurrentSchemaVersion { get; set; }
    public virtual DateTime PsDate { get; set; }
    public virtual int PsDeletedItemsInFolder { get; set; }
    public virtual int PsDeletedItemsInFolderAndSubfolders { get; set; }
    public virtual string PsDeletePolicy { get; set; }
    public virtual string PsDiagnosticInfo { get; set; }
    public virtual string PsDiagnostics { get; set; }
    public virtual string PsFlags { get; set; }
    /// <summary>
    /// Sizes in this group are kept as strings as delivered. The numeric PsFolderSizeInBytes and
    /// PsFolderSizeAndSubfolderSizeInBytes further down hold the same kind of figure as long
    /// values.
    /// </summary>
    public virtual string PsFolderAndSubfolderSize { get; set; }
    public virtual string PsFolderIdEntryId { get; set; }
    public virtual string PsFolderPathFslash { get; set; }
    public virtual string PsFolderSizePsFolder { get; set; }
    public virtual string PsFolderTypePs { get; set; }
    public virtual int PsHiddenItemsInFolder { get; set; }
    public virtual string PsIsFailedMovedFolder { get; set; }
    public virtual string PsIsValid { get; set; }
    public virtual int PsItemsInFolder { get; set; }
    public virtual int PsItemsInFolderAndSubfolders { get; set; }
    public virtual DateTime PsLastModifiedTime { get; set; }
    public virtual DateTime PsLastMovedTimeStamp { get; set; }
    public virtual string PsLowLatencyContainerFlags { get; set; }
    public virtual string PsLowLatencyContainerId { get; set; }
    public virtual string PsLowLatencyContainerQuota { get; set; }
    public virtual string PsManagedFolder { get; set; }
    public virtual bool PsMovable { get; set; }
    public virtual string PsName { get; set; }
    public virtual DateTime PsNewestDeletedItemLastModifiedDate { get; set; }
    public virtual DateTime PsNewestDeletedItemReceivedDate { get; set; }
    public virtual DateTime PsNewestItemLastModifiedDate { get; set; }
    public virtual DateTime PsNewestItemReceivedDate { get; set; }
    public virtual string PsObjectState { get; set; }
    public virtual DateTime PsOldestDeletedItemLastModifiedDate { get; set; }
    public virtual DateTime PsOldestDeletedItemReceivedDate { get; set; }
    public virtual DateTime PsOldestItemLastModifiedDate { get; set; }
    public virtual DateTime PsOldestItemReceivedDate { get; set; }
    public virtual string PsParentFolderIdEntryId { get; set; }
    /// <summary>
    /// Typed Guid, unlike the string PsContentMailboxGuid above.
    /// </summary>
    public virtual Guid PsRawContentMailboxGuid { get; set; }
    public virtual bool PsRecoverableItemsFolder { get; set; }
    public virtual string PsRetentionFlags { get; set; }
    public virtual bool PsSearchFolder { get; set; }
    public virtual string PsSearchFolders { get; set; }
    public virtual string PsStorageQuota { get; set; }
    public virtual string PsStorageWarningQuota { get; set; }
    public virtual string PsTargetQuota { get; set; }
    public virtual int PsTopClientInfoCountForSubject { get; set; }
    public virtual string PsTopClientInfoForSubject { get; set; }
    public virtual string PsTopSubject { get; set; }
    public virtual string PsTopSubjectClass { get; set; }
    public virtual int PsTopSubjectCount { get; set; }
    public virtual string PsTopSubjectFrom { get; set; }
    public virtual string PsTopSubjectPath { get; set; }
    public virtual DateTime PsTopSubjectReceivedTime { get; set; }
    public virtual string PsTopSubjectSize { get; set; }
    public virtual int PsVisibleItemsInFolder { get; set; }
    /// <summary>
    /// These percentages are doubles with no range enforced here.
    /// </summary>
    public virtual double PsPercentageToParentFolder { get; set; }
    public virtual double PsPercentageToRootFolder { get; set; }
    public virtual long PsFolderSizeInBytes { get; set; }
    public virtual string PsFolderSizeAggregated { get; set; }
    /// <summary>
    /// Keeps the byte count as a long beside the string form in
    /// PsFolderSizeAndSubfolderSizeAggregated.
    /// </summary>
    public virtual long PsFolderSizeAndSubfolderSizeInBytes { get; set; }
    public virtual string PsFolderSizeAndSubfolderSizeAggregated { get; set; }

    // Other properties
    public virtual string PsEntryId { get; set; }
    public virtual string PsParentEntryId { get; set; }
    public virtual string PsRestId { get; set; }
    public virtual string PsParentRestId { get; set; }
    /// <summary>
    /// The encoded REST ids sit beside the plain PsRestId and PsParentRestId, so both forms are
    /// kept.
    /// </summary>
    public virtual string PsRestIdEncoded { get; set; }
    public virtual string PsParentRestIdEncoded { get; set; }
    
    // Users and Groups
    
    public virtual string PrimarySmtpAddress { get; set; }
    public virtual string department { get; set; }
    public virtual string jobTitle { get; set; }
    /// <summary>
    /// A long rather than an int, so this field can hold values beyond the int range.
    /// </summary>
    public virtual long recipientTypeDetails { get; set; }
    public virtual string displayName { get; set; }
    
    /// <summary>
    /// Compares only tenantId, mailboxId and folderIdRestId. For a null obj, other is null, so each
    /// other?. comparison becomes null against a value and the method returns false. The string
    /// comparison is ordinal and case-sensitive, so "AbC" and "abc" are different folders.
    /// </summary>
    public override bool Equals(Object obj)
    {
        MailFolderView other = (MailFolderView)obj;
        return other?.tenantId == tenantId && other?.mailboxId == mailboxId &&
               other?.folderIdRestId == folderIdRestId;
    }

    public override int GetHashCode()
    {
        // Joins the same three key parts into one string, such as 5|<mailbox guid>|AAMk, and
        // hashes it. Records that Equals treats as equal therefore produce the same text and the
        // same hash. A null folderIdRestId joins as an empty string, so a null id and an empty id
        // share a hash even though Equals tells them apart.
        return string.Join("|", new List<object> { tenantId, mailboxId, folderIdRestId }).GetHashCode();
    }
}
