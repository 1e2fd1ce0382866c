/*
 * Runs Exchange PowerShell cmdlets for a tenant through ExchangeClient to read and enable the
 * admin audit log configuration. GetAuditConfig reads that configuration; when the remote call
 * throws a RemoteException, it calls HandleDehydratedTenant, which checks IsDehydrated and enables
 * organization customization if it is set. EnableAudit turns on unified audit log ingestion and
 * sends its outcome to the installation metrics endpoint in the background. Failures are logged
 * and tracked as app events rather than thrown.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Exchange;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Operations.Activity.Configurations
{
    public class AuditConfigManager
    {
        /// <summary>
        /// Returns the output of Get-AdminAuditLogConfig, or null on any failure. isLongRetry is
        /// passed to the ExchangeClient.
        /// </summary>
        public static Collection<PSObject> GetAuditConfig(int tenantId, bool isLongRetry = false)
        {
            try
            {
                using (var exchangeClient = new ExchangeClient(tenantId, ExchangeClientType.Default, isLongRetry))
                {
                    var response = exchangeClient.Execute("Get-AdminAuditLogConfig");
                    return response;
                }
            }
            catch (Exception ex)
            {
                // Only remote PowerShell errors trigger the dehydration check. The original call
                // is not retried, so null is still returned.
                if (ex is RemoteException)
                {
                    var dehydratedResult = HandleDehydratedTenant(tenantId);
                    Log.Enabled($"CheckAuditConfig->DehydratedCheck : {dehydratedResult}");
                    Tracker.UpdateAppEvent("PsExecErr-GetAuditConfig.IsDehydrated", dehydratedResult.ToString());
                }

                Tracker.UpdateAppEvent("PsExecErr-GetAuditConfig", ex.Message);
                Log.Exception(ex, " ");
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the organization reports IsDehydrated and
        /// Enable-OrganizationCustomization was run. It returns false for a hydrated tenant, an
        /// empty response or any error.
        /// </summary>
        public static bool HandleDehydratedTenant(int tenantId)
        {
            try
            {
                /*
                    Refer doc with complete spec of the parameters below:
                    https://docs.microsoft.com/en-us/powershell/module/exchange/organization/set-organizationconfig
                    
                    Reconnect every time is to ensure that timeout is not occurring
                    We need to initially get the organization configuration to check whether the tenant is dehydrated or not.
                    Get-OrganizationConfig gives properties of the organization
                */
                using (var exchangeClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false))
                {
                    Collection<PSObject> response = exchangeClient.Execute("Get-OrganizationConfig");
                    Log.Info("Get-OrganizationConfig: " + response?.ToJsonString());
                    if (response != null && response.Count > 0)
                    {
                        // Reads only the first result object; a missing or non-boolean property
                        // throws and ends in the catch, returning false.
                        bool dehydratedTenant = (bool)response[0].Properties["IsDehydrated"].Value;
                        Log.Info($"DehydratedTenant: {dehydratedTenant}");
                        Tracker.UpdateAppEvent("DehydratedTenant", dehydratedTenant.ToString());
                        if (dehydratedTenant)
                        {
                            response = exchangeClient.Execute("Enable-OrganizationCustomization");
                            Log.Info("Enable-OrganizationCustomization: " + response?.ToJsonString());
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent("PsExecErr-HandleDehydratedTenant", ex.ToJsonString());
                Log.Exception(ex, " ");
            }

            return false;
        }

        /// <summary>
        /// API to Enable Audit
        /// https://docs.microsoft.com/en-us/powershell/module/exchange/policy-and-compliance-audit/set-adminauditlogconfig?view=exchange-ps#-unifiedauditlogingestionenabled
        /// </summary>
        /// <param name="tenantId"></param>
        public static string EnableAudit(int tenantId)
        {
            // Every path below overwrites this value, with "Enabled" on success or the exception
            // message on failure.
            string response = "Unknown Error";
            try
            {
                using (var exchangeClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false))
                {
                    var parameters = new Dictionary<string, object>() {
                {"UnifiedAuditLogIngestionEnabled",true}
                };
                    // Success is decided only by the absence of an exception; the cmdlet output is
                    // just logged.
                    Collection<PSObject> output = exchangeClient.Execute("Set-AdminAuditLogConfig", parameters);
                    Log.Info(output.ToJsonString());
                    response = "Enabled";
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent("PsExecErr-EnableAudit", ex.Message);
                Log.Exception(ex);
                response = ex.Message;
            }
            finally
            {
                // The metrics post runs on a task that is not awaited, so the method returns
                // without waiting for it, and any failure inside it does not reach the caller.
                _ = Task.Run(() =>
                {
                    HttpUtil.Post(WebSiteLink.installationLogUrl + "postMetrics", null, null,
                            new Dictionary<string, string>
                            {
                                { "id", Tracker.installationId},
                                { "statType", "auditEnable"},
                                { "metrics", $" response:{response}" }
                            }, "application/json; utf-8");
                });
            }
            return response;
        }

        public void StartAudit()
        {
        }
    }
}
