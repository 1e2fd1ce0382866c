/*
 * Holds per-user aggregated email counts and maps them to a table whose name is kept in a static
 * field. Period, TenantId, Date and UserMailId serve alike as the composite id and as the fields
 * Equals and GetHashCode use. AggregatedEmailDataWithUserDetailMap.CreateView selects from this
 * table and joins it to user details.
 */
using System;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Cfg.MappingSchema;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    public class AggregatedUserEmailData
    {
        public virtual int Period { get; set; }
        public virtual int TenantId { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string UserMailId { get; set; }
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

        public AggregatedUserEmailData() { }

        public override bool Equals(object obj)
        {
            // Same null and cast handling as the tenant-level type. UserMailId is compared with
            // string ==, which is ordinal and case-sensitive, so addresses that differ only in
            // case are not equal.
            AggregatedUserEmailData other = (AggregatedUserEmailData)obj;
            if (other?.Period == Period && other.TenantId == TenantId && other.Date == Date && other.UserMailId == UserMailId)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // A null UserMailId adds nothing to the string, so the hash is still computed without
            // throwing.
            return (this.Period.ToString() + "|" + this.TenantId.ToString() + "|" + Date.ToString() + "|" + this.UserMailId).GetHashCode();
        }

    }

    public class AggregatedUserEmailDataMap : ClassMapping<AggregatedUserEmailData>
    {
        /// <summary>
        /// Computed once at type initialization. The user-detail view's CreateView reads it to name
        /// this table in its FROM clause, so the view and the mapping point at the same table.
        /// </summary>
        public static string tableName = PersistentManager.NHibernatePersistentManager.GetTableNameFormat("office365", typeof(AggregatedUserEmailData));
        public AggregatedUserEmailDataMap()
        {
            this.Table(tableName);
            this.ComposedId(map => { map.Property(x => x.Period); map.Property(x => x.TenantId); map.Property(x => x.Date); map.Property(x => x.UserMailId); });
            this.Property(x => x.DateInfo1);
            this.Property(x => x.DateInfo0);
            this.Property(x => x.DateInfo2);
            this.Property(x => x.DateInfo3);
            this.Property(x => x.IsSent);
            this.Property(x => x.IsReceived);
            this.Property(x => x.IsExternalSent);
            this.Property(x => x.IsExternalReceived);
            this.Property(x => x.IsInternalSent);
            this.Property(x => x.IsInternalReceived);
            this.Property(x => x.IsSelf);
        }
    }
}
