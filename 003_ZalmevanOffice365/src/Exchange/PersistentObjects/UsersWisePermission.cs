/*
 * Stores, for each tenant partition and each delegate user, how many mailbox permission entries
 * grant that user each mailbox right, plus JSON lists of the UserPrincipalName values from those
 * entries. UpdateProps takes one mailbox's one-to-one permissions and loads the matching rows from
 * the updating partition. Transform turns each row's JSON columns back into sets, and UpdateProps
 * adds the new rights, serializes the sets again and bulk-writes every row. A static per-tenant
 * list of delegates already seen makes mailbox.UsersWithDelegation grow once per distinct delegate
 * per tenant, and ClearDelegationAccessCache resets that list. UsersWisePermissionMap maps the
 * record to an NHibernate table whose composite key is the partition, the tenant and the delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.MicrosoftTeam.Extensions;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class UsersWisePermission : IPartitionRecord
    {
        /// <summary>
        /// First part of the composite key; UpdateProps sets it to the tenant's updating partition.
        /// </summary>
        public virtual long partitionId { get; set; }
        [SubPartitionId]
        public virtual int TenantId { get; set; }
        /// <summary>
        /// Delegate key and third part of the composite key. It holds the permission's
        /// UserPrincipal, while the rights lists hold UserPrincipalName values.
        /// </summary>
        public virtual string UsersWithPermission { get; set; }
        /// <summary>
        /// Each count below goes up once for every permission entry that carries the right, so it
        /// can be larger than the matching set, which removes duplicate names.
        /// </summary>
        public virtual int SendAs { get; set; }
        public virtual int SendOnBehalfOf { get; set; }
        public virtual int DeleteItem { get; set; }
        public virtual int ReadPermission { get; set; }
        public virtual int ChangePermission { get; set; }
        public virtual int ChangeOwner { get; set; }
        public virtual int FullAccess { get; set; }
        public virtual int ExternalAccount { get; set; }
        public virtual int AllMailboxRightsCount { get; set; } = 0;
        /// <summary>
        /// Persisted JSON forms of the sets below. An empty string means no entries, and Transform
        /// then leaves the set empty.
        /// </summary>
        public virtual string SendAsRights { get; set; }
        public virtual string DeleteItemRights { get; set; }
        public virtual string SendOnBehalfOfRights { get; set; }
        public virtual string ReadPermissionRights { get; set; }
        public virtual string ChangePermissionRights { get; set; }
        public virtual string ChangeOwnerRights { get; set; }
        public virtual string FullAccessRights { get; set; }
        public virtual string ExternalAccountRights { get; set; }
        public virtual string AllMailboxRights { get; set; }
        /// <summary>
        /// In-memory working sets. They are not in the table mapping, so they reach the database
        /// only through the JSON string columns.
        /// </summary>
        public virtual HashSet<string> SendAsRightsList { get; set; }
        public virtual HashSet<string> SendOnBehalfOfRightsList { get; set; }
        public virtual HashSet<string> DeleteItemRightsList { get; set; }
        public virtual HashSet<string> ReadPermissionRightsList { get; set; }
        public virtual HashSet<string> ChangePermissionRightsList { get; set; }
        public virtual HashSet<string> ChangeOwnerRightsList { get; set; }
        public virtual HashSet<string> FullAccessRightsList { get; set; }
        public virtual HashSet<string> ExternalAccountRightsList { get; set; }
        /// <summary>
        /// Shared across all instances and threads, keyed by tenant id. It holds the delegates
        /// already counted into some mailbox's UsersWithDelegation.
        /// </summary>
        public static Dictionary<int, List<string>> distinctUsersWithDelegationAccess = new Dictionary<int, List<string>>();
        /// <summary>
        /// All sets start empty, so a record created in UpdateProps can take Add calls without a
        /// Transform call first.
        /// </summary>
        public UsersWisePermission() 
        {
            SendAsRightsList = new();
            SendOnBehalfOfRightsList = new();
            DeleteItemRightsList = new();
            ReadPermissionRightsList = new();
            ChangePermissionRightsList = new();
            ChangeOwnerRightsList = new();
            FullAccessRightsList = new();
            ExternalAccountRightsList = new();
        }
        /// <summary>
        /// Equality uses only the three composite-key columns, the same ones that GetHashCode
        /// combines.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = (UsersWisePermission)obj;
            if (partitionId == p.partitionId && TenantId == p.TenantId && UsersWithPermission == p.UsersWithPermission) return true;
            else return false;
        }
        public override int GetHashCode()
        {
            // Joins the three key values into one string and hashes it, so records with equal keys
            // get equal hashes.
            return (partitionId.ToString() + TenantId.ToString() + UsersWithPermission).GetHashCode();
        }
        public virtual string GetTableName()
        {
            return UsersWisePermissionMap.tableName;
        }
        /// <summary>
        /// Replaces a set only when its JSON column has text. A null or empty column keeps the set
        /// from the constructor. The method returns this, so it can be used inside the ToDictionary
        /// projection.
        /// </summary>
        public virtual UsersWisePermission Transform()
        {
            if (SendAsRights.IsNotNullOrNonEmpty())
            {
                SendAsRightsList = SendAsRights.DeserializeFromJson<HashSet<string>>();
            }
            if (SendOnBehalfOfRights.IsNotNullOrNonEmpty())
            {
                SendOnBehalfOfRightsList = SendOnBehalfOfRights.DeserializeFromJson<HashSet<string>>();
            }
            if (DeleteItemRights.IsNotNullOrNonEmpty())
            {
                DeleteItemRightsList = DeleteItemRights.DeserializeFromJson<HashSet<string>>();
            }
            if (ReadPermissionRights.IsNotNullOrNonEmpty())
            {
                ReadPermissionRightsList = ReadPermissionRights.DeserializeFromJson<HashSet<string>>();
            }
            if (ChangePermissionRights.IsNotNullOrNonEmpty())
            {
                ChangePermissionRightsList = ChangePermissionRights.DeserializeFromJson<HashSet<string>>();
            }
            if (ChangeOwnerRights.IsNotNullOrNonEmpty())
            {
                ChangeOwnerRightsList = ChangeOwnerRights.DeserializeFromJson<HashSet<string>>();
            }
            if (FullAccessRights.IsNotNullOrNonEmpty())
            {
                FullAccessRightsList = FullAccessRights.DeserializeFromJson<HashSet<string>>();
            }
            if (ExternalAccountRights.IsNotNullOrNonEmpty())
            {
                ExternalAccountRightsList = ExternalAccountRights.DeserializeFromJson<HashSet<string>>();
            }
            return this;
        }

        /// <summary>
        /// Returns how many delegates had no row yet in the updating partition and got a new one.
        /// It returns 0 when there is nothing to record or when any step throws.
        /// </summary>
        public virtual int UpdateProps(List<MailboxPermissionOneToOne> oneToOnePermissions, int tenantId, Mailbox mailbox)
        {
            var assignedMailboxPermissions = 0;
            try
            {
                // Every row read and written here uses this one partition id, so the merge happens
                // inside the partition being built.
                long partitionId = PartitionRecordManager.GetUpdatingPartitionId<UsersWisePermission>(tenantId);
                // These are the distinct delegate keys for the IN query. Built-in accounts and
                // blank or whitespace principals are left out. If the list is empty, nothing is
                // read or written.
                var userPrincipalNames = oneToOnePermissions.Where(p => !p.IsInbuiltAccount && !string.IsNullOrWhiteSpace(p.UserPrincipal)).Select(p => p.UserPrincipal).Distinct().ToList();

                if (userPrincipalNames.Any())
                {
                    var criteria = new Conjunction();
                    criteria.Add(Restrictions.Eq("partitionId", partitionId));
                    criteria.Add(Restrictions.Eq("TenantId", tenantId));
                    criteria.Add(Restrictions.In("UsersWithPermission", userPrincipalNames));
                    // Stored rows are rehydrated with Transform so that new rights are merged into
                    // the existing sets and counts instead of replacing them. The composite key
                    // keeps each delegate unique within the partition and tenant, so the
                    // dictionary keys do not clash.
                    var usersWithPermission = DBService.FetchDatabaseItems<UsersWisePermission>(criteria).ToDictionary(x => x.UsersWithPermission, x => x.Transform());

                    foreach (var permission in oneToOnePermissions)
                    {
                        if (permission.IsInbuiltAccount || permission.UserPrincipal == null)
                            continue;
                        if (usersWithPermission.ContainsKey(permission.UserPrincipal) == false)
                        {
                            // Only delegates without a stored row add to the return value;
                            // delegates that already have a row are updated without being counted.
                            usersWithPermission.Add(permission.UserPrincipal, new UsersWisePermission());
                            assignedMailboxPermissions++;
                        }
                        // Locks on the shared cache because several mailboxes may be processed in
                        // parallel, so a new tenant's list is created once and not replaced.
                        lock (distinctUsersWithDelegationAccess)
                        {
                            // The first permission seen for a tenant creates its list. Later calls
                            // add to that same list until ClearDelegationAccessCache resets it.
                            if(distinctUsersWithDelegationAccess.NotContainsKey(tenantId)) distinctUsersWithDelegationAccess[tenantId] = new List<string>();
                            if (distinctUsersWithDelegationAccess[tenantId].Contains(permission.UserPrincipal) == false && !permission.IsInbuiltAccount)
                            {
                                // This goes up on whichever mailbox first meets the delegate in
                                // this tenant. Later mailboxes with the same delegate leave their
                                // own count unchanged.
                                mailbox.UsersWithDelegation++;
                                distinctUsersWithDelegationAccess[tenantId].Add(permission.UserPrincipal);
                            }
                        }
                        // The key fields are set on every pass so that a newly created record gets
                        // its full composite key before it is written.
                        var usersWisePermission = usersWithPermission[permission.UserPrincipal];
                        usersWisePermission.TenantId = permission.TenantId;
                        usersWisePermission.partitionId = partitionId;
                        usersWisePermission.UsersWithPermission = permission.UserPrincipal;
                        // EffectiveAccessRights is read as MailboxRights flags, and each flag is
                        // tested on its own. Example: an entry with SendAs and FullAccess adds one
                        // to SendAs and one to FullAccess, and adds its UserPrincipalName to both
                        // lists.
                        if (((MailboxRights)permission.EffectiveAccessRights).HasFlag(MailboxRights.SendAs))
                        {
                            usersWisePermission.SendAs++;
                            usersWisePermission.SendAsRightsList.Add(permission.UserPrincipalName);
                        }
                        if (((MailboxRights)permission.EffectiveAccessRights).HasFlag(MailboxRights.SendOnBehalf))
                        {
                            usersWisePermission.SendOnBehalfOf++;
                            usersWisePermission.SendOnBehalfOfRightsList.Add(permission.UserPrincipalName);
                        }
                        if (((MailboxRights)permission.EffectiveAccessRights).HasFlag(MailboxRights.DeleteItem))
                        {
                            usersWisePermission.DeleteItem++;
                            usersWisePermission.DeleteItemRightsList.Add(permission.UserPrincipalName);
                        }
                        if (((MailboxRights)permission.EffectiveAccessRights).HasFlag(MailboxRights.ReadPermission))
                        {
                            usersWisePermission.ReadPermission++;
                            usersWisePermission.ReadPermissionRightsList.Add(permission.UserPrincipalName);
                        }
                        if (((MailboxRights)permission.EffectiveAccessRights).HasFlag(MailboxRights.ChangePermission))
                        {
                            usersWisePermission.ChangePermission++;
                            usersWisePermission.ChangePermissionRightsList.Add(permission.UserPrincipalName);
                        }
                        if (((MailboxRights)permission.EffectiveAccessRights).HasFlag(MailboxRights.ChangeOwner))
                        {
                            usersWisePermission.ChangeOwner++;
                            usersWisePermission.ChangeOwnerRightsList.Add(permission.UserPrincipalName);
                        }
                        if (((MailboxRights)permission.EffectiveAccessRights).HasFlag(MailboxRights.FullAccess))
                        {
                            usersWisePermission.FullAccess++;
                            usersWisePermission.FullAccessRightsList.Add(permission.UserPrincipalName);
                        }
                        if (((MailboxRights)permission.EffectiveAccessRights).HasFlag(MailboxRights.ExternalAccount))
                        {
                            usersWisePermission.ExternalAccount++;
                            usersWisePermission.ExternalAccountRightsList.Add(permission.UserPrincipalName);
                        }
                        usersWithPermission[permission.UserPrincipal] = usersWisePermission;
                    }

                    // Every record, loaded or new, is serialized again. This covers rows that this
                    // batch did not touch but that were fetched.
                    foreach (var permission in usersWithPermission.Values)
                    {
                        // An empty set is stored as an empty string, which Transform later treats
                        // as no data.
                        permission.SendAsRights = permission.SendAsRightsList.Any() ? permission.SendAsRightsList.ToJsonString() : String.Empty;
                        permission.SendOnBehalfOfRights = permission.SendOnBehalfOfRightsList.Any() ? permission.SendOnBehalfOfRightsList.ToJsonString() : String.Empty;        
                        permission.DeleteItemRights = permission.DeleteItemRightsList.Any() ? permission.DeleteItemRightsList.ToJsonString() : String.Empty;
                        permission.ReadPermissionRights = permission.ReadPermissionRightsList.Any() ? permission.ReadPermissionRightsList.ToJsonString() : String.Empty;
                        permission.ChangePermissionRights = permission.ChangePermissionRightsList.Any() ? permission.ChangePermissionRightsList.ToJsonString() : String.Empty;
                        permission.ChangeOwnerRights = permission.ChangeOwnerRightsList.Any() ? permission.ChangeOwnerRightsList.ToJsonString() : String.Empty;
                        permission.FullAccessRights = permission.FullAccessRightsList.Any() ? permission.FullAccessRightsList.ToJsonString() : String.Empty;
                        permission.ExternalAccountRights = permission.ExternalAccountRightsList.Any() ? permission.ExternalAccountRightsList.ToJsonString() : String.Empty;

                        // The union of all eight lists, with duplicates removed. Example: SendAs
                        // {a,b} and FullAccess {b,c} give {a,b,c}, so AllMailboxRightsCount
                        // becomes 3. Unlike the per-right columns, this column is written even
                        // when the union is empty.
                        var AllMailboxRights = new HashSet<string>(
                            permission.SendAsRightsList
                            .Concat(permission.SendOnBehalfOfRightsList)
                            .Concat(permission.DeleteItemRightsList)
                            .Concat(permission.ReadPermissionRightsList)
                            .Concat(permission.ChangePermissionRightsList)
                            .Concat(permission.ChangeOwnerRightsList)
                            .Concat(permission.FullAccessRightsList)
                            .Concat(permission.ExternalAccountRightsList)
                        );
                        permission.AllMailboxRights = AllMailboxRights.ToJsonString();
                        permission.AllMailboxRightsCount = AllMailboxRights.Count;
                    }
                    // All records are written back in a single call after the merge, so the counts
                    // and the JSON columns go out together.
                    DBService.BulkInsertIfUpdateFailsPartitionRecord(usersWithPermission.Values.ToList(), false);

                }
                return assignedMailboxPermissions;
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown. The caller sees 0, just as when there were
                // no new delegates.
                Log.Exception(ex);
                return 0;
            }
        }

        /// <summary>
        /// Replaces the tenant's list with an empty one only if the tenant already has an entry, so
        /// the next UpdateProps run for that tenant counts delegates again from zero.
        /// </summary>
        public static void ClearDelegationAccessCache(int tenantId)
        {
            lock (distinctUsersWithDelegationAccess)
            {
                if(distinctUsersWithDelegationAccess.ContainsKey(tenantId)) distinctUsersWithDelegationAccess[tenantId] = new List<string>();
            }
        }
    }

    public class UsersWisePermissionMap : ClassMapping<UsersWisePermission>
    {
        /// <summary>
        /// The table name is built from the table prefix and the underscore form of the class name;
        /// GetTableName returns the same value.
        /// </summary>
        public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(UsersWisePermission).Name);
        public UsersWisePermissionMap()
        {
            this.Table(tableName);
            // These three columns form the composite key, matching the fields compared in Equals
            // and GetHashCode.
            this.ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.UsersWithPermission);
            });
            this.Property(x => x.SendAs);
            this.Property(x => x.SendOnBehalfOf);
            this.Property(x => x.DeleteItem);
            this.Property(x => x.ReadPermission);
            this.Property(x => x.ChangePermission);
            this.Property(x => x.ChangeOwner);
            this.Property(x => x.FullAccess);
            this.Property(x => x.ExternalAccount);
            this.Property(x => x.AllMailboxRightsCount);
            // These are the JSON text columns. The HashSet properties are not mapped and are
            // rebuilt from these columns by Transform.
            this.Property(x => x.SendAsRights, mapping => mapping.Length(4001));
            this.Property(x => x.SendOnBehalfOfRights, mapping => mapping.Length(4001));
            this.Property(x => x.DeleteItemRights, mapping => mapping.Length(4001));
            this.Property(x => x.ReadPermissionRights, mapping => mapping.Length(4001));
            this.Property(x => x.ChangePermissionRights, mapping => mapping.Length(4001));
            this.Property(x => x.ChangeOwnerRights, mapping => mapping.Length(4001));
            this.Property(x => x.FullAccessRights, mapping => mapping.Length(4001));
            this.Property(x => x.ExternalAccountRights, mapping => mapping.Length(4001));
            this.Property(x => x.AllMailboxRights, mapping => mapping.Length(4001));
        }
    }
}
