/*
 * Defines the MailTrafficSummaryTransform report row: per-tenant, per-date DLP and transport-rule
 * hit counts plus a set of Top counters. Its Equals and GetHashCode identify a row by tenant, date
 * and name only.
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
    public class MailTrafficSummaryTransform : BaseReportObject {
        /// <summary>
        /// Overrides the base TenantId as an auto-property of type int, so Equals and the hash read
        /// this value rather than any base storage.
        /// </summary>
        public override int TenantId { set; get; }

        public virtual DateTime Date { set; get; }
        public virtual string Name { set; get; }
        /// <summary>
        /// Period is not part of Equals or GetHashCode. Two objects that differ only in period
        /// compare equal and hash alike.
        /// </summary>
        public virtual int Period { set; get; }

        public virtual int InboundDLPHits
        {
            set;
            get;
        }

        public virtual int OutboundDLPHits
        {
            set;
            get;
        }

        public virtual int InboundTranspotRuleHits
        {
            set;
            get;
        }

        public virtual int OutboundTransportRuleHits
        {
            set;
            get;
        }
        public virtual int InboundDLPPolicyHits
        {
            set;
            get;
        }
        public virtual int OutboundDLPPolicyHits
        {
            set;
            get;
        }

        public virtual int TopMailSender { set; get; }
        public virtual int TopMailRecipient { set; get; }
        public virtual int TopMalware { set; get; }
        public virtual int TopSpamSender { set; get; }
        public virtual int TopSpamRecipient { set; get; }
        public virtual int TopPhishSender { set; get; }
        public virtual int TopPhishRecipient { set; get; }
        public virtual int TopMalwareSender { set; get; }
        public virtual int TopMalwareRecipient { set; get; }
        public virtual int TopMalwareSent { set; get; }
        public virtual int TopMalwareReceived { set; get; }

        public override bool Equals(object obj) {
            // The type check runs first, so null or another type returns false before any field is
            // read. After the cast, the null-conditional operators have no effect.
            if (obj is MailTrafficSummaryTransform) {
                MailTrafficSummaryTransform mailTrafficSummaryTransform = (MailTrafficSummaryTransform)obj;
                if (mailTrafficSummaryTransform?.TenantId == this.TenantId && mailTrafficSummaryTransform?.Date == this.Date && mailTrafficSummaryTransform?.Name == this.Name)
                    return true;
            }
            return false;
        }

        public override int GetHashCode() {
            // Hashes "tenant|date|name" the same way as the policy transform, which keeps the hash
            // consistent with Equals.
            return string.Join("|", new List<object> { TenantId, Date, Name })?.GetHashCode() ?? 0; ;
        }
    }
}
