/*
 * Declares an entity that pairs per-user aggregated email counts with group directory details,
 * together with a class holding its view name. Equality uses Period, TenantId, UserMailId and
 * Date. The companion class derives from no ClassMapping, so nothing shown maps the entity, and
 * its CreateView returns true without touching the database.
 */
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Cfg.MappingSchema;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using System.Data.Common;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    public class AggregatedUserEmailDataWithGroupDetail
    {
        public virtual int Period { get; set; }
        public virtual int TenantId { get; set; }
        public virtual string UserMailId { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual DateTime DateInfo0 { get; set; }
        public virtual int DateInfo1 { get; set; }
        public virtual int DateInfo2 { get; set; }
        public virtual int DateInfo3 { get; set; }
        public virtual int IsSent { get; set; }
        public virtual int IsReceived { get; set; }
        public virtual int IsExternalSent { get; set; }
        public virtual int IsExternalReceived { get; set; }
        public virtual int IsInternalSent { get; set; }
        public virtual int IsInternalReceived { get; set; }
        public virtual int IsSelf { get; set; }
        /// <summary>
        /// Group detail fields start here and keep their lowercase names. manager, directReports,
        /// members and memberOf are ints, not references to other objects.
        /// </summary>
        public virtual Guid objectId { get; set; }
        public virtual string description { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string mail { get; set; }
        public virtual bool mailEnabled { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual bool securityEnabled { get; set; }
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        public virtual bool isEmpty { get; set; }
        public virtual int externalUserCount { get; set; }

        /// <summary>
        /// Returns the view name held by the companion class, so callers can target it without
        /// referring to that class.
        /// </summary>
        public virtual string GetTableName()
        {
            return AggregatedUserEmailDataWithGroupDetailMap.viewName;
        }

        public AggregatedUserEmailDataWithGroupDetail() { }

        public override bool Equals(object obj)
        {
            // Casting throws for other types, and a null argument yields false. The key fields are
            // the same as in the user-level type, only checked in a different order.
            AggregatedUserEmailDataWithGroupDetail other = (AggregatedUserEmailDataWithGroupDetail)obj;
            if (other?.Period == Period && other.TenantId == TenantId && other.UserMailId == UserMailId && other.Date==Date)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // The field order in the hash string differs from the user-level type but covers
            // exactly the fields Equals checks.
            return (this.Period.ToString() + "|" + TenantId.ToString() + "|" + UserMailId + "|" + Date.ToString()).GetHashCode();
        }
    }

    public class AggregatedUserEmailDataWithGroupDetailMap
    {
        /// <summary>
        /// Computed once at type initialization from the entity type.
        /// </summary>
        public static string viewName = PersistentManager.NHibernatePersistentManager.GetTableNameFormat("office365", typeof(AggregatedUserEmailDataWithGroupDetail));

        public static bool CreateView()
        {
            // Performs no database work, so a true result here does not mean any view exists.
            return true;
        }
    }
}
