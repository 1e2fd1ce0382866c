using System;
using System.Linq;
using System.Threading;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Tasks
{
    [Collection("Product start")]
    public class TaskManagerTests
    {
        public TaskManagerTests(ProductStart start) { }

        // api/task/pause, execute and resume as a super admin calls them, on the product's own test task
        // (TestTaskJob, which TaskInfo registers with every IPeriodicTask): a paused type is refused,
        // a resumed one runs in the background and its task info goes back to idle with one more run.
        [Fact]
        public void PausedTaskTypeIsRefusedAndRunsOnceResumed()
        {
            var admin = new Account
            {
                id = 7001, objectId = Guid.NewGuid(), displayName = "Task Admin", loginName = "task.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(admin));

            using (DelegationContext.User(admin.id))
            {
                var controller = new TaskController();
                const string type = "TestTaskJob";
                const int taskId = 4;

                Assert.True((bool)controller.Pause(type, 0));
                var refused = (TaskResult)controller.Execute(type, taskId);
                Assert.False(refused.isSuccess);
                Assert.Equal("The sync has been paused for running maintenance job", refused.message);
                var before = TaskInfo.Get(type, taskId).triggerCount;

                Assert.True((bool)controller.Resume(type, 0));
                Assert.True(((TaskResult)controller.Execute(type, taskId)).isSuccess);

                var info = TaskInfo.Get(type, taskId);
                for (var i = 0; i < 100 && info.triggerCount == before; i++) Thread.Sleep(100);
                Assert.Equal(before + 1, info.triggerCount);
                Assert.Equal((int)Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus.Idle, info.runStatus);
                Assert.Equal(admin.id, info.executedBy);
            }
        }

        // A task's progress as read back from the database (parameterless constructor) and then given an item
        // limit, as a resumed management run sets it: it keeps only the latest items and counts the finished ones.
        [Fact]
        public void ProgressGivenAnItemLimitLaterKeepsTheLatestItems()
        {
            var progress = new SubTaskProgress<ManagementSubTask> { totalSubTasks = 3, subTaskPercentageQuota = 0 };
            progress.SetItemLimit(2);
            for (var i = 1; i <= 3; i++)
                progress.UpdateProgress(i, new ManagementSubTask { status = SubTaskStatus.Succeeded });

            Assert.Equal(new[] { 2, 3 }, progress.subTaskDetail.Keys.OrderBy(k => k));
            Assert.Equal(2, progress.succeededSubTasks);
        }

        // A sub-task made with the parameterless constructor, as a database read makes it, holds no item log; storing
        // it inserts its row.
        [Fact]
        public void SubTaskWithoutItemLogIsStored()
        {
            var subTask = new ManagementSubTask { executionId = new Random().Next(1_000_000, 1_000_000_000), subTaskId = 1, updateTime = DateTime.UtcNow };
            using (DelegationContext.App)
            {
                subTask.Persist();
                Assert.NotNull(DBService.FetchDatabaseFirstItem<ManagementSubTask>(Restrictions.Eq("executionId", subTask.executionId)));
            }
        }

        // A sub-task stored while its first step is still in progress, as a management run stores it when it moves on
        // to the next item or pauses, then logs its next step: that step becomes the current one and the first stays filed.
        [Fact]
        public void SubTaskStoredMidStepLogsItsNextStep()
        {
            using (DelegationContext.App)
            using (var context = new ManagementTaskContext(0, 0))
            {
                var subTask = new ManagementSubTask { executionId = context.executionId, subTaskId = 1, updateTime = DateTime.UtcNow, executedItemLog = new() };
                subTask.AddExecutionLog(1, "1", "First step", 1, (int)ActionExecutionStatus.inProgress, false, 0);
                subTask.Persist();
                subTask.AddExecutionLog(2, "2", "Second step", 1, (int)ActionExecutionStatus.inProgress, false, 0);

                Assert.Equal(2, subTask.currentExecutionLog.sequenceId);
                Assert.Equal(1, subTask.executedItemLog["1|0"].sequenceId);
            }
        }
    }
}
