/*
 * Stores one row per mailbox and user principal, with allow, deny and effective access-rights bit
 * masks, and tells NHibernate how to map it. UpdateProps takes the raw permission rows for a
 * mailbox one at a time and folds them into a dictionary keyed by principal. The first row for a
 * principal copies the mailbox details into this instance and adds it. Each later row with the
 * same principal only ORs its rights into the stored entry and recomputes the effective mask.
 * Equals, GetHashCode and the mapping's composite id all use the same four key columns.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /* 
	*@Name: MailboxPermissionOneToOne
	*@Description : Entity class for Mailbox Permission One To One
	*/
    public class MailboxPermissionOneToOne: IPartitionRecord
    {
        /// <summary>
        /// First of the four key columns that Equals, GetHashCode and the mapping's composite id
        /// share.
        /// </summary>
        public virtual long partitionId { get; set; }

        [SubPartitionId]
        public virtual int TenantId { get; set; }

        public virtual Guid Guid { get; set; }

        public virtual Guid MailboxGuid { get; set; }
        public virtual int AllowAccessRights { get; set; }
        public virtual int DenyAccessRights { get; set; }
        /// <summary>
        /// Always set as AllowAccessRights &amp; ~DenyAccessRights by UpdateProps, never taken
        /// directly from a source row.
        /// </summary>
        public virtual int EffectiveAccessRights { get; set; }
        public virtual string Identity { get; set; }
        public virtual string UserPrincipal { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual bool IsInbuiltAccount { get; set; }

        public virtual string Name { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual Guid MailboxUserId { get; set; }       
        public virtual string EmailAddresses { get; set; }
        public virtual string Alias { get; set; }
        public virtual int RecipientType { get; set; }
        public virtual long RecipientTypeDetails { get; set; }
        public virtual bool IsMailboxEnabled { get; set; }

        /// <summary>
		/// Overrided Default Equals method and compared all the composite key columns.
		/// This method used to compare our own entity id with another existing entity id
		/// </summary>
        public override bool Equals(object obj)
        {
            // A null argument is unequal. Otherwise the argument is cast and the four key
            // properties are compared; the rights and the descriptive fields are ignored.
            if (obj == null)
                return false;
            else
            {
                var entity = (MailboxPermissionOneToOne)obj;

                if (this.partitionId == entity.partitionId && this.TenantId == entity.TenantId && this.Guid == entity.Guid && this.UserPrincipal == entity.UserPrincipal)
                    return true;
                else
                    return false;

            }
        }

        /// <summary>
		/// Overrided Default GetHashCode method and return string composition of all the composite key columns with hash code method
		/// </summary>
        public override int GetHashCode()
        {
            // Equal keys concatenate to the same string and so give the same hash, which keeps
            // this consistent with Equals.
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.Guid.ToString() + this.UserPrincipal).GetHashCode();
        }

        public virtual string GetTableName()
        {
            // Returns the mapping's static name, so the record and its mapping cannot drift apart.
            return MailboxPermissionOneToOneMap.tableName;
        }
        public virtual void UpdateProps(Dictionary<string, MailboxPermissionOneToOne> oneToOnePermissions, MailboxPermission mailboxPermission)
        {
            // The SELF principal is replaced by the mailbox's own user principal name, so a self
            // grant is stored under a real name. That replaced value is also the dictionary key.
            this.UserPrincipal = mailboxPermission.UserPrincipal == "NT AUTHORITY\\SELF" ? mailboxPermission.UserPrincipalName : mailboxPermission.UserPrincipal;
            MailboxPermissionOneToOne item = new MailboxPermissionOneToOne();
            // The key is the principal alone, so every row sharing a principal in one dictionary
            // merges into the same entry. When found, the out parameter replaces the freshly
            // created instance.
            if (oneToOnePermissions != null && oneToOnePermissions.TryGetValue(this.UserPrincipal, out item))
            {
                if (!mailboxPermission.Deny)
                    item.AllowAccessRights |= mailboxPermission.AccessRights;
                else
                    item.DenyAccessRights |= mailboxPermission.AccessRights;

                // Deny bits always win. For example, allow 1 | 4 = 5 with deny 4 gives 5 & ~4 = 1.
                item.EffectiveAccessRights = item.AllowAccessRights & ~item.DenyAccessRights;
                // The stored entry is the same object that was just changed, so this assignment
                // keeps the entry as it already is.
                oneToOnePermissions[this.UserPrincipal] = item;
            }
            else
            {
                // First row for this principal: the key and descriptive fields come from the
                // source permission, and this instance becomes the stored entry.
                this.partitionId = mailboxPermission.partitionId;
                this.TenantId = mailboxPermission.TenantId;
                this.Guid = mailboxPermission.Guid;
                this.MailboxGuid = mailboxPermission.MailboxGuid;
                this.MailboxUserId = mailboxPermission.MailboxUserId;
                this.Identity= mailboxPermission.Identity;
                this.IsInbuiltAccount = mailboxPermission.IsInbuiltAccount;
                this.Name = mailboxPermission.Name;
                this.DisplayName = mailboxPermission.DisplayName;
                this.UserId = mailboxPermission.UserId;
                this.UserPrincipalName = mailboxPermission.UserPrincipalName;
              
                this.EmailAddresses = mailboxPermission.EmailAddresses;
                this.Alias = mailboxPermission.Alias;
                this.RecipientType = mailboxPermission.RecipientType;
                this.RecipientTypeDetails = mailboxPermission.RecipientTypeDetails;
                this.IsMailboxEnabled = mailboxPermission.IsMailboxEnabled;
                // On a fresh instance both masks start at zero, so the OR simply takes the row's
                // rights.
                if (!mailboxPermission.Deny)
                    this.AllowAccessRights = this.AllowAccessRights | mailboxPermission.AccessRights;
                else
                    this.DenyAccessRights = this.DenyAccessRights | mailboxPermission.AccessRights;

                this.EffectiveAccessRights = this.AllowAccessRights & ~this.DenyAccessRights;
                // The dictionary holds this instance itself, so later rows for the same principal
                // modify it in place.
                oneToOnePermissions.Add(this.UserPrincipal, this);
            }
        }
    }


    /* 
	*@Name: MailboxPermissionOneToOneMap
	*@Description: Defines the table schema name, table name and maps entity columns
	*/
    public class MailboxPermissionOneToOneMap : ClassMapping<MailboxPermissionOneToOne>
    {
        /// <summary>
        /// Prefixed with DevHelper.TablePrefix and derived from the entity's type name;
        /// GetTableName returns this value.
        /// </summary>
        public static string tableName = DevHelper.TablePrefix +  StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxPermissionOneToOne).Name);

        public MailboxPermissionOneToOneMap()
        {
            this.Table(tableName);
            // These are the same four columns that Equals and GetHashCode compare, so NHibernate's
            // identity and object equality agree.
            this.ComposedId(compositeId =>
            {
                compositeId.Property(x => x.partitionId);
                compositeId.Property(x => x.TenantId);
                compositeId.Property(x => x.Guid);
                compositeId.Property(x => x.UserPrincipal);
            });

            this.Property(x => x.MailboxGuid);
            this.Property(x => x.MailboxUserId);
            this.Property(x => x.AllowAccessRights);
            this.Property(x => x.DenyAccessRights);
            this.Property(x => x.EffectiveAccessRights);
            this.Property(x => x.Identity);
            this.Property(x => x.IsInbuiltAccount);
            this.Property(x => x.Name);
            this.Property(x => x.DisplayName);
            this.Property(x => x.UserId);
            this.Property(x => x.UserPrincipalName);
            // EmailAddresses and Alias are both mapped with a length of 4001.
            this.Property(x => x.EmailAddresses, mapping =>
            {
                mapping.Length(4001);
            });
            this.Property(x => x.Alias, mapping =>
            {
                mapping.Length(4001);
            });
            this.Property(x => x.RecipientType);
            this.Property(x => x.RecipientTypeDetails);
            this.Property(x => x.IsMailboxEnabled);
        }
    }
   
}
