/*
 * Persists one row per tenant and day of mail-flow counts through an NHibernate by-code mapping.
 * Eighteen counters come in Ib, Ob and Io groups of six, each group using the same suffixes, and
 * each counter is mapped as a plain column. TenantId and Date form the composed id and are also
 * the only fields Equals and GetHashCode use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailflowStatusTransform : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual string Organization { get; set; }
        public virtual int IbEdgeBlockSpam { get; set; }
        public virtual int IbEmailMalware { get; set; }
        public virtual int IbEmailPhish { get; set; }
        public virtual int IbGoodMail { get; set; }
        public virtual int IbSpamDetections { get; set; }
        public virtual int IbTransportRules { get; set; }
        public virtual int ObEdgeBlockSpam { get; set; }
        public virtual int ObEmailMalware { get; set; }
        public virtual int ObEmailPhish { get; set; }
        public virtual int ObGoodMail { get; set; }
        public virtual int ObSpamDetections { get; set; }
        public virtual int ObTransportRules { get; set; }
        public virtual int IoEdgeBlockSpam { get; set; }
        public virtual int IoEmailMalware { get; set; }
        public virtual int IoEmailPhish { get; set; }
        public virtual int IoGoodMail { get; set; }
        public virtual int IoSpamDetections { get; set; }
        public virtual int IoTransportRules { get; set; }

        public override bool Equals(object obj)
        {
            MailflowStatusTransform rObj = ((MailflowStatusTransform)obj);
            // Only TenantId and Date decide equality, matching the composed id in the map below.
            if (rObj?.TenantId == this.TenantId && rObj.Date == this.Date)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            // The hash text is the tenant and date joined with "|", so objects that are equal
            // under Equals give the same hash.
            return(string.Join("|", new List<object> { this.TenantId, this.Date }).GetHashCode());
        }
    }
    public class MailflowStatusTransformMap : ClassMapping<MailflowStatusTransform>
    {
        public MailflowStatusTransformMap()
        {
            // Unlike the connection maps, the table name is taken from this class's own name, with
            // "t_" inserted after the prefix.
            Table(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailflowStatusTransform).Name));
            // NHibernate uses this pair as the row key, so a second object with the same tenant
            // and date refers to the same row.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });
            // Columns are listed in Ib, Ob, Io order, six per group, with the suffixes in the same
            // order as the properties.
            Property(x => x.IbEdgeBlockSpam);
            Property(x => x.IbEmailMalware);
            Property(x => x.IbEmailPhish);
            Property(x => x.IbGoodMail);
            Property(x => x.IbSpamDetections);
            Property(x => x.IbTransportRules);
            Property(x => x.ObEdgeBlockSpam);
            Property(x => x.ObEmailMalware);
            Property(x => x.ObEmailPhish);
            Property(x => x.ObGoodMail);
            Property(x => x.ObSpamDetections);
            Property(x => x.ObTransportRules);
            Property(x => x.IoEdgeBlockSpam);
            Property(x => x.IoEmailMalware);
            Property(x => x.IoEmailPhish);
            Property(x => x.IoGoodMail);
            Property(x => x.IoSpamDetections);
            Property(x => x.IoTransportRules);
        }
    }
}
