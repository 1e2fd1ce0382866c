/*
 * Maps one row of the per-user email activity report to a database table and prepares it for
 * storage. The mapping class builds the table name from the UsageReport prefix and the underscored
 * type name, and keys rows on tenant, refresh date, user id and principal name. The entity holds
 * the parsed report fields. Transform must run before saving: it fills userId from UserIdCache,
 * derives isActive from the send and read counts, and moves the product list into its stored
 * string column.
 */
using Zalmevan.Office365.Operations.Sync;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class EmailActivityUserDetailMap : ClassMapping<EmailActivityUserDetail>
    {
        /// <summary>
        /// Computed once, when the class is first used: the shared prefix followed by the class
        /// name as converted by CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(EmailActivityUserDetail));
        public EmailActivityUserDetailMap()
        {
            Table(tableName);
            // userId is part of this four-column key, but only Transform fills it in, so Transform
            // has to run before the entity is saved.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);
            });
            Property(x => x.displayName);
            Property(x => x.isActive);
            Property(x => x.isDeleted);
            Property(x => x.deletedDate);
            Property(x => x.lastActivityDate);
            Property(x => x.sendCount);
            Property(x => x.receiveCount);
            Property(x => x.readCount);
            Property(x => x.meetingCreatedCount);
            Property(x => x.meetingInteractedCount);
            // Only the string form of the product list is mapped; the list property itself is not
            // persisted.
            Property(x => x.T_assignedProducts, mapping => { mapping.Length(4001); });
        }
    }

	public class EmailActivityUserDetail : UsageReport
	{
        public virtual string userPrincipalName { get; set; }
        public virtual string displayName { get; set; }
        public virtual bool isActive { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual DateTime? deletedDate { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual int sendCount { get; set; }
        public virtual int receiveCount { get; set; }
        public virtual int readCount { get; set; }
        public virtual int meetingCreatedCount { get; set; }
        public virtual int meetingInteractedCount { get; set; }

        /// <summary>
        /// Filled from the report, then set to null by Transform once its contents are copied into
        /// T_assignedProducts.
        /// </summary>
        public virtual List<string> assignedProducts { get; set; }

        public virtual String T_assignedProducts { get; set; }
        public virtual string reportPeriod { get; set; }
        public virtual Guid userId { get; set; }

		/// <summary>
		/// Equality compares tenant, refresh date and principal name only, so records that differ
		/// only in userId are equal; any exception inside returns false.
		/// </summary>
		public override bool Equals(object obj)
		{
            try
            {
                if (!(obj is EmailActivityUserDetail)) return false;
                EmailActivityUserDetail o = (EmailActivityUserDetail)obj;
                if (o?.tenantId == tenantId && o.reportRefreshDate == reportRefreshDate && o.userPrincipalName == userPrincipalName) return true;
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
		{
            // Hashes the same three values that Equals compares, joined with '|', so objects that
            // are equal get the same hash.
            return $"{tenantId}|{reportRefreshDate}|{userPrincipalName}".GetHashCode();
        }

        public override void Transform()
        {
            userId = UserIdCache.Get(tenantId, userPrincipalName);

            // Any mail sent or read makes the user active; received mail or meeting counts alone
            // leave it false. For example, sendCount 0 and readCount 3 gives true.
            isActive = sendCount > 0 || readCount > 0;
            // A null list leaves T_assignedProducts null through the ?. operator; otherwise
            // ToJsonString turns the list into one string.
            T_assignedProducts = assignedProducts?.ToJsonString();
            assignedProducts = null;

        }
    }
}
