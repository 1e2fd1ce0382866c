/*
 * Creates, updates, re-keys and re-creates a tenant's Azure AD service application and its service
 * principal through the ApplicationReq and ServicePrincipalReq wrappers, and keeps the cached
 * ServiceAppInfo record in step with the result. A ServiceAppManagement instance is bound to one
 * tenant id and one ServiceApplicationType, and every instance method looks the application up by
 * that type's display name. Setup runs CreateOrUpdate and persists what it returns; CreateOrUpdate
 * either creates the app or updates the existing one, then ensures a service principal, authorizes
 * it and assigns directory roles. The static helpers walk tenants or versions and call
 * UpdatePermissons for each match.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Requests;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Certificate;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Office365Microservices;
using Zalmevan.Office365.Operations.LocalCache;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Management
{
    /// <summary>
    /// Instances are cheap and hold no Graph state, so the static helpers build a fresh one per
    /// tenant and application type.
    /// </summary>
    public class ServiceAppManagement
    {
        public ServiceAppManagementConfig config;
        public ServiceApplicationType serviceApptype;
        public int tenantId;
        ServicePrincipalManagement servicePrincipalMangement;
        /// <summary>
        /// Builds a new ServicePrincipalManagement on every call from the current tenant and type,
        /// and overwrites the field with it.
        /// </summary>
        public ServicePrincipalManagement GetServicePrincipalManagementObject()
        {
            servicePrincipalMangement = new ServicePrincipalManagement(tenantId, serviceApptype);
            return servicePrincipalMangement;
        }
        /// <summary>
        /// The display-name override is read from config key "default.serviceappname_" plus the
        /// integer appName; for example, appName value 2 reads "default.serviceappname_2".
        /// </summary>
        public ServiceAppManagement(int tenantId, ServiceApplicationType serviceApptype)
        {
            this.tenantId = tenantId;
            this.serviceApptype = serviceApptype;
            if (AppConfig.HasConfig($"default.serviceappname_{(int)serviceApptype.appName}"))
            {
                // The override is written to the DeepCopy result rather than to the object the
                // caller passed in.
                this.serviceApptype = serviceApptype.DeepCopy();
                this.serviceApptype.appDisplayName = AppConfig.ReadConfig<string>($"default.serviceappname_{(int)serviceApptype.appName}");
            }
            // The permission list is passed by ref so the lookup can replace it for this tenant;
            // without an override this is the caller's own type object.
            Office365DelegatedFeaturesLookup.ApplyServiceAppPermission(tenantId, this.serviceApptype.appName, ref this.serviceApptype.requiredResourceAccess);
        }
        public static ServiceAppManagement GetZalmevanServiceApplicationManagement(int tenantId)
            => new ServiceAppManagement(tenantId, ServiceApplicationType.ZalmevanServiceApplication);
        /// <summary>
        /// Only application types that already have a cached record for a tenant are updated, so
        /// this never creates a missing app.
        /// </summary>
        public static void UpdateServiceApplicationsForTenants(int tenantId)
        {
            foreach (var tenantInfo in TenantInfo.GetTenantsForSync(tenantId, false))
            {
                foreach (var type in Enum.GetValues(typeof(ServiceApplicationName)))
                {
                    // Enum.GetValues yields boxed enum values, hence the Convert.ToInt32 before
                    // casting back or looking up the type.
                    var appInfo = ServiceApplicationInfoCache.Get(tenantInfo.TenantId, (ServiceApplicationName)Convert.ToInt32(type));
                    if (appInfo != null)
                    {
                        var sAppManagement = new ServiceAppManagement(tenantInfo.TenantId, ServiceApplicationType.Get(Convert.ToInt32(type)));
                        sAppManagement.UpdatePermissons();
                    }
                }
            }
        }
        /// <summary>
        /// Returns true only when CreateOrUpdate gives a record and Persist reports success; any
        /// exception is logged and yields false.
        /// </summary>
        public bool Setup()
        {
            var isSaved = false;
            try
            {
                ServiceAppInfo app = CreateOrUpdate();
                if (app != null)
                {
                    isSaved = ServiceApplicationInfoCache.Persist(app);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return isSaved;
        }
        /// <summary>
        /// Returns the directory-role result, so a successful Graph update can still return false;
        /// the cached record is only touched when every role was assigned.
        /// </summary>
        public bool UpdatePermissons()
        {
            try
            {
                // Falling back to the old name lets the next line rename a legacy app to the
                // current display name.
                Application app = GetApplication(true);
                app.DisplayName = serviceApptype.appDisplayName;
                app.RequiredResourceAccess = serviceApptype.requiredResourceAccess.ToList();
                // Identifier URIs are cleared on every update.
                app.IdentifierUris = new List<string>();
                ApplicationReq.Update(tenantId, app);
                var sp = ServicePrincipalReq.GetByAppId(tenantId, app.AppId);
                if (sp == null)
                {
                    sp = ServicePrincipalReq.Create(tenantId, app);
                }
                // The service principal is created when missing before it is authorized, because
                // authorization needs both the app and its principal.
                ServicePrincipalReq.AuthorizeServicePrincipal1(tenantId, app, sp);
                Log.Info($"T:{tenantId} Updated Successfully");
                bool isRoleUpdated = AddRoleToServicePrincipal();
                if (isRoleUpdated)
                {
                    // The stored version is what VerifyVersion later compares against
                    // ServiceApplicationType.version to decide whether this update must run again.
                    var savedApp = ServiceApplicationInfoCache.Get(tenantId, serviceApptype.appName);
                    savedApp.displayName = app.DisplayName;
                    savedApp.permissions = serviceApptype.requiredResourceAccess.ToJsonString();
                    savedApp.updatedOn = DateTime.UtcNow;
                    savedApp.version = ServiceApplicationType.version;
                    ServiceApplicationInfoCache.Persist(savedApp);
                }
                return isRoleUpdated;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        /// <summary>
        /// For a new app the returned record comes from CreatApp; for an existing app it comes from
        /// a password reset plus a new certificate key, so either path yields fresh credentials.
        /// </summary>
        public ServiceAppInfo CreateOrUpdate()
        {
            ServiceAppInfo ret = null;
            Application app = GetApplication(true);
            if (app == null)
            {
                Log.Info($"Creating Service App");
                ret = CreatApp();
                ret.isNewApp = true;
                // Re-read by display name so the later service principal steps work on the
                // application as stored in the tenant.
                app = ApplicationReq.Get(tenantId, serviceApptype.appDisplayName);
                Tracker.Notify("Installation", "Service App Created");
            }
            else
            {
                app.DisplayName = serviceApptype.appDisplayName;
                app.Web = new Microsoft.Graph.Models.WebApplication();
                app.Web.RedirectUris = serviceApptype.replyUrls;
                app.RequiredResourceAccess = serviceApptype.requiredResourceAccess.ToList();
                app.SignInAudience = serviceApptype.applicationType;
                app.IdentifierUris = new List<string>();

                // Tenants flagged as MSP get a multi-tenant sign-in audience when the type allows
                // it, overriding the type's own applicationType.
                var isMspTenant = ScopeInfoCache<TenantInfo>.Get(tenantId, false).isMspTenant;
                //audience
                if (serviceApptype.canMultiTenantAppForMspTenant && isMspTenant)
                {
                    app.SignInAudience = "AzureADMultipleOrgs";
                    Log.Warn($"T:{tenantId} MSP:{isMspTenant} App:{serviceApptype.appDisplayName}");
                }
                ApplicationReq.Update(tenantId, app);
            }

            // Reached when the re-read after creation finds nothing.
            if (app == null)
            {
                Tracker.UpdateUserEvent("ServiceApp-SetupErr", "App Fetch Err");
                return null;
            }

            var sp = ServicePrincipalReq.GetByAppId(tenantId, app.AppId);
            if (sp == null)
            {
                sp = ServicePrincipalReq.Create(tenantId, app);
            }
            ServicePrincipalReq.AuthorizeServicePrincipal1(tenantId, app, sp);

            // The role result is ignored here, unlike in UpdatePermissons.
            AddRoleToServicePrincipal();

            if (ret == null)
            {
                ret = PassWordReset();
                ret.certKey = UpdateKey();
                Tracker.Notify("Installation", "Service App Updated");
            }


            return ret;
        }
        /// <summary>
        /// The old name is tried only when asked and when the type defines one; otherwise null
        /// means no app with the current display name.
        /// </summary>
        public Application GetApplication(bool TryGetByOldAppIfNotExists)
        {
            var app = ApplicationReq.Get(tenantId, serviceApptype.appDisplayName);
            if (TryGetByOldAppIfNotExists && app == null && serviceApptype.oldName != null)
                app = ApplicationReq.Get(tenantId, serviceApptype.oldName);
            return app;
        }
        /// <summary>
        /// A null template list counts as success. The &amp;= keeps calling
        /// AddDirectoryRoleToServicePrincipal for every role even after one fails, and the result
        /// is false if any one failed.
        /// </summary>
        bool AddRoleToServicePrincipal()
        {
            if (serviceApptype.appRoleTemplateIds == null) return true;
            bool forSuccess = true;
            foreach (string roleTemplateTypeId in serviceApptype.appRoleTemplateIds)
            {
                forSuccess &= GetServicePrincipalManagementObject().AddDirectoryRoleToServicePrincipal(roleTemplateTypeId);
            }
            return forSuccess;
        }
        /// <summary>
        /// With updateSecret false the cached record is reused; it is persisted only when its key
        /// is non-empty.
        /// </summary>
        public void UpdateKeyOrSecret(bool updateSecret = true, bool updateCert = true)
        {
            ServiceAppInfo serviceAppInfo = ServiceApplicationInfoCache.Get(tenantId, serviceApptype.appName).DeepCopy();
            if (updateSecret)
                serviceAppInfo = PassWordReset();
            if (serviceAppInfo == null)
                return;
            if (updateCert)
                serviceAppInfo.certKey = UpdateKey();
            if (!serviceAppInfo.key.IsNullOrEmpty())
                ServiceApplicationInfoCache.Persist(serviceAppInfo);
        }
        /// <summary>
        /// Returns a new 10-character password that protects the generated certificate; when
        /// certificate creation is disabled the password is returned without any certificate being
        /// made.
        /// </summary>
        string UpdateKey()
        {
            string newPassword = RandomUtil.GeneratePassword(10);
            try
            {
                if (!serviceApptype.allowCertificateCreation)
                {
                    Log.Info("Certificate Creation was disabled for this Application. (" + serviceApptype.appDisplayName + ")");
                    return newPassword;
                }
                Application app = ApplicationReq.Get(tenantId, serviceApptype.appDisplayName);
                // Existing key credentials are kept and the new one appended, so older
                // certificates stay valid alongside it.
                List<KeyCredential> keyCredentialsList = app.KeyCredentials?.ToList();
                if (keyCredentialsList == null)
                {
                    keyCredentialsList = new List<KeyCredential>();
                }

                keyCredentialsList.Add(GetKeyCredential(newPassword, app.Id));

                app.KeyCredentials = keyCredentialsList;

                ApplicationReq.Update(tenantId, app);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // The exception is rethrown after logging, so callers such as CreatApp decide how
                // to fail.
                throw;
            }
            return newPassword;
        }
        /// <summary>
        /// Replaces the application's password and returns the record to save without persisting
        /// it; if a cached record exists, only its password fields are refreshed from the new
        /// credential.
        /// </summary>
        public ServiceAppInfo PassWordReset()
        {
            var application = ApplicationReq.Get(tenantId, serviceApptype.appDisplayName);

            PasswordCredential? passwordCredential = null;
            string plainPassword = RandomUtil.GeneratePassword(10);
            Log.Info($"Updating Keys - {tenantId}");
            try
            {
                // The removal runs inside ExceptionUtil.Try apart from AddPassword, so the new
                // password is still requested after the removal step.
                ExceptionUtil.Try(() => ApplicationReq.RemovePassWord(tenantId, application.Id, new Guid(Tracker.customerId)));
                passwordCredential = ApplicationReq.AddPassword(tenantId, application.Id);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }

            var save = ServiceApplicationInfoCache.Get(tenantId, serviceApptype.appName)?.DeepCopy();
            if (save != null)
                save.PopulatePasswordCredentialObject(passwordCredential);
            else
                save = new ServiceAppInfo(tenantId, application, passwordCredential, plainPassword, serviceApptype.appName);
            return save;
        }
        /// <summary>
        /// Any failure while building, creating or keying the app is tracked and logged, and null
        /// is returned.
        /// </summary>
        public ServiceAppInfo CreatApp()
        {
            Log.Info($"Creating Application - {tenantId}");
            Application app = new Application { DisplayName = serviceApptype.appDisplayName };
            PasswordCredential passwordCredential;
            string plainPassword = RandomUtil.GeneratePassword(10);

            try
            {
                app.SignInAudience = serviceApptype.applicationType;
                var isMspTenant = ScopeInfoCache<TenantInfo>.Get(tenantId, false).isMspTenant;
                if (serviceApptype.canMultiTenantAppForMspTenant && isMspTenant)
                {
                    app.SignInAudience = "AzureADMultipleOrgs";
                    Log.Warn($"T:{tenantId} MSP:{isMspTenant} App:{serviceApptype.appDisplayName}");
                }
                app.Web = new Microsoft.Graph.Models.WebApplication();
                app.Web.RedirectUris = serviceApptype.replyUrls;

                app.Web.HomePageUrl = serviceApptype.homePageUrl;
                app.RequiredResourceAccess = serviceApptype.requiredResourceAccess.ToList();
                app = ApplicationReq.Create(tenantId, app);
                // Pauses 200 ms after creation before the first password is added to the new
                // application.
                Thread.Sleep(200);
                passwordCredential = ApplicationReq.AddPassword(tenantId, app.Id);

                // Update key credentials
                plainPassword = UpdateKey();
            }
            catch (Exception ex)
            {
                Tracker.UpdateUserEvent("Service-App-Err", "CreateApp:" + ex.Message);
                Log.Exception(ex);
                return null;
            }
            var save = new ServiceAppInfo(tenantId, app, passwordCredential, plainPassword, serviceApptype.appName);
            return save;
        }
        /// <summary>
        /// Validity defaults to 5 years unless "numberOfYearsForKeyExpiry" is configured. The
        /// certificate is generated into the tenant's folder under the Office365 config directory
        /// and read back from "&lt;CertName&gt;.cert" there.
        /// </summary>
        public KeyCredential GetKeyCredential(string password, string appObjectId)
        {
            int valid = AppConfig.HasConfig("numberOfYearsForKeyExpiry") ? AppConfig.ReadConfig<int>("numberOfYearsForKeyExpiry") : 5;
            Certificate.Generate(serviceApptype.CertName, valid, $@"{Zalmevan.ProductCore.AppEnvironment.Plugins.Plugin.Office365.configDirectory}\{tenantId}", password);

            System.Security.Cryptography.X509Certificates.X509Certificate2 cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2($@"{Zalmevan.ProductCore.AppEnvironment.Plugins.Plugin.Office365.configDirectory}\{tenantId}\{serviceApptype.CertName}.cert");
            Log.Info($"{cert2.GetEffectiveDateString()} {DateTime.Parse(cert2.GetEffectiveDateString()).ToUniversalTime()} {cert2.NotBefore}");
            Log.Info($"{cert2.GetExpirationDateString()} {DateTime.Parse(cert2.GetExpirationDateString()).ToUniversalTime()} {cert2.NotAfter}");
            // The credential's validity window is taken from the certificate itself, so the dates
            // Azure stores match NotBefore and NotAfter.
            DateTime start = cert2.NotBefore;
            DateTime end = cert2.NotAfter;
            Log.Info($"{start} {end}");

            var rawData = cert2.GetRawCertData();

            KeyCredential keyCredential = new KeyCredential()
            {
                CustomKeyIdentifier = cert2.GetCertHash(),
                KeyId = Guid.NewGuid(),
                Type = "AsymmetricX509Cert",
                Usage = "Verify",
                Key = rawData,
                StartDateTime = start,
                EndDateTime = end
            };

            return keyCredential;
        }

        /// <summary>
        /// Only tenants with AdvancedReporting are updated, and cached tokens are cleared
        /// afterwards. It returns true whatever happens, because UpdatePermissons logs and swallows
        /// each tenant's failure.
        /// </summary>
        public static bool UpdateServiceAppPermissionForAllTenants(ServiceApplicationType serviceApp)
        {
            foreach (var tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
            {
                if (tenantInfo.AdvancedReporting)
                {
                    Log.Info($"Updating ServiceApp Permission for {tenantInfo.TenantFriendlyName}|{tenantInfo.TenantId}");
                    var enterpriseAppMgmt = new ServiceAppManagement(tenantInfo.TenantId, serviceApp);
                    enterpriseAppMgmt.UpdatePermissons();
                }
                else
                {
                    Log.Info($"ServiceApp update not done for {tenantInfo.TenantFriendlyName}|{tenantInfo.TenantId} as AdvancedReporting is not enabled");
                }
            }
            ServiceApplicationInfoCache.RemoveTokensInCache();
            return true;
        }
        /// <summary>
        /// Deletes the application if it exists and sets it up again
        /// </summary>
        public bool Recreate()
        {
            try
            {
                Log.Info($"Recreating for tenant {tenantId}");
                // Only the current display name is looked up here, so an app still under the old
                // name is not deleted before Setup runs.
                var app = ApplicationReq.Get(tenantId, serviceApptype.appDisplayName);
                if (app != null)
                    ApplicationReq.Delete(tenantId, app.Id);
                return Setup();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"TenantId:{tenantId}");
            }
            return false;
        }
        /// <summary>
        /// False does not mean failure: it is also returned when no cached record exists or the
        /// stored version already matches.
        /// </summary>
        public static bool VerifyVersion(int tenantId, ServiceApplicationType appType)
        {
            try
            {
                var dbSApp = ServiceApplicationInfoCache.Get(tenantId, appType.appName);
                if (dbSApp != null)
                {
                    if (dbSApp.version != ServiceApplicationType.version)
                    {
                        return new ServiceAppManagement(tenantId, appType).UpdatePermissons();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"TenantId:{tenantId}");
            }
            return false;
        }
    }
}
