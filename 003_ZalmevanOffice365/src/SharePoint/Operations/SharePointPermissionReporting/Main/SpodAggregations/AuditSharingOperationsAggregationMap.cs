/*
 * Rolls sharing-operation audit records up into AggregatedDriveItemStats rows per day, keyed by
 * tenant, site, web and list, with CreationTime as the event date. The conditional projection
 * counts, per group, the distinct ListItemUniqueId values among records whose OperationId matches
 * a given code and whose ItemTypeCode is anything other than 6. Each count goes to its own stats
 * field.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodAggregations
{
    // Map definition
    public class AuditSharingOperationsAggregationMap : ProjectionMapping<SharePointSharingOperation, AggregatedDriveItemStats>
    {
        public AuditSharingOperationsAggregationMap()
        {
            PeriodTypes(PeriodType.Date);    // and other constants in PeriodType

            // Projection properties
            Period(x => x.period, null);

            Scope(x => x.tenantId, y => y.TenantId);

            Date(x => x.dateTime, y => y.CreationTime);

            GroupBy(x => x.siteId, y => y.Site);

            GroupBy(x => x.webId, y => y.WebId);

            // ListId is a third group key, so counts are split per list as well as per site and
            // web; records on a different list land in a separate row.
            GroupBy(x => x.listId, y => y.ListId);

            Scope(x => x.scopeKey, null);

            // Each rule tests OperationId and ItemTypeCode != 6 together; for instance, records
            // with OperationId 2005 on items A, A and B, none of type 6, give
            // filesSharedAnonymously = 2, while a type-6 record with that code adds nothing.
            ConditionalProjection(() =>
            {
                Conditional.CountDistinct<SharePointSharingOperation>(x => x.OperationId == 2003 && (x.ItemTypeCode != 6),
                    x => x.ListItemUniqueId,
                    null,
                    t => t.filesSharedWithOrgLinks); // FilesSharedWithOrgLinks

                Conditional.CountDistinct<SharePointSharingOperation>(x => x.OperationId == 2005 && x.ItemTypeCode != 6,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.filesSharedAnonymously); // FilesSharedAnonymously

                Conditional.CountDistinct<SharePointSharingOperation>(x => x.OperationId == 2012 && x.ItemTypeCode != 6,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.filesAccessedWithAnonLinks); // FilesAccessedWithAnonLinks

                Conditional.CountDistinct<SharePointSharingOperation>(x => x.OperationId == 2014 && x.ItemTypeCode != 6,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.filesAccessedWithOrgLinks); // FilesAccessedWithOrgLinks

                Conditional.CountDistinct<SharePointSharingOperation>(x => x.OperationId == 2059 && x.ItemTypeCode != 6,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.filesSharedWithSecureLink); // Files shared with secure link

                Conditional.CountDistinct<SharePointSharingOperation>(x => x.OperationId == 2061 && x.ItemTypeCode != 6,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.filesAccesesedWithSecureLinks); // Files accessed with secure link

            });
        }
    }
}
