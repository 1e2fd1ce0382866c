/*
 * Maps the SignInsRiskDetections entity to a table named from its class, with TenantId and id as
 * the composite key and every other field as a plain column. All string columns are given length
 * 4001, coded values are stored as ints or longs, and coordinates are stored as nullable doubles.
 * createIndex runs through a BatchExecutionTracker, so the two date indexes are only attempted
 * while that tracker reports pending tasks.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SignInsRiskDetectionsMap : ClassMapping<SignInsRiskDetections>
    {
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SignInsRiskDetections).Name);

        public SignInsRiskDetectionsMap()
        {
            Table(tableName);

            // An id identifies a detection only within its tenant, so the same id under two
            // tenants makes two separate rows.
            ComposedId(map =>
            {
                map.Property<int>(x => x.TenantId);
                map.Property<string>(x => x.id, mapping => { mapping.Length(4001); });
            });

            Property<string>(x => x.requestId, mapping => { mapping.Length(4001); });
            Property<string>(x => x.correlationId, mapping => { mapping.Length(4001); });
            Property<long>(x => x.riskTypeCode);
            Property<long>(x => x.riskEventTypeCode);
            Property<int>(x => x.riskStateCode);
            Property<int>(x => x.riskLevelCode);
            Property<int>(x => x.riskDetailCode);
            Property<string>(x => x.source, mapping => { mapping.Length(4001); });
            Property<int>(x => x.detectionTimingTypeCode);
            Property<string>(x => x.activity, mapping => { mapping.Length(4001); });
            Property<System.DateTime>(x => x.activityDateTime);
            Property<System.DateTime>(x => x.localDateTime);
            Property<System.DateTime>(x => x.detectedDateTime);
            Property<System.DateTime>(x => x.lastUpdatedDateTime);
            Property<string>(x => x.additionalInfo, mapping => { mapping.Length(4001); });
            Property<string>(x => x.city, mapping => { mapping.Length(4001); });
            Property<string>(x => x.state, mapping => { mapping.Length(4001); });
            Property<string>(x => x.countryOrRegion, mapping => { mapping.Length(4001); });
            // Both coordinates are nullable, so detections without a location store nulls.
            Property<double?>(x => x.latitude);
            Property<double?>(x => x.longitude);
            Property<string>(x => x.userDisplayName, mapping => { mapping.Length(4001); });
            Property<string>(x => x.userId, mapping => { mapping.Length(4001); });
            Property<string>(x => x.userPrincipalName, mapping => { mapping.Length(4001); });
            Property<int>(x => x.riskResolvedTime);
            Property(x => x.insertTime);
        }

        /// <summary>
        /// Returns true at once when nothing is pending. Otherwise the result is the AND of the two
        /// Execute results, not a fresh pending-task check as in the aggregate map.
        /// </summary>
        public static bool createIndex()
        {
            var status = true;
            BatchExecutionTracker executionTracker = new BatchExecutionTracker("DBIndex_SignInsRiskDetections");
            if (!executionTracker.HasAnyPendingTask())
                return true;

            // The ?? guard keeps the string non-null, so the task key and index name are never
            // built from null.
            string detectedDateTime = StringUtil.CamelCaseToUnderscroreCase(nameof(SignInsRiskDetections.detectedDateTime)) ?? "";

            // One string serves as both the tracker task key and the explicit index name: the
            // table name, an underscore, then the converted detectedDateTime.
            status &= executionTracker.Execute(tableName + "_" + detectedDateTime, () => DBService.CreateIndex(tableName, new List<string> { detectedDateTime }, tableName + "_" + detectedDateTime, indexType: "BTree"));

            string lastUpdatedDateTime = StringUtil.CamelCaseToUnderscroreCase(nameof(SignInsRiskDetections.lastUpdatedDateTime)) ?? "";

            status &= executionTracker.Execute(tableName + "_" + lastUpdatedDateTime, () => DBService.CreateIndex(tableName, new List<string> { lastUpdatedDateTime }, tableName + "_" + lastUpdatedDateTime,  indexType: "BTree"));
            // Done runs whatever either Execute returned, and the returned status still reflects a
            // failed one.
            executionTracker.Done();
            return status;
        }
    }
}
