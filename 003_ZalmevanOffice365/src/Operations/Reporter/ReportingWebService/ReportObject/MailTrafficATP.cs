/*
 * Holds one MailTrafficATP report row keyed by tenant, date, direction id, verdict source id and
 * event type. Transform turns the Direction and VerdictSource text into those two ids. CleanUpData
 * removes a tenant's rows from a given date onward, first in this table and then in the
 * MailTrafficATPTransform table. Both methods log their failures and do not rethrow them.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.Config;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTrafficATP : BaseReportObject
    {
        #region Virtual Properties
        public virtual DateTime Date { get; set; }
        public virtual int DirectionId { get; set; }
        public virtual int MessageCount { get; set; }
        public virtual string Organization { get; set; }
        #endregion

        #region Computed Properties
        public virtual string Direction { get; set; }        
        public virtual string VerdictSource { get; set; }
        public virtual int VerdictSourceId { get; set; }
        public virtual string EventType { get; set; }
        #endregion

        #region Overridden methods
        public override bool Equals(object obj)
        {
            // The cast throws for an argument that is not MailTrafficATP, and a null argument
            // fails the TenantId test before the other members are read.
            MailTrafficATP MailTrafficATP = (MailTrafficATP)obj;
            if (MailTrafficATP?.TenantId == TenantId &&
                MailTrafficATP.Date == Date &&
                MailTrafficATP.DirectionId == DirectionId &&
                MailTrafficATP.VerdictSourceId == VerdictSourceId &&
                MailTrafficATP.EventType == EventType)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // EventType is compared in Equals but left out of this hash. Equal objects still hash
            // alike, and rows that differ only by EventType share a hash.
            return string.Join("|",
                new List<object>() {
                    TenantId,
                    Date,
                    DirectionId,
                    VerdictSourceId
                }).GetHashCode();
        }

        public override void Transform(params object[] parameters)
        {
            try
            {
                // If this parse throws, the next line is skipped, so VerdictSourceId also keeps
                // its previous value.
                DirectionId = EnumUtil.intEnumParser<MailDirection>(Direction, MailDirection.Unknown);
                VerdictSourceId = EnumUtil.intEnumParser<MailVerdictSources>(VerdictSource, MailVerdictSources.Unknown);
            }
            catch (Exception e)
            {
                Log.Error("Exception thrown when tranforming the MailTrafficATP object");
                Log.Exception(e);
            }
        }

        public override void CleanUpData(int tenantId, DateTime deleteFrom)
        {
            try
            {
                Log.Info($"Cleaning up data for MailTrafficATP from {deleteFrom}");
                SimpleExpression tenantIdCriterion = Restrictions.Eq("TenantId", tenantId);
                // "TenantId" and "Date" are mapped property names given as strings, so renaming
                // those properties means changing these strings too. Ge keeps rows dated exactly
                // deleteFrom inside the range.
                int no = DBService.DeleteDatabaseItems<MailTrafficATP>(Restrictions.And(tenantIdCriterion, Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailTrafficATP table:{no}");

                // Runs only if the first delete succeeded; an exception there skips this delete
                // and is swallowed by the catch.
                no = DBService.DeleteDatabaseItems<MailTrafficATPTransform>(Restrictions.And(tenantIdCriterion, Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailTrafficATPTransform table:{no}");
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception thrown when trying to cleaning up the data in MailTrafficATP");
            }
        }
        #endregion
    }
}
