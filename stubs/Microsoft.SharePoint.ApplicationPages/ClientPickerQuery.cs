// Stands in for Microsoft.SharePoint.ApplicationPages.ClientPickerQuery (SharePoint Online CSOM people picker), which is
// not served. Only the members the callers use; it resolves against the users and groups of the in-memory sites.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.ApplicationPages.ClientPickerQuery
{
    public class PeoplePickerQuerySettings
    {
        public bool IsSharing { get; set; }
    }

    public class ClientPeoplePickerQueryParameters
    {
        public bool AllowEmailAddresses { get; set; }
        public bool AllowMultipleEntities { get; set; }
        public int MaximumEntitySuggestions { get; set; }
        public PrincipalSource PrincipalSource { get; set; }
        public PrincipalType PrincipalType { get; set; }
        public PeoplePickerQuerySettings QuerySettings { get; set; }
        public string QueryString { get; set; }
        public bool Required { get; set; }
        public int SharePointGroupID { get; set; }
    }

    public static class ClientPeoplePickerWebServiceInterface
    {
        static JObject Entity(string key, string displayText, string email, string entityType) => new JObject
        {
            ["Key"] = key,
            ["DisplayText"] = displayText,
            ["IsResolved"] = true,
            ["EntityType"] = entityType,
            ["EntityData"] = new JObject { ["Email"] = email },
        };

        /// <summary>The principals of the context's tenant whose login, name or e-mail contains the query.</summary>
        static List<JObject> Search(ClientRuntimeContext context, ClientPeoplePickerQueryParameters p)
        {
            var query = p.QueryString ?? "";
            var tenant = SharePointOnlineFarm.TenantName(context.Url);
            var found = new List<JObject>();
            var sites = SharePointOnlineFarm.SitesOf(tenant).ToList();
            if (p.PrincipalType.HasFlag(PrincipalType.User))
                foreach (var u in sites.SelectMany(s => s.RootWeb.SiteUsers.Items).Where(u => u.PrincipalType == PrincipalType.User))
                    if (Matches(query, u.LoginName, u.Title, u.Email) && !found.Any(f => (string)f["Key"] == u.LoginName))
                        found.Add(Entity(u.LoginName, u.Title, u.Email, "User"));
            if (p.PrincipalType.HasFlag(PrincipalType.SecurityGroup))
                foreach (var g in sites.SelectMany(s => s.RootWeb.SiteUsers.Items).Where(u => u.PrincipalType == PrincipalType.SecurityGroup))
                    if (Matches(query, g.LoginName, g.Title, g.Email) && !found.Any(f => (string)f["Key"] == g.LoginName))
                        found.Add(Entity(g.LoginName, g.Title, g.Email, "SecGroup"));
            if (found.Count == 0 && p.AllowEmailAddresses && query.Contains('@'))
                found.Add(Entity("i:0#.f|membership|" + query, query, query, "User"));
            return found.Take(p.MaximumEntitySuggestions > 0 ? p.MaximumEntitySuggestions : int.MaxValue).ToList();
        }

        static bool Matches(string query, params string[] values) =>
            values.Any(v => !string.IsNullOrEmpty(v) && (v.Contains(query, StringComparison.OrdinalIgnoreCase) || query.Contains(v, StringComparison.OrdinalIgnoreCase)));

        /// <summary>A JSON array of the matching entities.</summary>
        public static ClientResult<string> ClientPeoplePickerSearchUser(ClientRuntimeContext context, ClientPeoplePickerQueryParameters queryParams)
        {
            var result = new ClientResult<string>();
            context.Enqueue(() => result.Value = new JArray(Search(context, queryParams)).ToString());
            return result;
        }

        /// <summary>The one entity the query resolves to, as a JSON object; an unresolved entity when nothing matches.</summary>
        public static ClientResult<string> ClientPeoplePickerResolveUser(ClientRuntimeContext context, ClientPeoplePickerQueryParameters queryParams)
        {
            var result = new ClientResult<string>();
            context.Enqueue(() =>
            {
                var hit = Search(context, queryParams).FirstOrDefault();
                result.Value = (hit ?? new JObject { ["Key"] = queryParams.QueryString, ["DisplayText"] = queryParams.QueryString, ["IsResolved"] = false }).ToString();
            });
            return result;
        }
    }
}
