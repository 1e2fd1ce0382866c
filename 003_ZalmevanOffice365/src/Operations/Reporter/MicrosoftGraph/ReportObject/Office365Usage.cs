#nullable disable 
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Office 365 Activation User Counts Report Object
    /// </summary>
    public class Office365ActivationsUserCounts : UsageReport
    {
        /// <summary>
        /// Product type.
        /// </summary>
        public virtual string productType { get; set; }

        /// <summary>
        /// activations Assigned count.
        /// </summary>
        public virtual int? assigned { get; set; }

        /// <summary>
        /// activations Activated count.
        /// </summary>
        public virtual int? activated { get; set; }

        /// <summary>
        /// SharedComputerActivation count.
        /// </summary>
        public virtual int? sharedComputerActivation { get; set; }

        /// <summary>
        /// Even two Office365ActivationsUserCounts objects are loaded on diff command execution,
        /// it will load from db if available and returns true..
        /// </summary>
        /// <param name="obj"> Office365ActivationsUserCounts Object</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            try
            {
                // Only tenantId and reportRefreshDate are compared, so rows with different
                // productType values but the same tenant and date are equal here, even though the
                // mapping keys them apart.
                Office365ActivationsUserCounts office365ActivationsUserCounts = (Office365ActivationsUserCounts)obj;
                if (office365ActivationsUserCounts?.tenantId == tenantId &&
                    office365ActivationsUserCounts?.reportRefreshDate == reportRefreshDate) return true;
            }
            catch (Exception e) { }
            return false;
        }

        /// <summary>
        /// Override Equals of Object enables multiple time execution of report.
        /// </summary>
        public override int GetHashCode()
        {
            // productType is left out of the hash, matching Equals but not the database key.
            return string.Join("|", new List<object> { tenantId, reportRefreshDate }).GetHashCode();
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

            // The date is filled before the counts, so the key column reportDate is set before the
            // record is stored. A missing count becomes zero.
            assigned = assigned ?? 0;
            activated = activated ?? 0;
            sharedComputerActivation = sharedComputerActivation ?? 0;
        }
    }

    /// <summary>
    /// Office365ActivationsUserCounts Report Mapper
    /// </summary>
    public class Office365ActivationsUserCountsMap : ClassMapping<Office365ActivationsUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365ActivationsUserCounts).Name);
        public Office365ActivationsUserCountsMap()
        {
            Table(tableName);
            // Without productType in the key, several product rows for one tenant and date would
            // collide on the same primary key.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                map.Property(x => x.productType); //added productType as identifier in this table to store more report rows...
            });
            Property(x => x.assigned);
            Property(x => x.activated);
            Property(x => x.sharedComputerActivation);
        }
    }

    /// <summary>
    /// Office 365 Active User Counts Report Object
    /// </summary>
    public class Office365ActiveUserCounts : UsageReport
    {
        public virtual int? office365 { get; set; }
        public virtual int? exchange { get; set; }
        public virtual int? oneDrive { get; set; }
        public virtual int? sharePoint { get; set; }
        public virtual int? skypeForBusiness { get; set; }
        public virtual int? yammer { get; set; }
        public virtual int? teams { get; set; }
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Even two Office365ActiveUserCounts objects are loaded on diff command execution,
        /// it will load from db if available and returns true..
        /// </summary>
        /// <param name="obj"> Office365ActiveUserCounts Object</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            try
            {
                // A cast failure is caught below and gives false. Equality uses only tenantId and
                // reportRefreshDate.
                Office365ActiveUserCounts office365ActiveUserCounts = (Office365ActiveUserCounts)obj;
                if (office365ActiveUserCounts?.tenantId == tenantId &&
                    office365ActiveUserCounts?.reportRefreshDate == reportRefreshDate) return true;
            }
            catch (Exception e) { }
            return false;
        }

        /// <summary>
        /// Override Equals of Object enables multiple time execution of report.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash uses the same two fields as Equals.
            return string.Join("|", new List<object> { tenantId, reportRefreshDate }).GetHashCode();
        }

        /// <summary>
        /// Transform replaces missing counts with zero.
        /// </summary>
        public override void Transform()
        {
            // Each missing per-service count is stored as zero.
            office365 = office365 ?? 0;
            exchange = exchange ?? 0;
            oneDrive = oneDrive ?? 0;
            sharePoint = sharePoint ?? 0;
            skypeForBusiness = skypeForBusiness ?? 0;
            yammer = yammer ?? 0;
            teams = teams ?? 0;
        }
    }
}
