/*
 * Holds one user's Office activation report row and flattens it for storage. Transform copies the
 * userActivationCounts list into T_userActivationCounts as JSON. It then looks for entries whose
 * productType matches fixed names for five product groups and copies the first match of each into
 * that group's flat columns. Last, it looks up userId and logs when no group matched. The
 * NHibernate mapping persists those flat columns plus the JSON text under a five-part composite
 * id, so Transform has to run before the row is saved. Equals and GetHashCode use only tenantId,
 * reportRefreshDate and userPrincipalName.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Office365.Operations.Sync;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Equality treats a row as one user's activations for one tenant and refresh date; partitionId
    /// and userId join that identity only in the mapped composite id.
    /// </summary>
    public class Office365ActivationsUserDetail : UsageReport, IPartitionRecord
    {

        public virtual long partitionId { get; set; }

        public virtual string userPrincipalName { get; set; }

        public virtual string displayName { get; set; }

        /// <summary>
        /// Transform calls Find on this list without a null check, so it must be non-null, and
        /// every entry needs a non-null productType for the match lambdas to run.
        /// </summary>
        public virtual List<UserActivationCounts> userActivationCounts { get; set; }

        /// <summary>
        /// The JSON copy of the whole list, so entries that fall outside the five product groups
        /// are still stored.
        /// </summary>
        public virtual string T_userActivationCounts { get; set; }

        /// <summary>
        /// Set by Transform from UserIdCache and part of the mapped composite id, so it must be
        /// filled before the row is persisted.
        /// </summary>
        public virtual Guid userId { get; set; }

        /// <summary>
        /// Each of the five groups (proPlus, project, visio, mobApp, excelAnalytics) repeats these
        /// nine fields; a group with no matching entry keeps false, null and zeros unless set
        /// earlier.
        /// </summary>
        public virtual bool proPlus_active { get; set; }

        public virtual string proPlus_productLicenses { get; set; }

        public virtual DateTime? proPlus_lastActivatedDate { get; set; }

        public virtual int proPlus_windows { get; set; }

        public virtual int proPlus_mac { get; set; }

        public virtual int proPlus_windows10Mobile { get; set; }

        public virtual int proPlus_ios { get; set; }

        public virtual int proPlus_android { get; set; }

        public virtual bool proPlus_activatedOnSharedComputer { get; set; }

        public virtual bool project_active { get; set; }

        public virtual string project_productLicenses { get; set; }

        public virtual DateTime? project_lastActivatedDate { get; set; }

        public virtual int project_windows { get; set; }

        public virtual int project_mac { get; set; }

        public virtual int project_windows10Mobile { get; set; }

        public virtual int project_ios { get; set; }

        public virtual int project_android { get; set; }

        public virtual bool project_activatedOnSharedComputer { get; set; }

        public virtual bool visio_active { get; set; }

        public virtual string visio_productLicenses { get; set; }

        public virtual DateTime? visio_lastActivatedDate { get; set; }

        public virtual int visio_windows { get; set; }

        public virtual int visio_mac { get; set; }

        public virtual int visio_windows10Mobile { get; set; }

        public virtual int visio_ios { get; set; }

        public virtual int visio_android { get; set; }

        public virtual bool visio_activatedOnSharedComputer { get; set; }

        public virtual bool mobApp_active { get; set; }

        public virtual string mobApp_productLicenses { get; set; }

        public virtual DateTime? mobApp_lastActivatedDate { get; set; }

        public virtual int mobApp_windows { get; set; }

        public virtual int mobApp_mac { get; set; }

        public virtual int mobApp_windows10Mobile { get; set; }

        public virtual int mobApp_ios { get; set; }

        public virtual int mobApp_android { get; set; }

        public virtual bool mobApp_activatedOnSharedComputer { get; set; }

        public virtual bool excelAnalytics_active { get; set; }

        public virtual string excelAnalytics_productLicenses { get; set; }

        public virtual DateTime? excelAnalytics_lastActivatedDate { get; set; }

        public virtual int excelAnalytics_windows { get; set; }

        public virtual int excelAnalytics_mac { get; set; }

        public virtual int excelAnalytics_windows10Mobile { get; set; }

        public virtual int excelAnalytics_ios { get; set; }

        public virtual int excelAnalytics_android { get; set; }

        public virtual bool excelAnalytics_activatedOnSharedComputer { get; set; }

        /// <summary>
        /// Uses the same three fields as GetHashCode, so equal objects always hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // The exact type comparison means an instance of a derived type never equals this
                // one.
                if (
                    obj == null || 
                    obj.GetType() != typeof(Office365ActivationsUserDetail)
                ) return false;

                Office365ActivationsUserDetail temp = (Office365ActivationsUserDetail)obj;

                if (
                    temp?.tenantId == this.tenantId &&
                    temp.reportRefreshDate.Equals(this.reportRefreshDate) &&
                    temp.userPrincipalName == this.userPrincipalName
                ) return true;
            }
            catch (Exception e) { }

            // Reached when the keys differ, or when the comparison throws and the empty catch
            // swallows the exception.
            return false;
        }

        /// <summary>
        /// Joins the three key values with "|" and hashes the resulting string; string.Join renders
        /// a null userPrincipalName as empty, so null and "" share a hash even though Equals tells
        /// them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<Object>() {
                this.tenantId,
                this.reportRefreshDate,
                this.userPrincipalName
            }).GetHashCode();
        }

        public override void Transform()
        {
            var isTransformed = false;
            // Serialized before any matching, so the stored JSON keeps every entry whether or not
            // a group below claims it.
            this.T_userActivationCounts = this.userActivationCounts.ToJsonString();
            UserActivationCounts temp;

            #region Office365 proPlus activation
            // Each literal is compared after folding productType to the same case, so matching
            // ignores case: "Microsoft 365 Apps for Enterprise" upper-cases to the second literal
            // and matches. Find returns only the first matching entry.
            temp = userActivationCounts.Find(x => x.productType.ToLowerInvariant() == "microsoft 365 proplus" || x.productType.ToUpperInvariant() == "MICROSOFT 365 APPS FOR ENTERPRISE" || x.productType.ToUpperInvariant()== "MICROSOFT 365 APPS FOR BUSINESS");
            if (temp != null)
            {
                isTransformed = true;
                // Active just means a last activation date is present; the device counts do not
                // affect it.
                this.proPlus_active = temp.lastActivatedDate.HasValue;
                this.proPlus_productLicenses = temp.productType;
                this.proPlus_lastActivatedDate = temp.lastActivatedDate;
                this.proPlus_windows = temp.windows;
                this.proPlus_mac = temp.mac;
                this.proPlus_windows10Mobile = temp.windows10Mobile;
                this.proPlus_ios = temp.ios;
                this.proPlus_android = temp.android;
                this.proPlus_activatedOnSharedComputer = temp.activatedOnSharedComputer;
            }

            #endregion Office365 proPlus activation

            #region Project desktop activation
            // Same copy pattern as proPlus, with its own two accepted names; a later group never
            // overwrites an earlier group's columns.
            temp = userActivationCounts.Find(x => x.productType.ToLowerInvariant() == "project client" || x.productType.ToUpperInvariant() == "PROJECT ONLINE DESKTOP CLIENT");
            if (temp != null)
            {
                isTransformed = true;
                this.project_active = temp.lastActivatedDate.HasValue;
                this.project_productLicenses = temp.productType;
                this.project_lastActivatedDate = temp.lastActivatedDate;
                this.project_windows = temp.windows;
                this.project_mac = temp.mac;
                this.project_windows10Mobile = temp.windows10Mobile;
                this.project_ios = temp.ios;
                this.project_android = temp.android;
                this.project_activatedOnSharedComputer = temp.activatedOnSharedComputer;
            }

            #endregion

            #region Visio desktop activation
            temp = userActivationCounts.Find(x => x.productType.ToLowerInvariant() == "visio pro for microsoft 365" || x.productType.ToUpperInvariant() == "VISIO DESKTOP APP");
            if (temp != null)
            {
                isTransformed = true;
                this.visio_active = temp.lastActivatedDate.HasValue;
                this.visio_productLicenses = temp.productType;
                this.visio_lastActivatedDate = temp.lastActivatedDate;
                this.visio_windows = temp.windows;
                this.visio_mac = temp.mac;
                this.visio_windows10Mobile = temp.windows10Mobile;
                this.visio_ios = temp.ios;
                this.visio_android = temp.android;
                this.visio_activatedOnSharedComputer = temp.activatedOnSharedComputer;
            }
            #endregion

            #region Office mobile app activation
            // This group and the Excel one accept a single product name each.
            temp = userActivationCounts.Find(x => x.productType.ToUpperInvariant() == "OFFICE MOBILE APPS FOR MICROSOFT 365");
            if (temp != null)
            {
                isTransformed = true;
                this.mobApp_active = temp.lastActivatedDate.HasValue;
                this.mobApp_productLicenses = temp.productType;
                this.mobApp_lastActivatedDate = temp.lastActivatedDate;
                this.mobApp_windows = temp.windows;
                this.mobApp_mac = temp.mac;
                this.mobApp_windows10Mobile = temp.windows10Mobile;
                this.mobApp_ios = temp.ios;
                this.mobApp_android = temp.android;
                this.mobApp_activatedOnSharedComputer = temp.activatedOnSharedComputer;
            }
            #endregion

            #region Excel analytics Activation
            temp = userActivationCounts.Find(x => x.productType.ToUpperInvariant() == "MICROSOFT EXCEL ADVANCED ANALYTICS");
            if (temp != null)
            {
                isTransformed = true;
                this.excelAnalytics_active = temp.lastActivatedDate.HasValue;
                this.excelAnalytics_productLicenses = temp.productType;
                this.excelAnalytics_lastActivatedDate = temp.lastActivatedDate;
                this.excelAnalytics_windows = temp.windows;
                this.excelAnalytics_mac = temp.mac;
                this.excelAnalytics_windows10Mobile = temp.windows10Mobile;
                this.excelAnalytics_ios = temp.ios;
                this.excelAnalytics_android = temp.android;
                this.excelAnalytics_activatedOnSharedComputer = temp.activatedOnSharedComputer;
            }
            #endregion

            #region UserId
             // Runs whether or not any group matched, so userId is filled even for unhandled rows.
             this.userId = UserIdCache.Get(tenantId, this.userPrincipalName);
            #endregion

            // Logs only when all five lookups failed, meaning no entry carried a recognized
            // product name.
            if (!isTransformed) Log.Info("Unhandled Office Activations : " + T_userActivationCounts.ToJsonString(true));
        }

        /// <summary>
        /// Reads the static name from the mapping class so the record and its table name stay in
        /// step.
        /// </summary>
        public virtual string GetTableName() => Office365ActivationsUserDetailMap.tableName;

    }

    public class Office365ActivationsUserDetailMap : ClassMapping<Office365ActivationsUserDetail>
    {
        /// <summary>
        /// Built once from UsageReport.tablePrefix and the class name run through
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(Office365ActivationsUserDetail));

        public Office365ActivationsUserDetailMap()
        {
            Table(tableName);

            // Rows are keyed by partition, tenant, refresh date, userId and principal name
            // together, so the same user and date can be stored once per partition.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);
            });

            Property(x => x.displayName);

            // The JSON copy of all activation entries is given a 4001 length, since it holds every
            // entry for the user.
            Property(x => x.T_userActivationCounts, mapping => { mapping.Length(4001); });

            // Each group's nine columns mirror the assignments in Transform. Adding a product
            // group needs new properties, a Transform block and entries here.
            Property(x => x.proPlus_active);
            Property(x => x.proPlus_productLicenses);
            Property(x => x.proPlus_lastActivatedDate);
            Property(x => x.proPlus_windows);
            Property(x => x.proPlus_mac);
            Property(x => x.proPlus_windows10Mobile);
            Property(x => x.proPlus_ios);
            Property(x => x.proPlus_android);
            Property(x => x.proPlus_activatedOnSharedComputer);

            Property(x => x.project_active);
            Property(x => x.project_productLicenses);
            Property(x => x.project_lastActivatedDate);
            Property(x => x.project_windows);
            Property(x => x.project_mac);
            Property(x => x.project_windows10Mobile);
            Property(x => x.project_ios);
            Property(x => x.project_android);
            Property(x => x.project_activatedOnSharedComputer);

            Property(x => x.visio_active);
            Property(x => x.visio_productLicenses);
            Property(x => x.visio_lastActivatedDate);
            Property(x => x.visio_windows);
            Property(x => x.visio_mac);
            Property(x => x.visio_windows10Mobile);
            Property(x => x.visio_ios);
            Property(x => x.visio_android);
            Property(x => x.visio_activatedOnSharedComputer);

            Property(x => x.mobApp_active);
            Property(x => x.mobApp_productLicenses);
            Property(x => x.mobApp_lastActivatedDate);
            Property(x => x.mobApp_windows);
            Property(x => x.mobApp_mac);
            Property(x => x.mobApp_windows10Mobile);
            Property(x => x.mobApp_ios);
            Property(x => x.mobApp_android);
            Property(x => x.mobApp_activatedOnSharedComputer);

            Property(x => x.excelAnalytics_active);
            Property(x => x.excelAnalytics_productLicenses);
            Property(x => x.excelAnalytics_lastActivatedDate);
            Property(x => x.excelAnalytics_windows);
            Property(x => x.excelAnalytics_mac);
            Property(x => x.excelAnalytics_windows10Mobile);
            Property(x => x.excelAnalytics_ios);
            Property(x => x.excelAnalytics_android);
            Property(x => x.excelAnalytics_activatedOnSharedComputer);
        }
    }

    /// <summary>
    /// One element of userActivationCounts; Transform routes it to a column group by productType
    /// and copies these fields one to one.
    /// </summary>
    public class UserActivationCounts
    {
        public virtual string productType { get; set; }

        public virtual DateTime? lastActivatedDate { get; set; }

        public virtual int windows { get; set; }

        public virtual int mac { get; set; }

        public virtual int windows10Mobile { get; set; }
            
        public virtual int ios { get; set; }

        public virtual int android { get; set; }

        public virtual bool activatedOnSharedComputer { get; set; }
    }
}
