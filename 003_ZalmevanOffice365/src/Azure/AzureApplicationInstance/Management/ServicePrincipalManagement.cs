/*
 * Manages the service principal side of a tenant's service application: it resets the principal's
 * password and makes sure the principal holds a given directory role. Each method first looks the
 * application up by the type's display name and then finds its principal by AppId. Role assignment
 * checks existing membership, adds the principal to the directory role, and when the role isn't
 * found, creates it from its template and retries once.
 */
using System;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Data;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Requests;
using Zalmevan.Office365.PersistentObjects;
using Microsoft.Graph.Models;
using ServicePrincipal = Zalmevan.Office365.Azure.AzureApplicationInstance.Data.ServicePrincipal;
using PasswordCredential = Microsoft.Graph.Models.PasswordCredential;
using Zalmevan.ProductCore.Essentials.Tracking;
namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Management
{
    public class ServicePrincipalManagement
    {
        public ServiceApplicationType serviceApptype;
        public int tenantId;
        public ServicePrincipalManagement(int tenantId, ServiceApplicationType serviceApplicationType)
        {
            this.tenantId = tenantId;
            (serviceApptype) = (serviceApplicationType);
        }
        /// <summary>
        /// The returned record is built from the service principal rather than the application, and
        /// nothing is persisted here.
        /// </summary>
        public ServiceAppInfo PassWordReset()
        {
            var application = ApplicationReq.Get(tenantId, serviceApptype.appDisplayName);
            var sp = ServicePrincipalReq.GetByAppId(tenantId, application.AppId);

            PasswordCredential? passwordCredential = null;
            string plainPassword = RandomUtil.GeneratePassword(10);
            Log.Info($"Updating Keys - {tenantId}");
            try
            {
                // Removal of the old password runs through ExceptionUtil.JustTry, apart from
                // AddPassWord, so the new password is still requested after the removal step; an
                // exception from AddPassWord returns null.
                ExceptionUtil.JustTry(() => ServicePrincipalReq.RemovePassWord(tenantId, sp.id));
                passwordCredential = ServicePrincipalReq.AddPassWord(tenantId, sp.id);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
            return new ServiceAppInfo(tenantId, sp, passwordCredential, plainPassword, (serviceApptype.appName));
        }
        /// <summary>
        /// Returns true when the role is already held or was just added. When the role can't be
        /// found it is created from its template and the method calls itself once with isRetry
        /// true; a second miss, or any exception, returns false.
        /// </summary>
        public bool AddDirectoryRoleToServicePrincipal(string roleTemplateId, bool isRetry = false)
        {
            try
            {
                var application = ApplicationReq.Get(tenantId, serviceApptype.appDisplayName);
                var servicePrincipal = ServicePrincipalReq.GetByAppId(tenantId, application.AppId);
                // The existing membership is checked first so an already-assigned role is not
                // added twice.
                if (HasDirectoryRole(servicePrincipal, roleTemplateId)) return true;
                Log.Info($"Updating directory role. Role Id:" + roleTemplateId);
                var dRole = ApplicationReq.GetDirectoryRoles(tenantId, roleTemplateId, true);
                if (dRole != null)
                {
                    ServicePrincipalReq.AddDirecoryRoleMember(tenantId, dRole.Id,
                        new DirectoryObject { Id = servicePrincipal.id });
                    Log.Info("Updated");
                    return true;
                }

                if (!isRetry)
                {
                    Log.Info("Preparing Directory Role - " + roleTemplateId);
                    var dirRoleNew = new DirectoryRole { RoleTemplateId = roleTemplateId };
                    // The created role is not used directly; the retry fetches it again by
                    // template id.
                    var newDirRole = ApplicationReq.AddDirecoryRole(tenantId, dirRoleNew);
                    return AddDirectoryRoleToServicePrincipal(roleTemplateId, true);
                }
                Log.Info("Directory Role not found");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"tenantId:{tenantId}");
            }
            return false;
        }

        /// <summary>
        /// Checks the principal's transitive memberships for a role with the same template id, so
        /// membership through a group also counts. Any exception is logged and treated as not
        /// holding the role.
        /// </summary>
        private bool HasDirectoryRole(ServicePrincipal sp, string roleTemplateId)
        {
            bool hasRole = false;
            try
            {
                var dirRole = ApplicationReq.GetDirectoryRoles(tenantId, roleTemplateId, false);
                var directoryRoles = ServicePrincipalReq.ListTransitiveMemberOf(tenantId, dirRole.Id, sp.id);
                hasRole = directoryRoles != null && directoryRoles.Any(role => role.RoleTemplateId == roleTemplateId);
                Tracker.UpdateAppEvent("ServiceApp", $"{roleTemplateId}: {hasRole}");
                Log.Info($"ServiceApp Role: {hasRole}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, roleTemplateId);
            }
            return hasRole;
        }
    }
}
