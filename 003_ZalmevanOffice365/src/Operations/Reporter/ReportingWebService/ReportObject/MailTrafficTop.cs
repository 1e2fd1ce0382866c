/*
 * Maps one per-tenant row of mail traffic counts for a date, event type, direction and name. Those
 * four fields plus the tenant form its composite key. MailTrafficSummary.PatchOldData reads these
 * rows in sorted order and converts them into summary rows.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;


namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTrafficTop : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual int DirectionId { get; set; }
        public virtual string Domain { get; set; }
        public virtual int EventTypeId { get; set; }
        public virtual int MessageCount { get; set; }
        public virtual string Name { get; set; }
        public virtual int Period { get; set; }
        public virtual string Organization { get; set; }
        public virtual string Direction { get; set; }
        public virtual string EventType { get; set; }

        /// <summary>
        /// Equals and GetHashCode both use TenantId, Date, EventTypeId, DirectionId and Name, the
        /// same fields as the composite key in MailTrafficTopMap.
        /// </summary>
        public override bool Equals(object obj)
        {
            var compareTo = (MailTrafficTop)obj;
            if (TenantId == compareTo?.TenantId && Date == compareTo.Date && EventTypeId == compareTo.EventTypeId && DirectionId == compareTo.DirectionId && Name == compareTo.Name)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode() => string.Join("|", new List<object> { TenantId, Date, EventTypeId, DirectionId, Name}).GetHashCode();
    }

    public class MailTrafficTopMap : ClassMapping<MailTrafficTop>
    {
        public MailTrafficTopMap()
        { 
            Table(BaseReportObject.tablePrefix + typeof(MailTrafficTop).Name.CamelCaseToUnderscroreCase());
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.EventTypeId);
                map.Property(x => x.DirectionId);
                map.Property(x => x.Name);
            });
            // Beyond the key, only MessageCount, Domain and Organization are mapped. Period,
            // Direction and EventType are not mapped by this class.
            Property(x => x.MessageCount);
            Property(x => x.Domain);
            Property(x => x.Organization);
        }
    }
}
