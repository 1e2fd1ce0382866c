/*
 * An NHibernate entity for one service health check result, mapped to the
 * productcore_service_inquiry table. Its identity is the pair of inquiryDateTime and serviceId.
 * Equals and GetHashCode use only those two fields, which NHibernate needs in order to compare
 * composite-key entities.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ServiceHealth
{
    public class ServiceInquiry
    {
        /// <summary>
        /// The properties are virtual so NHibernate can proxy the entity.
        /// </summary>
        public virtual DateTime inquiryDateTime { get; set; }
        public virtual int serviceId { get; set; }
        public virtual string serviceName { get; set; }
        public virtual string title { get; set; }
        public virtual string description { get; set; }
        public virtual bool internetConnectionEnabled { get; set; }
        public virtual bool status { get; set; }

        public override bool Equals(object obj)
        {
            // Two inquiries are equal when the key pair matches; title, status and the other
            // fields are ignored.
            if (obj != null && obj is ServiceInquiry other)
            {
                if (other.inquiryDateTime == inquiryDateTime && other.serviceId == serviceId)
                    return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the string made from the two key values joined by a bar, such as the
            // formatted date followed by "|5". Equal keys make the same string, which keeps this
            // consistent with Equals.
            return string.Join("|", new List<object>() { inquiryDateTime, serviceId }).GetHashCode();
        }
    }

    public class ServiceInquiryMap : ClassMapping<ServiceInquiry>
    {
        public ServiceInquiryMap()
        {
            Table("productcore_service_inquiry");

            // The composite key must stay in step with the fields that Equals and GetHashCode
            // compare.
            ComposedId(map =>
            {
                map.Property(x => x.inquiryDateTime);
                map.Property(x => x.serviceId);
            });

            Property(x => x.serviceName);

            Property(x => x.title);
            Property(x => x.description);
            Property(x => x.internetConnectionEnabled);
            Property(x => x.status);
        }
    }
}
