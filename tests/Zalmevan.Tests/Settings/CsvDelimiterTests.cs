using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Zalmevan.ProductCore.Essentials.Settings.Controllers;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Settings
{
    [Collection("Product start")]
    public class CsvDelimiterTests
    {
        public CsvDelimiterTests(ProductStart start) { }

        // A super admin sets the CSV delimiter through api/product/settings/csvDelimiter/Set; a technician who is no
        // super admin is refused, and the next CSV export separates its columns with the super admin's delimiter.
        [Fact]
        public void SuperAdminSetsTheDelimiterThatCsvExportsUse()
        {
            var admin = new Account
            {
                id = 7404, objectId = Guid.NewGuid(), displayName = "Settings Admin", loginName = "settings.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            var technician = new Account
            {
                id = 7405, objectId = Guid.NewGuid(), displayName = "Settings Technician", loginName = "settings.tech@example.com",
                isSuperAdmin = false, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(admin));
                Assert.True(AccountManager.UpdateTechnician(technician));
            }

            var file = Path.Combine(Path.GetTempPath(), "delimiter-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                using (DelegationContext.User(admin.id))
                    Assert.True(new ProductSettingsController().SetCsvDelimiter(";"));
                using (DelegationContext.User(technician.id))
                    Assert.False(new ProductSettingsController().SetCsvDelimiter("|"));
                using (DelegationContext.User(admin.id))
                    Assert.Equal(";", new ProductSettingsController().GetCsvDelimiter());

                var csv = new CsvManager<object>(file, new Dictionary<long, List<string>>
                {
                    { 1, new List<string> { "Name", "string" } }, { 2, new List<string> { "Mail", "string" } }
                });
                csv.Write(new List<Dictionary<int, object>> { new Dictionary<int, object> { { 1, "Ann" }, { 2, "ann@example.com" } } });
                csv.Finish();
                Assert.Equal(new[] { "Name;Mail", "Ann;ann@example.com" }, File.ReadAllLines(file));
            }
            finally
            {
                using (DelegationContext.User(admin.id))
                    new ProductSettingsController().SetCsvDelimiter(",");
                File.Delete(file);
            }
        }
    }
}
