using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Followups
{
    [Collection("Product start")]
    public class FollowupHandlerTests
    {
        public FollowupHandlerTests(ProductStart start) { }

        public bool Notify(Followup followup, FollowupInfo info) => true;

        // A followup rule added with global properties gives them to each instance scheduled on it, beside the
        // instance's own properties.
        [Fact]
        public void AnInstanceGetsTheGlobalPropertiesOfItsRule()
        {
            using (DelegationContext.App)
            {
                var rule = new FollowupRule { frequencies = new List<FollowupInfo> { new FollowupInfo(1, 2, FollowupPeriod.Day) } };
                var ruleId = FollowupHandler.AddRule(rule, Notify, new Dictionary<string, object> { ["source"] = "rule" });
                Assert.True(FollowupHandler.ScheduleFollowups("instance-1", ruleId, new Dictionary<string, object> { ["notification"] = 5 }));

                var followup = DBService.FetchDatabaseFirstItem<Followup>(Restrictions.Eq("ruleId", ruleId));
                Assert.Equal("rule", followup.dynamicProperties["source"].ToString());
                Assert.Equal("5", followup.dynamicProperties["notification"].ToString());
            }
        }
    }
}
