using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.QueryBuilder.Filters;

namespace Zalmevan.Tests.Reporting
{
    public class QueryGeneratorTests
    {
        public class Mailbox
        {
            public bool? litigationHold { get; set; }
        }

        // A rule "litigation hold is empty" (a nullable bool rule with no value) tested on a mailbox whose hold is
        // set: the rule is false, not unanswered.
        [Fact]
        public void EmptyValueRuleIsFalseForANullableBoolThatHasAValue()
        {
            Assert.False(QueryGenerator.GetRestriction(new Mailbox { litigationHold = true }, nameof(Mailbox.litigationHold), ComparisonOperator.EQUALS, null));
        }

        // A filter group with the rule "litigation hold equals true" (a rule on a nullable bool) builds, and holds for
        // a mailbox on hold.
        [Fact]
        public void FilterRuleOnANullableBoolBuildsAndHolds()
        {
            var group = new Group { Rules = { new Rule { Field = nameof(Mailbox.litigationHold), Operator = RuleOperator.Equals, Data = "true" } } };
            Assert.True(group.ToExpressionTree<Mailbox>().Compile()(new Mailbox { litigationHold = true }));
        }
    }
}
