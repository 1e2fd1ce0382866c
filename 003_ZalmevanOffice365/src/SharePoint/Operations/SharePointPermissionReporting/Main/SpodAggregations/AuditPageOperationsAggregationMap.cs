/*
 * Rolls SharePoint activity records up into AggregatedDriveItemStats rows, one per day. Tenant and
 * a blank scope key set the scope, and the record's CreationTime sets the date. Site and web form
 * the grouping key, so every count below is per tenant, day, site and web. Inside the conditional
 * projection, a record feeds a counter only when its OperationId matches that counter's code and
 * its ItemTypeCode is 11. Each counter tallies distinct ListItemUniqueId values, so repeated
 * events on one item count once.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodAggregations
{
    using SharePoint = Zalmevan.Office365.Operations.Activity.Schema.SharePoint;

    // Map definition
    public class AuditPageOperationsAggregationMap : ProjectionMapping<Zalmevan.Office365.Operations.Activity.Schema.SharePoint, AggregatedDriveItemStats>
    {
        public AuditPageOperationsAggregationMap()
        {
            // Date is the only period type registered, so the map produces rows for single days
            // and no coarser periods.
            PeriodTypes(PeriodType.Date);    // and other constants in PeriodType

            // Projection properties
            Period(x => x.period, null);

            Scope(x => x.tenantId, y => y.TenantId);

            Date(x => x.dateTime, y => y.CreationTime);

            // Site and web are both group keys, so two webs in the same site produce separate
            // rows, and there is no list-level split here.
            GroupBy(x => x.siteId,y => y.Site);

            GroupBy(x => x.webId, y => y.WebId);


            Scope(x => x.scopeKey, null);

            // Each CountDistinct pairs a filter with its target field; for example, three events
            // with OperationId 1313 on two distinct pages in one web on one day give pagesViewed =
            // 2.
            ConditionalProjection(() =>
            {
                // SPOD Tenant SharePoint pages
                Conditional.CountDistinct<SharePoint>(x => x.OperationId == 1300 && x.ItemTypeCode == 11,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.pageAccessed); // Accessed

                Conditional.CountDistinct<SharePoint>(x => x.OperationId == 1313 && x.ItemTypeCode == 11,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.pagesViewed); // Viewed

                Conditional.CountDistinct<SharePoint>(x => x.OperationId == 1304 && x.ItemTypeCode == 11,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.pagesDeleted); // Deleted

                Conditional.CountDistinct<SharePoint>(x => x.OperationId == 1306 && x.ItemTypeCode == 11,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.pagesDownloaded); // Downloaded

                Conditional.CountDistinct<SharePoint>(x => x.OperationId == 1307 && x.ItemTypeCode == 11,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.pagesModified); // Modified

                Conditional.CountDistinct<SharePoint>(x => x.OperationId == 1311 && x.ItemTypeCode == 11,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.pagesUploaded); // Uploaded

                Conditional.CountDistinct<SharePoint>(x => x.OperationId == 1311 && x.ItemTypeCode == 11,
                    x => x.ListItemUniqueId,
                    null,
                    t => t.pagesPreviewed); // Previewed
            });
        }
    }
}
