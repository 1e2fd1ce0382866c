/*
 * Holds one row of mail-traffic threat detection counts for a tenant, identified by date, period
 * and verdict source. The same 23 detection counters repeat under the Ib, Ob and Io prefixes.
 * These are followed by separate spam, phish and malware totals. Equals and GetHashCode use only
 * the four key fields, so no counter ever affects identity or where an object lands in a hashed
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTrafficATPTransform : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        /// <summary>
        /// Period is part of identity along with Date, so two rows for the same day with different
        /// Period values are distinct.
        /// </summary>
        public virtual int Period { get; set; }
        /// <summary>
        /// The key uses VerdictSourceId, not the VerdictSource text, so two rows that differ only
        /// in VerdictSource compare equal.
        /// </summary>
        public virtual int VerdictSourceId { get; set; }
        public virtual string VerdictSource { get; set; }
        /// <summary>
        /// Organization is descriptive only: Equals does not compare it and GetHashCode does not
        /// hash it.
        /// </summary>
        public virtual string Organization { get; set; }
        /// <summary>
        /// The Ib group has 23 counters, ending at IbIPReputation. The Ob and Io groups below
        /// repeat the same 23 suffixes in the same order.
        /// </summary>
        public virtual int IbAdvancedFilter { get; set; }
        public virtual int IbAntiMalwareEngine { get; set; }
        public virtual int IbCampaign { get; set; }
        public virtual int IbFileDetonation { get; set; }
        public virtual int IbFileDetonationReputation { get; set; }
        public virtual int IbFileReputation { get; set; }
        public virtual int IbFingerprintMatching { get; set; }
        public virtual int IbGeneralFilter { get; set; }
        public virtual int IbImpersonationBrand { get; set; }
        public virtual int IbImpersonationDomain { get; set; }
        public virtual int IbImpersonationUser { get; set; }
        public virtual int IbMailboxIntelligenceImpersonation { get; set; }
        public virtual int IbMessagePassed { get; set; }
        public virtual int IbMixedAnalysisDetection { get; set; }
        public virtual int IbSpoofDMARC { get; set; }
        public virtual int IbSpoofExternalDomain { get; set; }
        public virtual int IbSpoofIntraOrg { get; set; }
        public virtual int IbURLDetonation { get; set; }
        public virtual int IbURLDetonationReputation { get; set; }
        public virtual int IbURLMaliciousReputation { get; set; }
        public virtual int IbBulk { get; set; }
        public virtual int IbDomainReputation { get; set; }
        public virtual int IbIPReputation { get; set; }

        /// <summary>
        /// The Ob group has one property for each suffix of the Ib group, in the same order.
        /// </summary>
        public virtual int ObAdvancedFilter { get; set; }
        public virtual int ObAntiMalwareEngine { get; set; }
        public virtual int ObCampaign { get; set; }
        public virtual int ObFileDetonation { get; set; }
        public virtual int ObFileDetonationReputation { get; set; }
        public virtual int ObFileReputation { get; set; }
        public virtual int ObFingerprintMatching { get; set; }
        public virtual int ObGeneralFilter { get; set; }
        public virtual int ObImpersonationBrand { get; set; }
        public virtual int ObImpersonationDomain { get; set; }
        public virtual int ObImpersonationUser { get; set; }
        public virtual int ObMailboxIntelligenceImpersonation { get; set; }
        public virtual int ObMessagePassed { get; set; }
        public virtual int ObMixedAnalysisDetection { get; set; }
        public virtual int ObSpoofDMARC { get; set; }
        public virtual int ObSpoofExternalDomain { get; set; }
        public virtual int ObSpoofIntraOrg { get; set; }
        public virtual int ObURLDetonation { get; set; }
        public virtual int ObURLDetonationReputation { get; set; }
        public virtual int ObURLMaliciousReputation { get; set; }
        public virtual int ObBulk { get; set; }
        public virtual int ObDomainReputation { get; set; }
        public virtual int ObIPReputation { get; set; }

        /// <summary>
        /// The Io group repeats the same 23 suffixes again.
        /// </summary>
        public virtual int IoAdvancedFilter { get; set; }
        public virtual int IoAntiMalwareEngine { get; set; }
        public virtual int IoCampaign { get; set; }
        public virtual int IoFileDetonation { get; set; }
        public virtual int IoFileDetonationReputation { get; set; }
        public virtual int IoFileReputation { get; set; }
        public virtual int IoFingerprintMatching { get; set; }
        public virtual int IoGeneralFilter { get; set; }
        public virtual int IoImpersonationBrand { get; set; }
        public virtual int IoImpersonationDomain { get; set; }
        public virtual int IoImpersonationUser { get; set; }
        public virtual int IoMailboxIntelligenceImpersonation { get; set; }
        public virtual int IoMessagePassed { get; set; }
        public virtual int IoMixedAnalysisDetection { get; set; }
        public virtual int IoSpoofDMARC { get; set; }
        public virtual int IoSpoofExternalDomain { get; set; }
        public virtual int IoSpoofIntraOrg { get; set; }
        public virtual int IoURLDetonation { get; set; }
        public virtual int IoURLDetonationReputation { get; set; }
        public virtual int IoURLMaliciousReputation { get; set; }
        public virtual int IoBulk { get; set; }
        public virtual int IoDomainReputation { get; set; }
        public virtual int IoIPReputation { get; set; }

        // Spam
        public virtual int ReputationSpam { get; set; }
        /// <summary>
        /// These spam totals, and the phish and malware totals after them, sit outside the Ib/Ob/Io
        /// split and take no part in identity.
        /// </summary>
        public virtual int BulkSpam { get; set; }
        public virtual int FilteredSpam { get; set; }
        public virtual int OtherSpam { get; set; }

        // Phish
        public virtual int SpoofPhish { get; set; }
        public virtual int FilteredPhish { get; set; }
        public virtual int ImpersonationPhish { get; set; }
        public virtual int ReputationPhish { get; set; }
        public virtual int DetonationPhish { get; set; }
        public virtual int FilePhish { get; set; }
        public virtual int URLPhish { get; set; }
        public virtual int CampaignAndOtherPhish { get; set; }

        // Malware
        public virtual int MalwareEngine { get; set; }
        public virtual int DetonationMalware { get; set; }
        public virtual int ReputationMalware { get; set; }
        public virtual int FileMalware { get; set; }
        public virtual int URLMalware { get; set; }
        public virtual int CampaignMalware { get; set; }


        /// <summary>
        /// Identity is TenantId, Period, Date and VerdictSourceId; every counter and both text
        /// fields are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            MailTrafficATPTransform rObj = ((MailTrafficATPTransform)obj);
            // The conditions short-circuit left to right, so Date and VerdictSourceId are checked
            // only once tenant and period match.
            if (rObj?.TenantId == this.TenantId && rObj.Period == this.Period
                && rObj.Date == this.Date && rObj.VerdictSourceId ==  this.VerdictSourceId)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            // string.Join boxes each key value and turns it into text, giving for example
            // "<tenant>|1|<date>|3" for Period 1 and VerdictSourceId 3. The hash of that string is
            // returned, so objects that are equal under Equals hash the same.
            return (string.Join("|", new List<object> { this.TenantId, this.Period, this.Date, (this.VerdictSourceId) }).GetHashCode());
        }

    }
}
