/*
 * Holds one MailTrafficPolicy row, keyed by tenant, date, TransportRule, DlpPolicy, event type and
 * direction id. Transform derives DirectionId from the Direction text. CleanUpData deletes a
 * tenant's rows dated deleteFrom or later, here and in the MailTrafficPolicyTransform table. Both
 * methods log errors rather than rethrowing them.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.Config;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTrafficPolicy : BaseReportObject
    {
        #region Virtual Properties
        public virtual string Action { get; set; }
        public virtual string AggregateBy { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string Direction { get; set; }
        public virtual int DirectionId { get; set; }
        public virtual string DlpPolicy { get; set; }
        public virtual string Domain { get; set; }
        public virtual string EventType { get; set; }
        public virtual int MessageCount { get; set; }
        public virtual string Organization { get; set; }
        public virtual string SummarizeBy { get; set; }
        public virtual string TransportRule { get; set; }
        #endregion        

        #region Overridden methods
        public override bool Equals(object obj)
        {
            // Only MailTrafficPolicy or null may be passed. The string members are compared by
            // value with ==, which treats null and an empty string as different.
            MailTrafficPolicy MailTrafficPolicy = (MailTrafficPolicy)obj;
            if (MailTrafficPolicy?.TenantId == TenantId &&
                MailTrafficPolicy.Date == Date &&
                MailTrafficPolicy.TransportRule == TransportRule &&
                MailTrafficPolicy.DlpPolicy == DlpPolicy &&
                MailTrafficPolicy.EventType == EventType &&
                MailTrafficPolicy.DirectionId == DirectionId
                )
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Every member that Equals compares is joined here, so equal objects produce equal
            // strings. Null strings join as empty, so a null TransportRule and a "" TransportRule
            // hash alike even though Equals tells them apart.
            return string.Join("|",
                new List<object>() {
                    TenantId,
                    Date,
                    TransportRule,
                    DlpPolicy,
                    EventType,
                    DirectionId
                }).GetHashCode();
        }

        public override void Transform(params object[] parameters)
        {
            try
            {
                // DirectionId is part of the composite key in MailTrafficPolicyMap, so this parse
                // sets a key column. If the parse throws, DirectionId keeps its earlier value.
                DirectionId = EnumUtil.intEnumParser<MailDirection>(Direction, MailDirection.Unknown);
            }
            catch (Exception e)
            {
                Log.Error("Exception thrown when tranforming the MailTrafficPolicy object");
                Log.Exception(e);
            }
        }

        public override void CleanUpData(int tenantId, DateTime deleteFrom)
        {
            try
            {
                Log.Info($"Cleaning up data for MailTrafficPolicy from {deleteFrom}");
                SimpleExpression tenantIdCriterion = Restrictions.Eq("TenantId", tenantId);
                // The tenant criterion is built once and combined with the date bound for both
                // deletes; Ge makes that bound inclusive.
                int no = DBService.DeleteDatabaseItems<MailTrafficPolicy>(Restrictions.And(tenantIdCriterion, Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailTrafficPolicy table:{no}");

                // Skipped when the first delete throws. In every failure case the catch logs and
                // returns, so callers get no sign of the failure beyond the log.
                no = DBService.DeleteDatabaseItems<MailTrafficPolicyTransform>(Restrictions.And(tenantIdCriterion, Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailTrafficPolicyTransform table:{no}");
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception thrown when trying to cleaning up the data in MailTrafficPolicy");
            }
        }
        #endregion
    }
}
