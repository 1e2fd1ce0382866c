#nullable disable
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Office 365 Activation Counts Report Object
    /// </summary>
    public class Office365ActivationCounts : UsageReport
    {
        public virtual string productType { get; set; }

        /// <summary>
        /// Windows OS activation count.
        /// </summary>
        public virtual int? windows { get; set; }

        /// <summary>
        /// Mac OS activation count.
        /// </summary>
        public virtual int? mac { get; set; }

        /// <summary>
        /// Android activation count.
        /// </summary>
        public virtual int? android { get; set; }

        /// <summary>
        /// IOS activation count.
        /// </summary>
        public virtual int? ios { get; set; }

        /// <summary>
        /// Windows 10 mobile activation count.
        /// </summary>
        public virtual int? windows10Mobile { get; set; }

        /// <summary>
        /// SharedComputerActivation status.
        /// </summary>
        public virtual bool activatedOnSharedComputer { get; set; }

        /// <summary>
        /// Even two Office365ActivationCounts objects are loaded on diff command execution,
        /// it will load from db if available and returns true..
        /// </summary>
        /// <param name="obj"> Office365ActivationCounts Object</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            try
            {
                // Equality includes productType, since productType is part of the database key.
                Office365ActivationCounts office365ActivationCounts = (Office365ActivationCounts)obj;
                if (office365ActivationCounts?.tenantId == tenantId &&
                    office365ActivationCounts?.reportRefreshDate == reportRefreshDate &&
                    office365ActivationCounts?.productType == productType) return true;
            }
            catch (Exception e) { }
            return false;
        }

        /// <summary>
        /// Override Equals of Object enables multiple time execution of report.
        /// </summary>
        public override int GetHashCode()
        {
            // productType is included here as well, consistent with Equals.
            return string.Join("|", new List<object> { tenantId, reportRefreshDate, productType }).GetHashCode();
        }

        /// <summary>
        /// Transform fills a missing report date and replaces missing counts with zero.
        /// </summary>
        public override void Transform()
        {
            /* 
            * Handle null reportDate. 
            */
            reportDate = reportDate ?? reportRefreshDate;

            // The missing reportDate is filled above before these counts, since reportDate is part
            // of the key. Missing platform counts become zero.
            windows = windows ?? 0;
            mac = mac ?? 0;
            android = android ?? 0;
            ios = ios ?? 0;
            windows10Mobile = windows10Mobile ?? 0;
        }
    }

    /// <summary>
    /// Office 365 Activation Counts Report Mapper
    /// </summary>
    public class Office365ActivationCountsMap : ClassMapping<Office365ActivationCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365ActivationCounts).Name);
        public Office365ActivationCountsMap()
        {
            Table(tableName);
            // productType is part of the key, so one tenant and date can hold one row per product.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                map.Property(x => x.productType); //added productType as identifier in this table to store more report rows...
            });
            Property(x => x.windows);
            Property(x => x.mac);
            Property(x => x.android);
            Property(x => x.ios);
            Property(x => x.windows10Mobile);
            // activatedOnSharedComputer is a non-nullable bool, so it is stored as false when the
            // source leaves it unset.
            Property(x => x.activatedOnSharedComputer);
        }
    }
}
