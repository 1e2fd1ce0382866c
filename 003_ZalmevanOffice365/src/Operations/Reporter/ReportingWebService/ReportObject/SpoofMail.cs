/*
 * Carries the fields of a spoof mail report row as virtual properties on top of BaseReportObject.
 * Equality and hashing use only TenantId and Date, so two rows for the same tenant and date count
 * as the same object in sets and dictionaries, whatever their other fields hold.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SpoofMail : BaseReportObject
    {

        public virtual string Organization { get; set; }
        public virtual string Domain { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string EventType { get; set; }
        public virtual string Direction { get; set; }
        public virtual string Action { get; set; }
        public virtual int MessageCount { get; set; }
        public virtual string SummarizeBy { get; set; }
        public virtual string SpoofedSender { get; set; }
        public virtual string TrueSender { get; set; }
        public virtual string SenderIp { get; set; }
        public virtual DateTime StartDate { get; set; }
        public virtual DateTime EndDate { get; set; }
        public virtual string AggregateBy { get; set; }
        public virtual int Index { get; set; }
        public override bool Equals(object obj)
        {
            SpoofMail mObj = (SpoofMail)obj;
            if (mObj?.TenantId == this.TenantId && mObj.Date == this.Date)
            {
                return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Joins TenantId and Date with "|" and hashes that string, so objects that Equals
            // treats as equal get matching hash codes.
            return string.Join("|", new List<object> { this.TenantId, this.Date }).GetHashCode();
        }
    }
}
