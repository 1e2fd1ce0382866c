/*
 * Maps OneDriveActivityUserDetail to a table named from the usage-report prefix plus its
 * underscore-cased type name. The map registers a composite key of tenant, refresh date, user id
 * and principal name, along with the activity count columns and the serialized product list.
 */
using System;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class OneDriveActivityUserDetailMap : ClassMapping<OneDriveActivityUserDetail>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(OneDriveActivityUserDetail).Name);

        public OneDriveActivityUserDetailMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property<int>(x => x.tenantId);
                map.Property<DateTime>(x => x.reportRefreshDate);
                // userId is part of the key, and its value comes from Transform.
                map.Property<Guid>(x => x.userId);
                map.Property<string>(x => x.userPrincipalName);
            });
            Property<DateTime>(x => x.reportRefreshDate);
            Property<string>(x => x.userPrincipalName);
            Property<bool>(x => x.isDeleted);
            Property<DateTime?>(x => x.deletedDate);
            Property<DateTime?>(x => x.lastActivityDate);
            Property<int?>(x => x.viewedOrEditedFileCount);
            Property<int?>(x => x.syncedFileCount);
            Property<int?>(x => x.sharedInternallyFileCount);
            Property<int?>(x => x.sharedExternallyFileCount);
            // The list property itself has no mapping, so this JSON text is the only stored form
            // of the assigned products.
            Property<string>(x => x.T_assignedProducts,mapping => mapping.Length(4001));
        }
    }
}
