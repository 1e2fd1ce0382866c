/*
 * Records one dated snapshot of a Mailbox per tenant, mailbox Guid and date, and maps it to a
 * database table with NHibernate mapping-by-code. The constructor copies the Mailbox's values,
 * rounds UsedPercentage to two decimals and derives HadLogonToday from the snapshot date and the
 * last logon. Equals and GetHashCode use the same three properties that MailboxTrendMap declares
 * as the composed identifier, which NHibernate relies on to tell rows apart.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class MailboxTrend
    {
        public virtual int TenantId { get; set; }
        /// <summary>
        /// Part of the key and compared to the tick. Two snapshots of the same mailbox on the same
        /// day but at different times are therefore distinct rows. For one row per day, pass a date
        /// with no time part.
        /// </summary>
        public virtual DateTime Date { get; set; }

        /// <summary>
        /// The key uses Guid, not MailboxGuid. Both are copied from the Mailbox, but only Guid
        /// decides identity.
        /// </summary>
        public virtual Guid Guid { get; set; }
        public virtual Guid MailboxGuid { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string Alias { get; set; }
        public virtual string WindowsLiveID { get; set; }
        public virtual bool IsMailboxEnabled { get; set; }
        public virtual int DeletedItemCount { get; set; }
        public virtual int ItemCount { get; set; }
        public virtual long SystemMessageCount { get; set; }
        public virtual long TotalDeletedItemSize { get; set; }
        public virtual long TotalItemSize { get; set; }
        public virtual long SystemMessageSize { get; set; }
        public virtual DateTime LastLogonTime { get; set; }
        public virtual long MailboxSize { get; set; }
        public virtual long RecipientTypeDetails { get; set; }
        public virtual int InactiveDays { get; set; }
        public virtual bool IsOverQuota { get; set; }
        public virtual bool IsOverWarningQuota { get; set; }
        public virtual bool IsOverRecoverableItemsQuota { get; set; }
        public virtual bool IsOverRecoverableItemsWarningQuota { get; set; }
        public virtual double UsedPercentage { get; set; }
        public virtual bool IsNeverLoggedIn { get; set; }
        public virtual bool HasMailboxStatistics { get; set; }
        public virtual long IssueWarningQuota { get; set; }
        public virtual long ProhibitSendQuota { get; set; }
        public virtual long ProhibitSendReceiveQuota { get; set; }
        public virtual long RecoverableItemsWarningQuota { get; set; }
        public virtual long RecoverableItemsQuota { get; set; }
        public virtual bool HadLogonToday { get; set; }

        public MailboxTrend() { }

        /// <summary>
        /// Date comes from the argument, not from source. A null source throws on the first read of
        /// TenantId.
        /// </summary>
        public MailboxTrend(DateTime date, Mailbox source)
        {
            TenantId = source.TenantId;
            Date = date;

            DeletedItemCount = source.DeletedItemCount;
            Guid = source.Guid;
            MailboxGuid = source.MailboxGuid;
            UserId = source.UserId;
            UserPrincipalName = source.UserPrincipalName;
            PrimarySmtpAddress = source.PrimarySmtpAddress;
            DisplayName = source.DisplayName;
            Alias = source.Alias;
            WindowsLiveID = source.WindowsLiveID;
            IsMailboxEnabled = source.IsMailboxEnabled;
            ItemCount = source.ItemCount;
            SystemMessageCount = source.SystemMessageCount;
            TotalDeletedItemSize = source.TotalDeletedItemSize;
            TotalItemSize = source.TotalItemSize;
            SystemMessageSize = source.SystemMessageSize;
            LastLogonTime = source.LastLogonTime;
            InactiveDays = source.InactiveDays;
            IsOverQuota = source.IsOverQuota;
            IsOverWarningQuota = source.IsOverWarningQuota;
            IsOverRecoverableItemsQuota = source.IsOverRecoverableItemsQuota;
            IsOverRecoverableItemsWarningQuota = source.IsOverRecoverableItemsWarningQuota;
            IsNeverLoggedIn = source.IsNeverLoggedIn;
            HasMailboxStatistics = source.HasMailboxStatistics;
            // Math.Round with two digits rounds half to even by default. For example, 45.678
            // becomes 45.68, and an exact midpoint goes to the even final digit.
            UsedPercentage = Math.Round(source.UsedPercentage, 2);
            MailboxSize = source.MailboxSize;
            RecipientTypeDetails = source.RecipientTypeDetails;
            ProhibitSendQuota = source.ProhibitSendQuota;
            ProhibitSendReceiveQuota = source.ProhibitSendReceiveQuota;
            IssueWarningQuota = source.IssueWarningQuota;
            RecoverableItemsQuota = source.RecoverableItemsQuota;
            RecoverableItemsWarningQuota = source.RecoverableItemsWarningQuota;

            // This compares the calendar days of Date and LastLogonTime, the logon taken to local
            // time as Mailbox does for InactiveDays. A logon at 23:00 the previous day, measured
            // against 08:00 today, falls on another day, so it does not count as today. A
            // LastLogonTime later than Date counts only when it falls on the same calendar day. A
            // never-logged-in mailbox with MinValue is on another day and is false.
            HadLogonToday = (Date.Date == LastLogonTime.ToLocalTime().Date);
        }

        /// <summary>
        /// Equality needs TenantId, Guid and Date all equal. Other properties, including
        /// MailboxGuid, are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            // An argument that is not a MailboxTrend makes this cast throw InvalidCastException.
            MailboxTrend other = (MailboxTrend)obj;
            if (TenantId == other.TenantId && Guid == other.Guid && Date == other.Date) return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same three properties as Equals. Equal Dates have equal ticks and print
            // the same text, so equal objects hash alike. DateTime.ToString uses the current
            // culture and omits milliseconds, so the hash can change if the culture changes. Dates
            // differing only in milliseconds share a hash while staying unequal.
            return (Date.ToString() + TenantId.ToString() + Guid.ToString()).GetHashCode();
        }
    }

    public class MailboxTrendMap : ClassMapping<MailboxTrend>
    {
        /// <summary>
        /// Computed once, before the class is first used. A later change to DevHelper.TablePrefix
        /// does not rename the table.
        /// </summary>
        public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxTrend).Name);
        
        public MailboxTrendMap()
        {
            Table(tableName);
            // TenantId, Date and Guid together form the primary key, matching Equals and
            // GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.Guid);
            });

            // Every remaining property of MailboxTrend is mapped below as a plain column.
            Property(x => x.MailboxGuid);
            Property(x => x.UserId);
            Property(x => x.UserPrincipalName);
            Property(x => x.PrimarySmtpAddress);
            Property(x => x.DisplayName);
            Property(x => x.Alias, mapping =>
            {
                // Alias is the only column given an explicit length, 4001. Other string columns
                // use the mapper's default length.
                mapping.Length(4001);
            });
            Property(x => x.WindowsLiveID);
            Property(x => x.IsMailboxEnabled);
            Property(x => x.DeletedItemCount);
            Property(x => x.ItemCount);
            Property(x => x.SystemMessageCount);
            Property(x => x.TotalDeletedItemSize);
            Property(x => x.TotalItemSize);
            Property(x => x.SystemMessageSize);
            Property(x => x.LastLogonTime);
            Property(x => x.InactiveDays);
            Property(x => x.IsOverQuota);
            Property(x => x.IsOverWarningQuota);
            Property(x => x.IsOverRecoverableItemsQuota);
            Property(x => x.IsOverRecoverableItemsWarningQuota);
            Property(x => x.UsedPercentage);
            // HadLogonToday is stored as its own column even though the constructor derives it.
            // Changing Date or LastLogonTime on a loaded object does not update it.
            Property(x => x.HadLogonToday);
            Property(x => x.IsNeverLoggedIn);
            Property(x => x.HasMailboxStatistics);
            Property(x => x.MailboxSize);
            Property(x => x.RecipientTypeDetails);
            Property(x => x.IssueWarningQuota);
            Property(x => x.ProhibitSendReceiveQuota);
            Property(x => x.ProhibitSendQuota);
            Property(x => x.RecoverableItemsQuota);
            Property(x => x.RecoverableItemsWarningQuota);
        }
    }
}
