/*
 * Calls the Microsoft Graph v1.0 servicePrincipals endpoints for one tenant: lookups, creation,
 * app role assignment, password add and remove, and transitive membership. Every URL starts from
 * the tenant's Graph endpoint, and the bearer header comes from GetHeader unless a caller passes
 * its own headers to an overload. Responses are deserialized with Newtonsoft into local data
 * types. Most methods log any exception and return null, so null means failure to callers.
 * AddPassWord, RemovePassWord and AddDirecoryRoleMember have no try block, so their exceptions
 * reach the caller. AuthorizeServicePrincipal1 combines GetByAppId and AssignRole to grant an
 * application's required app roles.
 */
#nullable disable
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Data;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Util;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Requests;
public class ServicePrincipalReq
{
    private static string GetServicePrincipalBaseUrl(int tenantId) =>  $"{MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(tenantId)}v1.0/servicePrincipals/";

    /// <summary>
    /// Blocks on both async token calls. The cached Graph token is used only when the first call
    /// returns null; an empty string from the first source does not fall back. Without a usable
    /// token this returns null, and callers then pass null headers to HttpUtil.
    /// </summary>
    public static Dictionary<string, string> GetHeader(int tenantId)
    {
        var token = AzureAppInfo.GetTokenForMicrosoftGraphAppAsync(tenantId).Result ?? ServiceApplicationInfoCache.GetTokenForGraph(tenantId).Result;
        if (token.IsNullOrEmpty())
            return null;
        return new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {token}" }
        };
    }

    public static ServicePrincipal GetByAppId(int tenantId, string appId)
    {
        ServicePrincipal servicePrincipal = null;
        try
        {
            // Single quotes are doubled to escape the OData string literal, so O'Neil becomes
            // 'O''Neil'. Only the first match is returned.
            var jsonResponse = HttpUtil.Get(GetServicePrincipalBaseUrl(tenantId) + $"?$filter=appId eq '{appId?.Replace("'", "''")}'",
                headers: GetHeader(tenantId));
            var response = JsonConvert.DeserializeObject<GraphResponse<ServicePrincipal>>(jsonResponse);
            if (response != null && response.value != null && response.value.Count > 0)
            {
                servicePrincipal = response.value[0];
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return servicePrincipal;
    }

    public static ServicePrincipal GetById(int tenantId, string servicePrincipalObjectId)
    {
        return GetById(tenantId, servicePrincipalObjectId, GetHeader(tenantId));
    }

    /// <summary>
    /// This overload lets a caller that already holds headers reuse them instead of fetching a
    /// token again. The body is read as one object, not as a value list.
    /// </summary>
    public static ServicePrincipal GetById(int tenantId, string servicePrincipalObjectId, Dictionary<string, string> headers)
    {
        ServicePrincipal servicePrincipal = null;
        try
        {
            var jsonResponse = HttpUtil.Get(GetServicePrincipalBaseUrl(tenantId) + servicePrincipalObjectId,
                headers: headers);
            var sp = JsonConvert.DeserializeObject<ServicePrincipal>(jsonResponse);
            servicePrincipal = sp;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return servicePrincipal;
    }

    public static ServicePrincipal GetByDisplayName(int tenantId, string displayName)
    {
        return GetByDisplayName(tenantId, displayName, GetHeader(tenantId));
    }

    public static ServicePrincipal GetByDisplayName(int tenantId, string displayName, Dictionary<string, string> headers)
    {
        ServicePrincipal servicePrincipal = null;
        try
        {
            // Uses the same quote escaping as GetByAppId and keeps the first principal returned
            // for that display name.
            var jsonResponse = HttpUtil.Get(GetServicePrincipalBaseUrl(tenantId) + $"?$filter=displayname eq '{displayName?.Replace("'", "''")}'",
                headers: headers);
            var response = JsonConvert.DeserializeObject<GraphResponse<ServicePrincipal>>(jsonResponse);
            if (response != null && response.value != null && response.value.Count > 0)
            {
                servicePrincipal = response.value[0];
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return servicePrincipal;
    }

    public static ServicePrincipal Create(int tenantId, string appId, string displayName = null)
    {
        Log.Info($"Creating ServicePrincipal - {displayName}");
        ServicePrincipal servicePrincipal = new ServicePrincipal();
        try
        {
            servicePrincipal.displayName = displayName;
            servicePrincipal.accountEnabled = true;
            servicePrincipal.appId = appId;

            // Only these three fields are sent, and the anonymous type's property names become the
            // JSON keys.
            var postData = new
            {
                servicePrincipal.displayName,
                servicePrincipal.accountEnabled,
                servicePrincipal.appId
            };
            Log.Info($"Creating SP");
            // The local object is replaced by the deserialized response, so the caller receives
            // what Graph created, including its id, not the request values.
            servicePrincipal = JsonConvert.DeserializeObject<ServicePrincipal>(HttpUtil.Post(GetServicePrincipalBaseUrl(tenantId),
                headers: GetHeader(tenantId),
                postData: postData,
                contentType: "application/json"));
            Log.Info($"Created SP : " + servicePrincipal?.id);
            return servicePrincipal;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return null;
        }
    }

    internal static ServicePrincipal Create(int tenantId, Microsoft.Graph.Models.Application application)
    {
        Log.Enabled(application.ToJsonString(isPrettyFormat: true));
        return Create(tenantId, application.AppId, application.DisplayName);
    }

    /// <summary>
    /// Looks up each required resource's service principal first, and returns false as soon as one
    /// is missing, before any role is posted. A non-GUID id makes Guid.Parse throw, which is caught
    /// and also gives false.
    /// </summary>
    internal static bool AuthorizeServicePrincipal1(int tenantId, Microsoft.Graph.Models.Application app, ServicePrincipal newServicePrincpal)
    {
        try
        {
            var applicationRoleAssignments = new List<AppRoleAssignment>();
            Log.Info("SP - "+newServicePrincpal.appDisplayName);

            foreach (var item in app.RequiredResourceAccess)
            {
                var servicePrincipal = GetByAppId(tenantId, item.ResourceAppId);
                if (servicePrincipal == null)
                    return false;
                foreach (var permission in item.ResourceAccess)
                {
                    // Entries of type Scope are skipped with a case-insensitive match, so only the
                    // remaining entries become role assignments.
                    if (permission.Type.ToLower() == "Scope".ToLower())
                        continue;

                    var appRoleAssignment = new AppRoleAssignment();
                    appRoleAssignment.principalId = Guid.Parse(newServicePrincpal.id);
                    appRoleAssignment.resourceId = Guid.Parse(servicePrincipal.id);
                    appRoleAssignment.appRoleId = permission.Id;

                    applicationRoleAssignments.Add(appRoleAssignment);
                }
            }

            // A failed assignment does not stop the rest. With three roles where only the second
            // fails, all three are posted and the method returns false.
            var successfullyAssigned = true;
            foreach (var appRoleAssignment in applicationRoleAssignments)
            {
                var request = new
                {
                    appRoleAssignment.principalId,
                    appRoleAssignment.resourceId,
                    appRoleAssignment.appRoleId
                };
                var response = AssignRole(tenantId, newServicePrincpal.id, request);
                if (response == null)
                    successfullyAssigned = false;
            }
            return successfullyAssigned;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    public static Microsoft.Graph.Models.PasswordCredential AddPassWord(int tenantId, string appObjectId, Microsoft.Graph.Models.PasswordCredential passCred = null)
    {
        // Without a credential, the one built by ApplicationReq.GetPasswordCredentials1 is used.
        // Only the listed fields are posted.
        if (passCred == null)
        {
            passCred = ApplicationReq.GetPasswordCredentials1();
        }

        var postData = new
        {
            passCred.CustomKeyIdentifier,
            passCred.DisplayName,
            passCred.EndDateTime,
            passCred.StartDateTime,
            passCred.Hint,
            passCred.KeyId
        };

        var jsonResponse = HttpUtil.Post(GetServicePrincipalBaseUrl(tenantId) + "/" + appObjectId + "/addPassword",
            headers: GetHeader(tenantId),
            postData: postData,
            contentType: "application/json; utf-8");
        return JsonConvert.DeserializeObject<Microsoft.Graph.Models.PasswordCredential>(jsonResponse);
    }

    public static void RemovePassWord(int tenantId, string appObjectId, object postData = null)
    {
        if (postData == null)
        {
            // Without a body, keyId comes from parsing Tracker.customerId as a GUID inside
            // ExceptionUtil.Try. The response is not read.
            postData = new
            {
                keyId = ExceptionUtil.Try(() => Guid.Parse(Zalmevan.ProductCore.Essentials.Tracking.Tracker.customerId))
            };
        }
        var jsonResponse = HttpUtil.Post(GetServicePrincipalBaseUrl(tenantId) + "/" + appObjectId + "/removePassword",
            headers: GetHeader(tenantId),
            postData: postData,
            contentType: "application/json; utf-8");
    }

    public static AppRoleAssignment AssignRole(int tenantId, string appObjectId, object postData)
    {
        return AssignRole(tenantId, appObjectId, postData, GetHeader(tenantId));
    }

    /// <summary>
    /// Posts the assignment to the appRoleAssignments of the principal given by appObjectId. A null
    /// response string gives null, the same as a caught exception.
    /// </summary>
    public static AppRoleAssignment AssignRole(int tenantId, string appObjectId, object postData, Dictionary<string, string> headers)
    {
        try
        {
            var jsonResponse = HttpUtil.Post(GetServicePrincipalBaseUrl(tenantId) + "/" + appObjectId + "/appRoleAssignments",
                headers: headers,
                postData: postData,
                contentType: "application/json");
            if (jsonResponse != null)
                return JsonConvert.DeserializeObject<AppRoleAssignment>(jsonResponse);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return null;
    }

    public static List<AppRoleAssignment> ListAssignedRoles(int tenantId, string appObjectId)
    {
        try
        {
            var jsonResponse = HttpUtil.Get(GetServicePrincipalBaseUrl(tenantId) + "/" + appObjectId + "/appRoleAssignments",
                headers: GetHeader(tenantId));
            var response = JsonConvert.DeserializeObject<GraphResponse<AppRoleAssignment>>(jsonResponse);
            // An empty assignment list also gives null, so callers cannot tell "none" from an
            // error.
            if (response != null && response.value != null && response.value.Count > 0)
                return response.value;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return null;
    }

    public static List<Microsoft.Graph.Models.DirectoryRole> ListTransitiveMemberOf(int tenantId, string memberOfObjectId, string serviceAppObjectId)
    {
        List<Microsoft.Graph.Models.DirectoryRole> result = null;
        try
        {
            string extQuery = "";
            string nextLink = GetServicePrincipalBaseUrl(tenantId) + "/" + serviceAppObjectId + "/transitiveMemberOf" + extQuery;
            // Follows Graph paging through nextLink until a page has none. The result stays null
            // if no page carried a value list. If a later page throws, the pages already gathered
            // are still returned.
            do
            {
                var jsonResponse = HttpUtil.Get(nextLink,
                    headers: GetHeader(tenantId));
                var response = JsonConvert.DeserializeObject<GraphResponse<Microsoft.Graph.Models.DirectoryRole>>(jsonResponse);
                if (response?.value != null)
                {
                    result = result ?? new List<Microsoft.Graph.Models.DirectoryRole>();
                    result.AddMany(response.value.ToArray());
                }
                nextLink = response?.nextLink;
            }
            while (nextLink != null && !nextLink.IsNullOrEmpty());
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return result;
    }

    internal static void AddDirecoryRoleMember(int tenantId, string directiryRoleId, Microsoft.Graph.Models.DirectoryObject member)
    {
        // Builds an OData reference to the member's directoryObjects URL. AsyncContext.Run then
        // blocks until the SDK client from ApplicationReq.ConnectDirectory has posted it to the
        // role's members.
        var requestBody = new Microsoft.Graph.Models.ReferenceCreate { OdataId = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + $"directoryObjects/{member.Id}" };
        AsyncContext.Run(() => ApplicationReq.ConnectDirectory(tenantId).DirectoryRoles[directiryRoleId].Members.Ref.PostAsync(requestBody));
    }
}
