/*
 * Base for report records: it provides the sub-partition TenantId, an Id and partitionId, a shared
 * table-name prefix and helper, identity over those three fields, and an empty Transform hook that
 * derived records override to copy values from their parent objects.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class ReportsAPI
    {
        [SubPartitionId] public virtual int TenantId { get; set; }

        public virtual Guid Id { get;set;}
        public virtual long partitionId { get; set; }

        public static string tablePrefix = $"office365_reports_";
        public static String GetTableName(Type objecType)
        {

            return tablePrefix + StringUtil.CamelCaseToUnderscroreCase(objecType.Name);
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            else
            {
                // Casts without a type check and compares partitionId, TenantId and Id.
                ReportsAPI t = (ReportsAPI)obj;
                return (this.partitionId == t.partitionId && this.TenantId == t.TenantId && this.Id == t.Id);
            }
        }

        public override int GetHashCode()
        {
            // Same three fields as Equals; e.g. partitionId 3 and TenantId 7 give "3-7-" followed
            // by the Guid.
            return $"{this.partitionId}-{TenantId}-{Id}".GetHashCode();
        }

        public virtual void Transform(object Id,object state)
        {
        }
    }
}
