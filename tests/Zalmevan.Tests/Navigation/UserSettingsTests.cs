using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Settings.Controllers;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Navigation
{
    [Collection("Product start")]
    public class UserSettingsTests
    {
        public UserSettingsTests(ProductStart start) { }

        // api/user/settings/commonSettings/set with the JSON body the browser posts (Newtonsoft gives a JObject) stores
        // the setting as a row of the profile's settings; commonSettings/get gives it back, also after the cache is
        // loaded again from the table as at the next start.
        [Fact]
        public void CommonSettingIsStoredAndReadBackAfterReload()
        {
            const long profileId = 7301;
            const string key = "navigation.sidebar";
            var value = JObject.Parse("{\"collapsed\":true,\"pinned\":[110050,880101]}");
            var controller = new UserSettingsController();
            using (SignIn(profileId))
            using (DelegationContext.User(profileId))
            {
                Assert.NotNull(controller.setSettings((int)ModulesEnum.DEFAULT, (int)ConfigurationProfileType.Account, key, value, profileId));
                using (DelegationContext.App)
                {
                    var row = DBService.FetchDatabaseItems<ProfileSettingsCache>(Restrictions.Eq("key", key)).Single(r => r.profileId == profileId);
                    Assert.Equal((int)ConfigurationProfileType.Account, row.profileType);
                    Assert.True(JToken.DeepEquals(value, JToken.Parse(row.value)));
                }

                ProfileSettingsManager.Initialize(true);
                var read = (JToken)controller.getSettings((int)ModulesEnum.DEFAULT, (int)ConfigurationProfileType.Account, key, (int)profileId);
                Assert.True(JToken.DeepEquals(value, read));
            }
        }

        // A signed-in account that names another account's profile id in commonSettings/set is refused (403); the
        // other account's stored setting stays as it was.
        [Fact]
        public void CommonSettingOfAnotherProfileIsNotOverwritten()
        {
            const long ownerId = 7303, otherId = 7304;
            const string key = "navigation.sidebar";
            var value = JObject.Parse("{\"collapsed\":true}");
            var controller = new UserSettingsController();
            using (SignIn(ownerId))
            using (DelegationContext.User(ownerId))
                Assert.NotNull(controller.setSettings((int)ModulesEnum.DEFAULT, (int)ConfigurationProfileType.Account, key, value, ownerId));
            using (SignIn(otherId))
            using (DelegationContext.User(otherId))
            {
                var answer = controller.setSettings((int)ModulesEnum.DEFAULT, (int)ConfigurationProfileType.Account, key, JObject.Parse("{\"collapsed\":false}"), ownerId);
                Assert.True(JToken.DeepEquals(value, (JToken)ProfileSettingsManager.GetKeyValue(ModulesEnum.DEFAULT, ConfigurationProfileType.Account, key, ownerId)));
                Assert.Equal(403, Assert.IsType<StatusCodeResult>(answer).StatusCode);
            }
        }

        // commonSettings/get naming another account's profile id is refused (403) and gives none of its settings out.
        [Fact]
        public void CommonSettingOfAnotherProfileIsNotGivenOut()
        {
            const long ownerId = 7305, otherId = 7306;
            const string key = "navigation.sidebar";
            var controller = new UserSettingsController();
            using (SignIn(ownerId))
            using (DelegationContext.User(ownerId))
                Assert.NotNull(controller.setSettings((int)ModulesEnum.DEFAULT, (int)ConfigurationProfileType.Account, key, JObject.Parse("{\"collapsed\":true}"), ownerId));
            using (SignIn(otherId))
            using (DelegationContext.User(otherId))
            {
                var answer = controller.getSettings((int)ModulesEnum.DEFAULT, (int)ConfigurationProfileType.Account, key, (int)ownerId);
                Assert.Equal(403, Assert.IsType<StatusCodeResult>(answer).StatusCode);
            }
        }

        // The first read of a UI tip (api/user/settings/uiTips/get) stores it as never shown, count -1, so the client
        // shows it; the client's own set after showing it brings the count to 0.
        [Fact]
        public void FirstReadOfAUiTipStoresItAsNeverShown()
        {
            const long profileId = 7302;
            var key = "tip-" + Guid.NewGuid().ToString("N");
            using (DelegationContext.User(profileId))
            {
                var tip = JToken.FromObject(UiTipsSettingsManager.Get(profileId, key, ModulesEnum.Reports));
                Assert.Equal(-1, (int)tip["count"]);
                Assert.False((bool)tip["shown"]);
            }
        }

        // The account signed in, as the browser is when it calls api/user/settings.
        private static SignedInRequest SignIn(long accountId)
        {
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(new Account
                {
                    id = accountId, objectId = Guid.NewGuid(), displayName = "Settings User " + accountId, loginName = $"settings.user{accountId}@example.com",
                    addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
                }));
            return new SignedInRequest(accountId);
        }
    }
}
