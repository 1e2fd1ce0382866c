/*
 * Maps the MailTrafficATPTransform report object to its database table for NHibernate and creates
 * a date index on that table. The constructor registers a composite key and the plain columns.
 * Three groups of counters share the same 23 suffixes under the prefixes Ib, Ob and Io, followed
 * by spam, phish and malware totals. createIndex is a separate static step that a caller runs
 * after the schema exists, and it is guarded by a batch tracker.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Type;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject {
    public class MailTrafficATPTransformMap : ClassMapping<MailTrafficATPTransform> {
        public MailTrafficATPTransformMap() {
            // The table name is the shared report prefix, then "t_", then the class name passed
            // through the camel-case-to-underscore helper. createIndex repeats this exact
            // expression, so a rename must change both places or the index will target a different
            // table.
            Table(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTrafficATPTransform).Name));
            // A row is identified by the four values together: tenant, date, period and verdict
            // source. Two rows that differ only in VerdictSource text but share a VerdictSourceId
            // collide.
            ComposedId(map => {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.Period);
                map.Property(x => x.VerdictSourceId);
            });

            // This is an ordinary column outside the key, so changing it on a loaded entity
            // updates the row rather than creating a new one.
            Property(x => x.VerdictSource);

            // The Ib block, and the Ob and Io blocks below it, list the same 23 suffixes in the
            // same order. A new suffix added to one group needs matching properties and mappings
            // in the other two.
            Property(x => x.IbAdvancedFilter);
            Property(x => x.IbAntiMalwareEngine);
            Property(x => x.IbCampaign);
            Property(x => x.IbFileDetonation);
            Property(x => x.IbFileDetonationReputation);
            Property(x => x.IbFileReputation);
            Property(x => x.IbFingerprintMatching);
            Property(x => x.IbGeneralFilter);
            Property(x => x.IbImpersonationBrand);
            Property(x => x.IbImpersonationDomain);
            Property(x => x.IbImpersonationUser);
            Property(x => x.IbMailboxIntelligenceImpersonation);
            Property(x => x.IbMessagePassed);
            Property(x => x.IbMixedAnalysisDetection);
            Property(x => x.IbSpoofDMARC);
            Property(x => x.IbSpoofExternalDomain);
            Property(x => x.IbSpoofIntraOrg);
            Property(x => x.IbURLDetonation);
            Property(x => x.IbURLDetonationReputation);
            Property(x => x.IbURLMaliciousReputation);
            Property(x => x.IbBulk);
            Property(x => x.IbDomainReputation);
            Property(x => x.IbIPReputation);

            Property(x => x.ObAdvancedFilter);
            Property(x => x.ObAntiMalwareEngine);
            Property(x => x.ObCampaign);
            Property(x => x.ObFileDetonation);
            Property(x => x.ObFileDetonationReputation);
            Property(x => x.ObFileReputation);
            Property(x => x.ObFingerprintMatching);
            Property(x => x.ObGeneralFilter);
            Property(x => x.ObImpersonationBrand);
            Property(x => x.ObImpersonationDomain);
            Property(x => x.ObImpersonationUser);
            Property(x => x.ObMailboxIntelligenceImpersonation);
            Property(x => x.ObMessagePassed);
            Property(x => x.ObMixedAnalysisDetection);
            Property(x => x.ObSpoofDMARC);
            Property(x => x.ObSpoofExternalDomain);
            Property(x => x.ObSpoofIntraOrg);
            Property(x => x.ObURLDetonation);
            Property(x => x.ObURLDetonationReputation);
            Property(x => x.ObURLMaliciousReputation);
            Property(x => x.ObBulk);
            Property(x => x.ObDomainReputation);
            Property(x => x.ObIPReputation);

            Property(x => x.IoAdvancedFilter);
            Property(x => x.IoAntiMalwareEngine);
            Property(x => x.IoCampaign);
            Property(x => x.IoFileDetonation);
            Property(x => x.IoFileDetonationReputation);
            Property(x => x.IoFileReputation);
            Property(x => x.IoFingerprintMatching);
            Property(x => x.IoGeneralFilter);
            Property(x => x.IoImpersonationBrand);
            Property(x => x.IoImpersonationDomain);
            Property(x => x.IoImpersonationUser);
            Property(x => x.IoMailboxIntelligenceImpersonation);
            Property(x => x.IoMessagePassed);
            Property(x => x.IoMixedAnalysisDetection);
            Property(x => x.IoSpoofDMARC);
            Property(x => x.IoSpoofExternalDomain);
            Property(x => x.IoSpoofIntraOrg);
            Property(x => x.IoURLDetonation);
            Property(x => x.IoURLDetonationReputation);
            Property(x => x.IoURLMaliciousReputation);
            Property(x => x.IoBulk);
            Property(x => x.IoDomainReputation);
            Property(x => x.IoIPReputation);

            // The spam, phish and malware columns are mapped like the per-engine counters. Nothing
            // in this map derives them from those counters.
            Property(x => x.ReputationSpam);
            Property(x => x.BulkSpam);
            Property(x => x.FilteredSpam);
            Property(x => x.OtherSpam);

            Property(x => x.SpoofPhish);
            Property(x => x.FilteredPhish);
            Property(x => x.ImpersonationPhish);
            Property(x => x.ReputationPhish);
            Property(x => x.DetonationPhish);

            Property(x => x.FilePhish);
            Property(x => x.URLPhish);
            Property(x => x.CampaignAndOtherPhish);

            Property(x => x.MalwareEngine);
            Property(x => x.DetonationMalware);
            Property(x => x.ReputationMalware);
            Property(x => x.FileMalware);
            Property(x => x.URLMalware);
            Property(x => x.CampaignMalware);
        }

        /// <summary>
        /// Returns true at once when the tracker reports nothing pending, so repeated calls after a
        /// completed run do no database work.
        /// </summary>
        public static bool createIndex() {
            bool done = true;

            // The tracker is keyed by "DBIndex_" plus the entity name. Each Execute call below is
            // keyed by the index name, which lets the tracker decide which steps are still
            // pending.
            BatchExecutionTracker executionTracker = new BatchExecutionTracker("DBIndex_" + typeof(MailTrafficATPTransform).Name, false);
            if (!executionTracker.HasAnyPendingTask())
                return true;

            // Builds a non-composite BTree index over the converted "Date" column, named after the
            // table plus "_date". The &= keeps done false once any tracked step returns false.
            done &= executionTracker.Execute(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTrafficATPTransform).Name) + "_date", () => DBService.CreateIndex(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTrafficATPTransform).Name), new List<string> { StringUtil.CamelCaseToUnderscroreCase("Date") ?? "", }, BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTrafficATPTransform).Name) + "_date", false, null, "BTree"));


            // Done is reached whatever Execute returned. The caller learns of a failed step only
            // through the returned flag.
            executionTracker.Done();
            return done;
        }
    }
}
