/*
 * Maps to an NHibernate table with one row per tenant, mailbox and local day, holding counts for
 * flag start, due and complete. Equality, hashing and the composite id all use tenantId, mailboxId
 * and eventDate, so Guid plays no part in identity.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects
{
    public class EmailFlagDateTime
    {
        public virtual int tenantId { get; set; }
        public virtual Guid Guid { get; set; }
        public virtual Guid mailboxId { get; set; }
        public virtual DateTime eventDate { get; set; }
        public virtual int flagStart { get; set; }
        public virtual int flagDue { get; set; }
        public virtual int flagComplete { get; set; }
        /// <summary>
        /// Not mapped in EmailFlagDateTimeMap, so it is never stored.
        /// </summary>
        public virtual bool updatedb { get; set; }

        public override bool Equals(object? obj)
        {
            // The direct cast throws for an argument of another type. A null argument gives false,
            // because the lifted comparison fails first.
            EmailFlagDateTime Info = (EmailFlagDateTime)obj;
            return (Info?.tenantId == this.tenantId && Info.mailboxId == this.mailboxId && Info.eventDate == this.eventDate);
        }

        public override int GetHashCode()
        {
            // Built from the same three fields as Equals, joined with "|", so equal objects hash
            // the same.
            return (tenantId.ToString() + "|" + mailboxId.ToString() + "|" +eventDate.ToString()).GetHashCode();
        }

        public EmailFlagDateTime()
        {

        }
        public EmailFlagDateTime(int tenantId, Guid Guid, Guid mailboxId, DateTime eventDate)
        {
            this.tenantId = tenantId;
            this.Guid = Guid;
            this.mailboxId = mailboxId;
            // Converts to the server's local time and keeps only the date. A UTC time late in the
            // day can fall on the next local day, and an Unspecified kind is treated as UTC.
            this.eventDate = eventDate.ToLocalTime().Date;
            this.flagStart = 0;
            this.flagDue = 0;
            this.flagComplete = 0;
        }
    }

    public class EmailFlagDateTimeMap : ClassMapping<EmailFlagDateTime>
    {
        /// <summary>
        /// The table name is "Email_" followed by the class name after underscore conversion.
        /// </summary>
        public static string tableName = "Email_" + typeof(EmailFlagDateTime).Name.CamelCaseToUnderscroreCase();
        
        public EmailFlagDateTimeMap()
        {
            Table(tableName);
            // This composite key matches the fields that Equals compares.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.mailboxId);
                map.Property(x => x.eventDate);
            });
            Property(x => x.Guid);
            Property(x => x.flagStart);
            Property(x => x.flagDue);
            Property(x => x.flagComplete);
        }
    }
}
