/*
 * Same base shape as ReportsAPI but without partitionId: the table-name helper builds the same
 * prefixed names, and identity is only TenantId and Id.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class ReportsAPIV1
    {
        [SubPartitionId] public virtual int TenantId { get; set; }

        public virtual Guid Id { get;set;}

        public static string tablePrefix = "office365_reports_";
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
                // Casts without a type check, then compares TenantId and Id only.
                ReportsAPIV1 t = (ReportsAPIV1)obj;
                return (this.TenantId == t.TenantId && this.Id == t.Id);
            }
        }

        public override int GetHashCode()
        {
            // e.g. TenantId 7 hashes "7-" followed by the Guid text.
            return $"{TenantId}-{Id}".GetHashCode();
        }

        public virtual void Transform(object Id,object state)
        {
        }
    }
}
