using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.QueryBuilder;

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
    }
}
