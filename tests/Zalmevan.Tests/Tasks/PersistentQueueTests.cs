using System;
using System.Threading.Tasks;
using Xunit;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Queue;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Tasks
{
    [Collection("Product start")]
    public class PersistentQueueTests
    {
        public PersistentQueueTests(ProductStart start) { }

        // Two items of one type are queued and the handler throws on the first: the second still runs.
        [Fact]
        public void ItemAfterOneWhoseHandlerThrowsStillRuns()
        {
            var ran = new TaskCompletionSource<string>();
            PersistentQueue.RegisterCallback<PersistentQueueTests>(value => value == "fails" ? throw new InvalidOperationException(value) : ran.TrySetResult(value));
            using (DelegationContext.App)
            {
                PersistentQueue.Process<PersistentQueueTests>("fails");
                PersistentQueue.Process<PersistentQueueTests>("runs");
            }
            Assert.True(ran.Task.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("runs", ran.Task.Result);
        }
    }
}
