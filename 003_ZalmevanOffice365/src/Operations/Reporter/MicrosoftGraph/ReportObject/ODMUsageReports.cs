using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System.Runtime.Serialization;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    #region [Table] One Drive Activity - File counts
#if OLDER_ONEDRIVEFILECOUNTS_ENTITY // An older copy of the entity: OneDriveActivityFileCounts.cs holds the one that is built; this file adds its Map.
    /// <summary>
    /// Holds the four file counts for one tenant and report date. It has no Equals or Transform
    /// override, so null counts are stored as they arrive.
    /// </summary>
    [Serializable]
    [DataContract(Name = "ODMActFiles", Namespace = "")]
    public class OneDriveActivityFileCounts : UsageReport
    {
        public virtual int? viewedOrEdited { get; set; }
        public virtual int? synced { get; set; }
        public virtual int? sharedInternally { get; set; }
        public virtual int? sharedExternally { get; set; }
    }
#endif
    public class OneDriveActivityFileCountsMap : ClassMapping<OneDriveActivityFileCounts>
    {
        /// <summary>
        /// The table name is the shared usage-report prefix plus the class name converted to
        /// underscore case.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(OneDriveActivityFileCounts).Name);

        public OneDriveActivityFileCountsMap()
        {
            this.Table(tableName);
            // One row per tenant and report date. A second record with the same pair would collide
            // on the key.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            this.Property(x => x.viewedOrEdited);
            this.Property(x => x.synced);
            this.Property(x => x.sharedInternally);
            this.Property(x => x.sharedExternally);
        }
    }
    #endregion

    #region [Table] One Drive Activity - User counts
    /// <summary>
    /// Holds user counts per activity type. Transform replaces missing counts with 0 so that stored
    /// rows never hold nulls.
    /// </summary>
    public class OneDriveActivityUserCounts : UsageReport
    {

        public virtual int? viewedOrEdited { get; set; }

        public virtual int? synced { get; set; }

        public virtual int? sharedInternally { get; set; }

        public virtual int? sharedExternally { get; set; }

        /// <summary>
        /// This is not mapped in the table map below, so it is never stored.
        /// </summary>
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Two records are equal when their tenant and refresh date match. A non-matching type
        /// makes the cast throw, which is caught and gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                var p = (OneDriveActivityUserCounts)(obj);
                if (p?.tenantId == tenantId && p.reportRefreshDate == reportRefreshDate)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            // The hash joins the same fields that Equals compares, so equal records land in the
            // same hash bucket.
            return string.Join("|", new List<object>() { tenantId, reportRefreshDate }).GetHashCode();
        }

        public override void Transform()
        {
            viewedOrEdited ??= 0;
            synced ??= 0;
            sharedInternally ??= 0;
            sharedExternally ??= 0;

        }
    }
    public class OneDriveActivityUserCountsMap : ClassMapping<OneDriveActivityUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(OneDriveActivityUserCounts).Name);

        public OneDriveActivityUserCountsMap()
        {
            this.Table(tableName);
            // The key is the tenant and the report date, while equality above uses the refresh
            // date.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            this.Property(x => x.viewedOrEdited);
            this.Property(x => x.synced);
            this.Property(x => x.sharedInternally);
            this.Property(x => x.sharedExternally);
        }
    }
    #endregion

    #region [Table] One Drive Usage - Account counts
    /// <summary>
    /// Holds account counts per site type. Transform derives the inactive count and the active
    /// percentage from total and active.
    /// </summary>
    public class OneDriveUsageAccountCounts : UsageReport
    {
        public virtual string siteType { get; set; }
        public virtual int? total { get; set; }
        public virtual int? active { get; set; }
        public virtual int? inactive { get; set; }
        public virtual double? activePercent { get; set; }

        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                var p = (OneDriveUsageAccountCounts)(obj);
                // The site type is part of the identity here, so a tenant can have one record per
                // site type for the same date.
                if (p?.tenantId == tenantId && p.reportRefreshDate == reportRefreshDate && p.siteType == siteType)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { tenantId, reportRefreshDate, siteType }).GetHashCode();
        }

        public override void Transform()
        {
            // The site type is part of the composite key, so null is replaced with an empty string
            // before saving.
            siteType ??= "";
            active ??= 0;
            total ??= 0;
            inactive ??= 0;
            activePercent ??= 0;
            // When total is 0, inactive and activePercent keep their existing value, or 0 if they
            // were null, and no division by zero happens.
            if (total > 0)
            {
                var active_int = active ?? 0;
                // Any supplied inactive value is overwritten. For example, total 40 and active 30
                // give inactive 10.
                inactive = (int?)(total - active_int);
                var per = (double)active_int / total;
                // The result is a percentage rounded to two places. For example, active 1 of total
                // 3 gives 33.33, and 30 of 40 gives 75.
                activePercent = Math.Round((double)per * 100, 2);
            }
        }
    }
    public class OneDriveUsageAccountCountsMap : ClassMapping<OneDriveUsageAccountCounts>
    {
        public static string tableName = UsageReport.tablePrefix + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(OneDriveUsageAccountCounts).Name);

        public OneDriveUsageAccountCountsMap()
        {
            this.Table(tableName);
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                // The site type is a key column, which is why Transform never leaves it null.
                map.Property(x => x.siteType);
            });
            this.Property(x => x.total);
            this.Property(x => x.active);
            this.Property(x => x.inactive);
            this.Property(x => x.activePercent);
        }
    }
    #endregion

    #region [Table] One Drive usage - File counts
    /// <summary>
    /// Holds file counts per site type. It uses the same derivation rules as the account counts.
    /// </summary>
    public class OneDriveUsageFileCounts : UsageReport
    {
        public virtual string siteType { get; set; }
        public virtual int? total { get; set; }
        public virtual int? active { get; set; }

        public virtual string reportPeriod { get; set; }

        public virtual int? inactive { get; set; }
        public virtual double? activePercent { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                var p = (OneDriveUsageFileCounts)(obj);
                if (p?.tenantId == tenantId && p.reportRefreshDate == reportRefreshDate && p.siteType == siteType)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { tenantId, reportRefreshDate, siteType }).GetHashCode();
        }

        /// <summary>
        /// Total is defaulted before the active count, but the order does not matter because each
        /// field is filled independently.
        /// </summary>
        public override void Transform()
        {
            siteType ??= "";
            total ??= 0;
            active ??= 0;
            inactive ??= 0;
            activePercent ??= 0;
            if (total > 0)
            {
                var active_int = active ?? 0;
                // Inactive is always recomputed from total minus active whenever total is
                // positive.
                inactive = (int?)(total - active_int);
                var per = (double)active_int / total;
                activePercent = Math.Round((double)per * 100, 2);
            }
        }
    }
    public class OneDriveUsageFileCountsMap : ClassMapping<OneDriveUsageFileCounts>
    {
        public static string tableName = UsageReport.tablePrefix + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(OneDriveUsageFileCounts).Name);
        public OneDriveUsageFileCountsMap()
        {
            this.Table(tableName);
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                map.Property(x => x.siteType);
            });
            this.Property(x => x.total);
            this.Property(x => x.active);
            this.Property(x => x.inactive);
            this.Property(x => x.activePercent);
        }
    }
    #endregion

    #region [Table] One Drive usage - Storages
    /// <summary>
    /// Holds storage used per site type. Bytes are stored as a long, so large totals do not
    /// overflow an int.
    /// </summary>
    public class OneDriveUsageStorage : UsageReport
    {
        public virtual string siteType { get; set; }
        public virtual long? storageUsedInBytes { get; set; }

        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                var p = (OneDriveUsageStorage)(obj);
                if (p?.tenantId == tenantId && p.reportRefreshDate == reportRefreshDate && p.siteType == siteType)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { tenantId, reportRefreshDate, siteType }).GetHashCode();
        }

        public override void Transform()
        {
            siteType ??= "";
            // Missing storage is recorded as 0 bytes rather than null.
            storageUsedInBytes ??= 0;

        }
    }
    public class OneDriveUsageStorageMap : ClassMapping<OneDriveUsageStorage>
    {
        public static string tableName = UsageReport.tablePrefix + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(OneDriveUsageStorage).Name);
        public OneDriveUsageStorageMap()
        {
            this.Table(tableName);
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                map.Property(x => x.siteType);
            });
            this.Property(x => x.storageUsedInBytes);
        }
    }
    #endregion
}
