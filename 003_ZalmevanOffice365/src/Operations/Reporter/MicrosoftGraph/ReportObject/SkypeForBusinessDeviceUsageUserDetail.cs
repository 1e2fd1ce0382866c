/*
 * Holds one row per user of the Skype for Business device usage report and maps it to its table
 * through NHibernate. Transform looks up the user id in UserIdCache and derives usedMobile from
 * the phone flags. The mapping class stores each row under a composite key of tenant, refresh
 * date, user id and principal name. Equality and hashing use only the tenant, refresh date and
 * principal name.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessDeviceUsageUserDetail : UsageReport
    {
        public virtual string userPrincipalName { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual bool usedWindows { get; set; }
        public virtual bool usedWindowsPhone { get; set; }
        public virtual bool usedAndroidPhone { get; set; }
        public virtual bool usediPhone { get; set; }
        public virtual bool usediPad { get; set; }
        public virtual bool usedMobile { get; set; }
        public virtual string reportPeriod{ get; set; }
        public virtual Guid userId { get; set; }

		/// <summary>
		/// For a null argument, the tenant comparison becomes a null int?, which never equals
		/// tenantId, so the &amp;&amp; chain stops before val is touched and false is returned. An
		/// object of another type throws on the cast, is logged, and also gives false.
		/// </summary>
		public override bool Equals(object obj)
        {
            try
            {
                SkypeForBusinessDeviceUsageUserDetail val = (SkypeForBusinessDeviceUsageUserDetail)obj;
                if ((val != null ? new int?(val.tenantId) : (int?)null) == this.tenantId && val.reportRefreshDate == this.reportRefreshDate &&
                    val.userPrincipalName == this.userPrincipalName)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                Log.Dev("Exception while Equal comparison");
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, joined with "|", so equal objects
            // hash alike; tenant 5 with principal a@b gives "5|<refresh date text>|a@b".
            return string.Join("|", new List<object>{ tenantId.ToString(), reportRefreshDate, userPrincipalName }).GetHashCode();
        }

        public override void Transform()
        {
            // userId is part of the composite key in the map below, and this line fills it from
            // the cache using the tenant and principal name.
            userId = UserIdCache.Get(this.tenantId, this.userPrincipalName);
            // Any one of the three phone flags makes usedMobile true; for example, Android true
            // with iPhone and Windows Phone false gives true. usediPad and usedWindows are not
            // counted.
            usedMobile = usediPhone | usedAndroidPhone | usedWindowsPhone;
        }
    }

    public class SkypeForBusinessDeviceUsageUserDetailMap : ClassMapping<SkypeForBusinessDeviceUsageUserDetail>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessDeviceUsageUserDetail).Name);

        public SkypeForBusinessDeviceUsageUserDetailMap()
        {
            Table(tableName);
            ComposedId(map =>
			{
				map.Property(x => x.tenantId);
				map.Property(x => x.reportRefreshDate);
				map.Property(x => x.userId);
				map.Property(x => x.userPrincipalName);
			});
			Property(x => x.reportRefreshDate);
            Property(x => x.userPrincipalName);
            Property(x => x.lastActivityDate);
            Property(x => x.usedWindows);
            Property(x => x.usedWindowsPhone);
            Property(x => x.usedAndroidPhone);
            Property(x => x.usediPhone);
            Property(x => x.usediPad);
            Property(x => x.usedMobile);
        }
    }
}
