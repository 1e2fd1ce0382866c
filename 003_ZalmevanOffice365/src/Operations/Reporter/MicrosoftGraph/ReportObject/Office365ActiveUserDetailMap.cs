/*
 * Maps Office365ActiveUserDetail onto a database table through NHibernate's by-code mapping. The
 * table name is computed once, when the class is first used, from the shared usage-report prefix
 * plus the entity's type name converted from camel case to underscore case. The constructor then
 * registers that table, a four-part composite key and the remaining columns. Every member is named
 * by a lambda, so renaming an entity property without updating this map fails to compile.
 */
using System;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class Office365ActiveUserDetailMap : ClassMapping<Office365ActiveUserDetail>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365ActiveUserDetail).Name);

        public Office365ActiveUserDetailMap()
        {
            Table(tableName);

            // A row is identified by tenant, refresh date, user id and principal name together, so
            // one user appears at most once per tenant and report refresh date.
            ComposedId(map =>
            {
                map.Property<int>(x => x.tenantId);
                map.Property<DateTime>(x => x.reportRefreshDate);
                map.Property<Guid>(x => x.userId);
                map.Property<string>(x => x.userPrincipalName);
            });

            Property<string>(x => x.displayName);
            Property<bool>(x => x.isDeleted);
            Property<DateTime?>(x => x.deletedDate);
            Property<bool>(x => x.hasExchangeLicense);
            Property<bool>(x => x.hasOneDriveLicense);
            Property<bool>(x => x.hasSharePointLicense);
            Property<bool>(x => x.hasSkypeForBusinessLicense);
            Property<bool>(x => x.hasYammerLicense);
            Property<bool>(x => x.hasTeamsLicense);
            Property<DateTime?>(x => x.exchangeLastActivityDate);
            Property<DateTime?>(x => x.oneDriveLastActivityDate);
            Property<DateTime?>(x => x.sharePointLastActivityDate);
            Property<DateTime?>(x => x.skypeForBusinessLastActivityDate);
            Property<DateTime?>(x => x.yammerLastActivityDate);
            Property<DateTime?>(x => x.teamsLastActivityDate);
            Property<DateTime?>(x => x.exchangeLicenseAssignDate);
            Property<DateTime?>(x => x.oneDriveLicenseAssignDate);
            Property<DateTime?>(x => x.sharePointLicenseAssignDate);
            Property<DateTime?>(x => x.skypeForBusinessLicenseAssignDate);
            Property<DateTime?>(x => x.yammerLicenseAssignDate);
            Property<DateTime?>(x => x.teamsLicenseAssignDate);
            // The serialized product list is the only column given an explicit length, which is
            // set above 4000 rather than left at the default.
            Property<string>(x => x.T_assignedProducts,mapping => mapping.Length(4001));
        }
    }
}
