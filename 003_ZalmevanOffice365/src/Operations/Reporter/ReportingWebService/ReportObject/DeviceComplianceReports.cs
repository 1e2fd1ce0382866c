/*
 * Defines three device compliance report entities: a start and end date row, a per-device detail
 * row and a policy inventory row. NHibernate mappings follow for the first two. Unlike the
 * composite-keyed report objects, the mapped ones use a surrogate long Id drawn from a database
 * sequence. Their Equals and GetHashCode look only at TenantId.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    /// <summary>
    /// Holds Date for Device Compliance Reports
    /// </summary>
    public class DeviceComplianceDate : BaseReportObject
    {
        #region members

        public virtual long Id { get; set; }
        public virtual DateTime StartDate { get; set; }
        public virtual DateTime EndDate { get; set; }
        #endregion

        #region methods
        public override bool Equals(System.Object obj)
        {

            // The direct cast requires obj to be a DeviceComplianceDate or null, and ?. keeps a
            // null obj from throwing.
            DeviceComplianceDate compare = (DeviceComplianceDate)obj;

            // Only TenantId is compared, so every DeviceComplianceDate of one tenant equals every
            // other, whatever its Id, StartDate or EndDate.
            if (compare?.TenantId == this.TenantId) return true;

            return false;
        }

        public override int GetHashCode()
        {
            // A one-element join yields just TenantId's text, and that string's hash is returned.
            return String.Join("|", new List<object>() { this.TenantId }).GetHashCode();
        }
        #endregion
    }

    public class DeviceComplianceDateMap : ClassMapping<DeviceComplianceDate>
    {
        /// <summary>
        /// The shared tablePrefix followed by the class name as converted by
        /// StringUtil.CamelCaseToUnderscroreCase, computed once when the type is initialized.
        /// </summary>
        public static String tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DeviceComplianceDate).Name);
        public DeviceComplianceDateMap()
        {
            this.Table(tableName);
            // NHibernate fills Id from a database sequence when it inserts the row, so a new
            // object need not set it.
            this.Id(x => x.Id,map => map.Generator(NHibernate.Mapping.ByCode.Generators.Sequence));
            this.Property(x => x.StartDate);
            this.Property(x => x.EndDate);
        }
    }

    /// <summary>
    /// Hold information about Device Compliance Details
    /// </summary>
    public class DeviceComplianceDetails : BaseReportObject
    {
        #region members

        public virtual long Id { get; set; }
        public virtual Guid DeviceId { get; set; }
        public virtual String DeviceType { get; set; }
        public virtual String DeviceComplianceStatusValue { get; set; }
        public virtual String DeviceUserName { get; set; }
        /// <summary>
        /// The sync and wipe times are strings, so they map to text columns and are not parsed as
        /// dates anywhere in this class.
        /// </summary>
        public virtual String FirstSyncTime { get; set; }
        public virtual String LastSyncTime { get; set; }
        public virtual String LastWipeTime { get; set; }
        public virtual String DevicePlatform { get; set; }
        public virtual Guid DeviceCompliancePolicy { get; set; }
        public virtual String DeviceComplianceStatus { get; set; }
        #endregion

        #region methods
        public override bool Equals(System.Object obj)
        {

            DeviceComplianceDetails compare = (DeviceComplianceDetails)obj;

            // As in DeviceComplianceDate, TenantId alone decides equality, so two devices of one
            // tenant compare equal even with different DeviceId values.
            if (compare?.TenantId == this.TenantId) return true;

            return false;
        }

        public override int GetHashCode()
        {
            return String.Join("|", new List<object>() { this.TenantId }).GetHashCode();
        }
        #endregion
    }

    public class DeviceComplianceDetailsMap : ClassMapping<DeviceComplianceDetails>
    {
        public static String tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DeviceComplianceDetails).Name);
        public DeviceComplianceDetailsMap()
        {
            this.Table(tableName);
            // Id again comes from a database sequence on insert.
            this.Id(x => x.Id, map => map.Generator(NHibernate.Mapping.ByCode.Generators.Sequence));
            this.Property(x => x.DeviceId);
            this.Property(x => x.DeviceType);
            this.Property(x => x.DeviceComplianceStatusValue);
            this.Property(x => x.DeviceUserName);
            this.Property( x => x.FirstSyncTime);
            this.Property(x => x.LastSyncTime);
            this.Property(x =>x.LastWipeTime);
            this.Property(x =>x.DevicePlatform);
            this.Property(x => x.DeviceCompliancePolicy);
            this.Property(x => x.DeviceComplianceStatus);
        }
    }

    /// <summary>
    /// Hold information about device compliance policy
    /// </summary>
    public class DeviceCompliancePolicyInventory:BaseReportObject
    {
        #region members
        public virtual long Id { get; set; }
        public virtual Guid PolicyId { get; set; }
        public virtual String PolicyName { get; set; }
        public virtual DateTime EndDate { get; set; }
        #endregion

        #region methods
        public override bool Equals(System.Object obj)
        {

            // The direct cast requires obj to be a DeviceCompliancePolicyInventory or null.
            DeviceCompliancePolicyInventory compare = (DeviceCompliancePolicyInventory)obj;

            if (compare?.TenantId == this.TenantId) return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Joins the text of TenantId and EndDate with "|" and returns that string's hash.
            return String.Join("|", new List<object>() { this.TenantId,this.EndDate }).GetHashCode();
        }
        #endregion
    }
}
