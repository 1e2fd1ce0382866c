/*
 * Turns one PowerShell license record into a LicenseUsage for a tenant and date, copying unit
 * counts, account and SKU ids by property name. Identity rests on five fields, TenantId, Date,
 * AccountName, AccountObjectId and SkuId, shared by Equals and GetHashCode so hashed sets keep one
 * entry per such combination. A parameterless constructor also allows empty instances.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class LicenseUsage : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual string AccountName { get; set; }
        public virtual Guid AccountObjectId { get; set; }
        public virtual string AccountSkuId { get; set; }
        public virtual int ActiveUnits { get; set; }
        public virtual int ConsumedUnits { get; set; }
        public virtual int LockedOutUnits { get; set; }
        public virtual int SuspendedUnits { get; set; }
        public virtual int WarningUnits { get; set; }
        public virtual string ServiceStatus { get; set; }
        public virtual Guid SkuId { get; set; }
        public virtual string SkuPartNumber { get; set; }
        public virtual string SubscriptionIds { get; set; }
        public override bool Equals(object obj)
        {
            LicenseUsage objValue = (LicenseUsage)obj;
            if (objValue?.TenantId == TenantId && objValue.Date == Date && objValue.AccountObjectId == AccountObjectId && objValue.SkuId == SkuId && objValue.AccountName == AccountName) { return true; }

            return false;
        }

        public override int GetHashCode()
        {
            // Uses the same five fields as Equals, joined as
            // "TenantId|Date|AccountName|AccountObjectId|SkuId" text, so equal records hash alike.
            var values = new List<object>() { TenantId, Date, AccountName, AccountObjectId, SkuId };
            return string.Join("|", values).GetHashCode();
        }
        public LicenseUsage() { }
        /// <summary>
        /// Any missing property, null value, unparsable number or malformed Guid throws inside the
        /// try and is only logged, so the object keeps the fields set before the failure and
        /// defaults for the rest; a bad ActiveUnits, for example, leaves AccountName and
        /// AccountSkuId filled but every count zero and SkuId empty.
        /// </summary>
        public LicenseUsage(int tenantId, DateTime date, PSObject powerShellObject)
        {
            try
            {
                TenantId = tenantId;
                Date = date;
                AccountName = powerShellObject.Properties["AccountName"].Value.ToString();
                AccountObjectId = new Guid(powerShellObject.Properties["AccountObjectId"].Value.ToString());
                AccountSkuId = powerShellObject.Properties["AccountSkuId"].Value.ToString();
                // Values pass through their string form, so "25" becomes 25, while text outside
                // the int range throws OverflowException and is caught below.
                ActiveUnits = Convert.ToInt32(powerShellObject.Properties["ActiveUnits"].Value.ToString());
                ConsumedUnits = Convert.ToInt32(powerShellObject.Properties["ConsumedUnits"].Value.ToString());
                LockedOutUnits = Convert.ToInt32(powerShellObject.Properties["LockedOutUnits"].Value.ToString());
                SuspendedUnits = Convert.ToInt32(powerShellObject.Properties["SuspendedUnits"].Value.ToString());
                WarningUnits = Convert.ToInt32(powerShellObject.Properties["WarningUnits"].Value.ToString());
                SkuId = new Guid(powerShellObject.Properties["SkuId"].Value.ToString());
                SkuPartNumber = powerShellObject.Properties["SkuPartNumber"].Value.ToString();
                // These two values are kept as the strings ToJsonString produces rather than
                // through ToString.
                ServiceStatus = powerShellObject.Properties["ServiceStatus"].Value.ToJsonString();
                SubscriptionIds = powerShellObject.Properties["SubscriptionIds"].Value.ToJsonString();

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
