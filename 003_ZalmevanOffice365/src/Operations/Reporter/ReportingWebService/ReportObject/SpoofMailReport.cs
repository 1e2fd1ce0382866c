/*
 * Holds a spoof-mail report row for a tenant with the logic that shapes and prunes it. Equals and
 * GetHashCode share one identity: tenant, date, spoofed sender, true sender, spoof type and
 * action. Transform fills in missing senders and derives the numeric T_Reason from CompAuthReason;
 * CleanUpData deletes a tenant's rows from a given date on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SpoofMailReport : BaseReportObject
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
        public virtual string SendingInfrastructure { get; set; }
        public virtual string SpoofType { get; set; }
        public virtual string Source { get; set; }
        public virtual string AdminOverride { get; set; }
        public virtual string CompAuthResult { get; set; }
        public virtual string CompAuthReason { get; set; }
        public virtual string SpfAuthStatus { get; set; }
        public virtual string DkimAuthStatus { get; set; }
        public virtual string DmarcAuthStatus { get; set; }
        public virtual DateTime StartDate { get; set; }
        public virtual DateTime EndDate { get; set; }
        public virtual string AggregateBy { get; set; }
        public virtual int Index { get; set; }
        public virtual int T_Reason { get; set; }

        public override bool Equals(object obj)
        {
            // A null or non-SpoofMailReport argument is never equal.
            if (obj is SpoofMailReport)
            {
                SpoofMailReport assessment = (SpoofMailReport)obj;
                if (assessment?.TenantId == TenantId && 
                    assessment.Date == this.Date && 
                    assessment.SpoofedSender == this.SpoofedSender && 
                    assessment.TrueSender == this.TrueSender &&
                    assessment.SpoofType == this.SpoofType && 
                    assessment.Action == this.Action)
                    return true;
            }
                return false;
        }
        public override int GetHashCode()
        {
            // Hashes the six identity fields joined by "|"; String.Join writes null as empty, so a
            // null and an empty sender hash alike.
            return String.Join("|", new List<object>() { this.TenantId, this.Date, this.SpoofedSender, this.TrueSender, this.SpoofType, this.Action}).GetHashCode();
        }
        public override void Transform(params object[] parameters)
        {
            try
            { 
            // Turns null senders into empty strings so Equals, which uses ==, matches rows that
            // GetHashCode already treats as identical.
            SpoofedSender ??= "";
            TrueSender ??= "";
            // A null or empty CompAuthReason leaves T_Reason as it was.
            if (!CompAuthReason.IsNullOrEmpty())
            {
                    // The four exact codes are checked before the prefix rules, and no prefix rule
                    // matches a leading "0", so "000" gives 0 and "010" gives 3.
                    if (CompAuthReason == "000")
                    {
                        T_Reason = 0;
                    }
                    else if (CompAuthReason == "001")
                    {
                        T_Reason = 1;
                    }
                    else if (CompAuthReason == "002")
                    {
                        T_Reason = 2;
                    }
                    else if (CompAuthReason == "010")
                    {
                        T_Reason = 3;
                    }
                    else if (CompAuthReason.StartsWith("1") || CompAuthReason.StartsWith("7"))
                    {
                        T_Reason = 4;
                    }
                    else if (CompAuthReason.StartsWith("2"))
                    {
                        T_Reason = 5;
                    }
                    else if (CompAuthReason.StartsWith("3"))
                    {
                        T_Reason = 6;
                    }
                    else if (CompAuthReason.StartsWith("4") || CompAuthReason.StartsWith("9"))
                    {
                        T_Reason = 7;
                    }
                    else if (CompAuthReason.StartsWith("6"))
                    {
                        T_Reason = 8;
                    }
                   
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a caller never sees Transform fail and the
                // object keeps any fields already changed.
                Log.Error("Exception thrown when tranforming the SpoofMailReport object");
                Log.Exception(ex);
            }
        }

        public override void CleanUpData(int tenantId, DateTime deleteFrom)
        {
            try
            {
                Log.Info($"Cleaning up data for SpoofMailReport from {deleteFrom}");
                var tenantCondition = Restrictions.Eq("TenantId", tenantId);
                // Restrictions.Ge includes the boundary: with deleteFrom at midnight on the 10th,
                // rows dated at or after that moment go and earlier ones stay. The criteria name
                // "TenantId" and "Date" as strings, so renaming those properties breaks this
                // query.
                var deletedItems = DBService.DeleteDatabaseItems<SpoofMailReport>(Restrictions.And(tenantCondition, Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in SpoofMailReport table:{deletedItems}");
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, so a cleanup error does not stop the caller.
                Log.Exception(ex, $"Exception thrown when trying to cleaning up the data in SpoofMailReport");
            }
        }
    }
}
