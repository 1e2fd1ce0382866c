using System;
using System.Collections.Generic;
using Xunit;
using Zalmevan.Office365.Controllers;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Dashboards
{
    [Collection("Product start")]
    public class CustomDashboardTests
    {
        public CustomDashboardTests(ProductStart start) { }

        // A super admin builds a board with one widget through dashboard/save, reads it back through
        // fetchBoardForId, clones it under a new name (cloneDashboard) and deletes the original (deleteBoard):
        // the clone is a board of its own and outlives the original.
        [Fact]
        public void BoardIsSavedClonedAndDeleted()
        {
            var admin = new Account
            {
                id = 7251, objectId = Guid.NewGuid(), displayName = "Board Admin", loginName = "board.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(admin));
            var name = "Board " + Guid.NewGuid().ToString("N");

            using (DelegationContext.User(admin.id))
            {
                var controller = new CustomDashboardController();
                var saved = controller.SaveBoard(new ClientDashboardModel
                {
                    name = name, schemaVersion = DashboardCacheHelper.latestVersion, acceptWidgets = true,
                    children = new List<WidgetModel> { new WidgetModel { id = 1, w = 4, h = 3, generalProperties = "{}" } }
                });
                Assert.True(saved.profileId > 0);
                var fetched = controller.FetchBoardForId(saved.profileId);
                Assert.Equal(name, fetched.name);
                Assert.Single(fetched.children);

                var clone = controller.CloneDashboard(saved.profileId, "Clone of " + name);
                Assert.NotEqual(saved.profileId, clone.profileId);
                Assert.Equal("Clone of " + name, controller.FetchBoardForId(clone.profileId).name);

                Assert.True(controller.DeleteBoard(saved.profileId) > 0);
                Assert.Null(controller.FetchBoardForId(saved.profileId));
                Assert.Single(controller.FetchBoardForId(clone.profileId).children);
            }
        }
    }
}
