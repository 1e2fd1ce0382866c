/*
 * Defines how two usage-report record types are stored through NHibernate by-code mapping, and
 * defines the mailbox record type itself. Each map sets a table name built from
 * UsageReport.tablePrefix plus the underscore form of the entity's class name, a composite key,
 * and the plain columns. MailboxUsageDetail compares and hashes on tenant, refresh date and user
 * principal name. Its Transform step fills userId from UserIdCache, and userId is part of that
 * entity's mapped key. The stored key therefore carries whatever userId holds when the row is
 * written.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Utils;
using Microsoft.Identity.Client;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Npgsql;
using Npgsql.PostgresTypes;
using Polly;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Maps M365AppUserDetail with one row per tenant, report refresh date and user principal name.
    /// </summary>
    public class M365AppUserDetailMap : ClassMapping<M365AppUserDetail>
    {
        /// <summary>
        /// The name comes from the entity's class name at type load, so renaming the class also
        /// renames the table it reads and writes.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof (M365AppUserDetail).Name);
        public M365AppUserDetailMap()
        {
            Table(tableName);

            //Primary key
            ComposedId(map =>
            {
                // These three properties together identify a row, so two records for the same user
                // in the same tenant and refresh date collide.
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userPrincipalName);
            });

            #region Data fields
            // Apart from the dates, period and two flag columns, the columns come in triples for
            // each app or platform: a value, its count and a last-active column, named after the
            // same stem.
            Property(x => x.lastActivationDate);
            Property(x => x.lastActivityDate);
            Property(x => x.reportPeriod);
            Property(x => x.platformsFlag);
            Property(x => x.windows);
            Property(x => x.windowsCount);
            Property(x => x.lastActiveWindows);
            Property(x => x.mac);
            Property(x => x.macCount);
            Property(x => x.lastActiveMac);
            Property(x => x.mobile);
            Property(x => x.mobileCount);
            Property(x => x.lastActiveMobile);
            Property(x => x.web);
            Property(x => x.webCount);
            Property(x => x.lastActiveWeb);
            Property(x => x.appsFlag);
            Property(x => x.outlook);
            Property(x => x.outlookCount);
            Property(x => x.lastActiveOutlook);
            Property(x => x.word);
            Property(x => x.wordCount);
            Property(x => x.lastActiveWord);
            Property(x => x.excel);
            Property(x => x.excelCount);
            Property(x => x.lastActiveExcel);
            Property(x => x.powerPoint);
            Property(x => x.powerPointCount);
            Property(x => x.lastActivePowerPoint);
            Property(x => x.oneNote);
            Property(x => x.oneNoteCount);
            Property(x => x.lastActiveOneNote);
            Property(x => x.teams);
            Property(x => x.teamsCount);
            Property(x => x.lastActiveTeams);
            Property(x => x.outlookWindows);
            Property(x => x.outlookWindowsCount);
            Property(x => x.lastActiveOutlookWindows);
            Property(x => x.wordWindows);
            Property(x => x.wordWindowsCount);
            Property(x => x.lastActiveWordWindows);
            Property(x => x.excelWindows);
            Property(x => x.excelWindowsCount);
            Property(x => x.lastActiveExcelWindows);
            Property(x => x.powerPointWindows);
            Property(x => x.powerPointWindowsCount);
            Property(x => x.lastActivePowerPointWindows);
            Property(x => x.oneNoteWindows);
            Property(x => x.oneNoteWindowsCount);
            Property(x => x.lastActiveOneNoteWindows);
            Property(x => x.teamsWindows);
            Property(x => x.teamsWindowsCount);
            Property(x => x.lastActiveTeamsWindows);
            Property(x => x.outlookMac);
            Property(x => x.outlookMacCount);
            Property(x => x.lastActiveOutlookMac);
            Property(x => x.wordMac);
            Property(x => x.wordMacCount);
            Property(x => x.lastActiveWordMac);
            Property(x => x.excelMac);
            Property(x => x.excelMacCount);
            Property(x => x.lastActiveExcelMac);
            Property(x => x.powerPointMac);
            Property(x => x.powerPointMacCount);
            Property(x => x.lastActivePowerPointMac);
            Property(x => x.oneNoteMac);
            Property(x => x.oneNoteMacCount);
            Property(x => x.lastActiveOneNoteMac);
            Property(x => x.teamsMac);
            Property(x => x.teamsMacCount);
            Property(x => x.lastActiveTeamsMac);
            Property(x => x.outlookMobile);
            Property(x => x.outlookMobileCount);
            Property(x => x.lastActiveOutlookMobile);
            Property(x => x.wordMobile);
            Property(x => x.wordMobileCount);
            Property(x => x.lastActiveWordMobile);
            Property(x => x.excelMobile);
            Property(x => x.excelMobileCount);
            Property(x => x.lastActiveExcelMobile);
            Property(x => x.powerPointMobile);
            Property(x => x.powerPointMobileCount);
            Property(x => x.lastActivePowerPointMobile);
            Property(x => x.oneNoteMobile);
            Property(x => x.oneNoteMobileCount);
            Property(x => x.lastActiveOneNoteMobile);
            Property(x => x.teamsMobile);
            Property(x => x.teamsMobileCount);
            Property(x => x.lastActiveTeamsMobile);
            Property(x => x.outlookWeb);
            Property(x => x.outlookWebCount);
            Property(x => x.lastActiveOutlookWeb);
            Property(x => x.wordWeb);
            Property(x => x.wordWebCount);
            Property(x => x.lastActiveWordWeb);
            Property(x => x.excelWeb);
            Property(x => x.excelWebCount);
            Property(x => x.lastActiveExcelWeb);
            Property(x => x.powerPointWeb);
            Property(x => x.powerPointWebCount);
            Property(x => x.lastActivePowerPointWeb);
            Property(x => x.oneNoteWeb);
            Property(x => x.oneNoteWebCount);
            Property(x => x.lastActiveOneNoteWeb);
            Property(x => x.teamsWeb);
            Property(x => x.teamsWebCount);
            Property(x => x.lastActiveTeamsWeb);
            #endregion
        }

    }

    /// <summary>
    /// Holds one mailbox's size, quota and activity figures from a usage report, keyed by tenant,
    /// refresh date and user.
    /// </summary>
    public class MailboxUsageDetail : UsageReport
    {
        #region Properties
        /// <summary>
        /// Along with tenantId, this is the value Transform uses to find userId.
        /// </summary>
        public virtual string userPrincipalName { get; set; }
        public virtual string displayName { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual DateTime? deletedDate { get; set; }
        public virtual DateTime? createdDate { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual int? itemCount { get; set; }
        public virtual long? storageUsedInBytes { get; set; }
        public virtual long? issueWarningQuotaInBytes { get; set; }
        public virtual long? prohibitSendQuotaInBytes { get; set; }
        public virtual long? prohibitSendReceiveQuotaInBytes { get; set; }
        public virtual string reportPeriod { get; set; }
        /// <summary>
        /// Not set from report data here; Transform fills it, and the map uses it only as a key
        /// column.
        /// </summary>
        public virtual Guid userId { get; set; }
        #endregion

        /// <summary>
        /// Two records are equal when tenantId, reportRefreshDate and userPrincipalName all match;
        /// userId and the data fields are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // An object of another type makes this cast throw, and the catch below turns that
                // into false. For a null obj, the cast yields null and the result is also false,
                // either from the first comparison or from the caught exception.
                MailboxUsageDetail o = (MailboxUsageDetail)obj;
                if (o?.tenantId == this.tenantId && o.reportRefreshDate == this.reportRefreshDate && o.userPrincipalName == this.userPrincipalName)
                    return true;
            }
            catch (Exception e) { }
            // Reached for any mismatch and for any exception inside the comparison.
            return false;
        }

        /// <summary>
        /// Hashes the same three fields Equals compares, so equal records give the same hash. The
        /// values are joined as text, for example tenant t1 and user a@b give "t1|&lt;date
        /// text&gt;|a@b", and a null field joins as an empty string.
        /// </summary>
        public override int GetHashCode() => String.Join("|", new List<Object> { tenantId, reportRefreshDate, userPrincipalName }).GetHashCode();


        /// <summary>
        /// Runs after the record's report fields are set, since it reads tenantId and
        /// userPrincipalName.
        /// </summary>
        public override void Transform() 
        {
            // Resolves the user's Guid from the cache by tenant and principal name; whatever the
            // cache returns becomes part of the row's key.
            this.userId = UserIdCache.Get(tenantId, this.userPrincipalName);
        }
    }
    /// <summary>
    /// Maps MailboxUsageDetail to its own table. Unlike the app detail map, its key adds userId.
    /// </summary>
    public class MailboxUsageDetailMap : ClassMapping<MailboxUsageDetail>
    {
        /// <summary>
        /// Built the same way as the app detail table name, from the prefix and the underscore form
        /// of the class name.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxUsageDetail).Name);
        public MailboxUsageDetailMap()
        {
            Table(tableName);

            //Primary key
            ComposedId(map =>
            {
                // userId takes part in the key here, so the stored key depends on Transform having
                // set it.
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);
            });

            #region Data fields
            Property(x => x.reportRefreshDate);
            Property(x => x.userPrincipalName);
            // The remaining mapped columns hold the report's figures: name, deletion state and
            // dates, item count, and storage and quota sizes in bytes.
            Property(x => x.displayName);
            Property(x => x.isDeleted);
            Property(x => x.deletedDate);
            Property(x => x.createdDate);
            Property(x => x.lastActivityDate);
            Property(x => x.itemCount);
            Property(x => x.storageUsedInBytes );
            Property(x => x.issueWarningQuotaInBytes );
            Property(x => x.prohibitSendQuotaInBytes );
            Property(x => x.prohibitSendReceiveQuotaInBytes);
            #endregion
        }

    }

}
