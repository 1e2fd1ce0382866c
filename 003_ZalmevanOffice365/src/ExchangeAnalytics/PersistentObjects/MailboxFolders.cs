/*
 * Holds one mailbox folder as read from JSON and as stored in the folder table, and derives its
 * cache keys, equality and folder type from it. Identity is the triple tenantId, mailboxId and id,
 * and the cache ids, Equals and GetHashCode all build on that triple. After the JSON fills the
 * folder's own fields, Transform copies tenant and mailbox identity from the owning mailbox,
 * recomputes isDefault, then foldertype through GetFolderType, and trims childFolderCount. Several
 * key properties are computed on read and ignore writes.
 */
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.Sync_Data;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public class MailboxFolders : IExchangeCache, ITableCache
    {
        [JsonProperty("@odata.context")]
        public virtual string odatacontext { get; set; }
        [JsonProperty("@odata.type")]
        public virtual string odatatype { get; set; }
        [JsonProperty("@removed")]
        public virtual Removed removed { get; set; }
        public virtual error error { get; set; }
        public virtual int tenantId { set; get; }
        public virtual Guid Guid { get; set; }
        public virtual Guid exchangeGuid { get; set; }
        public virtual Guid mailboxId { get; set; }
        public virtual String id { get; set; }
        public virtual string displayName { get; set; }
        public virtual String parentFolderId { get; set; }
        public virtual int childFolderCount { get; set; }
        public virtual int unreadItemCount { get; set; }
        public virtual int unreadItemComputed { get; set; }
        public virtual int totalItemCount { get; set; }
        public virtual int totalItemComputed { get; set; }
        public virtual String wellKnownName { get; set; }
        public virtual bool isHidden { get; set; }
        public virtual Nullable<Int64> sizeInBytes { get; set; }
        public virtual Int64 sizeInBytesComputed { get; set; }
        public virtual Nullable<Int64> isSupported { get; set; }

        public virtual String nextlink { get; set; }
        public virtual String deltalink { get; set; }

        public virtual String parentFolderName { get; set; }
        public virtual String parentFolderWellKnownName { get; set; }
        public virtual int foldertype { get; set; }
        public virtual int folderVisibility { get; set; }
        public virtual bool isDefault { get; set; }

        public virtual bool deletedFolder { get; set; }
        public virtual int folderDeletionStatus { get; set; }
        public virtual bool markMessageDeletionStatus { get; set; }

        public virtual DateTime? lastSyncTime { get; set; }
        public virtual DateTime? lastSuccessfulSyncTime { get; set; }
        public virtual DateTime? lastEmailSentTime { get; set; }
        public virtual DateTime? lastEmailReceivedTime { get; set; }
        public virtual DateTime? lastEmailModifiedTime { get; set; }

        public virtual int inactiveDays { get; set; }
        public virtual bool needToQueryForLastSentTime { get; set; }
        public virtual bool needToQueryForLastReceviedTime { get; set; }
        
        public virtual bool needToQueryForLastModifiedTime { get; set; }

        public virtual int pageSize { get; set; }

        public virtual int retryCount { get; set; }
        public virtual int pageSizeStreak { get; set; }

        public virtual List<SingleValueExtendedProperties> singleValueExtendedProperties { get; set; }
        
        public virtual String entryId { get; set; }


        /// <summary>
        /// Joins the masked display name with the last 12 characters of id, so an id ending
        /// "ABCDEF123456" gives "&lt;masked&gt;-ABCDEF123456". The id must be non-null and at least
        /// 12 characters long, or Substring throws. The empty setter drops assignments.
        /// </summary>
        public virtual String maskedFolderReference
        {
            get { return MicrosoftTeam.Extensions.StringExtension.simpleWordMask(displayName) + "-" + id.Substring(id.Length - 12); }
            set { }
        }

        /// <summary>
        /// Gives the same "tenantId:mailboxId:id" string as cacheId, so tenant 7 and folder id "X"
        /// give "7:&lt;mailbox guid&gt;:X". Writes are ignored.
        /// </summary>
        string ITableCache.id
        {
            get
            {
                return $"{tenantId}:{mailboxId}:{id}";
            }
            set { }
        }

        string IExchangeCache.id
        {
            get
            {
                return $"{tenantId}:{mailboxId}:{id}";
            }
            set { }
        }


        public virtual String cacheId
        {
            get
            {

                return $"{tenantId}:{mailboxId}:{id}";
            }
            set { }
        }

        /// <summary>
        /// Built like cacheId but from parentFolderId, so it equals the parent folder's cacheId
        /// when both are in the same tenant and mailbox.
        /// </summary>
        public virtual String parentCacheId
        {
            get
            {

                return $"{tenantId}:{mailboxId}:{parentFolderId}";
            }
            set { }
        }

        /// <summary>
        /// Puts folderVisibility where cacheId puts the folder id, so every folder of one mailbox
        /// with the same visibility shares this key.
        /// </summary>
        public virtual String mailboxCacheId
        {
            get
            {

                return $"{tenantId}:{mailboxId}:{folderVisibility}";
            }
            set { }
        }



        /// <summary>
        /// Two folders are equal when tenantId, mailboxId and id match. The is check already
        /// rejects null, so d is never null after the cast.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is MailboxFolders))
                return false;

            MailboxFolders d = (MailboxFolders)obj;
            if (d?.tenantId == tenantId && d?.mailboxId == mailboxId && d?.id == id)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the same three fields that Equals compares, joined with "|", so equal folders
        /// give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {

            return (tenantId.ToString() + "|" + mailboxId.ToString() + "|"
                + id).GetHashCode();

        }

        /// <summary>
        /// wellKnownName is still null here, so isDefault always starts false; Transform recomputes
        /// it once the fields are filled.
        /// </summary>
        public MailboxFolders()
        {
            isDefault = wellKnownName != null && wellKnownName.Trim() != "";
            pageSize = 0;
            retryCount = 0;

            totalItemComputed = 0;
            unreadItemComputed = 0;
            sizeInBytesComputed = 0;

            pageSizeStreak = 0;
        }

        /// <summary>
        /// Copies identity from the owning mailbox, then derives the default flag, folder type and
        /// child count from wellKnownName, isHidden and childFolderCount, which must already be
        /// set.
        /// </summary>
        public virtual void Transform(ExchangeMailboxEntity Mailbox, int folderVisibility)
        {
            tenantId = Mailbox.TenantId;
            mailboxId = Mailbox.Id;
            Guid = Mailbox.Guid;
            exchangeGuid = Mailbox.exchangeGuid;
            this.folderVisibility = folderVisibility;
            isDefault = wellKnownName != null && wellKnownName.Trim() != "";
            // Order matters here, because GetFolderType reads the isDefault value computed on the
            // line above.
            foldertype = GetFolderType();

            // A default "conversationhistory" folder counts one child fewer, so 3 becomes 2. A
            // count of 0 becomes -1 unless visibility 2 resets it below.
            if (isDefault && wellKnownName == "conversationhistory")
                childFolderCount = childFolderCount - 1;

            // Skip processing the child folders
            if (folderVisibility == 2)
            {
                childFolderCount = 0;
            }
        }

        /// <summary>
        /// Returns the first match in priority order: hidden, then recoverable or default
        /// well-known names (both need isDefault), then system names or any other default folder as
        /// IncludeSubFolder, else OnlyThisFolder. For example, a visible default folder whose name
        /// is in neither the recoverable nor the default list yields IncludeSubFolder.
        /// </summary>
        public virtual int GetFolderType()
        {
            if (isHidden)
            {
                return (int)FolderType.HiddenFolder;
            }
            else if (FolderSync.RecoverableFolders.Contains(wellKnownName) && isDefault)
            {
                return (int)FolderType.RecoverableFolder;
            }
            else if (FolderSync.DefaultFolders.Contains(wellKnownName) && isDefault)
            {
                return (int)FolderType.DefaultFolder;
            }
            else if (FolderSync.SystemFolders.Contains(wellKnownName) || isDefault)
            {
                return (int)FolderType.IncludeSubFolder;
            }
            return (int)FolderType.OnlyThisFolder;
        }
    }

    public class Removed
    {
        public virtual String reason { get; set; }
    }
}
