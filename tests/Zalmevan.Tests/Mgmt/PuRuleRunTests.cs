using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Mgmt
{
    [Collection("Product start")]
    public class PuRuleRunTests
    {
        // Rule 7001 of config/office365/PuRules.xls publishes each admin audit row (AccountAudit, source Backend)
        // to the product's subscriber callback, which writes the row to the PuRule log.
        const int RuleId = 7001;

        private readonly RealStart real;

        public PuRuleRunTests(ProductStart start, RealStart real) => this.real = real;

        // The rule is loaded by the Office 365 start (PuRules.xls into the rule table, its table config from
        // AzureADPuRuleAttributes.xls, PuRule.Initialize into the cache). A stored audit row replayed through the
        // rules (PuRuleUtil.ResyncForPuRuleProcess) reaches the rule through the organizer's queue, and the
        // subscriber receives the row; a row outside the replayed window does not.
        [Fact]
        public void StoredAuditRowReplayedThroughTheRulesIsPublishedToTheSubscriber()
        {
            Assert.True(PuRulesCache.puRules.ContainsKey(RuleId));
            var inWindow = "purule-" + Guid.NewGuid().ToString("N");
            var before = "purule-" + Guid.NewGuid().ToString("N");
            var start = DateTime.UtcNow.AddSeconds(-1);
            using (DelegationContext.App)
            {
                Assert.True(DBService.Insert(new AccountAudit { actionName = "Edit policy", targetName = before, whatTime = start.AddHours(-1) }));
                Assert.True(DBService.Insert(new AccountAudit { actionName = "Edit policy", targetName = inWindow, whatTime = DateTime.UtcNow }));
                PuRuleUtil.ResyncForPuRuleProcess(start, DateTime.UtcNow.AddSeconds(1), typeof(AccountAudit), AuditDataSource.Backend, AuditDataModule.Office365,
                    typeof(AccountAudit).GetProperty(nameof(AccountAudit.whatTime)), Restrictions.In(nameof(AccountAudit.targetName), new[] { inWindow, before }));
            }

            var log = Path.Combine(Logger.LogFolder, "webapp/PuRule.txt");
            // Each callback entry names the rule and carries the row (as JSON over several lines).
            Func<string, bool> published = target => Read(log).Split("Received callback from PURule").Skip(1)
                .Any(entry => entry.Contains("puRuleId:" + RuleId + " ") && entry.Contains(target));
            for (int i = 0; i < 100 && !published(inWindow); i++)
                Thread.Sleep(200);
            Assert.True(published(inWindow));
            Assert.False(published(before));
        }

        // With more matching rows than the limit, the replay window is the longest listed one within it: of two rows
        // 100 days and 1 day old, with a limit of 1, the 90-day window, not a window of no width.
        [Fact]
        public void BestDurationIsTheLongestWindowWithinTheLimit()
        {
            var old = "purule-" + Guid.NewGuid().ToString("N");
            var recent = "purule-" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                Assert.True(DBService.Insert(new AccountAudit { actionName = "Edit policy", targetName = old, whatTime = DateTime.UtcNow.AddDays(-100) }));
                Assert.True(DBService.Insert(new AccountAudit { actionName = "Edit policy", targetName = recent, whatTime = DateTime.UtcNow.AddDays(-1) }));
                Assert.Equal(90, PuRuleUtil.FindBestDuration(typeof(AccountAudit), typeof(AccountAudit).GetProperty(nameof(AccountAudit.whatTime)), DateTime.UtcNow, 1,
                    default(DateTime), Restrictions.In(nameof(AccountAudit.targetName), new[] { old, recent })));
            }
        }

        // The rule screen's save (PuRuleApi/Add on the started server) answers whether the rule was saved: a body
        // without a rule saves nothing and is answered false.
        [Fact]
        public void AddWithoutARuleAnswersFalse()
        {
            var answer = real.Client.PostAsync("/PuRuleApi/Add", new StringContent("{}", Encoding.UTF8, "application/json")).Result;

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Equal("false", answer.Content.ReadAsStringAsync().Result);
        }

        static string Read(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
