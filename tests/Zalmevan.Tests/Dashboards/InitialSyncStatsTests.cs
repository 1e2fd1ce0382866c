using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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

        // The end of a run (InsertAndClearCache) waits for a row of that run that is being prepared, which holds the
        // run's cache as Prepare locks it, instead of pushing and removing the run's caches under it.
        [Fact]
        public void EndOfRunWaitsForTheRowBeingPrepared()
        {
            var run = "run-" + Guid.NewGuid().ToString("N");
            InitialSyncStats.InitializeCache(run);
            Task end;
            lock (InitialSyncStats.statsCaches[run])
            {
                end = Task.Run(() => InitialSyncStats.InsertAndClearCache(run));
                Assert.False(end.Wait(500));
                Assert.True(InitialSyncStats.processedCount.ContainsKey(run));
            }
            Assert.True(end.Wait(10000));
            Assert.False(InitialSyncStats.statsCaches.ContainsKey(run));
        }
    }
}
