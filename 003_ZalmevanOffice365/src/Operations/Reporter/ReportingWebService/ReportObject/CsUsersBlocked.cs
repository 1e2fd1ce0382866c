/*
 * Defines a record of a block action on a user, with action date, SIP URI, action type, telephone
 * number and reason, and its NHibernate mapping to a prefixed table. Identity is TenantId plus
 * Date, both in the map's composite key and in the entity's Equals and GetHashCode.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsUsersBlocked : BaseReportObject
    {
        #region members

        public virtual long ID { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName { get; set; }
        public virtual DateTime ActionDate { get; set; }
        public virtual string SIPURI { get; set; }
        public virtual string ActionType { get; set; }
        public virtual string TelephoneNumber { get; set; }
        public virtual string Reason { get; set; }
        #endregion

        #region methods
        public override bool Equals(System.Object obj)
        {

            // The direct cast requires obj to be a CsUsersBlocked or null, and ?. keeps a null obj
            // from throwing below.
            CsUsersBlocked compare = (CsUsersBlocked)obj;

            // Action details are not compared, so two block records with one tenant and Date count
            // as equal and share one key.
            if (compare?.TenantId == this.TenantId && compare?.Date == this.Date) return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the "|"-joined text of TenantId and Date, the same two fields Equals checks.
            return String.Join("|", new List<object>() { this.TenantId, this.Date }).GetHashCode();
        }
        #endregion
    }

    public class CsUsersBlockedMap : ClassMapping<CsUsersBlocked>
    {
        public static String tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsUsersBlocked).Name);
        public CsUsersBlockedMap()
        {
            this.Table(tableName);
            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });
            this.Property(x => x.TenantGuid);
            this.Property(x => x.TenantName);
            this.Property(x => x.ActionDate);
            this.Property(x => x.SIPURI);
            this.Property(x => x.ActionType);
            this.Property(x => x.TelephoneNumber);
            this.Property(x => x.Reason);
        }
    }
}
