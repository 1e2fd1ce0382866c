/*
 * Finds a tenant's service applications whose client secret or certificate is close to expiry and
 * asks ServiceAppManagement to renew them. VerifyExpiry walks every cached app of the tenant,
 * always runs the secret check, and runs the certificate check only when the application type
 * allows certificate creation. Each rotate method loads the application type and its cached info
 * itself, then calls UpdateKeyOrSecret with (true, false) to renew the secret or (false, true) to
 * renew the certificate. Both rotate methods log and swallow their own exceptions, so one failing
 * app does not end the loop.
 */
#nullable disable
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Management;

public class ServiceAppCredentialManager
{
    public static void RotateCertificateIfExpiring(int tenantId, ServiceApplicationName appName)
    {
        try
        {
            var applicationType = ServiceApplicationType.Get((int)appName);
            // The same guard sits in VerifyExpiry, but this method is public and can be called on
            // its own, so it refuses here too.
            if (!applicationType.allowCertificateCreation)
            {
                Log.Error($"Certificate Creation was disabled for this Application. ({applicationType.appDisplayName})");
                return;
            }
            var serviceApp = ServiceApplicationInfoCache.Get(tenantId, applicationType.appName);
            // The certificate is read from a per-tenant folder under the Office365 config
            // directory and opened with the cached certKey as its password.
            var pfxPath = $@"{Zalmevan.ProductCore.AppEnvironment.Plugins.Plugin.Office365.configDirectory}\{tenantId}\{applicationType.CertName}.pfx";
            var cert = new X509Certificate2(pfxPath, serviceApp.certKey, X509KeyStorageFlags.MachineKeySet);
            if (IsExpiring(cert.NotAfter))
                new ServiceAppManagement(tenantId, applicationType).UpdateKeyOrSecret(false, true);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    public static void RotateSecretIfExpiring(int tenantId, ServiceApplicationName appName)
    {
        try
        {
            var applicationType = ServiceApplicationType.Get((int)appName);
            var serviceApp = ServiceApplicationInfoCache.Get(tenantId, applicationType.appName);
            // keyValidity is the cached end date of the current secret, so the renewal decision
            // uses no network call.
            if (IsExpiring(serviceApp.keyValidity))
                new ServiceAppManagement(tenantId, applicationType).UpdateKeyOrSecret(true, false);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    /// <summary>
    /// Time of day is dropped on both sides, so this counts whole calendar days. If today is day D,
    /// a date of D+60 or earlier is expiring and D+61 is not. Past dates also count as expiring.
    /// </summary>
    public static bool IsExpiring(DateTime validityDate)
    {
        return validityDate.Date <= DateTime.UtcNow.Date.AddDays(60);
    }

    public static void VerifyExpiry(int tenantId)
    {
        try
        {
            // Rotation runs in cache order. An exception from the enumeration or from
            // ServiceApplicationType.Get stops the remaining apps.
            foreach (var (appName, serviceApp) in ServiceApplicationInfoCache.GetAllServiceApps(tenantId))
            {
                var applicationType = ServiceApplicationType.Get((int)appName);
                RotateSecretIfExpiring(tenantId, appName);
                if (applicationType.allowCertificateCreation)
                    RotateCertificateIfExpiring(tenantId, appName);
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }
}
