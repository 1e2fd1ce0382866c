/*
 * Stores one row for each formatted email address of a mailbox, keyed by tenant and address, and
 * maps that row to a table through NHibernate. Update is the entry point: it turns a mailbox into
 * one MailAlias per address and hands each one to DBService for insert-or-update. Equals and
 * GetHashCode use the same two fields that MailAliasMap declares as the composite key.
 */
using System;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Exchange.Operations;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class MailAlias
    {
        public virtual int TenantId { get; set; }
        public virtual string Alias { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual Guid ExternalDirectoryObjectId { get; set; }

        public static void Update(Mailbox mailbox)
        {
            try
            {
                string userPrincipalName = mailbox.UserPrincipalName?.ToLower();

                // Deleted mailboxes and mailboxes without a directory object id write nothing
                // here.
                if (mailbox.MailboxDeletionType == (int)MailboxDeletionType.None && !mailbox.ExternalDirectoryObjectId.IsNullOrEmpty())
                {
                    foreach (string address in mailbox.FormattedEmailAddresses)
                    {
                        try
                        {
                            // Each address is saved on its own, so a failure, including a
                            // FormatException from new Guid on a malformed id, is logged and the
                            // loop moves on to the next address.
                            DBService.TryInsertOrUpdate(new MailAlias
                            {
                                TenantId = mailbox.TenantId,
                                Alias = address,
                                UserPrincipalName = userPrincipalName,
                                PrimarySmtpAddress = mailbox.PrimarySmtpAddress?.ToLower(),
                                ExternalDirectoryObjectId = new Guid(mailbox.ExternalDirectoryObjectId)
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Exception occurred for TenantId:{mailbox.TenantId} | Mailbox:{mailbox.UserPrincipalName} | Alias:{address} | ExternalDirectoryObjectId:{mailbox.ExternalDirectoryObjectId}");
                            Log.Exception(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-address loop, such as a null mailbox
                // dereferenced at the UserPrincipalName read.
                Log.Exception(ex);
            }
        }

        public override bool Equals(object obj)
        {
            MailAlias other = (MailAlias)obj;
            // Equality uses only the key, so tenant 5 with alias "a@x" equals another tenant 5
            // "a@x" row whatever its UPN or GUID.
            return other?.TenantId == TenantId && other.Alias == Alias;
        }

        /// <summary>
        /// Builds "5|a@x" for that example, so the hash is consistent with Equals.
        /// </summary>
        public override int GetHashCode() => string.Join("|", TenantId, Alias).GetHashCode();
    }

    public class MailAliasMap : ClassMapping<MailAlias>
    {
        public static string tableName = DevHelper.TablePrefix + typeof(MailAlias).Name.CamelCaseToUnderscroreCase();
        public MailAliasMap()
        {
            this.Table(tableName);
            // TenantId and Alias together form the primary key, matching Equals.
            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Alias);
            });
            this.Property(x => x.ExternalDirectoryObjectId);
            this.Property(x => x.UserPrincipalName);
            this.Property(x => x.PrimarySmtpAddress);
        }
    }
}
