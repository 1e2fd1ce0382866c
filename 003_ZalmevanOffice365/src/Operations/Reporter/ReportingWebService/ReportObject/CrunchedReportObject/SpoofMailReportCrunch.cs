/*
 * Holds one daily spoof-mail summary row per tenant, built from SpoofMailReport rows, together
 * with its NHibernate mapping. Attributes on the key and total fields name a projection type and a
 * source property: Date and Period for the key, a distinct count of SendingInfrastructure, and a
 * sum of MessageCount. CustomProjections supplies the remaining eight counts as conditional sums,
 * each given an alias that matches a property name. Equals and GetHashCode use the same three
 * fields that the mapping declares as its composite key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlTypes;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject.CrunchedReportObject
{
    /// <summary>
    /// Daily is the only period type declared for this aggregate.
    /// </summary>
    [AggregationPeriodTypes(new PeriodType[] { PeriodType.Daily })]
    public class SpoofMailReportCrunch : BaseReportObject
    {
        //Key

        [Scope("TenantId")]
        public override int TenantId { get; set; }

        [PeriodicAggregation(ProjectionType.Date, "Date")]
        public virtual DateTime Date { get; set; }

        [PeriodicAggregation(ProjectionType.Period, null)]
        public virtual int Period { get; set; }

        //Non-Key

        [PeriodicAggregation(ProjectionType.CountDistinct, "SendingInfrastructure")]
        public virtual int TotalDomainCount { get; set; }

        // Counts without an attribute are filled from CustomProjections, by matching its aliases
        // to these property names.
        public virtual int PassedDomainCount { get; set; }

        public virtual int FailedDomainCount { get; set; }

        public virtual int InternalDomainCount { get; set; }

        public virtual int ExternalDomainCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "MessageCount")]
        public virtual int TotalMailCount { get; set; }

        public virtual int GoodMailCount { get; set; }

        public virtual int SpamMailCount { get; set; }

        public virtual int InternalMailCount { get; set; }

        public virtual int ExternalMailCount { get; set; }

        //
        // Objects values comparison override methods
        //   
        public override bool Equals(object obj)
        {
            // A non-null object of another type throws InvalidCastException here. With null, the
            // ?. yields a null TenantId, which never equals an int, so the result is false.
            SpoofMailReportCrunch otherObj = (SpoofMailReportCrunch)obj;
            // Equality uses only the composed key: tenant, date and period. The counts are ignored.
            if (otherObj?.TenantId == TenantId && otherObj.Date == Date && otherObj.Period == Period)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // The hash uses the same three fields as Equals, so equal objects hash alike. If a
            // field is added to Equals, add it here too.
            return String.Join("|", new List<object>() { this.TenantId, this.Date, this.Period }).GetHashCode();
        }

        //
        //Custom projections for SpoofMailReport aggregation
        //
        [PeriodicAggregation(ProjectionType.Custom, "SpoofMailReport")]
        public static Dictionary<IProjection, string> CustomProjections()
        {
            // Each value is the alias of a target property; an alias that matches no property name
            // leaves that count unfilled.
            Dictionary<IProjection, string> projections = new Dictionary<IProjection, string>();

            // Each matching row adds 1 and every other row adds 0, so this counts rows, not
            // distinct domains. For rows pass, fail and pass, PassedDomainCount is 2 and
            // FailedDomainCount is 1.
            projections.Add(Projections.Sum(Projections.Conditional(Restrictions.Where<SpoofMailReport>(x => x.CompAuthResult == "pass"), Projections.Constant(1), Projections.Constant(0))), "PassedDomainCount");
            projections.Add(Projections.Sum(Projections.Conditional(Restrictions.Where<SpoofMailReport>(x => x.CompAuthResult == "fail"), Projections.Constant(1), Projections.Constant(0))), "FailedDomainCount");
            // Rows whose SpoofType is neither "Internal" nor "External" fall into neither count.
            projections.Add(Projections.Sum(Projections.Conditional(Restrictions.Where<SpoofMailReport>(x => x.SpoofType == "Internal"), Projections.Constant(1), Projections.Constant(0))), "InternalDomainCount");
            projections.Add(Projections.Sum(Projections.Conditional(Restrictions.Where<SpoofMailReport>(x => x.SpoofType == "External"), Projections.Constant(1), Projections.Constant(0))), "ExternalDomainCount");
            // Matching rows add their MessageCount. For rows (GoodMail, 4), (CaughtAsSpam, 3) and
            // (GoodMail, 2), GoodMailCount is 6 and SpamMailCount is 3. Rows with any other Action
            // still count toward TotalMailCount.
            projections.Add(Projections.Sum(Projections.Conditional(Restrictions.Where<SpoofMailReport>(x => x.Action == "GoodMail"), Projections.Property("MessageCount"), Projections.Constant(0))), "GoodMailCount");
            projections.Add(Projections.Sum(Projections.Conditional(Restrictions.Where<SpoofMailReport>(x => x.Action == "CaughtAsSpam"), Projections.Property("MessageCount"), Projections.Constant(0))), "SpamMailCount");
            projections.Add(Projections.Sum(Projections.Conditional(Restrictions.Where<SpoofMailReport>(x => x.SpoofType == "Internal"), Projections.Property("MessageCount"), Projections.Constant(0))), "InternalMailCount");
            projections.Add(Projections.Sum(Projections.Conditional(Restrictions.Where<SpoofMailReport>(x => x.SpoofType == "External"), Projections.Property("MessageCount"), Projections.Constant(0))), "ExternalMailCount");

            return projections;
        }
    }

    //
    // Mapping Class
    //
    public class SpoofMailReportCrunchMap : ClassMapping<SpoofMailReportCrunch>
    {
        public SpoofMailReportCrunchMap()
        {
            // The table name follows the same pattern as the other crunched maps: prefix, "c_",
            // then the converted class name.
            Table(BaseReportObject.tablePrefix + "c_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SpoofMailReportCrunch).Name));
            // This key must stay in step with the fields used in Equals and GetHashCode.
            ComposedId(id =>
            {
                id.Property(x => x.TenantId);
                id.Property(x => x.Date);
                id.Property(x => x.Period);
            });
            Property(x => x.TotalDomainCount);
            Property(x => x.PassedDomainCount);
            Property(x => x.FailedDomainCount);
            Property(x => x.InternalDomainCount);
            Property(x => x.ExternalDomainCount);
            Property(x => x.TotalMailCount);
            Property(x => x.GoodMailCount);
            Property(x => x.SpamMailCount);
            Property(x => x.InternalMailCount);
            Property(x => x.ExternalMailCount);
        }
    }
}
