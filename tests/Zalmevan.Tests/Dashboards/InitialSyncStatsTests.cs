using System.Collections.Generic;
using Xunit;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;

namespace Zalmevan.Tests.Dashboards
{
    public class InitialSyncStatsTests
    {
        public class ScopeStat
        {
            public int scopeId { get; set; }
        }

        public class ScopeRow
        {
            public int scopeId { get; set; }
        }

        // A stat mapping that counts only the rows of the stat's own scope (a run-time condition) counts a row of
        // scope 2 for the stat of scope 2, after a row of scope 1 was checked for the stat of scope 1.
        [Fact]
        public void RunTimeConditionIsCheckedForEachStatAlone()
        {
            var info = new CrunchedStatSouceMappingConfig { reportRules = new List<ReportRule>(), toAppendConditions = "{\"scopeId\":[0,\"scopeId\"]}" };
            Assert.True(InitialSyncStats.CheckReportRule(info, new ScopeStat { scopeId = 1 }, typeof(ScopeRow), new ScopeRow { scopeId = 1 }));
            Assert.True(InitialSyncStats.CheckReportRule(info, new ScopeStat { scopeId = 2 }, typeof(ScopeRow), new ScopeRow { scopeId = 2 }));
        }
    }
}
