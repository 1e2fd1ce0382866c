/*
 * Defines a per-call usage record, with SIP URI, call time, number, type, location, duration text,
 * currency and charge, and maps it to a prefixed table with NHibernate. The map's composite key
 * and the entity's Equals and GetHashCode all use TenantId and Date, so in-memory equality matches
 * the key NHibernate compares rows by.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsPSTNUsageDetail : BaseReportObject
    {
        #region members

        public virtual long ID { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName{ get; set; }
        public virtual string SipUri{ get; set; }
        public virtual DateTime DateTimeOfCall{ get; set; }
        public virtual string TelephoneNumber{ get; set; }
        public virtual string CallID{ get; set; }
        public virtual string CallType{ get; set; }
        public virtual string Location{ get; set; }
        public virtual string CallDuration{ get; set; }
        public virtual string Currency{ get; set; }
        public virtual double CallCharge{ get; set; }
        #endregion

        #region methods
        public override bool Equals(System.Object obj)
        {

            // The direct cast requires obj to be a CsUsageDetail-typed object or null, and the ?.
            // operators keep a null obj from throwing below.
            CsPSTNUsageDetail compare = (CsPSTNUsageDetail)obj;

            // Only TenantId and Date decide equality; CallID and the other call fields play no
            // part.
            if (compare?.TenantId == this.TenantId && compare?.Date == this.Date) return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Joins the text of TenantId and Date with "|" and hashes that string, so objects that
            // are equal under Equals get equal hashes.
            return String.Join("|", new List<object>() { this.TenantId, this.Date }).GetHashCode();
        }
        #endregion
    }

    public class CsPSTNUsageDetailMap : ClassMapping<CsPSTNUsageDetail>
    {
        public static String tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsPSTNUsageDetail).Name);
        public CsPSTNUsageDetailMap()
        {
            this.Table(tableName);
            // NHibernate needs Equals and GetHashCode overridden on an entity that carries its own
            // composite key, which is why the class above overrides both over these same two
            // fields.
            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });
            this.Property(x => x.TenantGuid);
            this.Property(x => x.TenantName);
            this.Property(x => x.SipUri);
            this.Property(x => x.DateTimeOfCall);
            this.Property(x => x.TelephoneNumber);
            this.Property(x => x.CallID);
            this.Property(x => x.CallType);
            this.Property(x => x.Location);
            this.Property(x => x.CallDuration);
            this.Property(x => x.Currency);
            this.Property(x => x.CallCharge);
        }
    }
}
