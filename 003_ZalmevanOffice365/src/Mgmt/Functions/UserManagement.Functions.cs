/*
 * Manages one Microsoft 365 user in a tenant through Microsoft Graph, with a few Exchange lookups
 * and raw beta endpoint calls. Read methods such as GetUser, GetManager and the relationship
 * getters call Graph at once; on failure they mostly log and return null, or an empty list for the
 * Exchange lookups. Action methods send nothing themselves: they record old and new values in the
 * current ManagementTaskContext, store a payload under an action name in actionToExecute, and link
 * that name to task sequence ids in actionSequenceIdLink. Property changes build up in the shared
 * objectToUpdate, and queued entries hold DeepCopy snapshots of it. Execute then walks
 * actionToExecute, sends each entry as the matching Graph request and reports success or failure
 * per sequence id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using System.ComponentModel;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.Office365.Util;
using Microsoft.Kiota.Abstractions;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Microsoft.Graph.Users.Item.RevokeSignInSessions;
using PersistentObjects = Zalmevan.Office365.Exchange.PersistentObjects;
using AzureOperations = Zalmevan.Office365.Operations;
using AzureDirectoryObject = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using AzureMsol = Zalmevan.Office365.Azure.Msol;
using MgmtHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Office365.Mgmt.Utils;
using Nito.AsyncEx;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Microsoft.Graph.Users.Item.MemberOf;
using Microsoft.Graph.Users.Item.AssignLicense;


namespace Zalmevan.Office365.Mgmt.Functions
{
    /// <summary>
    /// Class to perform actions and get details of <see cref="Microsoft.Graph.Models.User"/> in Office 365.
    /// </summary>
    public class UserManagement : IManagementFunction<Microsoft.Graph.Models.User>
    {
        /// <summary>
        /// tenant id of the user.
        /// </summary>
        public int tenantId;

        /// <summary>
        /// id of the user to perform actions.
        /// </summary>
        public string userId;

        /// <summary>
        /// Microsoft Graph client to execute the Microsoft Graph action.
        /// </summary>
        public GraphServiceClient graphClient;

        /// <summary>
        /// user details of the targeted Object.
        /// </summary>
        private Microsoft.Graph.Models.User userDetails;

        /// <summary>
        /// Gets the Update properties of Individual Actions
        /// </summary>
        public Microsoft.Graph.Models.User objectToUpdate { get; set; }

        /// <summary>
        /// Gets and sets the target object for this action execution.
        /// </summary>
        public Microsoft.Graph.Models.User targetObject
        {
            get => userDetails;
            set
            {
                userDetails = value;
                // A null user, or one whose Id is null, leaves userId as it was, so the key given
                // to the constructor survives. When Execute runs CreateUser, it assigns the
                // created user here, which points userId at the new object's Id, so actions run
                // after it target the new user.
                userId = value?.Id ?? userId;
            }
        }

        /// <summary>
        /// Gets and sets the properties to be updated.
        /// </summary>
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        /// <summary>
        /// Gets and sets act to be added for this action execution
        /// </summary>
        public bool isObjectToBeAdded { get; set; }

        /// <summary>
        /// Used to store the data related to execution and is required for Templating.
        /// </summary>
        public object json;

        /// <summary>
        /// Dictionary of action token name of the action to be performed and the parameters.
        /// </summary>
        private Dictionary<string, object> actionToExecute;

        /// <summary>
        /// sequence id link
        /// example: ad01: 1,2
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;

        /// <summary>
        /// Gets or sets the output parameters for a management action.
        /// </summary>
        public Dictionary<string, string> outputParams { get; set; }

        /// <summary>
        /// Name of the action currently being prepared.
        /// </summary>
        public string action = null;

        /// <summary>
        /// User's all properties from Microsoft Graph.
        /// </summary>
        private static readonly string AllProperties = "accountEnabled,ageGroup,appRoleAssignments,assignedLicenses,assignedPlans,businessPhones,city,companyName,consentProvidedForMinor,country,createdDateTime,createdObjects,creationType,deletedDateTime,department,directReports,displayName,employeeHireDate,employeeId,employeeOrgData,employeeType,externalUserState,externalUserStateChangeDateTime,faxNumber,givenName,id,identities,imAddresses,isResourceAccount,jobTitle,lastPasswordChangeDateTime,legalAgeGroupClassification,licenseAssignmentStates,licenseDetails,mail,mailNickname,manager,memberOf,mobilePhone,oauth2PermissionGrants,officeLocation,onPremisesDistinguishedName,onPremisesDomainName,onPremisesExtensionAttributes,onPremisesImmutableId,onPremisesLastSyncDateTime,onPremisesProvisioningErrors,onPremisesSamAccountName,onPremisesSecurityIdentifier,onPremisesSyncEnabled,onPremisesUserPrincipalName,otherMails,ownedDevices,ownedObjects,passwordPolicies,passwordProfile,postalCode,preferredLanguage,provisionedPlans,proxyAddresses,registeredDevices,scopedRoleMemberOf,showInAddressList,signInSessionsValidFromDateTime,state,streetAddress,surname,transitiveMemberOf,usageLocation,userPrincipalName,userType";

        /// <summary>
        /// Limited properties of user from Microsoft Graph due to successive requests to users can be throttled if all properties are returned by default.
        /// </summary>
        private static readonly string LimitedProperties = "accountEnabled,ageGroup,businessPhones,city,companyName,consentProvidedForMinor,country,createdDateTime,createdObjects,creationType,deletedDateTime,department,displayName,employeeHireDate,employeeId,employeeType,externalUserState,externalUserStateChangeDateTime,faxNumber,givenName,id,jobTitle,legalAgeGroupClassification,licenseAssignmentStates,mail,mailNickname,mobilePhone,officeLocation,otherMails,postalCode,preferredLanguage,proxyAddresses,state,streetAddress,surname,usageLocation,userPrincipalName,userType";

        /// <summary>
        /// Initializes the User type function management class for the provided user.
        /// </summary>
        /// <param name="tenantInfo">tenant of the targeted user.</param>
        /// <param name="userUpn">user principal name or object id of the user.</param>
        public UserManagement(TenantMgmt tenantInfo, string userUpn)
        {
            Initialize(tenantInfo.tenantId, userUpn);
        }

        /// <summary>
        /// Initializes the User type function management class for the provided user.
        /// </summary>
        /// <param name="tenantInfo">tenant of the targeted user.</param>
        /// <param name="userGuid">object id of the user.</param>
        public UserManagement(TenantMgmt tenantInfo, Guid userGuid)
        {
            // The Guid is passed in its string form, which Graph accepts as an object id in the
            // users path just as it accepts a UPN.
            Initialize(tenantInfo.tenantId, userGuid.ToString());
        }

        /// <summary>
        /// Initializes the User type function management class for the provided tenant.
        /// </summary>
        /// <param name="tenantInfo">tenant of the targeted user.</param>
        public UserManagement(TenantMgmt tenantInfo)
        {
            // No user key is set here; userId stays null until targetObject is given a user with
            // an Id or Execute creates one through CreateUser.
            Initialize(tenantInfo.tenantId);
        }
        /// <summary>
        /// Same as the first constructor but takes the numeric tenant id directly, so no TenantMgmt
        /// object is needed.
        /// </summary>
        public UserManagement(int tenantId, string userUpn)
        {
            Initialize(tenantId, userUpn);
        }

        /// <summary>
        /// Shared setup for the constructors: connects a Graph client for the tenant and creates
        /// empty queueing state. objectToUpdate collects property changes, propertiesToBeUpdated
        /// holds them by attribute name, actionToExecute holds queued payloads by action name and
        /// actionSequenceIdLink maps each action name to its sequence ids. A null userId leaves the
        /// field unchanged rather than clearing it.
        /// </summary>
        private void Initialize(int tenantId, string? userId = null)
        {
            this.tenantId = tenantId;
            if(userId != null) this.userId = userId;
            graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
           
            objectToUpdate = new Microsoft.Graph.Models.User();
            propertiesToBeUpdated = new Dictionary<string, object>();
            actionToExecute = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Leaves graphClient and every dictionary null. The Graph reads and all queueing methods
        /// dereference them, as does Execute, so those calls need an instance built by one of the
        /// other constructors.
        /// </summary>
        public UserManagement() { }

        /// <summary>
        /// Returns true if id is of type Guid.
        /// </summary>
        /// <param name="id">passed id value.</param>
        private bool isGuid(string id)
        {
            // The Guid constructor does the parsing; a FormatException means the text is not a
            // GUID, for example a UPN, and callers then resolve it to an object id through GetId.
            try
            {
                Guid guid = new Guid(id);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true if both management objects are equal, else returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var @object = (UserManagement)obj;

            // Equality rests only on tenant id and the userId string, compared ordinally and
            // case-sensitively, so a manager holding a UPN and one holding the same user's object
            // id are not equal.
            if (tenantId == @object?.tenantId && string.Equals(userId, @object?.userId))
                return true;

            return false;
        }


        /// <summary>
        /// Returns if the user exist or not for a user.
        /// </summary>
        /// <returns>true if user exists, else returns false.</returns>
        public bool IsUserAvailable()
        {
            try
            {
                Log.Info($"Checking IsUserAvailable: {tenantId}|{userId}");
                // GetUser already turns Graph errors into null, so a failed lookup and a missing
                // user both give false; the catch covers anything thrown before that, such as
                // logging.
                return GetUser() != null;

            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets details about the specified user.
        /// </summary>
        /// <returns>user details.</returns>
        public Microsoft.Graph.Models.User Get()
        {
            // Requests every property named in AllProperties and reports the execution status
            // under the function id configured for UserManagement.Get instead of the default 0.
            return GetUser(AllProperties, Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo.Get("UserManagement.Get").functionId);
        }
        
        //get user Id from UPN
        private string GetId(string UPN)
        {
            // Graph's users[key] path accepts a UPN or an object id, so this turns a UPN into the
            // object id; a null response gives null and a failed request throws to the caller.
            return AsyncContext.Run(() => graphClient.Users[UPN].GetAsync())?.Id;
        }

        /// <summary>
        /// This method return the object for a user.
        /// </summary>
        /// <param name="selectedProperties">properties to be returned for a user. If value is null, returns all the properties of a user.</param>
        /// <returns>GraphUser</returns>
        public Microsoft.Graph.Models.User GetUser(string selectedProperties = null, int actionId = 0)
        {
            try
            {
                ManagementTaskContext? context = new ManagementTaskContext();
                // A non-null selectedProperties is split on commas into the $select list, so
                // "id,mail" asks for two properties and a single name such as AssignedLicenses
                // asks for one. Null sends no $select and leaves the property set to Graph's
                // default.
                var user = AsyncContext.Run(() => graphClient.Users[userId].GetAsync(requestConfiguration =>
                {
                    if (selectedProperties != null)
                    {
                        requestConfiguration.QueryParameters.Select = selectedProperties.Split(",");
                    }
                }));

                // The outcome is recorded through updateCurrentExecutionStatus against actionId,
                // which is 0 when the caller gives none, with the "graphapi" source tag on both
                // paths.
                GeneralHelpers.updateCurrentExecutionStatus(true, actionId, null, "graphapi");

                return user;
            }
            catch(Exception ex)
            {
                // The exception is recorded and swallowed, so every caller sees null for both a
                // missing user and a failed request; the license and plan getters then return null
                // too.
                GeneralHelpers.updateCurrentExecutionStatus(false, actionId, ex, "graphapi");
                return null;
            }
        }

        /// <summary>
        /// This method returns the user's profile photo as a base64 encoded string.
        /// </summary>
        /// <returns>returns base64 encoded string else if photo not available returns null</returns>
        public string GetProfilePhoto()
        {
            try
            {
                // Any exception, such as Graph reporting that the user has no photo, ends in the
                // catch and gives null; a returned stream is turned into base64 by
                // ConvertStreamToBase64.
                var stream = AsyncContext.Run(() => graphClient.Users[userId].Photo.Content.GetAsync().Result);

                return stream != null ? GeneralHelpers.ConvertStreamToBase64(stream) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This method return the user's manager.
        /// </summary>
        /// <returns>returns the user who is manager to the targeted user.</returns>
        public Microsoft.Graph.Models.User GetManager()
        {
            try
            {
                // Only LimitedProperties are requested for the manager. Graph returns the manager
                // as a directory object, and the cast assumes it is a user; if it is not, the cast
                // throws and the catch gives null.
                var response = AsyncContext.Run(() => graphClient.Users[userId].Manager.GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Select = LimitedProperties.Split(",");
                }));
                return (Microsoft.Graph.Models.User)response;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the user's direct report.
        /// </summary>
        public List<Microsoft.Graph.Models.User> GetDirectReports()
        {
            try
            {
                // The trailing microsoft.graph.user segment is a Graph type cast that keeps only
                // users among the direct reports. The request goes through
                // GraphClient.GetWithNextLink with the tenant's v1.0 base URL and full Graph scope
                // rather than through graphClient.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/directReports/microsoft.graph.user";
                var directReports = GraphClient.GetWithNextLink<Microsoft.Graph.Models.User>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return directReports?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the objects owned by the user.
        /// </summary>
        public List<DirectoryObject> GetOwnedObjects()
        {
            try
            {
                // Same request pattern as GetDirectReports but with no type cast, so every kind of
                // object the user owns comes back as a base DirectoryObject.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/ownedObjects";
                var ownedObjects = GraphClient.GetWithNextLink<DirectoryObject>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return ownedObjects?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the devices registered by the user.
        /// </summary>
        public List<DirectoryObject> GetRegisteredDevices()
        {
            try
            {
                // The same untyped request pattern against the registeredDevices relationship;
                // errors are logged and give null.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/registeredDevices";
                var ownedObjects = GraphClient.GetWithNextLink<DirectoryObject>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return ownedObjects?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the devices owned by the user.
        /// </summary>
        public List<DirectoryObject> GetOwnedDevices()
        {
            try
            {
                // The same untyped request pattern against the ownedDevices relationship.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/ownedDevices";
                var ownedObjects = GraphClient.GetWithNextLink<DirectoryObject>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return ownedObjects?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the objects created by the user.
        /// </summary>
        public List<DirectoryObject> GetCreatedObjects()
        {
            try
            {
                // The same untyped request pattern against the createdObjects relationship.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/createdObjects";
                var ownedObjects = GraphClient.GetWithNextLink<DirectoryObject>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return ownedObjects?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the groups the user is owned.
        /// </summary>
        public List<Microsoft.Graph.Models.Group> GetGroupOwned()
        {
            try
            {
                // Casting ownedObjects to microsoft.graph.group keeps only groups; GetOwnedTeam
                // and the owner branch of RemoveUserFromGroup rely on these group ids.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/ownedObjects/microsoft.graph.group";
                var ownedGroups = GraphClient.GetWithNextLink<Microsoft.Graph.Models.Group>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return ownedGroups?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds the distribution groups managed by this user through Exchange rather than Graph.
        /// UserListinExchange is asked about userId, and only the first name it returns is used; no
        /// match gives an empty list. Unlike the Graph getters, any failure also gives an empty
        /// list rather than null.
        /// </summary>
        public List<Microsoft.Graph.Models.Group> getGroupFromDL() { 

            try
            {
                List<string> UserDomainName = GeneralHelpers.UserListinExchange(tenantId, new List<string> { userId });

                if (UserDomainName.Count > 0)
                {
                    return getGroupFromExchange(UserDomainName[0]); 
                }
                else
                {
                    return new List<Microsoft.Graph.Models.Group>();
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return new List<Microsoft.Graph.Models.Group>();
            }
        }

        public List<Microsoft.Graph.Models.Group> getGroupFromExchange(string UserDomainName)
        {
            try
            {
                // The cmdlet name Get-DistributionGroup is handed to GetGroupManagedBy, which
                // returns the matching Exchange recipients for the given user name.
                List<Zalmevan.Office365.Exchange.PersistentObjects.Recipient> dynamicGroupData = GeneralHelpers.GetGroupManagedBy(tenantId, new List<string> { UserDomainName }, "Get-DistributionGroup");

                // Recipients without an ExternalDirectoryObjectId are dropped because that value
                // becomes the Group Id; the rest become minimal Groups carrying only Id and
                // DisplayName. For example, three recipients of which one lacks the id give two
                // groups.
                return dynamicGroupData.Where(r => !string.IsNullOrEmpty(r.ExternalDirectoryObjectId))
                    .Select(r => new Microsoft.Graph.Models.Group{ Id = r.ExternalDirectoryObjectId, DisplayName = r.DisplayName })
                    .ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return new List<Microsoft.Graph.Models.Group>();
            }
        }

        /// <summary>
        /// Same lookup as getGroupFromDL but for dynamic distribution groups, and the Exchange
        /// recipients are returned as they are instead of being mapped to Groups.
        /// </summary>
        public List<Zalmevan.Office365.Exchange.PersistentObjects.Recipient> GetGroupFromDDl()
        {
            try
            {
                List<string> UserDomainName = GeneralHelpers.UserListinExchange(tenantId, new List<string> { userId });

                if (UserDomainName.Count > 0)
                {
                    // Unlike getGroupFromDL, every name returned by UserListinExchange is passed
                    // on, not only the first.
                    return GeneralHelpers.GetGroupManagedBy(tenantId, UserDomainName, "Get-DynamicDistributionGroup");
                }
                else
                {
                    return new List<Zalmevan.Office365.Exchange.PersistentObjects.Recipient>();
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return new List<Zalmevan.Office365.Exchange.PersistentObjects.Recipient>();
            }
        }

        /// <summary>
        /// This method returns the application owned by the user.
        /// </summary>
        public List<Microsoft.Graph.Models.Application> GetApplicationOwned()
        {
            try
            {
                // Casting ownedObjects to microsoft.graph.application keeps only applications;
                // errors are logged and give null.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/ownedObjects/microsoft.graph.application";
                var ownedGroups = GraphClient.GetWithNextLink<Microsoft.Graph.Models.Application>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return ownedGroups?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the groups the user is a member of.
        /// </summary>
        public List<Microsoft.Graph.Models.Group> GetGroupMemberOf()
        {
            try
            {
                // The group type cast drops directory roles and administrative units from
                // memberOf; RemoveUserFromGroup uses this list for the member branch.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/memberOf/microsoft.graph.group";
                var memberOfGroups = GraphClient.GetWithNextLink<Microsoft.Graph.Models.Group>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return memberOfGroups?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns user's membership of directory roles (This does not include group memberships).
        /// </summary>
        public List<Microsoft.Graph.Models.DirectoryRole> GetDirectoryRolesMemberOf()
        {
            try
            {
                // The directoryRole type cast keeps only directory roles; IsGlobalAdmin,
                // GetDirectoryRoles and RemoveAllDirectoryRole all build on this list.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/memberOf/microsoft.graph.directoryRole";
                var memberOfDirectoryRole = GraphClient.GetWithNextLink<Microsoft.Graph.Models.DirectoryRole>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return memberOfDirectoryRole?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method return the user's direct role ids.
        /// </summary>
        /// <returns>returns user's direct directory role ids.</returns>
        public List<Dictionary<string, string>> GetDirectoryRoles()
        {
            try
            {
                // Each role becomes a one-entry dictionary keyed objectId holding the role's
                // object id; when the role lookup fails and returns null, the null is passed
                // through.
                return GetDirectoryRolesMemberOf()?.Select(role => new Dictionary<string, string>
                {
                    ["objectId"] = role.Id
                }).ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns user's membership of administrative units.
        /// </summary>
        public List<Microsoft.Graph.Models.AdministrativeUnit> GetAdministrativeUnitMemberOf()
        {
            try
            {
                // The administrativeUnit type cast keeps only administrative units out of
                // memberOf.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/memberOf/microsoft.graph.administrativeUnit";
                var memberOfAdministrativeUnit = GraphClient.GetWithNextLink<Microsoft.Graph.Models.AdministrativeUnit>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return memberOfAdministrativeUnit?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the memberOf list of a user.
        /// </summary>
        public List<Microsoft.Graph.Models.DirectoryObject> GetMemberof()
        {
            try
            {
                // No type cast, so groups, directory roles and administrative units all come back
                // together as base DirectoryObjects.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/memberOf";
                var memberOfAdministrativeUnit = GraphClient.GetWithNextLink<Microsoft.Graph.Models.DirectoryObject>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return memberOfAdministrativeUnit?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns the teams joined by a user.
        /// </summary>
        public List<Microsoft.Graph.Models.Team> GetJoinedTeams()
        {
            try
            {
                // joinedTeams covers every team the user belongs to in any role; GetOwnedTeam and
                // GetMemberTeam narrow it using group ids.
                string endPoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/joinedTeams";
                var teams = GraphClient.GetWithNextLink<Microsoft.Graph.Models.Team>(tenantId, endPoint, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
                return teams?.ToList();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// This method returns owned teams for a specific user.
        /// </summary>
        public List<Microsoft.Graph.Models.Team> GetOwnedTeam()
        {
            // A team has the same id as its backing group, so a joined team counts as owned when
            // its id is among the user's owned group ids. For example, joined teams A and B with
            // owned groups B and C give B only.
            List<Microsoft.Graph.Models.Team> teams = this.GetJoinedTeams();
            List<string> ownedGroups = this.GetGroupOwned().Select(group => group.Id).ToList();
            List<Microsoft.Graph.Models.Team> ownedTeams = teams.Where(team => ownedGroups.Contains(team.Id)).ToList();
            return ownedTeams;
        }

        /// <summary>
        /// This method returns member teams for a specific user.
        /// </summary>
        public List<Microsoft.Graph.Models.Team> GetMemberTeam()
        {
            // Same intersection as GetOwnedTeam but against the groups the user is a member of, so
            // a team appears here whenever the user's memberOf lists its group.
            List<Microsoft.Graph.Models.Team> teams = this.GetJoinedTeams();
            List<string> memberGroups = this.GetGroupMemberOf().Select(group => group.Id).ToList();
            List<Microsoft.Graph.Models.Team> memberTeams = teams.Where(team => memberGroups.Contains(team.Id)).ToList();
            return memberTeams;
        }

        /// <summary>
        /// This method returns the user's assigned licenses.
        /// </summary>
        /// <returns>returns user's assigned licenses.</returns>
        public List<Microsoft.Graph.Models.AssignedLicense> GetAssignedLicenses()
        {
            // Only assignedLicenses is selected; a failed lookup gives null rather than an empty
            // list.
            Microsoft.Graph.Models.User? user = GetUser("AssignedLicenses");
            List<Microsoft.Graph.Models.AssignedLicense>? assignedLicenses = user?.AssignedLicenses?.ToList();
            return assignedLicenses;
        }

        /// <summary>
        /// This method returns the user's directly assigned licenses.
        /// </summary>
        /// <returns>returns user's directly assigned licenses.</returns>
        public List<Microsoft.Graph.Models.AssignedLicense> GetDirectLicenses()
        {
            Microsoft.Graph.Models.User? user = GetUser("LicenseAssignmentStates");
            List<Microsoft.Graph.Models.LicenseAssignmentState>? assignedLicenses = user?.LicenseAssignmentStates?.ToList();
            // A state with no AssignedByGroup was given to the user directly; it is reshaped into
            // an AssignedLicense carrying only SkuId and DisabledPlans. A SKU held both directly
            // and through a group appears here once for its direct state.
            List<Microsoft.Graph.Models.AssignedLicense> directLicenses = assignedLicenses?.Where(state => state.AssignedByGroup == null)
                .Select(state => new Microsoft.Graph.Models.AssignedLicense{SkuId = state.SkuId,DisabledPlans = state.DisabledPlans})
                .ToList();
            return directLicenses;
        }

        /// <summary>
        /// This method returns the user's licenses inherited from groups.
        /// </summary>
        /// <returns>returns user's inherited licenses.</returns>
        public List<Microsoft.Graph.Models.AssignedLicense> GetInheritedLicenses()
        {
            Microsoft.Graph.Models.User? user = GetUser("LicenseAssignmentStates");
            List<Microsoft.Graph.Models.LicenseAssignmentState>? assignedLicenses = user?.LicenseAssignmentStates?.ToList();
            // The reverse filter of GetDirectLicenses: only states granted through a group are
            // kept, so a SKU held both ways appears in both lists.
            List<Microsoft.Graph.Models.AssignedLicense> directLicenses = assignedLicenses?.Where(state => state.AssignedByGroup!=null)
                .Select(state => new Microsoft.Graph.Models.AssignedLicense { SkuId = state.SkuId, DisabledPlans = state.DisabledPlans })
                .ToList();
            return directLicenses;
        }


        /// <summary>
        /// This method returns the user's existing license assignment states.
        /// </summary>
        /// <returns>returns user's existing license assignment states.</returns>
        public List<Microsoft.Graph.Models.LicenseAssignmentState>? GetExitingLicenses()
        {
            try
            {
                // Unlike GetDirectLicenses, any exception here is caught and gives null;
                // GetNewLicenses treats that null as the user holding no licenses.
                var user = GetUser("LicenseAssignmentStates");
                var licenseStates = user?.LicenseAssignmentStates?.ToList();
                var directLicenses = licenseStates?.Where(x => x.AssignedByGroup == null ||
                    !licenseStates.Any(y => y.SkuId == x.SkuId)).ToList();

                return directLicenses;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<AzureDirectoryObject.SubscribedSku>? GetNewLicenses()
        {

            try
            {
                // Starts from the tenant's subscribed SKUs, fetched through the management action
                // controller and turned into SubscribedSku objects by a JSON round trip, then
                // drops each SKU the user already holds. For example, tenant SKUs A, B and C with
                // the user holding B leave A and C.
                List<Microsoft.Graph.Models.LicenseAssignmentState> assignedLicenses = GetExitingLicenses();
                var action = new Zalmevan.ProductCore.Essentials.Mgmt.Action.ManagementActionController();
                var subscribedSkus = action.GetSubscribedSkus(new List<int> { tenantId });
                List<AzureDirectoryObject.SubscribedSku> potentialLicense = JsonConvert.DeserializeObject<List<AzureDirectoryObject.SubscribedSku>>(subscribedSkus.ToJsonString());

                // A null from GetExitingLicenses skips the filter, so the whole tenant list is
                // offered; any exception gives null.
                if (assignedLicenses != null)
                {
                    potentialLicense.RemoveAll(licensedetail => assignedLicenses.Any(assignedLicense => assignedLicense.SkuId == licensedetail.SkuId));
                }
                return potentialLicense;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// This method returns the user's assigned plans.
        /// </summary>
        /// <returns>returns user's assigned plans.</returns>
        public List<Microsoft.Graph.Models.AssignedPlan> GetAssignedPlans()
        {
            // Only assignedPlans is selected; a failed lookup gives null.
            Microsoft.Graph.Models.User? user = GetUser("AssignedPlans");
            List<Microsoft.Graph.Models.AssignedPlan>? assignedPlans = user?.AssignedPlans?.ToList();
            return assignedPlans;
        }

        /// <summary>
        /// This method returns the user's provisioned plans.
        /// </summary>
        /// <returns>returns user's provisioned plans.</returns>
        public List<Microsoft.Graph.Models.ProvisionedPlan> GetProvisionedPlans()
        {
            // Only provisionedPlans is selected; a failed lookup gives null.
            Microsoft.Graph.Models.User? user = GetUser("ProvisionedPlans");
            List<Microsoft.Graph.Models.ProvisionedPlan>? assignedPlans = user?.ProvisionedPlans?.ToList();
            return assignedPlans;
        }

        /// <summary>
        /// Reads perUserMfaState from the beta authentication/requirements endpoint through
        /// HttpClientUtil with an access token; the UpdateMFAStatus action patches the same
        /// endpoint. A missing field makes ToString throw, so it and any other failure give null,
        /// which UpdateMfaStatus maps to Disabled.
        /// </summary>
        public string GetMfADetails()
        {
            try
            {
                var ResponseBody = ProductCore.Utils.HttpClientUtil.Get<string>(MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "users/" + userId + "/authentication/requirements", tenantId, isAccessTokenRequired:true);
                return JObject.Parse(ResponseBody)["perUserMfaState"].ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        //Get Email address
        public string GetEmailAddressAuth()
        {
            try
            {
                // The email method is addressed by the same fixed id that
                // EmailAuthenticationMethodId holds, so read, update and delete all work on one
                // method. A missing method or any failure gives null, which AddEmailAddressAuth
                // reads as no existing address.
                var account = AsyncContext.Run(() => graphClient.Users[userId].Authentication.EmailMethods["3ddfcfc8-9383-446f-83cc-3ab9be4be18f"].GetAsync());
                return account.EmailAddress;
            }
            catch (Exception)
            {
                return null;
            }
        }

        //Get Phone Number
        public string GetPhoneNumberAuth(string phoneAuthenticationMethodId)
        {
            try
            {
                // The method id normally comes from GetPhoneTypeId; an unknown id or a method that
                // does not exist throws and gives null, which AddPhoneNumberAuth reads as no
                // existing number.
                var account = AsyncContext.Run(() => graphClient.Users[userId].Authentication.PhoneMethods[phoneAuthenticationMethodId].GetAsync());
                return account.PhoneNumber;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// This method returns a boolen value by checking the user is having Global admin role or not.
        /// </summary>
        public bool IsGlobalAdmin()
        {
            try
            {
                var directoryRoles = GetDirectoryRolesMemberOf();
                // Compares each directory role's RoleTemplateId with one fixed template id. A null
                // role list from a failed lookup makes Any throw, and the catch turns that into
                // false.
                return directoryRoles.Any(role => role.RoleTemplateId == "62e90394-69f5-4237-9190-012177145e10");
            }
            catch
            {
                return false;
            }
        }

        //GETID by PhoneType
        public string GetPhoneTypeId(int phoneType)
        {
            // Maps phoneType 0, 1 and 2 each to a fixed authentication method id; any other value
            // returns null. EnableSms and DisableSms use type 0's id.
            string phoneAuthenticationMethodId = null;
            if (phoneType == 0)
            {
                phoneAuthenticationMethodId = "3179e48a-750b-4051-897c-87b9720928f7";
            }
            else if (phoneType == 1)
            {
                phoneAuthenticationMethodId = "b6332ec1-7057-4abe-9331-3d72feddfe41";
            }
            else if (phoneType == 2)
            {
                phoneAuthenticationMethodId = "e37fc753-ff3b-4958-9484-eaa9425c82bc";
            }
            return phoneAuthenticationMethodId;
        }


        /// <summary>
        /// This method is to create a new user.
        /// </summary>
        /// <param name="userPrincipalName">provide the userPrincipalName of user to create.</param>
        /// <param name="displayName">provide the displayName of user to create.</param>
        /// <param name = "mailNickName" > provide the mailNickName of user to create.</param>
        /// <param name = "accountEnabled" > provide the accountEnabled of user to create.</param>
        /// <param name = "forceChangePasswordNextSignIn" > provide the forceChangePasswordNextSignIn of user to create.</param>
        /// <param name = "password" > provide the password of user to create.</param>
        public void CreateUser(string userPrincipalName, string displayName, string mailNickName, bool accountEnabled, bool forceChangePasswordNextSignIn, string password, Dictionary<string, object> otherProperties = null)
        {
            // Nothing is sent here: the new user's fields are gathered in objectToUpdate and a
            // snapshot is queued under CreateUser. Execute posts it and then assigns the created
            // user to targetObject, so userId becomes the new object id.
            action = "CreateUser";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            var propertiesDic = new Dictionary<string, object>();
            propertiesDic[$"O365.User:Upn".ToLower()] = userPrincipalName;
            propertiesDic[$"O365.User:DisplayName".ToLower()] = displayName;
            propertiesDic[$"O365.User:AccountEnabled".ToLower()] = accountEnabled;
            // An empty or null nickname falls back to the text before the first '@' of the UPN, so
            // alias@domain gives alias; a UPN with no '@' is used whole.
            if (mailNickName.IsNullOrEmpty())
            {
                propertiesDic[$"O365.User:MailNickname".ToLower()] = userPrincipalName.Split('@')[0];
            }
            else
            {
                propertiesDic[$"O365.User:MailNickname".ToLower()] = mailNickName;
            }
            // false keeps UpdateProperties from queuing its own UpdateProperties entry, so the
            // values only land in objectToUpdate. Its delegated-admin self-edit check still
            // applies.
            this.UpdateProperties(propertiesDic, false);
            propertiesDic = new Dictionary<string, object>();
            propertiesDic[$"O365.User:PasswordProfile.ForceChangePasswordNextSignIn".ToLower()] = forceChangePasswordNextSignIn;
            propertiesDic[$"O365.User:PasswordProfile.Password".ToLower()] = password;
            // Likewise fills objectToUpdate.PasswordProfile without queuing an action, recording
            // each old and new value against targetObject's profile.
            UpdatePasswordProfile(propertiesDic, false);

            // DeepCopy snapshots the user as built so far, so later edits to objectToUpdate do not
            // change what Execute posts; isObjectToBeAdded tells the caller that this run creates
            // an object.
            actionToExecute[action] = objectToUpdate.DeepCopy();
            isObjectToBeAdded = true;
        }

        /// <summary>
        /// This method is to delete user.
        /// </summary>
        public void DeleteUser()
        {
            action = "DeleteUser";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
            // Outputs are filled from targetObject now, while the user still exists, since Execute
            // only deletes it; with no target set, updateOutputProps does nothing.
            updateOutputProps(targetObject);
        }

        /// <summary>
        /// This method is to restore a soft deleted user.
        /// </summary>
        /// <param name="password">provide the new password during restore operation.</param>
        /// <param name="forceChangePasswordNextSignIn">provide the flag to force change the password during next sign-in.</param>
        public void RestoreUser(string password, bool forceChangePasswordNextSignIn)
        {
            action = "RestoreUser";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // With a password, an UpdatePassword function is prepared through a FunctionManager
            // now and that manager is queued; Execute calls its FinalExecute right after the
            // restore request, so the password change follows the restore. Without a password,
            // only the restore is queued.
            if (password != null)
            {
                FunctionManager functionManager = new FunctionManager();
                Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo userUpdatePassword = Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo.Get("UserManagement.UpdatePassword");
                // sourceData names the tenant under tenantmgmt_0 and the user under o365.user:id;
                // toUpdate carries the two password profile keys in the lowercase form that
                // UpdatePassword builds itself.
                triggerFunctionMangerExecute(userUpdatePassword, new Dictionary<string, object>() { { "tenantmgmt_0", new Dictionary<string, object>() { { "o365.tenant:id", tenantId } } }, { "o365.user:id", userId } }, new Dictionary<string, object>() { { $"O365.User:PasswordProfile.Password".ToLower(), password }, { $"O365.User:PasswordProfile.ForceChangePasswordNextSignIn".ToLower(), forceChangePasswordNextSignIn } }, functionManager);
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage("Updated Password for User '" + userId + "'");
                actionToExecute[action] = functionManager;
            }
            else
                actionToExecute[action] = null;
        }

        /// <summary>
        /// This method to enable a user.
        /// </summary>

        public void EnableUser()
        {
            // true queues the change as an UpdateProperties entry at once, going through the same
            // delegated-admin check as any property edit.
            this.UpdateProperties(new Dictionary<string, object>() { { $"O365.User:AccountEnabled".ToLower(), true } }, true);
        }

        /// <summary>
        /// This method to disable a user.
        /// </summary>
        public void DisableUser()
        {
            // Same path as EnableUser with false; the queued snapshot also carries any earlier
            // changes still in objectToUpdate.
            this.UpdateProperties(new Dictionary<string, object>() { { $"O365.User:AccountEnabled".ToLower(), false } }, true);
        }

        /// <summary>
        /// This method to permenantly delete a soft deleted user.
        /// </summary>
        public void PermanentlyDeleteUser()
        {
            action = "PermanentlyDeleteUser";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Execute removes the entry from the directory's deleted items using userId as the
            // key, so the user must already be soft-deleted.
            actionToExecute[action] = null;
        }
        

        /// <summary>
        /// This method to assign a manager to a user.
        /// </summary>
        /// <param name="UPN">username of manager to be assigned to the selected user.</param>
        public void AssignManager(string UPN)
        {
            // Only the manager's UPN is stored; Execute turns it into an object id with GetId just
            // before setting the manager reference. A null or empty UPN queues RemoveManager
            // instead.
            Microsoft.Graph.Models.User res = new Microsoft.Graph.Models.User();
            res.UserPrincipalName = UPN;
            if(UPN.IsNullOrEmpty())
            {
                RemoveManager();
            }
            else
            {
                action = "AssignManager";
                actionToExecute[action] = res;
                MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                // The current manager's UPN is fetched from Graph now so that the change record
                // shows the old and new manager.
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("Manager", GetManager()?.UserPrincipalName, UPN);
            }
        }

        /// <summary>
        /// This method to assign a employeeId to the selected user.
        /// </summary>
        /// <param name="EmployeeId">EmployeeId to be assigned to the selected user.</param>
        public void AssignEmployeeId(string EmployeeId)
        {
            // Goes through the normal property path and queues an UpdateProperties entry.
            this.UpdateProperties(new Dictionary<string, object>() { { $"O365.User:EmployeeId".ToLower(), EmployeeId } }, true);
        }

        /// <summary>
        /// This method to remove the manager of a user.
        /// </summary>
        public void RemoveManager()
        {
            action = "RemoveManager";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
            // The current manager's UPN is read from Graph at queue time; the new value is
            // recorded as a single space rather than null.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("Manager", GetManager()?.UserPrincipalName, " ");
        }

        /// <summary>
        /// This method revokes all refresh tokens for the user.
        /// </summary>
        public void DisconnectExistingSessions()
        {
            action = "DisconnectExistingSessions";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Execute posts revokeSignInSessions for the user, which needs no payload, so the
            // queued value is null.
            actionToExecute[action] = null;
        }

        /// <summary>
        /// Updates the properties for the associated user.
        /// </summary>
        /// <param name="toUpdate">dictionary of the property name and the value to be updated.</param>
        /// <param name="updateActionToExecute">whether the update action is to be queued for execution.</param>
        private void UpdateProperties(Dictionary<string, object> toUpdate, bool updateActionToExecute)
        {
            // A delegated admin, one who is neither super admin nor product admin, may not edit
            // their own user here: a match on the cached account's source object id or mail queues
            // an UpdateProperties entry with a null value and writes an error to its sequence ids
            // instead of applying anything.
            var delContext = DelegationContext.GetCurrentContext();
            Account user = TableCache.Get<Account>(delContext.user.id.ToString());
            if (!delContext.user.isSuperAdmin && !Account.IsProductAdmin(delContext.user.id) && (user.sourceObjectId.ToString() == userId || user.mail == userId))
            {
                action = "UpdateProperties";
                actionToExecute[action] = null;
                MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], "Delegated admins are restricted from updating their own properties in this action. If required please contact " + WebSiteLink.supportEmail + " for further assistance.");
            }
            else
            {
                // A null or empty input applies nothing and records a no-input message through
                // UpdateEmptyProperties, naming the target's UPN or, without one, userId.
                if (!toUpdate.IsNullOrEmpty())
                {
                    PropertyDescriptorCollection props = PropertyDescriptorCollectionCache.Get(typeof(Microsoft.Graph.Models.User));
                    // Keys that start with any of these prefixes are not set on the main user
                    // object but handed to UpdateSeparateExecutionProps. The extensionattribute
                    // prefix matches every numbered key, such as o365.user:extensionattribute7.
                    List<string> extProperties = new List<string> {
                        "o365.user:aboutme",
                        "o365.user:birthday",
                        "o365.user:employeehiredate",
                        "o365.user:interests",
                        "o365.user:mysite",
                        "o365.user:pastprojects",
                        "o365.user:responsibilities",
                        "o365.user:schools",
                        "o365.user:skills",
                        "o365.user:employeeleavedatetime",
                        "o365.user:extensionattribute"
                    };

                    Dictionary<string, object> separateExecutionPropertiesValues = new Dictionary<string, object>();
                    Dictionary<string, object> extensionAttributeToNull = new Dictionary<string, object>();
               
                    // Stays true while only separate-execution keys have been seen; the first
                    // ordinary key sets it false. It decides whether the main update is queued and
                    // whether separate keys open new subsequences.
                    bool isSubsequenceUpdateNotRequired = true;
                    // The loop works on the dictionary GeneralHelpers.UpdateProperties returns for
                    // this manager and prefix list, not on the caller's input as given.
                    toUpdate = GeneralHelpers.UpdateProperties(toUpdate, this, extProperties);
                    foreach (var prop in toUpdate)
                    {
                        if (extProperties.Any(x => prop.Key.StartsWith(x)))
                        {
                            separateExecutionPropertiesValues[prop.Key] = toUpdate[prop.Key];
                            continue;
                        }

                        // Each ordinary key is resolved to a management attribute whose
                        // managementAttributeName names both the User property to set and the key
                        // kept in propertiesToBeUpdated.
                        Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute = ManagementObjectManager.GetInfo(prop.Key);
                        string propName = attribute.managementAttributeName;
                        isSubsequenceUpdateNotRequired = false;

                        // A DateTime input for a DateTimeOffset property is wrapped with a zero
                        // offset, so its clock time is kept and treated as UTC; a null stays null.
                        if (attribute.managementDataType == typeof(DateTime) && (props[attribute.managementAttributeName].PropertyType == typeof(DateTimeOffset) || props[attribute.managementAttributeName].PropertyType == typeof(DateTimeOffset?)))
                            toUpdate[prop.Key] = toUpdate[prop.Key] != null ? new DateTimeOffset((DateTime)prop.Value, TimeSpan.Zero) : null;
                        // Non-null values are set on objectToUpdate through its property
                        // descriptor; nulls are not set on the object but collected under the
                        // attribute name for AdditionalData.
                        if (toUpdate[prop.Key] != null) 
                            props[attribute.managementAttributeName].SetValue(objectToUpdate, toUpdate[prop.Key]);
                        else 
                            extensionAttributeToNull[propName] = null;
                        propertiesToBeUpdated[propName] = toUpdate[prop.Key];
                    }
                    if (extensionAttributeToNull.Any())
                    {
                        // AdditionalData is replaced rather than merged, so afterwards it holds
                        // only the nulls from this call.
                        objectToUpdate.AdditionalData = extensionAttributeToNull;
                    }
                    // The snapshot replaces any earlier UpdateProperties entry; because
                    // objectToUpdate keeps accumulating, the new snapshot still carries values
                    // from earlier calls. With only separate keys, no main entry is queued.
                    if (updateActionToExecute && !isSubsequenceUpdateNotRequired)
                    {
                        action = "UpdateProperties";
                        actionToExecute[action] = objectToUpdate.DeepCopy();
                        MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    }
                    if (separateExecutionPropertiesValues.Any())
                    {
                        // Separate keys are handled after the main update is queued, and are told
                        // whether any ordinary key was seen.
                        UpdateSeparateExecutionProps(separateExecutionPropertiesValues, isSubsequenceUpdateNotRequired);
                    }
                }
                else
                {
                    GeneralHelpers.UpdateEmptyProperties("UpdateUserEmptyProperties", "No input values were provided to update the properties of the user '" + (targetObject?.UserPrincipalName ?? userId) + "'", actionSequenceIdLink);
                }
            }
        }

        /// <summary>
        /// Queues profile properties that Execute sends one per request, and folds on-premises
        /// extension attributes into a single UpdateProperties entry. For each key it records old
        /// and new values, converts dates and JSON arrays, names the update function and decides
        /// whether a new task subsequence is opened. Old values are mostly read from Graph by
        /// selecting just that property.
        /// </summary>
        private void UpdateSeparateExecutionProps(Dictionary<string, object> separateExecutionPropertiesValues, bool isSubsequenceUpdateNotRequired)
        {
            string separateExeFnName = string.Empty;
            bool isUserToUpdate = false;
            PropertyDescriptorCollection? onPremisesProps = null;

            foreach (var prop in separateExecutionPropertiesValues)
            {
                bool isOnPremisesExtAttribute = prop.Key.StartsWith("o365.user:extensionattribute");

                // A new subsequence is opened unless this is the first separate key with no
                // ordinary keys before it, or an extension attribute after the first one. For
                // example, department, aboutme and skills keep department in the current
                // subsequence and give aboutme and skills one each; aboutme, extensionattribute1
                // and extensionattribute2 keep aboutme in the current one and put both attributes
                // in one new subsequence.
                if(!isSubsequenceUpdateNotRequired && !(isOnPremisesExtAttribute && isUserToUpdate))
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence();
                }
                isSubsequenceUpdateNotRequired = false;

                if (prop.Key == "o365.user:aboutme")
                {
                    separateExeFnName = "updateaboutme";
                    // The old value is read from Graph by selecting only aboutMe; the new value is
                    // queued as given.
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("AboutMe", GetUser("aboutMe")?.AboutMe, prop.Value);
                    
                }
                else if (prop.Key == "o365.user:birthday")
                {
                    // A year before 1753 is replaced with DateTimeOffset.MinValue's UTC DateTime;
                    // other dates become a DateTimeOffset with zero offset. The change record
                    // keeps the caller's own DateTime for the early-year case.
                    separateExecutionPropertiesValues[prop.Key] = ((DateTime)prop.Value).Year < 1753 ? DateTimeOffset.MinValue.UtcDateTime : new DateTimeOffset((DateTime)prop.Value, TimeSpan.Zero);
                    separateExeFnName = "updatebirthday";
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("o365.user:birthday", GetUser("birthday")?.Birthday?.UtcDateTime, ((DateTime)prop.Value).Year < 1753 ? prop.Value : separateExecutionPropertiesValues[prop.Key]);
                }
                else if (prop.Key == "o365.user:employeehiredate")
                {
                    // A null hire date is left as null so that SeparateExecutionUser clears the
                    // property; the old value comes from targetObject rather than a fresh Graph
                    // read.
                    if (prop.Value != null) separateExecutionPropertiesValues[prop.Key] = new DateTimeOffset((DateTime)prop.Value, TimeSpan.Zero);
                    separateExeFnName = "updateemployeehiredate";
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("o365.user:employeehiredate", targetObject?.EmployeeHireDate?.UtcDateTime, separateExecutionPropertiesValues[prop.Key]);
                }
                // Collection values arriving as a JArray are turned into List<string>, the type
                // the list-valued profile properties below take when set by reflection.
                if (prop.Value?.GetType() == typeof(JArray)) separateExecutionPropertiesValues[prop.Key] = JsonConvert.DeserializeObject<List<string>>(prop.Value.ToString());

                if (prop.Key == "o365.user:interests")
                {
                    separateExeFnName = "updateinterests";
                    // Each of these list or text profile properties follows one pattern: name the
                    // update function and record the value read from Graph against the converted
                    // new value.
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("Interests", GetUser("interests")?.Interests, separateExecutionPropertiesValues[prop.Key]);
                }
                else if (prop.Key == "o365.user:mysite")
                {
                    separateExeFnName = "updatemysite";
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("MySite", GetUser("mySite")?.MySite, separateExecutionPropertiesValues[prop.Key]);
                }
                else if (prop.Key == "o365.user:pastprojects")
                {
                    separateExeFnName = "updatepastprojects";
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("PastProjects", GetUser("pastProjects")?.PastProjects, separateExecutionPropertiesValues[prop.Key]);
                }
                else if (prop.Key == "o365.user:responsibilities")
                {
                    separateExeFnName = "updateresponsibilities";
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("Responsibilities", GetUser("responsibilities")?.Responsibilities, separateExecutionPropertiesValues[prop.Key]);
                }
                else if (prop.Key == "o365.user:schools")
                {
                    separateExeFnName = "updateschools";
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("Schools", GetUser("schools")?.Schools, separateExecutionPropertiesValues[prop.Key]);
                }
                else if (prop.Key == "o365.user:skills")
                {
                    separateExeFnName = "updateskills";
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("Skills", GetUser("skills")?.Skills, separateExecutionPropertiesValues[prop.Key]);
                }
                else if (prop.Key == "o365.user:employeeleavedatetime")
                {
                    // Same handling as the hire date: a non-null value becomes a zero-offset
                    // DateTimeOffset and null is kept to clear the property.
                    if (prop.Value != null) separateExecutionPropertiesValues[prop.Key] = new DateTimeOffset((DateTime)prop.Value, TimeSpan.Zero); 
                    separateExeFnName = "updateemployeeleavedate"; 
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("o365.user:employeeleavedatetime", GetUser("employeeLeaveDateTime")?.EmployeeLeaveDateTime?.UtcDateTime, separateExecutionPropertiesValues[prop.Key]);
                }
                else if (isOnPremisesExtAttribute)
                {
                    // Extension attributes are not sent separately; they are set on
                    // objectToUpdate.OnPremisesExtensionAttributes and sent with the
                    // UpdateProperties entry queued after the loop.
                    separateExeFnName = "UpdateProperties";
                    Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute = ManagementObjectManager.GetInfo(prop.Key);
                    if (onPremisesProps == null) onPremisesProps = PropertyDescriptorCollectionCache.Get(typeof(OnPremisesExtensionAttributes));
                    PropertyDescriptor onPremisesProp = attribute == null ? null : onPremisesProps[attribute.managementAttributeName];

                    // A key with no known attribute, or one that names no property of
                    // OnPremisesExtensionAttributes, is skipped without queuing anything.
                    if(onPremisesProp == null)
                    {
                        continue;
                    }

                    if (!isUserToUpdate)
                    {
                        // On the first attribute, the container is seeded from the target's
                        // current attributes, or a new empty one without a target, and the
                        // UpdateProperties sequence id is linked once for all attributes.
                        objectToUpdate.OnPremisesExtensionAttributes = targetObject?.OnPremisesExtensionAttributes ?? new OnPremisesExtensionAttributes();
                        MgmtHelpers.FormActionSequenceIdLink(separateExeFnName, actionSequenceIdLink);
                        isUserToUpdate = true;
                    }
                   
                    // The old value is read from the target's attributes before the new one is
                    // set; with no target the descriptor reads from null.
                    object oldValue = onPremisesProp.GetValue(targetObject?.OnPremisesExtensionAttributes);
                    onPremisesProp.SetValue(objectToUpdate.OnPremisesExtensionAttributes, prop.Value);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(prop.Key, oldValue, prop.Value);
                    
                    continue;
                }

                // Each other separate key gets its own entry named after its update function,
                // holding the converted value that SeparateExecutionUser later places on a bare
                // user; a second value for the same function replaces the first.
                actionToExecute[separateExeFnName] = separateExecutionPropertiesValues[prop.Key];
                MgmtHelpers.FormActionSequenceIdLink(separateExeFnName, actionSequenceIdLink);
            }
          
            // The UpdateProperties entry is replaced with a fresh snapshot, so it carries the
            // extension attributes together with any ordinary properties set before.
            if (isUserToUpdate) actionToExecute["UpdateProperties"] = objectToUpdate.DeepCopy();
        }

        /// <summary>
        /// Updates the properties for the associated user.
        /// </summary>
        /// <param name="toUpdate">dictionary of the property name and the value to be updated.</param>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            // Public form that always queues an UpdateProperties entry when ordinary keys are
            // given.
            UpdateProperties(toUpdate, true);
        }

        /// <summary>
        /// This method changes the UPN for the users.
        /// </summary>
        /// <param name="UPN">UPN of the user</param>
        public void ChangeUPN(string UPN)
        {
            // Goes through the normal property path, then also stores the new UPN in the task's
            // context data under o365.user:upn.
            var propertiesDic = new Dictionary<string, object>() { { "O365.User:UPN".ToLower(), UPN } };
            this.UpdateProperties(propertiesDic);           
            ManagementTaskContext.GetCurrentContext()?.AddContextData(new Dictionary<string, object>() { { "o365.user:upn", UPN } });
        }

        /// <summary>
        /// Update password profile of the associated user.
        /// </summary>
        /// <param name="toUpdate">dictionary of the property name and the value to be updated.</param>
        private void UpdatePasswordProfile(Dictionary<string, object> toUpdate, bool updateActionToExecute)
        {
            // Created on first use so that CreateUser and UpdatePassword can fill the same profile
            // object.
            if(objectToUpdate.PasswordProfile == null)
                objectToUpdate.PasswordProfile = new PasswordProfile();

            PropertyDescriptorCollection props = PropertyDescriptorCollectionCache.Get(typeof(PasswordProfile));
            foreach (var prop in toUpdate)
            {
                // Each key is mapped to the PasswordProfile property name that GetPropertyName
                // returns, and that descriptor sets the value on objectToUpdate's profile.
                string attribute = ManagementObjectManager.GetPropertyName<Microsoft.Graph.Models.User>(prop.Key);
                props[attribute].SetValue(objectToUpdate.PasswordProfile, prop.Value);
                // The old value is read from targetObject's profile for the change record.
                var oldValue = props[attribute].GetValue(targetObject?.PasswordProfile);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>(attribute, oldValue, prop.Value);
            }

            // When queued, the entry is a full objectToUpdate snapshot, so pending property
            // changes travel with the password.
            if (updateActionToExecute)
            {
                action = "UpdateProperties";
                actionToExecute[action] = objectToUpdate.DeepCopy();
                MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            }
        }

        /// <summary>
        /// Update password profile of the associated user.
        /// </summary>
        /// <param name="toUpdate">dictionary of the property name and the value to be updated.</param>
        public void UpdatePasswordProfile(Dictionary<string, object> toUpdate)
        {
            UpdatePasswordProfile(toUpdate, true);
        }

        /// <summary>
        ///  This method to update the password for internal users.
        /// </summary>
        /// <param name="password">new password for the user.</param>
        /// <param name="forceChangePasswordNextSignIn">force change password during next sign-in.</param>
        public void UpdatePassword(string password, bool forceChangePasswordNextSignIn)
        {
            var propertiesDic = new Dictionary<string, object>();
            propertiesDic[$"O365.User:PasswordProfile.ForceChangePasswordNextSignIn".ToLower()] = forceChangePasswordNextSignIn;
            propertiesDic[$"O365.User:PasswordProfile.Password".ToLower()] = password;
            // true queues the password profile as an UpdateProperties entry straight away.
            UpdatePasswordProfile(propertiesDic, true);
        }

        /// <summary>
        /// This method updates the user's profile photo.
        /// </summary>
        /// <param name="photo">base64 encoded value of a photo.</param>
        public void UpdateProfilePhoto(string photo)
        {
            action = "UpdateProfilePhoto";
            // Keeps only the text after the last comma, which drops a data URL prefix such as
            // data:image/png;base64,; plain base64 has no comma and is kept whole.
            photo = photo?.Split(',').Last();
            // The current photo is fetched as base64 only for the change record; null means the
            // user had none.
            string currentphoto = GetProfilePhoto();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("Photo", currentphoto, photo);
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Execute decodes this base64 text and uploads it as the photo content.
            actionToExecute[action] = photo;
        }

        /// <summary>
        /// This method removes user's profile photo.
        /// </summary>
        public void DeleteProfilePhoto()
        {
            // Shares the UpdateProfilePhoto name with UpdateProfilePhoto, and Execute reads a null
            // value as a delete, so whichever of the two is queued last wins.
            action = "UpdateProfilePhoto";
            string currentphoto = GetProfilePhoto();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Microsoft.Graph.Models.User>("Photo", currentphoto, null);
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
        }

        /// <summary>
        /// Copy attribute values from other user.
        /// </summary>
        /// <param name="data">user data</param>
        /// <param name="propertiesToUpdate">list of property name to apply during bulk update.</param>
        public void CopyFromUser(Microsoft.Graph.Models.User data, List<string> propertiesToUpdate)
        {
            // Copies the named properties from data onto objectToUpdate and into
            // propertiesToBeUpdated, without queuing an action or recording change info; they are
            // sent only when a queued entry later carries objectToUpdate, such as
            // UpdateProperties.
            PropertyDescriptorCollection props = PropertyDescriptorCollectionCache.Get(typeof(Microsoft.Graph.Models.User));
            foreach (string propName in propertiesToUpdate)
            {
                var attribute = ManagementObjectManager.GetPropertyName<Microsoft.Graph.Models.User>(propName);
                var value = props[attribute].GetValue(data);
                props[attribute].SetValue(objectToUpdate, value);
                propertiesToBeUpdated[attribute] = value;
            }
        }

        /// <summary>
        /// Convert a cloud-only user to an internal user.
        /// </summary>
        /// <param name="userPrincipalName">user principal name of the user</param>
        /// <param name="password">password to apply during convert to internal user.</param>
        /// <param name="forceChangePasswordNextSignIn">force change password during next user sign-in.</param>
        public void ConvertToInternalUser(string userPrincipalName, string password, bool forceChangePasswordNextSignIn = true)
        {
            // The payload is built as nested dictionaries in the JSON shape that Execute posts to
            // the beta convertExternalToInternalMemberUser endpoint. The old UPN is read from
            // targetObject, so a target must be set first.
            action = "ConvertToInternalUser";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"O365.User:Upn".ToLower(), targetObject.UserPrincipalName, userPrincipalName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"O365.User:PasswordProfile.Password".ToLower(), null, password);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"O365.User:PasswordProfile.ForceChangePasswordNextSignIn".ToLower(), null, forceChangePasswordNextSignIn);
            actionToExecute[action] = new Dictionary<string, object>()
            {
                ["userPrincipalName"] = userPrincipalName,
                ["passwordProfile"] = new Dictionary<string, object>(){
                    ["password"] = password,
                    ["forceChangePasswordNextSignIn"] = forceChangePasswordNextSignIn
                }
               
            };
        }

        /// <summary>
        /// This method to remove the user from groups.
        /// </summary>
        public void RemoveUserFromAllGroups()
        {
            //Add sequence to action as new action is created
            action = "RemoveUserFromAllGroups";
            // Sequence ids are captured before any removal is prepared, so the summary message
            // lands on this action's own entry; the casts need a current task context. This action
            // is not linked in actionSequenceIdLink, and Execute leaves reporting to the function
            // manager.
            int actionSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int actionSubSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            bool isInGroup = false;
            FunctionManager functionManager = new FunctionManager();

            // Members first, then owners; isInGroup turns true if either pass finds at least one
            // group.
            RemoveUserFromGroup("member", functionManager, ref isInGroup);
            RemoveUserFromGroup("owner", functionManager, ref isInGroup);

            // With no groups, the UpdateUserEmptyProperties placeholder is queued instead, which
            // Execute treats as already reported.
            if (!isInGroup)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The User '" + userId + "' has no group associations.");
                actionToExecute["UpdateUserEmptyProperties"] = null;
            }
            else
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(actionSequenceId, actionSubSequenceId,
                    "Attempted to remove User '" + userId + "' from group. Please see below for more details.", ActionExecutionStatus.PARTIAL);
                // The summary is marked PARTIAL; each group's own result comes from the removals
                // the queued FunctionManager runs during Execute.
                actionToExecute[action] = functionManager;
            }
        }

        /// <summary>
        /// This method to remove the user as the owner from from the groups owned.
        /// </summary>
        public void RemoveUserAsOwnerFromAllGroups()
        {
            //Add sequence to action as new action is created
            action = "RemoveUserAsOwnerFromAllGroups";
            // Same flow as RemoveUserFromAllGroups but only the owner pass runs.
            int actionSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int actionSubSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            bool isInGroup = false;
            FunctionManager functionManager = new FunctionManager();

            RemoveUserFromGroup("owner", functionManager, ref isInGroup);

            if (!isInGroup)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The User '" + userId + "' has no group ownership.");
                actionToExecute["UpdateUserEmptyProperties"] = null;
            }
            else
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(actionSequenceId, actionSubSequenceId,
                    "Attempted to remove User '" + userId + "' from group ownership. Please see below for more details.", ActionExecutionStatus.PARTIAL);
                actionToExecute[action] = functionManager;
            }
        }

        /// <summary>
        /// This method to remove the user as a member from the group.
        /// </summary>
        public void RemoveUserAsMemberFromAllGroups()
        {
            //Add sequence to action as new action is created
            action = "RemoveUserAsMemberFromAllGroups";
            // Same flow as RemoveUserFromAllGroups but only the member pass runs.
            int actionSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int actionSubSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            bool isInGroup = false;
            FunctionManager functionManager = new FunctionManager();

            RemoveUserFromGroup("member", functionManager, ref isInGroup);

            if (!isInGroup)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The User '" + userId + "' has no group membership.");
                actionToExecute["UpdateUserEmptyProperties"] = null;
            }
            else
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(actionSequenceId, actionSubSequenceId,
                    "Attempted to remove User '" + userId + "' from group membership. Please see below for more details.", ActionExecutionStatus.PARTIAL);
                actionToExecute[action] = functionManager;
            }

        }

        /// <summary>
        /// This method to remove the user from all the Team associations.
        /// </summary>
        public void RemoveUserFromAllTeams()
        {
            // Add sequence to action as new action is created
            this.action = "RemoveUserFromAllTeams";
            // Same shape as the group removals, but over teams: members first, then owners, with
            // the placeholder queued when neither pass finds a team.
            int actionSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int actionSubSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            bool isInTeam = false;
            FunctionManager functionManager = new FunctionManager();

            this.RemoveUserFromTeam("member", functionManager, ref isInTeam);
            this.RemoveUserFromTeam("owner", functionManager, ref isInTeam);

            if (!isInTeam)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The User '" + userId + "' has no team associations.");
                actionToExecute["UpdateUserEmptyProperties"] = null;
            }
            else
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(actionSequenceId, actionSubSequenceId,
                    "Attempted to remove User '" + userId + "' from team. Please see below for more details.", ActionExecutionStatus.PARTIAL);
                actionToExecute[action] = functionManager;
            }
        }

        /// <summary>
        /// This method to remove the user as a member from all the team membership.
        /// </summary>
        public void RemoveUserAsMemberFromAllTeam()
        {
            // Add sequence to action as new action is created
            this.action = "RemoveUserAsMemberFromAllTeam";
            // Team counterpart of the member-only group removal.
            int actionSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int actionSubSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            bool isInTeam = false;
            FunctionManager functionManager = new FunctionManager();

            this.RemoveUserFromTeam("member", functionManager, ref isInTeam);

            if (!isInTeam)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The User '" + userId + "' has no team membership.");
                actionToExecute["UpdateUserEmptyProperties"] = null;
            }
            else
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(actionSequenceId, actionSubSequenceId,
                    "Attempted to remove User '" + userId + "' from team membership. Please see below for more details.", ActionExecutionStatus.PARTIAL);
                actionToExecute[action] = functionManager;
            }
        }

        /// <summary>
        /// This method to remove the user as the owner from the team.
        /// </summary>
        public void RemoveUserAsOwnerFromAllTeam()
        {
            //Add sequence to action as new action is created
            action = "RemoveUserAsOwnerFromAllTeam";
            // Team counterpart of the owner-only group removal.
            int actionSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int actionSubSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
            bool isInTeam = false;
            FunctionManager functionManager = new FunctionManager();

            this.RemoveUserFromTeam("owner", functionManager, ref isInTeam);

            if (!isInTeam)
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage("The User '" + userId + "' has no team ownership.");
                actionToExecute["UpdateUserEmptyProperties"] = null;
            }
            else
            {
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(actionSequenceId, actionSubSequenceId,
                    "Attempted to remove User '" + userId + "' from team ownership. Please see below for more details.", ActionExecutionStatus.PARTIAL);
                actionToExecute[action] = functionManager;
            }
        }



        /// <summary>
        /// This method triggers a function in FunctionManager.
        /// </summary>
        /// <param name="functionInfo">ManagementFunctionInfo object</param>
        /// <param name="sourceData">source data needed to execute the function</param>
        /// <param name="toUpdate">properties to be updated</param>
        /// <param name="functionManager">FunctionManager object</param>
        private void triggerFunctionMangerExecute(Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo functionInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, FunctionManager functionManager)
        {
            // Each call passes the same fixed trailing arguments to FunctionManager.Execute; the
            // prepared work runs later when this class's Execute calls FinalExecute on the queued
            // manager.
            functionManager.Execute(functionInfo.functionName, sourceData, toUpdate, null, null, false, true,0);
        }


        /// <summary>
        /// This method removes the user from group.
        /// </summary>
        /// <param name="role">"member" or "owner".</param>
        /// <param name="functionManager">FunctionManager object that collects the removals.</param>
        /// <param name="isInGroup">set to true when the user has at least one matching group.</param>
        private void RemoveUserFromGroup(string role, FunctionManager functionManager, ref bool isInGroup)
        {
            Dictionary<string, object> tenantmgmt_0 = new Dictionary<string, object>() { { $"o365.tenant:id", tenantId } };
            // The removal functions are given the user's object id, so a UPN is resolved through
            // Graph once per call; a GUID userId is used as it is.
            string id = isGuid(userId) ? userId : GetId(userId);
            if (role.Equals("member"))
            {
                //Get the groups which user is memberOf
                List<Microsoft.Graph.Models.Group> groups = GetGroupMemberOf();
                if (groups != null)
                {
                    foreach (var eachGroup in groups)
                    {
                        isInGroup = true;
                        Dictionary<string, object> sourceData = new Dictionary<string, object>();
                        sourceData.Add("tenantmgmt_0", tenantmgmt_0);
                        sourceData.Add($"o365.group:id", eachGroup.Id);
                        Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo groupRemoveMember = Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo.Get("O365GroupManagement.RemoveMember");
                        // One RemoveMember call per group, each with a one-item member list
                        // holding the user's id; a null group list from a failed lookup leaves
                        // isInGroup unchanged.
                        triggerFunctionMangerExecute(groupRemoveMember, sourceData, new Dictionary<string, object>() { { "O365.Group:MembersList".ToLower(), new List<string> { id } } }, functionManager);
                    }
                }
            }
            else if (role.Equals("owner"))
            {
                //Get the groups which user is owner
                List<Microsoft.Graph.Models.Group> groups = GetGroupOwned();
                if (groups != null)
                {
                    foreach (var eachGroup in groups)
                    {
                        isInGroup = true;
                        Dictionary<string, object> sourceData = new Dictionary<string, object>();
                        sourceData.Add("tenantmgmt_0", tenantmgmt_0);
                        sourceData.Add($"o365.group:id", eachGroup.Id);
                        Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo groupRemoveOwner = Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo.Get("O365GroupManagement.RemoveOwner");
                        // One RemoveOwner call per owned group, with the id in the owners list key
                        // instead.
                        triggerFunctionMangerExecute(groupRemoveOwner, sourceData, new Dictionary<string, object>() { { "O365.Group:OwnersList".ToLower(), new List<string> { id } } }, functionManager);
                    }
                }
            }
        }


        /// <summary>
        /// This method removes the user from team.
        /// </summary>
        /// <param name="role">"member" or "owner".</param>
        /// <param name="functionManager">FunctionManager object that collects the removals.</param>
        /// <param name="isInTeam">set to true when the user has at least one matching team.</param>
        private void RemoveUserFromTeam(string role, FunctionManager functionManager, ref bool isInTeam)
        {
            Dictionary<string, object> tenantmgmt_0 = new Dictionary<string, object>() { { $"o365.tenant:id", tenantId } };

            string id = isGuid(userId) ? userId : GetId(userId);
            if (role.Equals("member"))
            {
                //Get the teams which user is memberOf
                List<AzureDirectoryObject.GroupsDetails> groups = GeneralHelpers.GetData<AzureDirectoryObject.GroupsDetails>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/memberOf/microsoft.graph.group", tenantId);

                if (groups != null)
                {
                    foreach (var eachGroup in groups)
                    {
                        if (eachGroup.resourceProvisioningOptions != null && eachGroup.resourceProvisioningOptions.Contains("Team"))
                        {
                            isInTeam = true;
                            Dictionary<string, object> sourceData = new Dictionary<string, object>();
                            sourceData.Add("tenantmgmt_0", tenantmgmt_0);
                            sourceData.Add($"o365.teams:id", eachGroup.id.ToString());
                            Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo teamManagementRemoveMember = Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo.Get("TeamManagement.RemoveMember");
                            triggerFunctionMangerExecute(teamManagementRemoveMember, sourceData, new Dictionary<string, object>() { { "O365.Teams:MembersList".ToLower(), new List<string> { id } } }, functionManager);
                        }
                    }
                }
            }
            else if (role.Equals("owner"))
            {
                //Get the teams which user is owner
                List<AzureDirectoryObject.GroupsDetails> groups = GeneralHelpers.GetData<AzureDirectoryObject.GroupsDetails>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + userId + "/ownedObjects/microsoft.graph.group", tenantId);
                // Owned teams come from ownedObjects cast to groups, filtered on the same Team
                // option.
                if (groups != null)
                {
                    foreach (var eachGroup in groups)
                    {
                        if (eachGroup.resourceProvisioningOptions != null && eachGroup.resourceProvisioningOptions.Contains("Team"))
                        {
                            isInTeam = true;
                            Dictionary<string, object> sourceData = new Dictionary<string, object>();
                            sourceData.Add("tenantmgmt_0", tenantmgmt_0);
                            sourceData.Add($"o365.teams:id", eachGroup.id.ToString());
                            Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo teamManagementRemoveOwner = Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo.Get("TeamManagement.RemoveOwner");
                            triggerFunctionMangerExecute(teamManagementRemoveOwner, sourceData, new Dictionary<string, object>() { { "O365.Teams:OwnersList".ToLower(), new List<string> { id } } }, functionManager);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Hands the user and outputParams to the task context's setOutputValues; a null user sets
        /// nothing.
        /// </summary>
        public void updateOutputProps(Microsoft.Graph.Models.User result)
        {
            if (result != null)
                ManagementTaskContext.GetCurrentContext()?.setOutputValues(result, outputParams);
        }


        /// <summary>
        /// This method to update the license for a user.
        /// </summary>
        /// <param name="licensesToAdd">licenses in the string format.</param>
        /// <param name="location">location in the string format.</param>
        public void UpdateLicense(string licensesToAdd, string? location = null)
        {
            // licensesToAdd is the full wanted set as a JSON array of AssignedLicense. Only direct
            // licenses are compared against it by LicenseManagement.GetLicenseToRemove, so
            // group-granted licenses never count as present or removable.
            List<Microsoft.Graph.Models.AssignedLicense>? licenseToAdd = JsonConvert.DeserializeObject<List<Microsoft.Graph.Models.AssignedLicense>>(licensesToAdd);
            List<Microsoft.Graph.Models.AssignedLicense>? directLicenses = GetDirectLicenses();
            // OdataType is cleared on the current direct licenses before they are compared and
            // recorded as the old value.
            directLicenses?.ForEach(license => license.OdataType = null);
            List<Guid?> licenseToRemove = LicenseManagement.GetLicenseToRemove(directLicenses, licenseToAdd);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.User:AssignedLicenses".ToLower(), directLicenses, licenseToAdd);
            // Location rules and merging with an already queued UpdateLicense entry are handled by
            // UpdateExistingLicense.
            UpdateExistingLicense(licenseToAdd.ToList(), licenseToRemove.ToList(), "UpdateLicense", location);
        }

        /// <summary>
        /// Adds only: nothing is removed, and the change record has no old value.
        /// </summary>
        public void AddLicenseToUser(string licensesToAssign, string? location = null)
        {
            List<Microsoft.Graph.Models.AssignedLicense>? licenseToAssign = JsonConvert.DeserializeObject<List<Microsoft.Graph.Models.AssignedLicense>>(licensesToAssign);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.User:AssignedLicenses".ToLower(), null, licenseToAssign);

            UpdateExistingLicense(licenseToAssign.ToList(), new List<Guid?>(), "AddLicense", location);
        }

        /// <summary>
        /// An empty JSON array as the wanted set gives UpdateLicense an empty add list, so
        /// GetLicenseToRemove decides the removals against an empty target; the usage location is
        /// left alone.
        /// </summary>
        public void RemoveAllLicense()
        {
            UpdateLicense(new List<Microsoft.Graph.Models.AssignedLicense>().ToJsonString(), null);
        }

        public void RemoveLicenseFromUser(string licensesToRemove)
        {
            // OdataType is cleared on each requested license before use.
            List<Microsoft.Graph.Models.AssignedLicense>? licenseToAssign = JsonConvert.DeserializeObject<List<Microsoft.Graph.Models.AssignedLicense>>(licensesToRemove);
            licenseToAssign?.ForEach(license => license.OdataType = null);
            List<Guid?> licenseIdsToRemoveChange = new List<Guid?>();

            // Only SKUs the user holds directly are removed; for example, asking to remove A and B
            // when only A is direct removes A. Direct licenses are fetched from Graph again for
            // every requested license.
            foreach (Microsoft.Graph.Models.AssignedLicense eachLicenseToAsssign in licenseToAssign)
            {
                var directLicenses = GetDirectLicenses();
                var assignedLicense = directLicenses.Any(license => license.SkuId == eachLicenseToAsssign.SkuId.Value);

                if (assignedLicense)
                {
                    licenseIdsToRemoveChange.Add(new Guid?(eachLicenseToAsssign.SkuId.Value));
                }
            }

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.User:AssignedLicenses".ToLower(), null, licenseToAssign);

            // Queued under RemoveLicense with an empty add list and no location change.
            UpdateExistingLicense(new List<Microsoft.Graph.Models.AssignedLicense>(), licenseIdsToRemoveChange.ToList(), "RemoveLicense");
        }

        /// <summary>
        /// Queues a license change under the given action name. A location equal to the current
        /// one, or empty, is dropped; null also means no change. If an entry with this name is
        /// already queued, the new lists are appended to its lists; for example, two
        /// AddLicenseToUser calls with A and then B give one AddLicense entry adding A and B.
        /// </summary>
        public void UpdateExistingLicense(List<Microsoft.Graph.Models.AssignedLicense> licenseToAdd, List<Guid?> licenseToRemove, string? action = null, string? location = null)
        {
            if (location != null)
            {
                if (location.IsNullOrEmpty() || targetObject?.UsageLocation == location) location = null;
                else ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.User:UsageLocation".ToLower(), targetObject?.UsageLocation, location);
            }
            // On this merge path only the two lists grow; the location stored with the first
            // queued call is kept.
            if (actionToExecute.ContainsKey(action))
            {
                ((List<Guid?>)((Dictionary<string, object>)actionToExecute[action])["licenseToRemove"])?.AddRange(licenseToRemove);
                ((List<Microsoft.Graph.Models.AssignedLicense>)((Dictionary<string, object>)actionToExecute[action])["licenseToAdd"])?.AddRange(licenseToAdd);
            }
            else
            {
                // propertiesToBeUpdated is replaced by the new payload, and the queued entry is
                // that same dictionary.
                propertiesToBeUpdated = new Dictionary<string, object>();
                propertiesToBeUpdated["licenseToRemove"] = licenseToRemove;
                propertiesToBeUpdated["licenseToAdd"] = licenseToAdd;
                propertiesToBeUpdated["location"] = location;

                actionToExecute[action] = propertiesToBeUpdated;
            }
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        }

        /// <summary>
        /// This method is used to assign directory roles to the user.
        /// </summary>
        /// <param name="roleIds">Provide the list of role ids separated by semi colon.</param>
        public void AssignDirectoryRole(List<string> roleIds)
        {
            // Only super admins and product admins may assign roles; anyone else gets a null entry
            // queued with an error on its sequence ids, and Execute then counts the action as
            // failed.
            this.action = "AssignDirectoryRole";

            var delContext = DelegationContext.GetCurrentContext();
            if (!delContext.user.isSuperAdmin && !Account.IsProductAdmin(delContext.user.id))
            {
                actionToExecute[action] = null;
                MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[action], "Only Super Admins and Product Admins can assign directory roles. If required please contact " + WebSiteLink.supportEmail + " for further assistance.");
            }
            else
            {
                // UpdateRolesSequenseId receives the role ids and the summary message and fills
                // actionToExecute and actionSequenceIdLink; Execute reads the entry as a list of
                // role template ids.
                GeneralHelpers.UpdateRolesSequenseId(action, actionSequenceIdLink, actionToExecute, $"O365.User:RoleId", roleIds, $" Assigned the List of Directory Roles to the User '{targetObject?.DisplayName ?? userId}' . See below for more information.");
            }
        }

        /// <summary>
        /// This method is used to remove directory roles from the user.
        /// </summary>
        /// <param name="roleIds">Provide the list of role ids separated by semi colon.</param>
        public void RemoveDirectoryRole(List<string> roleIds)
        {
            this.action = "RemoveDirectoryRole";
            // Uses the same helper as assignment; Execute chooses remove for every action name
            // other than AssignDirectoryRole.
            GeneralHelpers.UpdateRolesSequenseId(action, actionSequenceIdLink, actionToExecute, $"O365.User:RoleId", roleIds, $" Removed the List of Directory Roles from the User '{targetObject?.DisplayName ?? userId}' . See below for more information.");
        }


        /// <summary>
        /// This method is used the remove all direct Admin Role Assignments for the user.
        /// </summary>
        public void RemoveAllDirectoryRole()
        {
            this.action = "RemoveAllDirectoryRole";
            // The user's current directory roles are read now and their template ids queued, so
            // Execute removes each one in turn; an empty list makes Execute report that no role is
            // assigned.
            var roleIds = GetDirectoryRolesMemberOf();
            List<string> roleTemplateIds = roleIds.Select(role => role.RoleTemplateId).ToList();
            GeneralHelpers.UpdateRolesSequenseId(action, actionSequenceIdLink, actionToExecute, $"O365.User:RoleId", roleTemplateIds, $" Removed the List of Directory Roles from the User '{targetObject?.DisplayName ?? userId}' . See below for more information.");
        }

        /// <summary>
        /// Queues properties to be cleared. Each key is resolved to its attribute name, stored in
        /// propertiesToBeUpdated and recorded as a change. The queued entry is the
        /// propertiesToBeUpdated dictionary itself, and Execute sends each of its keys as null with
        /// the first letter lowercased, so a name such as EmployeeId is sent as employeeId.
        /// </summary>
        private void RemoveProperties(Dictionary<string, object> toUpdate)
        {
            foreach (var prop in toUpdate)
            {
                // The RemoveProperties sequence id is linked once per key, inside the loop.
                MgmtHelpers.FormActionSequenceIdLink("RemoveProperties", actionSequenceIdLink);
                Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute = Zalmevan.ProductCore.Essentials.Mgmt.Configuration.ManagementObjectManager.GetInfo(prop.Key);
                string propName = attribute.managementAttributeName;
                propertiesToBeUpdated[propName] = toUpdate[prop.Key];
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, prop.Key, propName, toUpdate[prop.Key]);
            }
            actionToExecute["RemoveProperties"] = propertiesToBeUpdated;
        }

        public void RemoveEmployeeId()
        {
            Dictionary<string, object> propertiesToRemove = new Dictionary<string, object>();
            // The value is null because RemoveProperties only uses the key.
            propertiesToRemove["o365.user:employeeid"] = null;
            RemoveProperties(propertiesToRemove);

        }
        public void RemoveOfficeLocation()
        {
            Dictionary<string, object> propertiesToRemove = new Dictionary<string, object>();
            propertiesToRemove["o365.user:officelocation"] = null;
            RemoveProperties(propertiesToRemove);
        }
        /// <summary>
        /// Business phones are cleared with an empty list through UpdateProperties rather than by
        /// RemoveProperties, which would send null.
        /// </summary>
        public void RemoveBusinessPhones()
        {
            Dictionary<string, object> toUpdate = new Dictionary<string, object>();
            toUpdate["o365.user:businessphones"] = new List<string>();
            UpdateProperties(toUpdate);
        }

        /// <summary>
        /// Sets outputs from a temporary access pass method and outputParams; unlike
        /// updateOutputProps, a null result is also passed on.
        /// </summary>
        public void updateAuthOutputProps(Microsoft.Graph.Models.TemporaryAccessPassAuthenticationMethod result)
        {
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(result, outputParams);
        }

        /// <summary>
        /// Adds or updates the phone method for the given type; a null number deletes it instead.
        /// Whether the number is added or updated depends on whether Graph already has a number at
        /// that type's fixed method id.
        /// </summary>
        public void AddPhoneNumberAuth(string phoneNumber, int PhoneType)
        {
            if (phoneNumber != null)
            {
                string phoneAuthenticationMethodId = GetPhoneTypeId(PhoneType);
                string phoneTypeName = null;
                string oldphoneNumber = null;

                oldphoneNumber = GetPhoneNumberAuth(phoneAuthenticationMethodId);

                if (oldphoneNumber != null)
                {
                    action = "UpdatePhoneNumber";
                }
                else
                {
                    action = "AddPhoneNumber";
                }

                MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                // The type number is turned into its MFAPhoneMethods member name, and that name is
                // parsed as Graph's AuthenticationPhoneType, so both enums must share member
                // names.
                phoneTypeName = Enum.GetName(typeof(AzureDirectoryObject.Data.MFAPhoneMethods), PhoneType);

                Microsoft.Graph.Models.PhoneAuthenticationMethod requestBody = new Microsoft.Graph.Models.PhoneAuthenticationMethod
                {
                    PhoneType = (Microsoft.Graph.Models.AuthenticationPhoneType)Enum.Parse(typeof(Microsoft.Graph.Models.AuthenticationPhoneType), phoneTypeName),
                    PhoneNumber = phoneNumber,
                    Id = phoneAuthenticationMethodId
                };

                actionToExecute[action] = requestBody;
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"{"O365.UserAuthenticationMethodDetail:phoneNumber"}".ToLower(), oldphoneNumber, phoneNumber);
                // The type is recorded with the same old and new value so the change record shows
                // which phone was touched.
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"{"O365.UserAuthenticationMethodDetail:phoneType"}".ToLower(), PhoneType, PhoneType);
            }
            else
            {
                DeletePhoneNumberAuth(PhoneType);
            }
        }

        //Delete the added Phone Number
        public void DeletePhoneNumberAuth(int phoneType)
        {
            // The queued value is the method id to delete; the old number is read from Graph with
            // that id for the change record.
            action = "DeletePhoneNumber";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = GetPhoneTypeId(phoneType);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"{"O365.UserAuthenticationMethodDetail:phoneNumber"}".ToLower(), GetPhoneNumberAuth(actionToExecute[action].ToString()), null);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"{"O365.UserAuthenticationMethodDetail:phoneType"}".ToLower(), phoneType, phoneType);
        }



        //Add a new email address as authentication method
        public void AddEmailAddressAuth(string EmailAddress)
        {
            // Adds or updates the email method; a null address deletes it. GetEmailAddressAuth
            // decides between update and add by whether an address already exists.
            if (EmailAddress != null)
            {
                string oldEmailAddress = GetEmailAddressAuth();

                if (oldEmailAddress != null)
                {
                    action = "UpdateEmailAddress";
                }
                else
                {
                    action = "AddEmailAddress";
                }
                MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                Microsoft.Graph.Models.EmailAuthenticationMethod requestBody = new Microsoft.Graph.Models.EmailAuthenticationMethod
                {
                    EmailAddress = EmailAddress
                };
                actionToExecute[action] = requestBody;
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"{"O365.UserAuthenticationMethodDetail:emailAddress"}".ToLower(), oldEmailAddress, EmailAddress);
            }
            else
            {
                DeleteEmailAddressAuth();
            }
        }

        public void DeleteEmailAddressAuth()
        {
            // Execute deletes the fixed email method id; the old address is fetched for the change
            // record.
            action = "DeleteEmailAddress";
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            actionToExecute[action] = null;
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"{"O365.UserAuthenticationMethodDetail:emailAddress"}".ToLower(), GetEmailAddressAuth(), null);
        }


        //Update user MFA Status
        public void UpdateMfaStatus(int status)
        {
            // The payload is a one-entry dictionary that Execute patches onto the beta
            // authentication/requirements endpoint.
            action = "UpdateMFAStatus";
            Dictionary<string, object> toUpdate = new Dictionary<string, object>();
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // The value sent is the MsolMFAStatusValues member name for status; a number with no
            // member gives null.
            toUpdate["perUserMfaState"] = Enum.GetName(typeof(AzureMsol.Data.MsolMFAStatusValues), status);
            // The current state is parsed from GetMfADetails, falling back to Disabled when it is
            // null or does not parse.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"{"O365.User:MFAStatus"}".ToLower(), Zalmevan.Common.Utils.EnumUtil.intEnumParser<AzureMsol.Data.MsolMFAStatusValues>(GetMfADetails(), AzureMsol.Data.MsolMFAStatusValues.Disabled), status);
            actionToExecute[action] = toUpdate;
        }

        /// <summary>
        /// Execute turns on SMS sign-in for the phone method of type 0.
        /// </summary>
        public void EnableSms()
        {
            action = "EnableSms";
            actionToExecute[action] = null;
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        }

        /// <summary>
        /// Execute turns off SMS sign-in for the phone method of type 0.
        /// </summary>
        public void DisableSms()
        {
            action = "DisableSms";
            actionToExecute[action] = null;
            MgmtHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        }

        /// <summary>
        /// Runs the queued actions in the order they were queued, each through Graph for this
        /// user. A failing action marks its sequence ids failed and makes the result false, and
        /// the rest still run. Actions that report per item (roles, queued group and team
        /// removals) record their own results. Nothing queued returns false.
        /// </summary>
        public bool Execute()
        {
            bool status = true;
            // Each entry runs in its own try, so one failure sets the result to false without
            // stopping the others.
            foreach (string action in actionToExecute.Keys)
            {
                bool sequenceValueUpdated = false;
                // Actions queued without a link, such as the group and team removals and their
                // placeholder, get null here, and then no sequence id is marked by the shared
                // success or error reporting.
                actionSequenceIdLink.TryGetValue(action, out List<string> sequenceIds);
                try
                {
                    // Without management mode for the action's sequence ids, the action is skipped
                    // and counts as failed.
                    if (sequenceIds != null && !GeneralHelpers.IsManagementModeEnabled(tenantId, sequenceIds))
                    {
                        status = false;
                        continue;
                    }
                    object value = actionToExecute[action];
                    switch (action)
                    {
                        case "CreateUser":
                            // The queued snapshot is posted; assigning the created user to
                            // targetObject moves userId to the new Id before any later entries
                            // run.
                            var createdUser = AsyncContext.Run(() => graphClient.Users.PostAsync((Microsoft.Graph.Models.User)value));
                            targetObject = createdUser;
                            updateOutputProps(createdUser);
                            break;
                        case "DeleteUser":
                            AsyncContext.Run(() => graphClient.Users[userId].DeleteAsync());
                            break;
                        case "RestoreUser":
                            AsyncContext.Run(() => graphClient.Directory.DeletedItems[userId].Restore.PostAsync(null));
                            // The new password was queued through the function manager and runs
                            // once the user is back.
                            if (value is FunctionManager restorePasswordManager)
                                restorePasswordManager.FinalExecute(false);
                            break;
                        case "PermanentlyDeleteUser":
                            AsyncContext.Run(() => graphClient.Directory.DeletedItems[userId].DeleteAsync());
                            break;
                        case "AssignManager":
                            // The manager's UPN stored at queue time is resolved to an object id
                            // now, and the reference is set to that directory user's v1.0 URL.
                            string managerId = GetId(((Microsoft.Graph.Models.User)value).UserPrincipalName);
                            AsyncContext.Run(() => graphClient.Users[userId].Manager.Ref.PutAsync(new ReferenceUpdate { OdataId = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/" + managerId }));
                            break;
                        case "RemoveManager":
                            AsyncContext.Run(() => graphClient.Users[userId].Manager.Ref.DeleteAsync());
                            break;
                        case "DisconnectExistingSessions":
                            AsyncContext.Run(() => graphClient.Users[userId].RevokeSignInSessions.PostAsRevokeSignInSessionsPostResponseAsync());
                            break;
                        case "UpdateProperties":
                            // Sends the whole queued snapshot, including AdditionalData nulls
                            // gathered by UpdateProperties.
                            AsyncContext.Run(() => graphClient.Users[userId].PatchAsync((Microsoft.Graph.Models.User)value));
                            break;
                        case "RemoveProperties":
                            // Each queued property is sent as null, which clears it.
                            AsyncContext.Run(() => graphClient.Users[userId].PatchAsync(new Microsoft.Graph.Models.User { AdditionalData = ((Dictionary<string, object>)value).ToDictionary(x => x.Key.FirstCharacterToLower(), x => (object)null) }));
                            break;
                        case "updateaboutme":
                        case "updatebirthday":
                        case "updateemployeehiredate":
                        case "updateinterests":
                        case "updatemysite":
                        case "updatepastprojects":
                        case "updateresponsibilities":
                        case "updateschools":
                        case "updateskills":
                        case "updateemployeeleavedate":
                            // These profile properties are sent one per request.
                            AsyncContext.Run(() => graphClient.Users[userId].PatchAsync(SeparateExecutionUser(action, value)));
                            break;
                        case "UpdateProfilePhoto":
                            // A null value comes from DeleteProfilePhoto and deletes the photo;
                            // otherwise the base64 text is decoded and uploaded.
                            if (value == null)
                                AsyncContext.Run(() => graphClient.Users[userId].Photo.DeleteAsync());
                            else
                                AsyncContext.Run(() => graphClient.Users[userId].Photo.Content.PutAsync(new MemoryStream(Convert.FromBase64String((string)value))));
                            break;
                        case "ConvertToInternalUser":
                            // Posted through HttpClientUtil to the beta endpoint with the
                            // dictionary payload built by ConvertToInternalUser.
                            HttpClientUtil.Post(MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "users/" + userId + "/convertExternalToInternalMemberUser", tenantId, value);
                            break;
                        case "RemoveUserFromAllGroups":
                        case "RemoveUserAsOwnerFromAllGroups":
                        case "RemoveUserAsMemberFromAllGroups":
                        case "RemoveUserFromAllTeams":
                        case "RemoveUserAsMemberFromAllTeam":
                        case "RemoveUserAsOwnerFromAllTeam":
                            // The removals were queued through the function manager under their
                            // own sequence ids, which record their own results.
                            sequenceValueUpdated = true;
                            ((FunctionManager)value).FinalExecute(false);
                            break;
                        case "UpdateUserEmptyProperties":
                            // Nothing to send; the message was recorded when it was queued.
                            sequenceValueUpdated = true;
                            break;
                        case "UpdateLicense":
                        case "AddLicense":
                        case "RemoveLicense":
                            // The payload is the dictionary built by UpdateExistingLicense, with
                            // licenseToAdd, licenseToRemove and location keys.
                            var licenses = (Dictionary<string, object>)value;
                            // A license needs a usage location, so a new one is set first.
                            if (licenses.TryGetValue("location", out object location) && location != null)
                                AsyncContext.Run(() => graphClient.Users[userId].PatchAsync(new Microsoft.Graph.Models.User { UsageLocation = (string)location }));
                            var licenseRequestBody = new AssignLicensePostRequestBody
                            {
                                AddLicenses = (List<Microsoft.Graph.Models.AssignedLicense>)licenses["licenseToAdd"] ?? new List<Microsoft.Graph.Models.AssignedLicense>(),
                                RemoveLicenses = (List<Guid?>)licenses["licenseToRemove"] ?? new List<Guid?>()
                            };
                            // The OdataType cleared while comparing licenses is set on each added
                            // license before posting; null lists become empty ones.
                            licenseRequestBody.AddLicenses.ForEach(license => license.OdataType = "microsoft.graph.assignedLicense");
                            var licensedUser = AsyncContext.Run(() => graphClient.Users[userId].AssignLicense.PostAsync(licenseRequestBody));
                            // Graph returns the updated user, which feeds the output values.
                            updateOutputProps(licensedUser);
                            break;
                        case "AssignDirectoryRole":
                        case "RemoveDirectoryRole":
                        case "RemoveAllDirectoryRole":
                            sequenceValueUpdated = true;
                            if (value == null)
                            {
                                status = false;
                                break;
                            }
                            // The value is the list of role template ids filled by
                            // UpdateRolesSequenseId, or by RemoveAllDirectoryRole's lookup.
                            List<string> roleTemplateIds = (List<string>)value;
                            if (roleTemplateIds.Count == 0)
                            {
                                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(sequenceIds, "No directory role assigned to this User.");
                                status = false;
                                break;
                            }
                            // Graph takes directory role object ids, so template ids are mapped to
                            // this tenant's role ids first.
                            var roleIdMap = GeneralHelpers.GetRoleId(roleTemplateIds, tenantId);
                            for (int roleIndex = 0; roleIndex < roleTemplateIds.Count; roleIndex++)
                            {
                                // One role was queued under one sequence id; several each under
                                // their own.
                                var roleSequenceIds = new List<string> { sequenceIds[Math.Min(roleIndex, sequenceIds.Count - 1)] };
                                try
                                {
                                    string roleId = roleIdMap[roleTemplateIds[roleIndex]];
                                    if (action == "AssignDirectoryRole")
                                        AsyncContext.Run(() => graphClient.DirectoryRoles[roleId].Members.Ref.PostAsync(new ReferenceCreate { OdataId = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "directoryObjects/" + userId }));
                                    else
                                        AsyncContext.Run(() => graphClient.DirectoryRoles[roleId].Members[userId].Ref.DeleteAsync());
                                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(roleSequenceIds);
                                }
                                catch (Exception ex)
                                {
                                    status = false;
                                    ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(roleSequenceIds, ex.Message);
                                }
                            }
                            break;
                        case "AddPhoneNumber":
                            AsyncContext.Run(() => graphClient.Users[userId].Authentication.PhoneMethods.PostAsync((Microsoft.Graph.Models.PhoneAuthenticationMethod)value));
                            break;
                        case "UpdatePhoneNumber":
                            var phoneMethod = (Microsoft.Graph.Models.PhoneAuthenticationMethod)value;
                            AsyncContext.Run(() => graphClient.Users[userId].Authentication.PhoneMethods[phoneMethod.Id].PatchAsync(phoneMethod));
                            break;
                        case "DeletePhoneNumber":
                            AsyncContext.Run(() => graphClient.Users[userId].Authentication.PhoneMethods[(string)value].DeleteAsync());
                            break;
                        case "AddEmailAddress":
                            AsyncContext.Run(() => graphClient.Users[userId].Authentication.EmailMethods.PostAsync((Microsoft.Graph.Models.EmailAuthenticationMethod)value));
                            break;
                        case "UpdateEmailAddress":
                            // Update and delete address the same fixed email method id that
                            // GetEmailAddressAuth reads.
                            AsyncContext.Run(() => graphClient.Users[userId].Authentication.EmailMethods[EmailAuthenticationMethodId].PatchAsync((Microsoft.Graph.Models.EmailAuthenticationMethod)value));
                            break;
                        case "DeleteEmailAddress":
                            AsyncContext.Run(() => graphClient.Users[userId].Authentication.EmailMethods[EmailAuthenticationMethodId].DeleteAsync());
                            break;
                        case "UpdateMFAStatus":
                            HttpClientUtil.Patch(MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "users/" + userId + "/authentication/requirements", tenantId, value);
                            break;
                        case "EnableSms":
                            // SMS sign-in is toggled on the phone method for type 0.
                            AsyncContext.Run(() => graphClient.Users[userId].Authentication.PhoneMethods[GetPhoneTypeId(0)].EnableSmsSignIn.PostAsync());
                            break;
                        case "DisableSms":
                            AsyncContext.Run(() => graphClient.Users[userId].Authentication.PhoneMethods[GetPhoneTypeId(0)].DisableSmsSignIn.PostAsync());
                            break;
                        default:
                            // Any action name not listed, such as one set only through action,
                            // patches the current objectToUpdate as it is now rather than a
                            // snapshot.
                            AsyncContext.Run(() => graphClient.Users[userId].PatchAsync(objectToUpdate));
                            break;
                    }
                    // Actions that report per item set sequenceValueUpdated so that their sequence
                    // ids are not overwritten with a blanket success.
                    if (!sequenceValueUpdated && sequenceIds != null)
                        ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(sequenceIds);
                }
                catch (Exception ex)
                {
                    status = false;
                    // Errors go to the action's sequence ids, or to an empty list when none were
                    // linked.
                    GeneralHelpers.UpdateExectutionError(ex, sequenceIds ?? new List<string>());
                }
            }
            // With nothing queued the loop never runs, so the result is forced to false.
            if (actionToExecute.IsNullOrEmpty())
                status = false;
            return status;
        }

        /// <summary>
        /// The one email authentication method a user has.
        /// </summary>
        private const string EmailAuthenticationMethodId = "3ddfcfc8-9383-446f-83cc-3ab9be4be18f";

        /// <summary>
        /// A user carrying only the profile property that a separately sent update names; a null
        /// value clears it.
        /// </summary>
        private static Microsoft.Graph.Models.User SeparateExecutionUser(string functionName, object value)
        {
            // Builds a user carrying only the one profile property that a separately sent update
            // names, so each PATCH changes just that property.
            var user = new Microsoft.Graph.Models.User();
            // Any name not listed falls to EmployeeLeaveDateTime, which is the case for
            // updateemployeeleavedate.
            string propertyName = functionName switch
            {
                "updateaboutme" => nameof(user.AboutMe),
                "updatebirthday" => nameof(user.Birthday),
                "updateemployeehiredate" => nameof(user.EmployeeHireDate),
                "updateinterests" => nameof(user.Interests),
                "updatemysite" => nameof(user.MySite),
                "updatepastprojects" => nameof(user.PastProjects),
                "updateresponsibilities" => nameof(user.Responsibilities),
                "updateschools" => nameof(user.Schools),
                "updateskills" => nameof(user.Skills),
                _ => nameof(user.EmployeeLeaveDateTime),
            };
            if (value == null)
            {
                // A null value is sent as an explicit null under the camel-case name, for example
                // aboutMe, which clears the property.
                user.AdditionalData = new Dictionary<string, object> { { propertyName.FirstCharacterToLower(), null } };
                return user;
            }
            // A remaining DateTime, such as the early-year birthday replacement, is wrapped with a
            // zero offset to match the DateTimeOffset property.
            if (value is DateTime dateTime)
                value = new DateTimeOffset(dateTime, TimeSpan.Zero);
            // The value is set by reflection, so its runtime type must match the property, for
            // example List<string> for Skills.
            typeof(Microsoft.Graph.Models.User).GetProperty(propertyName).SetValue(user, value);
            return user;
        }
    }
}
