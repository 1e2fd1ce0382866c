/*
 * Holds one MailflowStatus row keyed by tenant, date, direction id and event type. Transform fills
 * DirectionId from the Direction text, and Equals and GetHashCode use the same four key values.
 * CleanUpData removes a tenant's rows from deleteFrom onward, first in this table and then in the
 * MailflowStatusTransform table.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.Config;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailflowStatus : BaseReportObject
    {
        #region Virtual Properties
        public virtual DateTime Date { get; set; }
        public virtual string Direction { get; set; }
        public virtual string Organization { get; set; }
        #endregion

        #region Computed Properties        
        public virtual int DirectionId { get; set; }       
        public virtual string EventType { get; set; }        
        public virtual int MessageCount { get; set; }
        #endregion

        #region Overridden methods
        public override bool Equals(object obj)
        {
            // The cast throws for an argument that is not MailflowStatus, and a null argument
            // stops at the TenantId comparison.
            MailflowStatus MailflowStatus = (MailflowStatus)obj;
            if (MailflowStatus?.TenantId == TenantId &&
                MailflowStatus.Date == Date &&
                MailflowStatus.DirectionId == DirectionId &&
                MailflowStatus.EventType == EventType)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // For example, tenant 3, direction id 2 and event type "x" join to "3|<date text>|2|x"
            // before hashing; a null EventType adds an empty last field.
            return string.Join("|",
                new List<object>() {
                    TenantId,
                    Date,
                    DirectionId,
                    EventType
                }).GetHashCode();
        }

        public override void Transform(params object[] parameters)
        {
            try
            {
                // Direction itself is not mapped in MailflowStatusMap, so this id is the only
                // direction value stored, and it is part of the row's key.
                DirectionId = EnumUtil.intEnumParser<MailDirection>(Direction, MailDirection.Unknown);
            }
            catch (Exception e)
            {
                Log.Error("Exception thrown when tranforming the MailflowStatus object");
                Log.Exception(e);
            }
        }

        public override void CleanUpData(int tenantId, DateTime deleteFrom)
        {
            try
            {
                Log.Info($"Cleaning up data for MailflowStatus from {deleteFrom}");
                SimpleExpression tenantIdCriterion = Restrictions.Eq("TenantId", tenantId);
                // Removes rows that match tenantId and have a Date at or after deleteFrom; the
                // returned count is only logged.
                int no = DBService.DeleteDatabaseItems<MailflowStatus>(Restrictions.And(tenantIdCriterion, Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailflowStatus table:{no}");

                // Uses the same tenant criterion with a new date bound, and does not run if the
                // first delete throws.
                no = DBService.DeleteDatabaseItems<MailflowStatusTransform>(Restrictions.And(tenantIdCriterion, Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailflowStatusTransform table:{no}");
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception thrown when trying to cleaning up the data in MailflowStatus");
            }
        }
        #endregion
    }
}
