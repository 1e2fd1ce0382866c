/*
 * Defines the MailTrafficPolicyTransform report row and its NHibernate mapping. Each row holds
 * seven inbound (Ib) and seven outbound (Ob) counters per tenant, date and policy name. Equals and
 * GetHashCode use exactly the three composite-key columns, which NHibernate requires of classes
 * mapped with a composed id.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Type;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject {
    public class MailTrafficPolicyTransform : BaseReportObject {
        public virtual DateTime Date { set; get; }
        public virtual string Name { set; get; }
        public virtual int PolicyType { set; get; }

        public virtual int IbDLPActionHits { set; get; }
        public virtual int IbDLPPolicyFalsePositive { set; get; }
        public virtual int IbDLPPolicyHits { set; get; }
        public virtual int IbDLPPolicyOverride { set; get; }
        public virtual int IbDLPRuleHits { set; get; }
        public virtual int IbTransportRuleActionHits { set; get; }
        public virtual int IbTransportRuleHits { set; get; }

        public virtual int ObDLPActionHits { set; get; }
        public virtual int ObDLPPolicyFalsePositive { set; get; }
        public virtual int ObDLPPolicyHits { set; get; }
        public virtual int ObDLPPolicyOverride { set; get; }
        public virtual int ObDLPRuleHits { set; get; }
        public virtual int ObTransportRuleActionHits { set; get; }
        public virtual int ObTransportRuleHits { set; get; }

        /// <summary>
        /// Two objects are equal when tenant, date and name all match. For null or a different
        /// type, `as` yields null, so the Date test compares null with a DateTime and is false, and
        /// the result is false.
        /// </summary>
        public override bool Equals(object obj) {
            MailTrafficPolicyTransform mailTrafficPolicyTransform = obj as MailTrafficPolicyTransform;
            if (mailTrafficPolicyTransform?.TenantId == this.TenantId && mailTrafficPolicyTransform?.Date == this.Date && mailTrafficPolicyTransform?.Name == this.Name)
                return true;
            return false;
        }

        public override int GetHashCode() {
             // Hashes the text "tenant|date|name". For example, tenant 7 and name "P" give
             // "7|<date text>|P", so objects equal by Equals produce the same string and hash. A
             // null Name becomes an empty segment.
             return string.Join("|", new List<object> { TenantId, Date, Name })?.GetHashCode() ?? 0;
        }
    }

    public class MailTrafficPolicyTransformMap : ClassMapping<MailTrafficPolicyTransform> {
        public MailTrafficPolicyTransformMap() {
            Table(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTrafficPolicyTransform).Name));
            // The key matches the fields used by Equals and GetHashCode. Changing one without the
            // others breaks identity lookups in the session.
            ComposedId(map => {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.Name);
            });

            // PolicyType is a plain column, so two policies with the same name on the same date
            // share one row regardless of type.
            Property(x => x.PolicyType);

            Property(x => x.IbDLPActionHits);
            Property(x => x.IbDLPPolicyFalsePositive);
            Property(x => x.IbDLPPolicyHits);
            Property(x => x.IbDLPPolicyOverride);
            Property(x => x.IbDLPRuleHits);
            Property(x => x.IbTransportRuleActionHits);
            Property(x => x.IbTransportRuleHits);

            Property(x => x.ObDLPActionHits);
            Property(x => x.ObDLPPolicyFalsePositive);
            Property(x => x.ObDLPPolicyHits);
            Property(x => x.ObDLPPolicyOverride);
            Property(x => x.ObDLPRuleHits);
            Property(x => x.ObTransportRuleActionHits);
            Property(x => x.ObTransportRuleHits);
        }
    }
}
