using System.Collections.Generic;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    public class MappingFilterTests
    {
        // A precomputed source is used only when the report's filters match the ones it was built with: a "like"
        // filter on another text that merely shares its letters does not match.
        [Fact]
        public void LikeFilterOnAnotherTextIsNotTheSameFilter()
        {
            var stored = new Filter("department", "like", "%sales%");
            Assert.False(stored.Equals(new Filter("department", "like", "%ales%")));
            Assert.True(stored.Equals(new Filter("department", "like", "%sales%")));
        }

        // A source whose columns keep the aggregation they are asked for, under another name.
        private class RenamingSourceMapper : AbstractSourceMapper
        {
            public RenamingSourceMapper() : base(typeof(object), typeof(object)) { }
            public override IAlterntiveColumn getALternativeColumn(IAlternativeColumnInput input) =>
                new AlterntiveColumnOutput { baseClassType = typeof(object), targetColumnName = "alt_" + input.getColumnName(), sourceAggregationType = input.getAggregationType() };
            public override bool checkIntegrity() => true;
            public override List<ICriterion> getFilersTobeRemoved() => new List<ICriterion>();
            public override List<ICriterion> getFiltersShouldBePresent() => new List<ICriterion>();
            public override List<ICriterion> getFilersToBeAdded() => new List<ICriterion>();
        }

        // A count over an expression is taken over that expression on the source's column.
        [Fact]
        public void CountOverAnExpressionCountsTheSourceColumn()
        {
            RegisterProjectionTransformerFunctions.init();
            var output = RegisterProjectionTransformerFunctions.CountProjection(new ProjectionInput
            {
                projection = Projections.Count(Projections.Property("mailboxId")),
                abstractSourceMapper = new RenamingSourceMapper()
            });

            Assert.True(output.isSucess);
            Assert.IsType<CountProjection>(output.alternativeProjection);
            Assert.Contains("alt_mailboxId", output.alternativeProjection.ToString());
        }
    }

    [Collection("Product start")]
    public class MappingFilterRuleTests
    {
        public MappingFilterRuleTests(ProductStart start) { }

        // The filter a summary table was filled under is kept as report rules: a like pattern with its wildcard in
        // front matches the texts that end with the rest, and one with its wildcard at the end those that start with it.
        [Fact]
        public void OneSidedLikeFilterKeepsItsDirection()
        {
            AdminAuditReport.Define();
            Assert.Equal((int)ComparisonOperator.EndsWith,
                AggregationFrameWorkMetaDataCollection.gerReportRuleFromICriterion(Restrictions.Like("targetName", "%@example.com"), AdminAuditReport.Model).condition);
            Assert.Equal((int)ComparisonOperator.StartsWith,
                AggregationFrameWorkMetaDataCollection.gerReportRuleFromICriterion(Restrictions.Like("targetName", "admin%"), AdminAuditReport.Model).condition);
        }
    }
}
