/*
 * Holds one software summary row per tenant, date, category, name and version, and defines
 * equality and hashing on exactly those five fields. The browser and OS subtypes inherit both,
 * which their composite-key mappings use.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ClientSoftwareSummary : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual string Name { get; set; }
        public virtual string Version { get; set; }
        public virtual long Count { get; set; }
        public virtual string Category { get; set; }
        public virtual int DisplayOrder { get; set; }
        public override bool Equals(object obj)
        {
            // The hard cast means a non-null argument of another type throws InvalidCastException
            // instead of returning false.
            ClientSoftwareSummary input = (ClientSoftwareSummary)obj;

            // Count and DisplayOrder are left out, so two summaries with different counts still
            // compare equal.
            if (input?.TenantId == this.TenantId
                && input.Date == this.Date
                && input.Category == this.Category
                && input.Name == this.Name
                && input.Version == this.Version
                )
            {
                return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Joins the key fields with "|", for example "T1|<date>|Browser|Edge|1", and hashes
            // that string, so equal keys hash alike.
            return string.Join("|", new List<object>() { this.TenantId, Date, Category, Name, Version }).GetHashCode();
        }
    }

    public class ClientSoftwareBrowserSummary : ClientSoftwareSummary
    {
    }
}
