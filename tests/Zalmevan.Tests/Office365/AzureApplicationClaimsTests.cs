using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Xunit;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class AzureApplicationClaimsTests
    {
        public AzureApplicationClaimsTests(ProductStart start) { }

        // The directory reporter hands an application's changed properties, as Graph sends them, to
        // HandleClaimsData: a change of optionalClaims drops the application's stored claims and stores
        // one row per token type and claim; the groups claim carries the groupMembershipClaims value.
        [Fact]
        public void ChangedOptionalClaimsReplaceTheStoredClaimsOfTheApplication()
        {
            using (DelegationContext.App)
            {
                const int tenantId = 931;
                var appObjectId = Guid.NewGuid();
                DBService.TryInsertOrUpdate(new AzureApplicationClaims { tenantId = tenantId, appObjectId = appObjectId, tokenType = "saml2Token", name = "upn", claimsType = "optionalClaims" });

                var changes = JsonConvert.DeserializeObject<Dictionary<string, object>>(@"{
                    ""groupMembershipClaims"": ""SecurityGroup"",
                    ""optionalClaims"": {
                        ""idToken"": [
                            { ""name"": ""groups"", ""source"": null, ""essential"": false, ""additionalProperties"": [ ""sam_account_name"" ] },
                            { ""name"": ""email"", ""source"": null, ""essential"": true, ""additionalProperties"": [] }
                        ],
                        ""accessToken"": [],
                        ""saml2Token"": []
                    }
                }");

                AzureApplication.HandleClaimsData(changes, null, new AzureApplication { tenantId = tenantId, id = appObjectId }, null);

                var claims = DBService.FetchDatabaseItems<AzureApplicationClaims>(Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.Eq("appObjectId", appObjectId)))
                    .ToDictionary(claim => claim.tokenType + "/" + claim.name);
                Assert.Equal(new[] { "idToken/email", "idToken/groups" }, claims.Keys.OrderBy(key => key));

                var groups = claims["idToken/groups"];
                Assert.Equal("Group Membership Claims", groups.claimsType);
                Assert.Equal("SecurityGroup", groups.groupTypes);
                Assert.Equal(new List<string> { "sam_account_name" }, JsonConvert.DeserializeObject<List<string>>(groups.additionalProperties));

                var email = claims["idToken/email"];
                Assert.Equal("optionalClaims", email.claimsType);
                Assert.Null(email.groupTypes);
                Assert.Equal("true", email.essential);
            }
        }

        // A change of the application that leaves requiredResourceAccess alone (here its display name) keeps the stored
        // count of its API permissions.
        [Fact]
        public void AChangeWithoutPermissionsKeepsThePermissionCount()
        {
            using (DelegationContext.App)
            {
                const int tenantId = 931;
                var app = new AzureApplication { tenantId = tenantId, id = Guid.NewGuid(), totalPermissions = 3 };
                Assert.True(DBService.Insert(app));

                AzureApplication.HandlePermissionsData(tenantId, new Dictionary<string, object> { ["displayName"] = "Renamed" }, app, app, DirectoryObjectType.AzureApplication);

                Assert.Equal(3, DBService.FetchDatabaseFirstItem<AzureApplication>(Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.Eq("objectId", app.id))).totalPermissions);
            }
        }
    }
}
