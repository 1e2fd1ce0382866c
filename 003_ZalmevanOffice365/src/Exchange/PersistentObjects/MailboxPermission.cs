/*
 * Builds stored mailbox permission rows from raw permission entries for one mailbox, and sets
 * count and JSON user-list summary fields on that mailbox. MailboxPermission.Analyze,
 * RecipientPermission.Analyze and RecipientPermission.AnalyzeMailbox each take entries for a
 * single Mailbox. Each of them fills every entry from that mailbox through
 * MailboxPermission.UpdateProps, passes it to MailboxPermissionOneToOne.UpdateProps with a
 * dictionary the caller supplies, writes rows through DBService, and then sets counts and user
 * lists on the mailbox. MailboxPermissionMap maps the row type to its table with a seven-part
 * composite key that matches Equals and GetHashCode. MailboxPermissionExplorerView is a separate
 * row shape with its own three-field equality.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Task = System.Threading.Tasks.Task;
using System.Collections;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Office365.Operations;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace Zalmevan.Office365.Exchange.PersistentObjects{
    /// <summary>
    /// One permission row for a mailbox. The fields under Mailbox Props are copied from the Mailbox
    /// by UpdateProps, so every row carries the mailbox's names and addresses alongside the grant
    /// itself.
    /// </summary>
    public class MailboxPermission : IPartitionRecord
    {
        #region BasicProperties
        public virtual long partitionId { get; set; }
        [SubPartitionId]
        public virtual int TenantId { get; set; }
        /// <summary>
        /// After UpdateProps this holds the mailbox's Guid, so all rows for one mailbox share it.
        /// </summary>
        public virtual Guid Guid { get; set; } 
        /// <summary>
        /// Part of the composite key. Giving each row a fresh value keeps rows that agree on every
        /// other key field from colliding.
        /// </summary>
        public virtual Guid UniqueId { get; set; }
        public virtual Guid MailboxGuid { get; set; }
        public virtual int AccessRights { get; set; }
        public virtual bool Deny { get; set; }
        public virtual string Identity { get; set; }
        public virtual string InheritanceType { get; set; }
        public virtual bool IsInherited { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        public virtual string User { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual string UserPrincipal { get; set; }
        /// <summary>
        /// UpdateProps only ever sets this to true and never clears it, so a reused object keeps an
        /// earlier true.
        /// </summary>
        public virtual bool IsInbuiltAccount { get; set; }
        public virtual int Type { get; set; }
        #endregion

        #region Mailbox Props
        public virtual string UserSid { get; set; }
        public virtual string Name { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual Guid MailboxUserId { get; set; }
        public virtual string EmailAddresses { get; set; }
        public virtual string Alias { get; set; }
        public virtual int RecipientType { get; set; }
        public virtual long RecipientTypeDetails { get; set; }
        public virtual bool IsMailboxEnabled { get; set; }
        #endregion

        /// <summary>
        /// Equality uses exactly the seven fields of the composite key in MailboxPermissionMap, as
        /// NHibernate needs for composite identifiers.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            MailboxPermission compareWith = (MailboxPermission)obj;
            if (partitionId == compareWith.partitionId && TenantId == compareWith.TenantId && Guid == compareWith.Guid && UserPrincipal == compareWith.UserPrincipal && Deny == compareWith.Deny && Type == compareWith.Type && UniqueId == compareWith.UniqueId)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same seven fields as Equals, so equal objects always hash alike. A null
            // UserPrincipal concatenates as an empty string.
            return (partitionId.ToString() + TenantId.ToString() + Guid.ToString() + UserPrincipal + Deny.ToString() + Type.ToString() + UniqueId.ToString()).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return MailboxPermissionMap.tableName;
        }
        public virtual void UpdateProps(Mailbox mailbox)
        {
            try
            {
                // User must be set before this call. If it is null, the User.ToLower call further
                // down throws, the catch logs it, and IsInbuiltAccount is left unset.
                UserPrincipal = User;
                TenantId = mailbox.TenantId;
                // The SELF principal stands for the mailbox's own account, so it takes the
                // mailbox's user id instead of a cache lookup.
                if (UserPrincipal == "NT AUTHORITY\\SELF")
                    UserId = mailbox.UserId;
                else UserId = UserIdCache.Get(TenantId, UserPrincipal);
                Guid = mailbox.Guid;
                MailboxGuid = mailbox.MailboxGuid;
                // Replaced again for each split right in MailboxPermission.Analyze, so this value
                // only survives on paths that store the object as is.
                UniqueId = Guid.NewGuid();
                Name = mailbox.Name;
                DisplayName = mailbox.DisplayName;
                MailboxUserId = mailbox.UserId;
                // Falls back to PrimarySmtpAddress when the mailbox has no UPN. The fallback value
                // is also what the inbuilt check below compares against.
                UserPrincipalName = mailbox.UserPrincipalName.IsNullOrEmpty() ? mailbox.PrimarySmtpAddress : mailbox.UserPrincipalName;
                EmailAddresses = mailbox.EmailAddresses;
                Alias = mailbox.Alias;
                RecipientType = mailbox.RecipientType;
                RecipientTypeDetails = mailbox.RecipientTypeDetails;
                IsMailboxEnabled = mailbox.IsMailboxEnabled;
                // Comparisons are case-insensitive because both sides are lowercased.
                string user = User.ToLower();
                // An entry is inbuilt if it is the mailbox owner, or a well-known admin or system
                // group without an @. For example, "CORP\Domain Admins" becomes "corp\domain
                // admins", has no @, ends with "\domain admins" and is flagged. "discovery
                // management" must match the whole string, with no domain prefix.
                if (user == UserPrincipalName.ToLower() || (!user.Contains("@") && 
                       (user.EndsWith("\\administrator") || user.EndsWith("\\domain admins") || user.EndsWith("\\enterprise admins") || user.EndsWith("\\exchange servers") ||
                       user.EndsWith("\\exchange trusted subsystem") || user.EndsWith("\\managed availability servers") || user.EndsWith("\\organization management") || 
                       user.EndsWith("\\public folder management") || user.EndsWith("\\jitusers") || user.StartsWith("nt authority\\"))) || user.Equals("discovery management"))
                    IsInbuiltAccount = true;
            }
            catch (Exception ex)
            {
                // A failure is logged and the remaining assignments are skipped, so the object
                // keeps only the fields set before the exception.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Splits each raw permission into one stored row per recognised right, bulk-writes them,
        /// then summarises the dictionary's effective rights onto the mailbox.
        /// </summary>
        public static void Analyze(List<MailboxPermission> mailboxPermissions,Mailbox mailbox, Dictionary<string, MailboxPermissionOneToOne> oneToOnePermissions)
        {
            // One set of distinct user principals per right. HashSet uses the default ordinal
            // string comparison, so principals that differ only in case count as two users.
            HashSet<string> deleteItemUsers = new(), readPermissionUsers = new(), changePermissionUsers = new(), changeOwnerUsers = new(), fullAccessUsers = new(), externalAccountUsers = new();
            List<MailboxPermission> permissions = new();
            foreach(var mbxPerm in mailboxPermissions)
            {
                mbxPerm.UpdateProps(mailbox);
                // The one-to-one dictionary receives the entry with its full combined rights,
                // before the splitting below overwrites AccessRights.
                new MailboxPermissionOneToOne().UpdateProps(oneToOnePermissions, mbxPerm);
                // The combined rights are captured here because each branch below overwrites
                // mbxPerm.AccessRights with a single flag.
                MailboxRights mbxRights = (MailboxRights)mbxPerm.AccessRights;

                // Each matching flag yields a row holding only that flag and a new UniqueId. For
                // example, rights holding FullAccess and ReadPermission produce two rows with
                // distinct keys. Rights outside these six flags produce no row. mbxPerm itself is
                // mutated in every branch, so each row is taken with DeepCopy right after its own
                // values are set.
                if ((mbxRights & MailboxRights.DeleteItem) == MailboxRights.DeleteItem)
                {
                    mbxPerm.AccessRights = (int)MailboxRights.DeleteItem;
                    mbxPerm.UniqueId = Guid.NewGuid();
                    permissions.Add(mbxPerm.DeepCopy());
                }
                if ((mbxRights & MailboxRights.ReadPermission) == MailboxRights.ReadPermission)
                {
                    mbxPerm.AccessRights = (int)MailboxRights.ReadPermission;
                    mbxPerm.UniqueId = Guid.NewGuid();
                    permissions.Add(mbxPerm.DeepCopy());
                }
                if ((mbxRights & MailboxRights.ChangePermission) == MailboxRights.ChangePermission)
                {
                    mbxPerm.AccessRights = (int)MailboxRights.ChangePermission;
                    mbxPerm.UniqueId = Guid.NewGuid();
                    permissions.Add(mbxPerm.DeepCopy());
                }
                if ((mbxRights & MailboxRights.ChangeOwner) == MailboxRights.ChangeOwner)
                {
                    mbxPerm.AccessRights = (int)MailboxRights.ChangeOwner;
                    mbxPerm.UniqueId = Guid.NewGuid();
                    permissions.Add(mbxPerm.DeepCopy());
                }
                if ((mbxRights & MailboxRights.FullAccess) == MailboxRights.FullAccess)
                {
                    mbxPerm.AccessRights = (int)MailboxRights.FullAccess;
                    mbxPerm.UniqueId = Guid.NewGuid();
                    permissions.Add(mbxPerm.DeepCopy());
                }
                if ((mbxRights & MailboxRights.ExternalAccount) == MailboxRights.ExternalAccount)
                {
                    mbxPerm.AccessRights = (int)MailboxRights.ExternalAccount;
                    mbxPerm.UniqueId = Guid.NewGuid();
                    permissions.Add(mbxPerm.DeepCopy());
                }
            }

            // All split rows for this mailbox are written in one bulk call after the loop.
            DBService.BulkInsertOrUpdatePartitionRecord(permissions);

            // Reads every value in the dictionary, not only those added in this call, and skips
            // entries with no effective rights or that are inbuilt.
            foreach (var perm in oneToOnePermissions.Values.Where(x => x.EffectiveAccessRights > 0 && !x.IsInbuiltAccount))
            {
                MailboxRights accessRights = (MailboxRights)perm.EffectiveAccessRights;
                if ((accessRights & MailboxRights.DeleteItem) == MailboxRights.DeleteItem)
                {
                    deleteItemUsers.Add(perm.UserPrincipal);
                }
                if ((accessRights & MailboxRights.ReadPermission) == MailboxRights.ReadPermission)
                {
                    readPermissionUsers.Add(perm.UserPrincipal);
                }
                if ((accessRights & MailboxRights.ChangePermission) == MailboxRights.ChangePermission)
                {
                    changePermissionUsers.Add(perm.UserPrincipal);
                }
                if ((accessRights & MailboxRights.ChangeOwner) == MailboxRights.ChangeOwner)
                {
                    changeOwnerUsers.Add(perm.UserPrincipal);
                }
                if ((accessRights & MailboxRights.FullAccess) == MailboxRights.FullAccess)
                {
                    fullAccessUsers.Add(perm.UserPrincipal);
                }
                if ((accessRights & MailboxRights.ExternalAccount) == MailboxRights.ExternalAccount)
                {
                    externalAccountUsers.Add(perm.UserPrincipal);
                }
            }
            // The counts are always assigned, so a right with no users is set to zero.
            mailbox.DeleteItem = deleteItemUsers.Count;
            mailbox.ReadPermission = readPermissionUsers.Count;
            mailbox.ChangePermission = changePermissionUsers.Count;
            mailbox.ChangeOwner = changeOwnerUsers.Count;
            mailbox.FullAccess = fullAccessUsers.Count;
            mailbox.ExternalAccount = externalAccountUsers.Count;
            // A JSON list is written only when non-empty, so a list assigned earlier is kept when
            // its count is now zero.
            if (deleteItemUsers.Count > 0)
                mailbox.DeleteItemRights = deleteItemUsers.ToJsonString();
            if (readPermissionUsers.Count > 0)
                mailbox.ReadPermissionRights = readPermissionUsers.ToJsonString();
            if (changePermissionUsers.Count > 0)
                mailbox.ChangePermissionRights = changePermissionUsers.ToJsonString();
            if (changeOwnerUsers.Count > 0)
                mailbox.ChangeOwnerRights = changeOwnerUsers.ToJsonString();
            if (fullAccessUsers.Count > 0)
                mailbox.FullAccessRights = fullAccessUsers.ToJsonString();
            if (externalAccountUsers.Count > 0)
                mailbox.ExternalAccountRights = externalAccountUsers.ToJsonString();
            // The union counts a user once even when they hold several rights. For example, a user
            // with FullAccess and DeleteItem adds one to AllUsersWithRightsCount.
            HashSet<string> allUsers = new HashSet<string>(deleteItemUsers.Concat(readPermissionUsers).Concat(changePermissionUsers).Concat(changeOwnerUsers).Concat(fullAccessUsers).Concat(externalAccountUsers));
            mailbox.AllUsersWithRights = allUsers.ToJsonString();
            mailbox.AllUsersWithRightsCount = allUsers.Count;
        }
    }

    public class MailboxPermissionMap : ClassMapping<MailboxPermission>
    {
        /// <summary>
        /// The table name is the table prefix followed by the class name passed through
        /// CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = $"{DevHelper.TablePrefix}{typeof(MailboxPermission).Name.CamelCaseToUnderscroreCase()}";
        public MailboxPermissionMap()
        {
            Table(tableName);

            // The key has seven columns, matching MailboxPermission.Equals and GetHashCode.
            // Changing one of them without the others breaks identity lookups.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.Guid);
                map.Property(x => x.UserPrincipal);
                map.Property(x => x.Deny);
                map.Property(x => x.Type);
                map.Property(x => x.UniqueId);
            });

            // User, UserSid, IsValid and ObjectState are not listed in this mapping, so they get
            // no column here.
            Property(x => x.MailboxGuid);
            Property(x => x.MailboxUserId);
            Property(x => x.AccessRights);
            Property(x => x.Identity);
            Property(x => x.InheritanceType);
            Property(x => x.IsInherited);
            Property(x => x.IsInbuiltAccount);                      
                
            Property(x => x.Name);
            Property(x => x.DisplayName);
            Property(x => x.UserId);
            Property(x => x.UserPrincipalName);
            Property(x => x.EmailAddresses,mapping => { mapping.Length(4001); });
            Property(x => x.Alias, mapping => { mapping.Length(4001); });
            Property(x => x.RecipientType);
            Property(x => x.RecipientTypeDetails);
            Property(x => x.IsMailboxEnabled);
        }
    }

    public class RecipientPermission
    {
        public virtual int AccessRights { get; set; }
        public virtual string AccessControlType { get; set; }
        public virtual string Identity { get; set; }
        public virtual string InheritanceType { get; set; }
        public virtual bool IsInherited { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        public virtual string Trustee { get; set; }
        public virtual string TrusteeSidString { get; set; }

        /// <summary>
        /// Converts one recipient permission into a MailboxPermission for the given mailbox.
        /// Trustee becomes User, so it feeds the principal and inbuilt checks in UpdateProps.
        /// </summary>
        public MailboxPermission UpdateProps(Mailbox mailbox)
        {
            MailboxPermission mailboxPermission = new MailboxPermission();
            mailboxPermission.AccessRights = AccessRights;
            // Any value other than exactly "Allow" is treated as deny, including null or a
            // different letter case.
            mailboxPermission.Deny = AccessControlType != "Allow" ? true : false;
            mailboxPermission.User = Trustee;
            mailboxPermission.Identity = Identity;
            mailboxPermission.InheritanceType = InheritanceType;
            mailboxPermission.IsInherited = IsInherited;
            mailboxPermission.UpdateProps(mailbox);
            // Set after UpdateProps, which does not touch Type. Because Type is part of the key,
            // these rows have keys distinct from same-user rows that have another Type.
            mailboxPermission.Type = 1;
            return mailboxPermission;
        }

        /// <summary>
        /// Stores every recipient permission as its own row, but counts only allowed, non-inbuilt
        /// SendAs trustees on the mailbox.
        /// </summary>
        public static void Analyze(List<RecipientPermission> recipientPermissions, Mailbox mailbox, Dictionary<string, MailboxPermissionOneToOne> oneToOne)
        { 
            HashSet<string> sendAsUsers = new HashSet<string>();
            foreach (var recPerm in recipientPermissions)
            {
                MailboxPermission mailboxPermission = recPerm.UpdateProps(mailbox);
                new MailboxPermissionOneToOne().UpdateProps(oneToOne, mailboxPermission);
                // Denied and inbuilt entries are still inserted and passed to the one-to-one
                // dictionary; they are only left out of the SendAs summary.
                if (!mailboxPermission.Deny && !mailboxPermission.IsInbuiltAccount)
                {
                    if ((mailboxPermission.AccessRights & (int)MailboxRights.SendAs) == (int)MailboxRights.SendAs)
                    {
                        sendAsUsers.Add(recPerm.Trustee);
                    }
                }
                // Rows are inserted one by one inside the loop, unlike the bulk write in
                // MailboxPermission.Analyze.
                DBService.InsertPartitionRecord(mailboxPermission);
            }
            // SendAsRights and SendAs are set only when at least one user qualifies, so earlier
            // values remain when none do.
            if (sendAsUsers.Count > 0)
            {
                mailbox.SendAsRights = sendAsUsers.ToJsonString();
                mailbox.SendAs = sendAsUsers.Count;
            }
        }

        /// <summary>
        /// Creates a SendOnBehalf permission row for each entry in the mailbox's
        /// GrantSendOnBehalfTo JSON array, and summarises the non-inbuilt delegates on the mailbox.
        /// </summary>
        public static void AnalyzeMailbox(Mailbox mailbox, Dictionary<string, MailboxPermissionOneToOne> oneToOnePermissions)
        {
            HashSet<string> sendOnBehalfUsers = new HashSet<string>();
            // A null GrantSendOnBehalfTo yields an empty list, so the loop does nothing and the
            // mailbox fields are left untouched.
            ArrayList grantSendOnBehalfUsers = mailbox.GrantSendOnBehalfTo?.DeserializeFromJson<ArrayList>() ?? new ArrayList();

            foreach (object sendOnBehalfUser in grantSendOnBehalfUsers)
            {
                try
                {
                    // Deny keeps its default of false, so every delegate is stored as an allow
                    // entry.
                    MailboxPermission permission = new MailboxPermission();
                    permission.AccessRights = (int)MailboxRights.SendOnBehalf;
                    permission.User = sendOnBehalfUser.ToString();
                    permission.Identity = mailbox.Identity;
                    permission.UpdateProps(mailbox);
                    permission.Type = 1;
                    // The row is inserted before the one-to-one update. If the insert throws, that
                    // delegate is skipped by the catch and the loop goes on with the next one.
                    DBService.InsertPartitionRecord(permission);
                    new MailboxPermissionOneToOne().UpdateProps(oneToOnePermissions, permission);
                    if (!permission.IsInbuiltAccount)
                    {
                        sendOnBehalfUsers.Add(permission.User);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            // The summary is written only when at least one non-inbuilt delegate was found.
            if (sendOnBehalfUsers.Count > 0)
            {
                mailbox.SendOnBehalfOfRights = sendOnBehalfUsers.ToJsonString();
                mailbox.SendOnBehalfOf = sendOnBehalfUsers.Count;
            }
        }
        /// <summary>
        /// error:true turns any call to this method into a compile error.
        /// </summary>
        [Obsolete("Initially used in purule to update GrantSendOnBehalfTo, later removed from use",error:true)]
        public static object UpdateGrantSendOnBehalfTo(object newValue, object puTableRow, PuRule puRule, object auditRowObject, Type auditLogRecordType)
        {
            try
            {
                // Strips all leading plus and minus characters, so "+alice" becomes "alice" and
                // "+-x" becomes "x". A null newValue throws, is logged, and null is returned.
                return newValue.ToString().TrimStart('+', '-');
            }
            catch (Exception ex)
            {
                Log.Error($" Exception in Rule- {puRule.id}: {ex.ToJsonString()} ");
                return newValue;
            }
        }

        [Obsolete("Initially used in purule to update Operation based on sign in GrantSendOnBehalfTo, later removed from use",error:true)]
        public static object UpdateOperation(object newValue, object puTableRow, PuRule puRule, object auditRowObject, Type auditLogRecordType)
        {
            string op = "Update-GrantSendOnBehalfTo";
            try
            {
                // Picks the first table attribute of this rule that splits values into rows, and
                // treats its property on puTableRow as the send-on-behalf value.
                PuRuleTableAttributes? mappedPuRuleAttribute = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.Where(x => x.splitValuesToRows).FirstOrDefault();
                PropertyInfo prop = puTableRow.GetType().GetProperty(mappedPuRuleAttribute.attributeName);
                string newSendOnBehalfTo = prop.GetValue(puTableRow).ToString();
                if (!newSendOnBehalfTo.IsNullOrEmpty())
                {
                    // The sign prefix selects the operation. For example, "-bob" gives
                    // "Remove-GrantSendOnBehalfTo", and the property is written back as "bob".
                    if (newSendOnBehalfTo.StartsWith("+"))
                    {
                        op = "Add-GrantSendOnBehalfTo";

                    }
                    else if (newSendOnBehalfTo.StartsWith("-"))
                    {
                        op = "Remove-GrantSendOnBehalfTo";
                    }
                    newSendOnBehalfTo = newSendOnBehalfTo.TrimStart('+', '-');
                    prop.SetValue(puTableRow, newSendOnBehalfTo);
                }
            }
            catch (Exception ex)
            {
                Log.Error($" Exception in Rule- {puRule.id}: {ex.ToJsonString()} ");
            }
            // Returns the default "Update-GrantSendOnBehalfTo" when the value has no sign prefix,
            // is empty, or the lookup throws.
            return op;
        }

    }

    /// <summary>
    /// A per-user view of a mailbox's permissions. Its allow, deny and effective rights fields take
    /// the same values as the other rights fields in this code.
    /// </summary>
    public class MailboxPermissionExplorerView
    {
        public virtual int TenantId { get; set; }
        public virtual Guid MailboxGuid { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual string UserPrincipal { get; set; }
        public virtual bool IsInbuiltAccount { get; set; }
        public virtual int EffectiveAccessRights { get; set; }
        public virtual int AllowAccessRights { get; set; }
        public virtual int DenyAccessRights { get; set; }
        public virtual string LastOperation { get; set; }
        public virtual DateTime LastUpdateDate { get; set; }
        public virtual int AllActivity { get; set; }
        public virtual int UnusedPermission { get; set; }
        public virtual string AssignedBy { get; set; }
        public virtual bool NeverUsed { get; set; }


        /// <summary>
        /// Two views are equal when TenantId, UserPrincipalName and UserPrincipal match; the rights
        /// and activity fields are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            MailboxPermissionExplorerView compareWith = (MailboxPermissionExplorerView)obj;
            if (TenantId == compareWith.TenantId && UserPrincipalName == compareWith.UserPrincipalName && UserPrincipal == compareWith.UserPrincipal)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same three fields as Equals, so equal views always land in the same hash
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId.ToString() + UserPrincipalName + UserPrincipal).GetHashCode();
        }
    }
}
