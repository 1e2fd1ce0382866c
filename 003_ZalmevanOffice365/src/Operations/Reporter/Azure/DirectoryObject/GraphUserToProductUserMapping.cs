/*
 * Declares which property of a Microsoft Graph user supplies each property of a ProductUser,
 * registering every pair in the constructor through the ObjectMapping base so the full mapping
 * exists once an instance is built.
 */
using Zalmevan.ProductCore.Essentials.CommonSettings.Impl;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Microsoft.Graph.Models;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class GraphUserToProductUserMapping : ObjectMapping<ProductUser, Microsoft.Graph.Models.User>
    {
        public GraphUserToProductUserMapping()
        {
            // Graph's Id feeds ObjectId; most other pairs share a name, while Mobile and
            // securityIdentifier draw on differently named Graph members.
            MapProperty(x => x.ObjectId, x => x.Id);
            MapProperty(x => x.City, x => x.City);
            MapProperty(x => x.CompanyName, x => x.CompanyName);
            MapProperty(x => x.Country, x => x.Country);
            MapProperty(x => x.AccountEnabled, x => x.AccountEnabled);
            MapProperty(x => x.DisplayName, x => x.DisplayName);
            MapProperty(x => x.Department, x => x.Department);
            // ManagerId is read through the nested Manager object rather than from a flat field on
            // the user.
            MapProperty(x => x.ManagerId, x => x.Manager.Id);
            MapProperty(x => x.Mobile, x => x.MobilePhone);
            MapProperty(x => x.GivenName, x => x.GivenName);
            MapProperty(x => x.UserPrincipalName, x => x.UserPrincipalName);
            MapProperty(x => x.Mail, x => x.Mail);
            MapProperty(x => x.securityIdentifier, x => x.OnPremisesSecurityIdentifier);
            MapProperty(x => x.JobTitle, x => x.JobTitle);
            MapProperty(x => x.State, x => x.State);
        }
    }
}
