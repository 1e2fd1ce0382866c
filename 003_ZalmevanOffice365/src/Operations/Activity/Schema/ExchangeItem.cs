/*
 * Models Exchange audit records about single mail items and about grouped folder or item
 * operations, both built on the ExchangeMailbox base record. Transform runs the base transform
 * first and then flattens nested objects and collections into scalar columns and JSON strings.
 * ExchangeItemMap stores ExchangeItem in its own table, joined to the base table through the
 * composite key TenantId and Id. Equality for both entity types uses only that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using System.Collections;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// A single-item audit record. The nested Item object and the list or ArrayList properties
    /// serve only as input to Transform. Their flattened copies are what the map persists.
    /// </summary>
    public class ExchangeItem: ExchangeMailbox
    {
        /// <summary>
        /// Transform reads this object to fill the Item* columns. It has no column of its own.
        /// </summary>
        public virtual ExchItem Item { get; set; }
        public virtual string ItemId { get; set; }
        public virtual string ItemSubject { get; set; }
        public virtual string ItemParentFolderId { get; set; }
        public virtual string ItemParentFolderPath { get; set; }
        public virtual string ItemAttachments { get; set; }
        public virtual long? ItemSizeInBytes { get; set; }
        public virtual string InternetMessageId { get; set; }
        public virtual string ItemInternetMessageId { get; set; }
        public virtual bool? ItemIsRecord { get; set; }
        /// <summary>
        /// Stored only through T_ModifiedProperties, which Transform fills with this list's JSON.
        /// </summary>
        public virtual List<string> ModifiedProperties { get;set;}
        public virtual string T_ModifiedProperties { get; set; }
        public virtual string SendAsUserSmtp { get; set; }
        public virtual Guid SendAsUserMailboxGuid { get; set; }
        public virtual string SendOnBehalfOfUserSmtp { get; set; }
        public virtual Guid SendonBehalfOfUserMailboxGuid { get; set; }
        public virtual string SessionId { get; set; }
        public virtual Guid AppId { get; set; }
        public virtual Guid? ClientAppId { get; set; }
        public virtual string ClientRequestId { get; set; }
        public virtual Guid? DeviceId { get; set; }
        public virtual ArrayList AssociatedAdminUnits { get; set; }
        public virtual string T_associatedAdminUnits { get; set; }
        public virtual bool SaveToSentItems { get; set; }
        public virtual string T_appAccessContext { get; set; }
        public virtual Guid? TokenObjectId { get;set;  }
        public virtual Guid? TokenTenantId { get; set; }
        /// <summary>
        /// The type test lets any object that is an ExchangeItem, derived types included, compare
        /// equal when TenantId and Id match. Null and unrelated types return false instead of
        /// throwing.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ExchangeItem)
            {
                ExchangeItem d = (ExchangeItem)obj;
                if (d?.TenantId == TenantId && d.Id == Id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same two key fields as Equals, joined with "|", so equal items always share a
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            List<object> objects = new List<object>() {
                TenantId,
                Id
            };
            return string.Join<object>("|", objects).GetHashCode();
        }

        /// <summary>
        /// Fills the persisted columns from the nested values. Every Item-based column uses
        /// null-conditional access, so a missing Item or ParentFolder leaves that column null
        /// rather than failing. Any exception is logged and swallowed. Columns assigned before the
        /// failing step keep their new values, and later ones keep whatever they held before.
        /// </summary>
        public override void Transform()
        {
            try
            {
                // Runs first so that inherited columns, and AppAccessContext used below, are
                // prepared before this class adds its own.
                base.Transform();
                ItemSubject = (Item)?.Subject;
                ItemParentFolderId = (Item)?.ParentFolder?.Id;
                ItemParentFolderPath = (Item)?.ParentFolder?.Path;
                ItemAttachments = (Item)?.Attachments;
                ItemSizeInBytes = (Item)?.SizeInBytes;
                ItemInternetMessageId = (Item)?.InternetMessageId;
                ItemIsRecord = (Item)?.IsRecord;
                // Both message-id properties receive the same value from Item. Each has its own
                // column in the map.
                InternetMessageId = (Item)?.InternetMessageId;
                T_ModifiedProperties = (ModifiedProperties)?.ToJsonString();
                T_appAccessContext = (AppAccessContext)?.ToJsonString();
                T_associatedAdminUnits = AssociatedAdminUnits.ToJsonString();
            }
            catch (Exception ex) { Log.Exception(ex); }
        }
    }

    /// <summary>
    /// Maps ExchangeItem as a joined subclass: its columns live in a separate table whose rows
    /// share the key of the parent record's row.
    /// </summary>
    public class ExchangeItemMap : JoinedSubclassMapping<ExchangeItem>
    {
        /// <summary>
        /// Built once from the prefix and the underscore form of the class name, so renaming the
        /// class changes the table.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ExchangeItem).Name);
        public ExchangeItemMap()
        {
            Table(tableName);

            // The key spans both TenantId and Id, matching the entity's equality. Cascade on
            // delete has the database remove this row when its parent row is deleted.
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"),
                    c2 => c2.Name("Id"));

                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            // Every string column here is given the same length, 4001, rather than a per-column
            // size.
            Property(x => x.ItemId, mapping => {
                mapping.Length(4001);
             });

            Property(x => x.ItemSubject, mapping => {
                mapping.Length(4001);
            }); 

            Property(x => x.ItemParentFolderId, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.ItemParentFolderPath, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.ItemAttachments, mapping =>
            {
                mapping.Length(4001);
            }); 

            // Columns without a mapping lambda take NHibernate's default mapping for their type.
            // Nullable properties such as long? and Guid? map to nullable columns.
            Property(x => x.ItemSizeInBytes); 

            Property(x => x.InternetMessageId, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.ItemInternetMessageId, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.ItemIsRecord); 

            // Only the JSON text forms are persisted. Item, ModifiedProperties and
            // AssociatedAdminUnits have no Property call in this map.
            Property(x => x.T_ModifiedProperties, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.SendAsUserSmtp, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.SendAsUserMailboxGuid); 

            Property(x => x.SendOnBehalfOfUserSmtp, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.SendonBehalfOfUserMailboxGuid); 

            Property(x => x.SessionId, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.AppId);

            Property(x => x.ClientAppId);

            Property(x => x.ClientRequestId, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.DeviceId);

            Property(x => x.T_associatedAdminUnits, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.SaveToSentItems);

            Property(x => x.T_appAccessContext, mapping =>
            {
                mapping.Length(4001);
            }); 

            Property(x => x.TokenObjectId);

            Property(x => x.TokenTenantId);
        }
    }

    /// <summary>
    /// An audit record for operations on a folder or on several items, with optional destination
    /// mailbox and folder details for moves or copies between locations.
    /// </summary>
    public class ExchangeItemGroup: ExchangeMailbox
    {
        public virtual ExchFolder Folder {get;set;}
        public virtual string FolderId { get; set; }
        public virtual string FolderPath { get; set; }        
        public virtual bool CrossMailboxOperations { get; set; }
        public virtual Guid DestMailboxId { get; set; }
        public virtual string DestMailboxOwnerUPN { get; set; }
        public virtual string DestMailboxOwnerSid { get; set; }
        public virtual string DestMailboxOwnerMasterAccountSid { get; set; }
        public virtual ExchFolder DestFolder { get; set; }
        public virtual string DestFolderId { get; set; }
        public virtual string DestFolderPath { get; set; }
        public virtual List<object> Folders { get; set; }
        public virtual string T_Folders { get; set; }
        public virtual List<ExchItem> AffectedItems { get; set; }
        public virtual string T_AffectedItems { get; set; }
        public virtual bool? CrossMailboxOperation { get; set; }
        public virtual Guid AppId { get; set; }
        public virtual Guid SessionId { get; set; }
        public virtual string InternetMessageId { get; set; }
        public virtual int AffectedItemsCount { get; set; }
        public virtual string T_appAccessContext { get; set; }
        public virtual Guid? ClientAppId { get; set; }
        public virtual Guid? TokenObjectId { get; set; }
        public virtual Guid? TokenTenantId { get; set; }

        /// <summary>
        /// Only another ExchangeItemGroup with the same TenantId and Id counts as equal. Null or any
        /// other type returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            ExchangeItemGroup d = obj as ExchangeItemGroup;
            if (d != null && d.TenantId == TenantId && d.Id == Id)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            List<object> objects = new List<object>() {
                TenantId,
                Id
            };
            return string.Join<object>("|", objects).GetHashCode();
        }

        /// <summary>
        /// Flattens Folder and DestFolder into id and path columns and serializes the lists to
        /// JSON. Null sources yield null columns, and any exception is logged and swallowed.
        /// </summary>
        public override void Transform()
        {
            try
            {
                base.Transform();
                FolderId = (Folder)?.Id;
                FolderPath = (Folder)?.Path;
                DestFolderId = (DestFolder)?.Id;
                DestFolderPath = (DestFolder)?.Path;
                T_Folders = (Folders)?.ToJsonString();
                T_AffectedItems = (AffectedItems)?.ToJsonString();
                T_appAccessContext = (AppAccessContext)?.ToJsonString();

                // Each pass overwrites InternetMessageId, so the last item wins. With items
                // carrying ids A, B, C, the result is C. A null or empty list leaves the previous
                // value untouched.
                foreach(var v in AffectedItems??Enumerable.Empty<ExchItem>())
                {
                    InternetMessageId = v.InternetMessageId;
                }
                // A null list counts as 0, so the column is always set, e.g. three affected items
                // gives 3.
                AffectedItemsCount = AffectedItems?.Count??0;
            }
            catch (Exception ex) { Log.Exception(ex); }
        }
    }
}
