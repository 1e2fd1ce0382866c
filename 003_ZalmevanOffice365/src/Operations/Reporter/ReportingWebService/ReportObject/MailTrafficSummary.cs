/*
 * Stores per-tenant summary rows keyed by tenant, date, category and C1, and rebuilds them from
 * MailTrafficTop rows. PatchOldData reads top rows in sorted order and turns each into a summary
 * whose Category depends on EventTypeId and DirectionId. It merges consecutive malware rows that
 * share a key, inserts the results, and then runs DataTransformer and DataCruncher over the dates
 * it covered. CleanUpData deletes one tenant's summaries and MailTrafficSummaryTransform rows from
 * a given date onward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTrafficSummary : BaseReportObject
    {
        public virtual long CategoryId { get; set; }
        public virtual DateTime SummaryDate { get; set; }
        /// <summary>
        /// PatchOldData fills C1 from the top row's Name and C2 from its MessageCount, stored as
        /// text.
        /// </summary>
        public virtual string C1 { get; set; }
        public virtual string C2 { get; set; }
        public virtual string C3 { get; set; }
        public virtual string C4 { get; set; }
        public virtual string C5 { get; set; }
        public virtual string C6 { get; set; }
        public virtual string C7 { get; set; }
        public virtual string C8 { get; set; }
        public virtual string C9 { get; set; }
        public virtual string C10 { get; set; }
        public virtual string C11 { get; set; }
        public virtual string C12 { get; set; }
        public virtual string C13 { get; set; }
        public virtual string C14 { get; set; }
        public virtual string C15 { get; set; }
        public virtual string C16 { get; set; }
        public virtual string C17 { get; set; }
        public virtual string C18 { get; set; }
        public virtual string C19 { get; set; }
        public virtual string C20 { get; set; }
        public virtual string Category { get; set; }
        public virtual string DlpPolicy { get; set; }
        public virtual string Domain { get; set; }
        public virtual string TransportRule { get; set; }

        /// <summary>
        /// Compares the same four fields that MailTrafficSummaryMap uses as the composite key,
        /// which NHibernate relies on to identify rows.
        /// </summary>
        public override bool Equals(object obj)
        {
            var compareTo = (MailTrafficSummary)obj;
            if (TenantId == compareTo?.TenantId && SummaryDate == compareTo.SummaryDate && Category == compareTo.Category && C1 == compareTo.C1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Joins the four key fields with "|" and hashes the string, so objects that are equal
        /// under Equals get the same hash.
        /// </summary>
        public override int GetHashCode() => string.Join("|", new List<object> { TenantId, SummaryDate, Category, C1}).GetHashCode();

        /// <summary>
        /// Only parameters[0] is read, and the dynamic cast assigns it to SummaryDate at run time.
        /// An empty array or a value that cannot convert to DateTime throws; the error is logged
        /// and not rethrown, and SummaryDate keeps its old value.
        /// </summary>
        public override void Transform(params object[] parameters)
        {
            try
            {
                // Setting the Date field
                SummaryDate = (dynamic)parameters[0];
            }
            catch (Exception exception)
            {
                Log.Error("Exception thrown when setting the date for MailTrafficSummary object");
                Log.Exception(exception);
            }
        }
        
        public override void CleanUpData(int tenantId, DateTime deleteFrom)
        {
            try
            {
                Log.Info($"Cleaning up data for MailTrafficSummary from {deleteFrom}");

                // Both deletes share this tenant filter and are inclusive of deleteFrom. The
                // summary table is filtered on SummaryDate and the transform table on Date.
                var tenantCriteria = Restrictions.Eq("TenantId", tenantId);

                // Clearing MailTrafficSummary
                var delCount = DBService.DeleteDatabaseItems<MailTrafficSummary>(Restrictions.And(tenantCriteria, Restrictions.Ge("SummaryDate", deleteFrom)));
                Log.Info($"No. of records cleared in MailTrafficSummary table:{delCount}");

                // Clearing MailTrafficSummaryTransform
                delCount = DBService.DeleteDatabaseItems<MailTrafficSummaryTransform>(Restrictions.And(tenantCriteria, Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailTrafficSummaryTransform table:{delCount}");
            }
            catch (Exception exception)
            {
                // Failures are logged and not rethrown, and if the first delete throws, the second
                // is never attempted.
                Log.Exception(exception, $"Exception thrown when trying to cleaning up the data in MailTrafficSummary");
            }
        }
        
        public static void PatchOldData(DateTime fetchFrom, int tenantId = 0)
        {
            ExceptionUtil.Try(() =>
            {
                // Sorting by Date, Name, EventTypeId and then TenantId keeps rows with the same
                // tenant, date, name and event type next to each other. The malware merge below
                // depends on that.
                var sortOrders = new List<NHibernate.Criterion.Order>{ Order.Asc("Date"), Order.Asc("Name"), Order.Asc("EventTypeId"), Order.Asc("TenantId") };
                var exp = Restrictions.Or(
                                Restrictions.Or(Restrictions.Eq("EventTypeId", 12), Restrictions.Eq("EventTypeId", 13)),
                                Restrictions.Or(Restrictions.Or(Restrictions.Eq("EventTypeId", 15), Restrictions.Eq("EventTypeId", 14)), Restrictions.Eq("EventTypeId", 19))
                                    );
                // A tenantId of 0 fetches every tenant from fetchFrom on, and any other value adds
                // a TenantId match. Only event types 12, 13, 14, 15 and 19 are selected.
                AbstractCriterion criteria = tenantId == 0
                    ? Restrictions.And(Restrictions.Ge("Date", fetchFrom), exp)
                    : Restrictions.And(Restrictions.And(Restrictions.Ge("Date", fetchFrom), Restrictions.Eq("TenantId", tenantId)), exp);

                // Holds at most one pending summary between iterations. Only a TopMalware summary
                // stays pending, because every other row is inserted or dropped in the iteration
                // that reads it.
                MailTrafficSummary trafficSummary = null;
                int counter = 0;
                // Because rows arrive sorted by Date, firstDate ends as the earliest date and date
                // as the latest.
                DateTime firstDate = default;
                DateTime date = default;
                var mailTrafficTops = DBService.FetchDatabaseItems<MailTrafficTop>(
                                                            criteria,
                                                            sortOrders, 1000);

                foreach (var row in mailTrafficTops)
                {
                    counter++;
                    if(counter == 1)
                        firstDate = row.Date;
                    date = row.Date;

                    if (trafficSummary != null)
                    {
                        // Adds a malware row to the pending summary when tenant, date and name
                        // match. Example: two EventTypeId 13 rows for name x with MessageCount 3
                        // and 4 (say with different DirectionId) give one TopMalware summary whose
                        // C2 goes from "3" to "7".
                        if (trafficSummary.TenantId == row.TenantId && trafficSummary.SummaryDate == row.Date && trafficSummary.C1 == row.Name && row.EventTypeId == 13)
                        {
                            trafficSummary.C2 = Convert.ToString(Convert.ToInt32(trafficSummary.C2) + row.MessageCount);
                            continue;
                        }

                        // A row that does not match ends the pending summary, so that summary is
                        // written before a new one starts.
                        DBService.Insert(trafficSummary, false);

                        trafficSummary = null;
                    }

                    if (trafficSummary == null)
                    {
                        trafficSummary = new MailTrafficSummary()
                        {
                            TenantId = row.TenantId,
                            SummaryDate = row.Date,
                            C1 = row.Name,
                            C2 = Convert.ToString(row.MessageCount)
                        };

                        // Malware rows get their category whatever their DirectionId, and stay
                        // pending so that following rows can merge into them.
                        if (row.EventTypeId == 13)
                        {
                            trafficSummary.Category = "TopMalware";
                            continue;
                        }
                        else if (row.DirectionId == 0)
                        {
                            if (row.EventTypeId == 12)
                                trafficSummary.Category = "TopMailRecipient";
                            else if (row.EventTypeId == 15)
                                trafficSummary.Category = "TopSpamRecipient";
                            else if (row.EventTypeId == 14)
                                trafficSummary.Category = "TopMalwareRecipient";
                            else if (row.EventTypeId == 19)
                                trafficSummary.Category = "TopPhishRecipient";
                        }
                        else if (row.DirectionId == 1)
                        {
                            // Direction 1 gives a category only to event type 12. Any other
                            // combination leaves Category null, and the check below then discards
                            // the row.
                            if (row.EventTypeId == 12)
                                trafficSummary.Category = "TopMailSender";
                        }

                        if (!string.IsNullOrEmpty(trafficSummary.Category))
                        {
                            DBService.Insert(trafficSummary, false);
                        }
                        trafficSummary = null;
                    }
                }

                // Writes a malware summary that is still pending when the rows run out.
                if (trafficSummary != null)
                {
                    DBService.Insert(trafficSummary, false);
                }

                // Skipped when no rows were read. The transform starts one day before the earliest
                // fetched date and the cruncher runs at the latest. Both receive the same
                // tenantId, so 0 is passed on when all tenants were patched.
                if(counter > 0)
                {
                    DataTransformer.Do("MailTrafficSummary", tenantId, firstDate.AddDays(-1));
                    new DataCruncher(tenantId).Do("MailTrafficSummary", tenantId, date);
                }
            });
        }
    }

    public class MailTrafficSummaryMap : ClassMapping<MailTrafficSummary>
    {
        public MailTrafficSummaryMap()
        { 
            Table(BaseReportObject.tablePrefix + typeof(MailTrafficSummary).Name.CamelCaseToUnderscroreCase());
            // Two summaries that differ only outside TenantId, SummaryDate, Category and C1 share
            // this key.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.SummaryDate);
                map.Property(x => x.Category);
                map.Property(x => x.C1);
            });
           
            Property(x => x.C2);
            Property(x => x.C3);
            Property(x => x.C4);
            Property(x => x.C5);
            Property(x => x.C6);
            Property(x => x.C7);
            Property(x => x.C8);
            Property(x => x.C9);
            Property(x => x.C10);
            Property(x => x.C11);
            Property(x => x.C12);
            Property(x => x.C13);
            Property(x => x.C14);
            Property(x => x.C15);
            Property(x => x.C16);
            Property(x => x.C17);
            Property(x => x.C18);
            Property(x => x.C19);
            Property(x => x.C20);
            Property(x => x.DlpPolicy);
            Property(x => x.Domain);
            Property(x => x.TransportRule);
        }
    }
}
