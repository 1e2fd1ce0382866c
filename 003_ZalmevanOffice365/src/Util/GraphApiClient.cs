/*
 * Wraps Azure AD Graph calls for one tenant: listing domains, reading directory role templates and
 * roles as raw JSON, activating a role from a template, and adding a user to a role. Reads and the
 * activation go through GraphApiHttpClient with URLs built from the Graph base endpoint, while the
 * membership change uses an ActiveDirectoryClient. Only GetDomains catches failures; the other
 * methods let exceptions reach the caller.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.CommonLib.Config;
using Zalmevan.Office365.Operations.Auth;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Util
{
    public class GraphApiClient
    {
        /// <summary>
        /// Shape of each entry in the domains response's value array, filled by GetDomains when it
        /// deserializes that array.
        /// </summary>
        public class Domain
        {
            public virtual string name {  get; set; }  
            public virtual string authenticationType { get; set; }
            public virtual string availabilityStatus { get; set; }
            public virtual string id { get; set; }
            public virtual bool isAdminManaged { get; set; }
            public virtual bool isDefault { get; set; }
            public virtual bool isInitial { get; set; }
            public virtual bool isRoot { get; set; }
            public virtual bool isVerified { get; set; }
            public virtual Object state { get; set; }
            public virtual List<string> supportedServices { get; set; }

        }

        /// <summary>
        /// Typed dynamic, so members are resolved at run time: a mistyped member name fails only
        /// when it is read.
        /// </summary>
        private static readonly dynamic EndPoint = new
        {
            directoryRole = Office365Constants.EndPoint.graphApi + "/myorganization/directoryRoles",
            directoryRoleTemplate = Office365Constants.EndPoint.graphApi + "/myorganization/directoryRoleTemplates",
            domain = Office365Constants.EndPoint.graphApi + "/myorganization/domains"
        };

        /// <summary>
        /// Fetches the domains JSON, takes its value array and deserializes it. Any failure,
        /// including a response without value (indexing gives null, so ToString throws), is logged
        /// and yields an empty list, so an empty result can mean either no domains or an error.
        /// </summary>
        public static List<Domain> GetDomains(int tenantId)
        {
            try
            {
                string result = GraphApiHttpClient.Get(tenantId, EndPoint.domain);

                Newtonsoft.Json.Linq.JObject jObject = Newtonsoft.Json.Linq.JObject.Parse(result);

                string directoryRolesJSON = jObject["value"].ToString();

                return directoryRolesJSON.DeserializeFromJson<List<Domain>>(true);

            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new List<Domain>();
            }
        }

        /// <summary>
        /// Returns the response body unparsed, leaving JSON handling to the caller.
        /// </summary>
        public static string GetDirectoryRoleTemplates(int tenantId)
        {
            return GraphApiHttpClient.Get(tenantId, EndPoint.directoryRoleTemplate);
        }

        public static string GetAvailableDirectoryRoles(int tenantId)
        {
            return GraphApiHttpClient.Get(tenantId, EndPoint.directoryRole);
        }


        /// <summary>
        /// Sends a body holding only roleTemplateId, which turns a template into a directory role
        /// for the tenant.
        /// </summary>
        public static string ActivateDirectoryRole(int tenantId, string roleTemplateId)
        {
            Dictionary<string, string> keyValuePair = new Dictionary<string, string>();
            keyValuePair.Add("roleTemplateId", roleTemplateId);
            return GraphApiHttpClient.Post(tenantId, AzureAppInfo.DirectoryWrite, EndPoint.directoryRole, null, null, keyValuePair);
        }

        /// <summary>
        /// Both objects are looked up first, so a missing user or role throws ArgumentException
        /// before anything is changed.
        /// </summary>
        public static async Task<bool> AddRoleToUser(int tenantId, string roleObjectId, string userObjectId)
        {
            ActiveDirectoryClient adClient = AzureGraphUtil.GetADClientForGraph(tenantId);

            var user = await adClient.Users.GetByObjectId(userObjectId).ExecuteAsync() as User;
            if (user == null)
            {
                throw new ArgumentException("User is not found with the given ObjectId " + userObjectId);
            }

            var directoryRole = await adClient.DirectoryRoles.GetByObjectId(roleObjectId).ExecuteAsync() as DirectoryRole;
            if (directoryRole == null)
            {
                throw new ArgumentException("Role is not found with the given ObjectId " + roleObjectId);
            }

            directoryRole.Members.Add(user);

            // Runs UpdateAsync to completion on its own context before the method returns true.
            AsyncContext.Run(() => directoryRole.UpdateAsync());

            return true;
        }
    }
}
