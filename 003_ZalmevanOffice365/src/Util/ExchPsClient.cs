/*
 * Connects one tenant to Exchange Online through a PowerShell runspace and runs cmdlets on it. The
 * constructor calls Initialize. Initialize runs under a retry policy: it tears down any previous
 * runspace, waits, and builds a new one through CreateRunspace, GetRunspace and
 * GetModernExchangeOnlineRunspace. That last method starts an out-of-process PowerShell, imports
 * the ExchangeOnlineManagement module, applies proxy and TLS settings and calls
 * Connect-ExchangeOnline. Execute, ExecuteAsync and the CollectBy methods then run commands while
 * holding a lock on the runspace. On transport or runspace errors they reinitialize once and
 * retry. Public flags record the last outcome, and a static per-tenant timestamp picks the retry
 * policy for the next connect.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.MailTemplates;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Configurations;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using Zalmevan.Office365.Operations;
using Polly;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;

namespace Zalmevan.Office365.Util
{
    /// <summary>
    /// Each instance owns at most one connected runspace at a time. Its public flags are left set
    /// after each connect or call, so callers can read why a connection or command failed.
    /// </summary>
    public class ExchPsClient : IDisposable
    {
        /// <summary>
        /// Set true only after Initialize obtains a non-null runspace, and false on any failure
        /// inside Initialize. CollectByConfig reads it while polling.
        /// </summary>
        public bool isInitialized = false;
        /// <summary>
        /// Set true only when a PSRemotingTransportException matches either of the two codes
        /// compared in Initialize's catch block. A successful connect resets it.
        /// </summary>
        public bool isAccessDeniedError = false;
        public bool isPSRemotingTransportException = false;
        public bool isInvalidRunspaceStateException = false;
        /// <summary>
        /// These three flags choose the teardown in ClearPSSessionAndDisposeRunspace. The legacy
        /// flag leads to Get-PSSession piped to Remove-PSSession. Either modern flag leads to
        /// Disconnect-ExchangeOnline. They are also printed by LogCurrentState.
        /// </summary>
        public bool isLegacyRunspaceLoaded = false;
        public bool isServAccModernRunspaceLoaded = false;
        public bool isServAppModernRunspaceLoaded = false;
        private int tenantId;
        /// <summary>
        /// The connected runspace that Execute, ExecuteAsync and the CollectBy methods run on and
        /// lock on. It is replaced by a new object each time Initialize succeeds.
        /// </summary>
        public Runspace _runspace = null;
        /// <summary>
        /// The out-of-process runspace bound to the started powershell process. Its ConnectionInfo
        /// is reused to build _runspace with the custom host, and it is disposed together with
        /// _runspace.
        /// </summary>
        private Runspace _initialRunspace = null;
        private PSHost _psHost = null;
        /// <summary>
        /// Holds the message of the last exception that Initialize swallowed. It is not updated
        /// when Initialize rethrows a transport exception.
        /// </summary>
        public string errMsg = "Unknown Error";
        /// <summary>
        /// Set to -1 for any initialization failure, or to the ErrorCode of a
        /// PSRemotingTransportException.
        /// </summary>
        private int errorCode = 0;
        public bool forceServiceAccAuth = false;
        /// <summary>
        /// Static and shared by all instances: the time of the last successful CreateRunspace for
        /// each tenant. Initialize compares it with now to choose how many connection retries to
        /// make.
        /// </summary>
        private static Dictionary<int, DateTime> lastSuccessfulRunspaceCretionCache = new Dictionary<int, DateTime>();

        public static readonly string CacheKeyPrefix_UseLegacyAuth = "config-ps-useexchlegacy";
        /// <summary>
        /// Name of the version folder under lib\ExchOM from which
        /// GetLatestModernExchangeOnlineModulePath builds the module path.
        /// </summary>
        private static string latestExchangeModuleVersion = "330";

        /// <summary>
        /// Static and reset to false by every module import. It is set true when the import errors
        /// mention PSEdition.
        /// </summary>
        public static bool isRequiresHigherPSVersion = false;
        /// <summary>
        /// Static for the whole process. Once the upgrade mail has been started it is not reset
        /// anywhere in this class, so that mail goes out at most once per process.
        /// </summary>
        private static bool isMailSended = false;

        /// <summary>
        /// With isLongRetryHandling, Initialize(true) rethrows transport exceptions so the long
        /// retry policy can repeat the connect. If that policy gives up, the failure is only logged
        /// and the object stays with isInitialized false. Without it, Initialize runs once and
        /// swallows every error.
        /// </summary>
        public ExchPsClient(int tenantId, bool isLongRetryHandling = false, bool forceServiceAccAuth = false)
        {
            this.tenantId = tenantId;
            this.forceServiceAccAuth = forceServiceAccAuth;

            if (isLongRetryHandling)
            {
                try
                {
                    RetryUtil.longRetryPolicy.Execute(() => Initialize(true));
                }
                catch (Exception ex)
                {
                    Log.Enabled(ex.ToJsonString(true));
                    Log.Enabled(LogCurrentState());
                    Log.Error("Retry Failed");
                }
            }
            else
                Initialize();
        }
        /// <summary>
        /// Opens nothing: tenantId stays 0 and _runspace stays null. Execute therefore returns an
        /// empty collection, and ExecuteAsync returns null, until a runspace is assigned.
        /// </summary>
        public ExchPsClient()
        {
            Log.Enabled("Initializing without credentials for Credential Verification.");
        }
        /// <summary>
        /// Returns isInitialized. Errors are logged and recorded in the flags and errMsg, not
        /// thrown. The one exception is a PSRemotingTransportException when throwPsException is
        /// true.
        /// </summary>
        private bool Initialize(bool throwPsException = false)
        {
            // The current task's message and status are captured so the finally block can restore
            // them after showing the connecting message.
            var ctxTaskInfo = TaskContext.GetCurrent();
            int ctxTaskInfoRunStatus = ctxTaskInfo?.runStatus ?? -1;
            string ctxTaskInfoMessage = ctxTaskInfo?.message;

            try
            {
                // Tasks of type AuditSyncJob keep their own status text; every other task shows
                // the connecting message while this runs.
                if (ctxTaskInfo != null && ctxTaskInfo.taskType != "AuditSyncJob")
                {
                    ctxTaskInfo.message = $"Connecting to Microsoft 365...";
                    ctxTaskInfo.UpdateStatus(TaskStatus.Running);
                }
                
                // Null when this tenant has not yet connected successfully in this process.
                DateTime? lastSuccessfulRunspaceCreationTime = (lastSuccessfulRunspaceCretionCache.ContainsKey(tenantId)) ? lastSuccessfulRunspaceCretionCache[tenantId] : null;

                Log.Info($"T:{tenantId} Last Successful Runspace Creation is: {lastSuccessfulRunspaceCreationTime}");

                Policy runspaceInitRetryPolicy = RetryUtil.generalRetryPolicy;
                
                // The subtraction yields null when there is no earlier success, and null > 24 is
                // false, so the general policy is kept. Example: a last success 30 hours ago gives
                // 30 > 24, so the single-retry policy is used instead.
                if(lastSuccessfulRunspaceCretionCache != null && ((DateTime.Now - lastSuccessfulRunspaceCreationTime)?.TotalHours > 24))
                {
                    runspaceInitRetryPolicy = RetryUtil.retryOnceOnError;
                }

                runspaceInitRetryPolicy.Execute(() =>
                {
                    try
                    {
                        // A runspace already exists on a retry attempt, on a reinitialization from
                        // Execute, or after RecreateRunspace, because
                        // ClearPSSessionAndDisposeRunspace does not null _runspace. It is torn
                        // down, and the next connect waits two minutes.
                        if (_runspace is not null)
                        {
                            ExceptionUtil.Try(() =>
                            {
                                Log.Info($"T:{tenantId} Going to clear runspace due to reinitialization: {_runspace.GetHashCode()}");
                                ClearPSSessionAndDisposeRunspace();
                            });
                            Log.Info($"T:{tenantId} Connection attempt will be retried after 2 minutes");
                            Thread.Sleep(TimeSpan.FromMinutes(2));
                        }

                        // GetModernExchangeOnlineRunspace returns null when Connect-ExchangeOnline
                        // reported errors. The throw below makes the retry policy attempt the
                        // whole block again.
                        CreateRunspace(tenantId);

                        if (_runspace == null)
                        {
                            throw new Exception($"T:{tenantId} Generated Runspace is null. Verify previous Error.");
                        }
                        Log.Enabled($"T:{tenantId} Generated Runspace for TenantID: {tenantId} -- Hash: {_runspace.GetHashCode()}");

                        // The error flags are cleared only on success, so a failed retry keeps the
                        // values from the failure.
                        isInitialized = true;
                        isAccessDeniedError = false;
                        isPSRemotingTransportException = false;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                        throw ex;
                    }
                });


            }
            catch (Exception ex)
            {
                // -1 marks a failure that was not a transport error. For transport errors it is
                // overwritten with that exception's ErrorCode.
                errorCode = -1;
                if (ex is PSRemotingTransportException)
                {
                    isPSRemotingTransportException = true;
                    var psEx = (PSRemotingTransportException)ex;
                    errorCode = psEx.ErrorCode;
                    Log.Info($"T:{tenantId} PsClient Initialization failed. ErrorCode: {errorCode}");
                    isAccessDeniedError = false;
                    if (psEx.ErrorCode == -2144108477 || psEx.HResult == -2146233087)
                    {
                        isAccessDeniedError = true;
                    }
                }
                else
                {
                    isPSRemotingTransportException = false;
                    isAccessDeniedError = false;
                }
                isInitialized = false;

                Log.Error($"T:{tenantId} PowerShell Initialization Failed");
                // Only transport errors escape, and only when the caller asked for them. The
                // finally block still restores the task status before the exception propagates.
                if (isPSRemotingTransportException && throwPsException) throw ex;

                errMsg = ex.Message;
                Log.Enabled(ex.ToJsonString(true));
                Log.Enabled(LogCurrentState());
            }
            finally
            {
                if (ctxTaskInfo != null && ctxTaskInfo.taskType != "AuditSyncJob")
                {
                    ctxTaskInfo.message = ctxTaskInfoMessage;
                    ctxTaskInfo.UpdateStatus((TaskStatus)ctxTaskInfoRunStatus);
                }
            }

            return isInitialized;
        }

        /// <summary>
        /// Overwrites this instance's tenantId with the argument. The success timestamp is recorded
        /// only when a runspace comes back; null means Connect-ExchangeOnline reported errors.
        /// </summary>
        public bool CreateRunspace(int tenantId, string accountName = null, string password = null, bool cacheRunspace = false)
        {
            this.tenantId = tenantId;
            _runspace = GetRunspace(tenantId);
            if (_runspace is not null)
            {
                lastSuccessfulRunspaceCretionCache[tenantId] = DateTime.Now;
                return true; 
            }
            else return false;
        }

        /// <summary>
        /// Tears down the current session, then reconnects through Initialize. Initialize waits two
        /// minutes because _runspace is still set, and its bool result is returned without
        /// throwing.
        /// </summary>
        public bool RecreateRunspace()
        {
            ClearPSSessionAndDisposeRunspace();
            return Initialize();
        }

        /// <summary>
        /// All callers use the same lock key, "Exchange-GetRunspace". Runspace creations that
        /// obtain that lock object therefore run one at a time, across instances and tenants.
        /// </summary>
        private Runspace GetRunspace(int tenantId)
        {
            lock (LockUtil.GetLockObject("Exchange-GetRunspace"))
            {
                Runspace runspace = null;

                try
                {
                    Log.Info($"Starting to create Modern App Runspace for TenantID: {tenantId} Using App");
                    // A null result is passed through unchanged. Exceptions are logged and
                    // rethrown to Initialize.
                    runspace = GetModernExchangeOnlineRunspace();
                    if (runspace != null)
                    {
                        isServAppModernRunspaceLoaded = true;
                    }
                    Log.Info($"T:{tenantId} Returning New Modern App Runspace for TenantID: {tenantId} -- {runspace?.GetHashCode()} Using App");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"T:{tenantId} Error when creating RunspcePool for TenantID: {tenantId}");
                    throw ex;
                }

                Log.Info($"T:{tenantId} Runspace Loaded Stat -- TenantID: {tenantId} isLegacy: {isLegacyRunspaceLoaded} -- isModern: {isServAccModernRunspaceLoaded} -- isModernApp: {isServAppModernRunspaceLoaded} -- RSHash: {runspace?.GetHashCode()}");

                return runspace;
            }

        }

        /// <summary>
        /// Builds a Basic-auth remote session. New-PSSession output is piped into Set-Variable so
        /// the session is stored as $ExSession in the runspace. Import-PSSession then imports its
        /// commands. Errors from creating the session are only logged; errors from the import close
        /// the runspace and throw.
        /// </summary>
        private Runspace GetLegacyRunspace(string accountName, string password)
        {
            Runspace runspace = null;
            try
            {
                runspace = RunspaceFactory.CreateOutOfProcessRunspace(TypeTable.LoadDefaultTypeFiles());
                runspace.Open();

                //Session Creation
                string errors = "";
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    // The second AddCommand extends the pipeline. Set-Variable receives the new
                    // session from New-PSSession as its value.
                    powerShell.Commands.AddCommand("New-PSSession");
                    powerShell.Commands.AddParameter("ConfigurationName", "Microsoft.Exchange");
                    powerShell.Commands.AddParameter("ConnectionUri", MicrosoftEndpointUtil.GetOutlookEndpoint(tenantId));
                    powerShell.Commands.AddParameter("Credential", new PSCredential(accountName, password.ToSecureString()));
                    powerShell.Commands.AddParameter("Authentication", "Basic");
                    powerShell.Commands.AddParameter("AllowRedirection");
                    powerShell.Commands.AddParameter("SessionOption", GetPSSessionOption());
                    powerShell.Commands.AddCommand("Set-Variable");
                    powerShell.Commands.AddParameter("Name", "ExSession");
                    var results = powerShell.Invoke<PSSession>();

                    errors = PowerShellUtil.PrintStreamsAndClear(powerShell);

                    if (errors.Length > 0)
                    {
                        Log.Info($"T:{tenantId} Error in creating LPSS: {errors}");
                    }
                    else
                    {
                        Log.Enabled($"T:{tenantId} No errors in LPSS creation! Check IMPORT.");
                    }
                }

                //Session Import
                errors = "";
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    // This works only because both PowerShell objects share the same runspace, so
                    // $ExSession set by the previous pipeline is still defined here.
                    powerShell.AddScript("Import-PSSession -Session $ExSession -DisableNameChecking -AllowClobber");
                    var result = powerShell.Invoke();

                    errors = PowerShellUtil.PrintStreamsAndClear(powerShell);
                }
                Log.Enabled($"T:{tenantId} Import Errors: {errors}");


                // Only import errors fail the method; session-creation errors above are logged and
                // the code goes on.
                if (errors.Trim().Length > 0)
                {
                    throw new Exception("Errors occurred when generating Basic Auth PSS: " + errors);
                }

                return runspace;
            }
            catch (Exception ex)
            {
                // Cleanup errors are ignored so the original exception is the one rethrown.
                try
                {
                    if (runspace != null)
                    {
                        runspace.Close();
                        runspace.Dispose();
                    }
                }
                catch (Exception) { }
                Log.Exception(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Three cases are handled. If the proxy is enabled and UseProxy is set, it uses IE or
        /// WinHTTP proxy configuration depending on the cached flag, with Basic proxy credentials
        /// when auth is on. If UseProxy is off, it uses no proxy. If the proxy is disabled but
        /// UseProxy is on, the defaults are kept. Errors are logged, and the options built so far
        /// are returned.
        /// </summary>
        private static PSSessionOption GetPSSessionOption()
        {
            PSSessionOption sOption = new PSSessionOption();
            try
            {
                Proxy.ProxySettings proxySettings = Proxy.Get();
                if (proxySettings.isEnabled && SmartProxyConfiguration.UseProxy)
                {
                    bool useIEProxy = CacheManager.Get<bool>("config-useieproxy");
                    sOption.ProxyAccessType = useIEProxy ? ProxyAccessType.IEConfig : ProxyAccessType.WinHttpConfig;
                    Log.Info("Applying Proxy Config for Exch PowerShell.");
                    if (proxySettings.isAuthEnabled)
                    {
                        sOption.ProxyAuthentication = AuthenticationMechanism.Basic;
                        sOption.ProxyCredential = new PSCredential(proxySettings.userName, proxySettings.password.ToSecureString());
                    }
                }
                else if (!SmartProxyConfiguration.UseProxy)
                {
                    Log.Info("No Proxy Config applied for Exch PowerShell.");
                    sOption.ProxyAccessType = ProxyAccessType.NoProxyServer;

                }

            }
            catch (Exception ex)
            {
                Log.Info("Applying Proxy ERROR.");
                Log.Exception(ex);
            }
            return sOption;
        }

        /// <summary>
        /// Example: with configRoot C:\cfg, it checks C:\cfg\office365\lib\ExchOM\330 and returns
        /// C:\cfg\office365\lib\ExchOM\330\ExchangeOnlineManagement. It throws if the version
        /// folder is missing, and unblocks the folder's files before returning.
        /// </summary>
        public static string GetLatestModernExchangeOnlineModulePath()
        {
            var modules = $"{ProductFolder.configRoot}\\office365\\lib\\ExchOM\\{latestExchangeModuleVersion}";
            if (!Directory.Exists(modules))
            {
                Log.Error("Configured PS ExchOM module directory not found. Path:" + modules);
                throw new Exception($"{modules} not found in the installation folder");
            }
            PowerShellUtil.UnblockFolder(modules);
            var exchangeModulePath = $"{modules}\\ExchangeOnlineManagement";
            Log.Enabled("ExchangeModule Path: " + exchangeModulePath);
            return exchangeModulePath;
        }

        /// <summary>
        /// Returns a connected runspace, or null when Connect-ExchangeOnline wrote errors. Any
        /// other failure closes the runspace and is rethrown, after some error-specific machine
        /// settings are adjusted. Credentials are used when both accountName and password are
        /// given; otherwise the tenant's app certificate is used. A non-null module replaces the
        /// default module path.
        /// </summary>
        public Runspace GetModernExchangeOnlineRunspace(string accountName = null, string password = null, string module = null)
        {
            Runspace runspace = null;
            PowerShellProcessInstance instance = null;
            try
            {
                var createOutOfProcessRunspace = true;

                _psHost = new ZalmeVanPSHost(new ZalmeVanPSHostUI(new ZalmeVanPSHostRawUI()));

                // The configured powershell.exe is started, and an out-of-process runspace is
                // bound to it. A second runspace is then created from that runspace's
                // ConnectionInfo so it runs in the same process but with the custom host.
                // _initialRunspace itself is not opened here.
                if (createOutOfProcessRunspace)
                {
                    //Start PowerShell process outside of the main process
                    instance = GetPowershellProcessInstance();

                    instance.Process.Start();

                    _initialRunspace = RunspaceFactory.CreateOutOfProcessRunspace(new TypeTable(new string[] { }), instance);

                    runspace = RunspaceFactory.CreateRunspace(_initialRunspace.ConnectionInfo, _psHost, null);
                }
                else
                {
                    runspace = RunspaceFactory.CreateRunspace(_psHost);
                }

                runspace.Open();

                // When module is given, the default module path is not resolved.
                var exchModPath = module ?? GetLatestModernExchangeOnlineModulePath();
                PowerShellUtil.UnblockFolder(exchModPath);

                using (PowerShell powerShell = PowerShell.Create(runspace))
                {
                    powerShell.Commands.AddCommand("Import-Module").AddParameter("Name", exchModPath);
                    powerShell.Invoke();
                    var errors = PowerShellUtil.PrintStreamsAndClear(powerShell);
                    // Reset before each check so the static flag reflects the latest import
                    // attempt.
                    isRequiresHigherPSVersion = false;
                    if (errors?.Length > 0)
                    {
                        Log.Info($"ModernAuth Import Error: {errors} -- TenantID: {tenantId}");

                        // An import error mentioning PSEdition is treated as the powershell
                        // process being too old for the bundled module, per the log line below.
                        if(errors.Contains("PSEdition"))
                        {
                            Log.Info($"The PowerShell is unable to load the latest 3.0.0 ExchangeOnline Module. So upgrade the PowerShell 5.1 or latest version.");
                            isRequiresHigherPSVersion = true;
                            
                            // The mail is sent only when a sending user is configured and no mail
                            // has gone out yet in this process. The returned task is discarded, so
                            // this method does not wait on it.
                            string sendAppConfiguredEmail = MailOperations.GetMailSendingUser();
                            if(!isMailSended && sendAppConfiguredEmail != null)
                            {
                                _ = MailForHigherPSVersionRequirement(sendAppConfiguredEmail);
                                isMailSended = true;
                            }
                        }

                        // Any import error aborts the connect; the catch below closes the runspace
                        // and rethrows.
                        throw new Exception(errors);
                    }
                }

                var proxySettings = Proxy.Get();

                Log.Info($"Proxy: {proxySettings.isEnabled} -- {SmartProxyConfiguration.UseProxy}");
                // Defaults to true when the cache has no entry, so the registry proxy settings
                // below are applied by default.
                var useIEProxy = CacheManager.HasKey("config-useieproxy") ? CacheManager.Get<bool>("config-useieproxy") : true;
                // The registry writes run inside the child powershell process, so they change HKCU
                // of the account running that process. A proxy on gives ProxyServer the server
                // value and sets ProxyEnable to 1. A proxy off sets ProxyEnable to 0 and empties
                // ProxyServer. Their error streams are cleared without being checked.
                if (useIEProxy)
                {
                    if (proxySettings.isEnabled && SmartProxyConfiguration.UseProxy)
                    {
                        Log.Info("CP Proxy: " + proxySettings.server);
                        using (PowerShell powerShell = PowerShell.Create())
                        {
                            powerShell.Runspace = runspace;
                            powerShell.AddCommand("Set-ItemProperty").AddParameter("Path", "HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings").AddParameter("Name", "ProxyServer").AddParameter("Value", proxySettings.server);
                            powerShell.Invoke();
                            powerShell.Streams.ClearStreams();
                        }
                        using (PowerShell powerShell = PowerShell.Create())
                        {
                            powerShell.Runspace = runspace;
                            powerShell.AddScript("Set-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings' -name ProxyEnable -Value 1");
                            powerShell.Invoke();
                            powerShell.Streams.ClearStreams();
                        }
                    }
                    else
                    {
                        Log.Info("CPR -");
                        try
                        {
                            using (PowerShell powerShell = PowerShell.Create())
                            {
                                powerShell.Runspace = runspace;
                                powerShell.AddScript("Set-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings' -name ProxyEnable -Value 0");
                                powerShell.Invoke();
                                powerShell.Streams.ClearStreams();
                            }
                            using (PowerShell powerShell = PowerShell.Create())
                            {
                                powerShell.Runspace = runspace;
                                powerShell.AddScript("Set-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings' -name ProxyServer -Value \"\"");
                                powerShell.Invoke();
                                powerShell.Streams.ClearStreams();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("CPR -");
                            Log.Exception(e);
                        }
                    }
                }
                //NOTE: This is done to make the connection using TLS12.
                var usePSTLS12 = CacheManager.Get<bool>("config-ps-use-tls12");
                // The flag is set to true by this method's catch block when the AADSTS1002016 text
                // appears. The next connect then switches the child process's ServicePointManager
                // to Tls12 before connecting.
                if (usePSTLS12)
                {
                    using (PowerShell powerShell = PowerShell.Create())
                    {
                        powerShell.Runspace = runspace;
                        powerShell.Commands.AddScript("[System.Net.ServicePointManager]::SecurityProtocol = [System.Net.SecurityProtocolType] 'Tls12'");
                        Log.Info("Setting TLS1.2 for the PowerShell session.");
                        powerShell.Invoke();
                        PowerShellUtil.PrintStreamsAndClear(powerShell);
                    }
                }
                var sOption = GetPSSessionOption();

                string fError = "";
                using (PowerShell powerShell = PowerShell.Create())
                {
                    // Certificate login reads the client ID and certificate key from this cached
                    // app record. The .pfx file is expected at
                    // configDirectory\tenantId\CertName.pfx, and the tenant's initial domain is
                    // used as Organization.
                    var serviceApp = ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Connect-ExchangeOnline");
                    if (accountName != null && password != null)
                    {
                        var exCred = new PSCredential(accountName, password.ToSecureString());
                        powerShell.AddParameter("Credential", exCred); //-Credential exCred
                    }
                    else
                    {
                        powerShell.AddParameter("CertificateFilePath", $"{Plugin.Office365.configDirectory}\\{tenantId}\\{ServiceApplicationType.ZalmevanServiceApplication.CertName}.pfx");
                        powerShell.AddParameter("CertificatePassword", serviceApp.certKey.ToSecureString());
                        powerShell.AddParameter("AppId", serviceApp.clientId.ToString());
                        powerShell.AddParameter("Organization", TenantInfo.GetInitialDomain(tenantId));
                    }
                    powerShell.AddParameter("PSSessionOption", sOption);
                    powerShell.AddParameter("ShowBanner", new SwitchParameter(false));

                    var results = powerShell.Invoke();
                    Log.Info("Exchange Connection Result: " + results.ToJsonString());
                    // Any error record from Connect-ExchangeOnline makes this return null instead
                    // of throwing. Initialize turns that null into an exception. The runspace
                    // opened here and its process are closed before returning.
                    if (powerShell.Streams.Error.Count > 0)
                    {
                        Log.Info("ERROR found when Connect-ExchangeOnline");
                        foreach (ErrorRecord err in powerShell.Streams.Error)
                        {
                            Log.Error(err.ToString());
                            fError += (fError.Length > 0 ? "\n" : "") + err.CategoryInfo.Reason;
                        }
                        PowerShellUtil.PrintStreamsAndClear(powerShell);
                        ExceptionUtil.JustTry(() => runspace.Close());
                        ExceptionUtil.JustTry(() => runspace.Dispose());
                        ExceptionUtil.JustTry(() => instance?.Dispose());
                        ExceptionUtil.JustTry(() => _initialRunspace?.Dispose());
                        _psHost = null;
                        return null;
                    }
                    PowerShellUtil.PrintStreamsAndClear(powerShell);
                }

            }
            catch (Exception ex)
            {
                // _runspace is not changed here, so an earlier connection stays referenced.
                try
                {
                    if (runspace != null)
                    {
                        ExceptionUtil.JustTry(() => runspace.Close());
                        ExceptionUtil.JustTry(() => runspace.Dispose());
                        ExceptionUtil.JustTry(() => _initialRunspace.Dispose());
                        ExceptionUtil.JustTry(() => _psHost = null);
                    }
                }
                catch (Exception xx) { }

                Log.Exception(ex);

                // Persists the TLS flag in the cache so the next connect attempt runs the Tls12
                // script above.
                if(ex.Message.Contains("AADSTS1002016"))
                {
                    CacheManager.Put("config-ps-use-tls12", true, false);
                }

                // Writes DefaultSecureProtocols under WinHttp in both the 64-bit and the
                // Wow6432Node keys; the log describes the value 2048 as TLS 1.2. regResult is true
                // only if both writes succeed. The exception is still rethrown, so only later
                // connects can benefit.
                if (ex.Message.Contains("The SSL connection cannot be established"))
                {
                    Log.Info($"Trying to set DefaultSecureProtocols to TLS 1.2 in Registry...");
                    var regResult = RegistryUtil.SetRegPropValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp", "DefaultSecureProtocols", 2048, RegistryValueKind.DWord);
                    regResult &= RegistryUtil.SetRegPropValue(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp", "DefaultSecureProtocols", 2048, RegistryValueKind.DWord);
                    Log.Info($"is DefaultSecureProtocols set to TLS 1.2 in Registry:{regResult}");
                }

                throw ex;
            }
            return runspace;

        }

        /// <summary>
        /// Replaces the executable with the configured PowerShell path and puts "-Version 5.1" in
        /// front of the default arguments. The process is not started here;
        /// GetModernExchangeOnlineRunspace starts it.
        /// </summary>
        private static PowerShellProcessInstance GetPowershellProcessInstance()
        {
            var instance = new PowerShellProcessInstance();
            instance.Process.StartInfo.FileName = InstallationConfig.PowershellExePath;
            instance.Process.StartInfo.Arguments = " -Version 5.1" + instance.Process.StartInfo.Arguments;
            return instance;
        }

        /// <summary>
        /// Declared async but contains no await, so the whole mail is built and sent synchronously
        /// before the returned task completes. Recipients are the enabled admin emails, joined with
        /// commas here and split back into a list when sending.
        /// </summary>
        public static async Task MailForHigherPSVersionRequirement(string mailSendAppConfiguredEmail)
        {
            var email = string.Join(",", AccountManager.GetEnabledAdminEmails(true));

            string by = mailSendAppConfiguredEmail;

            Dictionary<string, string> contents = new Dictionary<string, string>();
            contents["by"] = by;
            string subject = "Action Required: Upgrade your PowerShell to avoid compatibility issues with the EXO V3 module";
            contents["paragraph1"] = "ZalmeVan uses Exchange Online V3 PowerShell module for collecting your reports data.";
            contents["paragraph2"] = "To ensure a seamless connection to Exchange Online, <b>you need to have PowerShell version 5.1 or later</b> installed on the machine where you have hosted ZalmeVan.";
            contents["paragraph3"] = "However, we have noticed that your current PowerShell version is below 5.1. This can lead to data collection issues on your end. To prevent any disruptions, please download PowerShell 5.1 from the official Microsoft website:";
            contents["paragraph4"] = "<a href=\"https://www.microsoft.com/en-us/download/details.aspx?id=54616\" style=\"color: #0000ff\"> <b>Download PowerShell 5.1 here.</b></a>";
            contents["paragraph5"] = "Once you have successfully installed PowerShell 5.1 or a later version on the machine where you have installed ZalmeVan, you can proceed to trigger the sync again and see if the sync happens without any interruptions.";
            contents["paragraph6"] = "If you encounter any difficulties or experience any issues with the sync again, please reach out to us at 'support@helpdesk.example' for assistance. We are here to help you!";
            // The notes paragraph is the shared template text, formatted with the sending user's
            // address.
            contents["paragraph7"] = MailTemplates.NotesContent.FormatWith(by);
            contents["machineName"] = Environment.MachineName;

            // Each key in contents fills the placeholder of the same name in the
            // upgrade-requirement mail template.
            string mailContent = MailTemplateLoader.ReplaceContents(MailTemplates.MailForHigherPSVersionRequirement, contents);

            MailOperations.SendMail(MailType.ADMIN_CONTACT_MAIL, email.ToList(','), subject, mailContent, null, ProductConfig.imageAsinlineAttachment);

        }

        /// <summary>
        /// Builds a single command and hands it to Execute(PowerShell), which supplies the lock,
        /// the connectivity retry and the single reinitialization. Null parameters means the
        /// command runs with none.
        /// </summary>
        public Collection<PSObject> Execute(string command, Dictionary<string, object> parameters)
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = _runspace;

                powerShell.Commands.AddCommand(command);

                if (parameters != null)
                    powerShell.AddParameters(parameters);

                var results = Execute(powerShell);
                powerShell.Streams.ClearStreams();
                return results;
            }
        }

        /// <summary>
        /// Runs after each invocation. If the error text contains "Locked: True", it reads the time
        /// after "LockRemaining:", adds 10 seconds and sleeps, then throws RetryableException.
        /// Example: " 00:00:30.5" matches \S[0-9:.]* as 00:00:30.5, so the wait is 40.5 seconds.
        /// The caller's catch treats that exception as retryable and reinitializes once.
        /// </summary>
        private void CheckThrottlingLockAndSleep(PowerShell powerShell)
        {
            string PsErrMsg = PowerShellUtil.GetErrorMessage(powerShell);
            if (new Regex("Locked:[\\s]*True").IsMatch(PsErrMsg))
            {
                Log.Info("Handling OverBudgetException : \n" + PsErrMsg);
                ExceptionUtil.Try(() =>
                {
                    TimeSpan chunkWaitTime = TimeSpan.Parse(new Regex("\\S[0-9:.]*").Match(PsErrMsg.Substring(PsErrMsg.IndexOf("LockRemaining:") + "LockRemaining:".Length)).Value).Add(TimeSpan.FromSeconds(10));
                    Log.Info($"T:{this.tenantId} Thread is locked due to exceeding powershell throttling and waiting for {chunkWaitTime}...");
                    Thread.Sleep(chunkWaitTime);
                    Log.Info($"T:{this.tenantId} Thread is Released...");
                });
                throw new RetryableException("OverBudgetException");
            }
        }

        /// <summary>
        /// Returns an empty collection when no runspace exists, when a JSON parse error occurs, or
        /// when a non-retryable exception is logged. For transport, runspace, method-invocation,
        /// remote and retryable errors, the first attempt calls Initialize and recurses with
        /// isRetriedAttempt true. A second failure sets isInvalidRunspaceStateException and throws
        /// CustomPowerShellException.
        /// </summary>
        public Collection<PSObject> Execute(PowerShell powerShell, bool isRetriedAttempt = false, bool throwStreamsError = false)
        {
            if (_runspace == null)
            {
                Log.Info($"T:{tenantId} No Runspace found.");
                return new Collection<PSObject>();
            }

            Log.Enabled($"T:{tenantId} Waiting -- {tenantId}");
            // Commands on one client run one at a time. The retry recursion calls Execute while
            // this lock is still held, and after Initialize it locks the newly created runspace.
            lock (_runspace)
            {
                Log.Enabled($"T:{tenantId} Waiting over -- {tenantId}");

                try
                {
                    powerShell.Runspace = _runspace;

                    var result = RetryUtil.internetConnectivityRetryPolicy.Execute(() => powerShell.Invoke());
                    // Wraps the first error record's exception text in RemoteException. The catch
                    // below treats that type as retryable, so a stream error causes one
                    // reinitialization and rerun.
                    if (throwStreamsError && powerShell.Streams.Error.Count > 0)
                    {
                        Log.Info($"T:{tenantId}, Throw streams exception.");
                        var error = powerShell.Streams.Error[0].Exception.ToString();
                        throw new RemoteException(error);
                    }
                    // Reset on each successful invocation before the throttling check, which may
                    // still throw.
                    isInvalidRunspaceStateException = false;
                    CheckThrottlingLockAndSleep(powerShell);

                    return result;
                }
                catch (Exception e)
                {
                    // An "Invalid JSON primitive:" failure is not retried. Only the first
                    // command's name and parameter values are logged, then an empty result is
                    // returned.
                    if (e.Message.Contains("Invalid JSON primitive:"))
                    {
                        var cmdletData = new Dictionary<string, Dictionary<string, object>>();
                        var paramData = new Dictionary<string, object>();
                        foreach (var parameter in powerShell.Commands.Commands[0].Parameters)
                            paramData.Add(parameter.Name, parameter.Value);
                        cmdletData.Add(powerShell.Commands.Commands[0].CommandText, paramData);

                        Log.Preview("Json parsing error occur, Cmdlet and params info: " + cmdletData.ToJsonString(true));
                        return new Collection<PSObject>();
                    }

                    if (e is PSRemotingTransportException || e is RetryableException
                           || e is InvalidRunspaceStateException || e is InvalidRunspacePoolStateException
                           || e is MethodInvocationException || e is RemoteException)
                    {
                        Log.Info($"{_runspace.RunspaceStateInfo.State} | {_runspace.RunspaceStateInfo.Reason} {ExceptionUtil.JustTry(() => _runspace.RunspaceStateInfo.ToJsonString())}, isRetriedAttempt: {isRetriedAttempt}");
                        if (!isRetriedAttempt)
                        {
                            Log.Error(e.Message);
                            Initialize();
                            // Streams are cleared before the rerun so errors from the failed
                            // attempt do not set off the throwStreamsError check or the throttling
                            // check again.
                            PowerShellUtil.PrintStreamsAndClear(powerShell);
                            return Execute(powerShell, true, throwStreamsError);
                        }
                        Log.Exception(e, LogCurrentState());
                        Command cmd = powerShell.Commands.Commands[0];
                        Log.Info($"Error occurred while running : \n\tCmdlet : {cmd.CommandText} \n\tParameters : {cmd.Parameters.ToDictionary(c => c.Name, c => c.Value).ToJsonString()}");

                        isInvalidRunspaceStateException = true;
                        throw new CustomPowerShellException(e.Message);
                    }
                    else
                        Log.Exception(e);
                }
            }
            return new Collection<PSObject>();

        }

        /// <summary>
        /// The asynchronous form of Execute. BeginInvoke streams output into dataCollection, and
        /// the IAsyncResult is returned. It returns null when there is no runspace or after a
        /// non-retryable error. The error handler is attached only on the first attempt, so the
        /// retry does not subscribe it twice. The throttling check sees only the errors present
        /// right after BeginInvoke.
        /// </summary>
        public IAsyncResult ExecuteAsync(PowerShell powerShell, PSDataCollection<PSObject> dataCollection, bool isBeingRetried = false)
        {
            if (_runspace == null)
            {
                Log.Info($"T:{tenantId} No Runspace: {tenantId}");
                return null;
            }

            Log.Enabled($"T:{tenantId} Waiting at RS lock.");
            lock (_runspace)
            {
                Log.Enabled($"T:{tenantId} Waiting over for RS lock.");

                try
                {
                    powerShell.Runspace = _runspace;
                    if (!isBeingRetried)
                    {
                        powerShell.Streams.Error.DataAdded += PowerShellUtil.Error_DataAdded;
                    }

                    var result = RetryUtil.internetConnectivityRetryPolicy.Execute(() => powerShell.BeginInvoke<PSObject, PSObject>(null, dataCollection));
                    isInvalidRunspaceStateException = false;
                    CheckThrottlingLockAndSleep(powerShell);

                    return result;
                }
                catch (Exception e)
                {
                    if (e is PSRemotingTransportException || e is RetryableException
                           || e is InvalidRunspaceStateException || e is InvalidRunspacePoolStateException
                           || e is MethodInvocationException || e is RemoteException)
                    {
                        Log.Info($"{_runspace.RunspaceStateInfo.State} | {_runspace.RunspaceStateInfo.Reason} {ExceptionUtil.JustTry(() => _runspace.RunspaceStateInfo.ToJsonString())}");
                        if (!isBeingRetried)
                        {
                            Log.Error(e.Message);
                            Initialize(); // Recreate runspace if this is a server side errors like access denied, timeout, runpsacepool="NotOpened" Exception
                            return ExecuteAsync(powerShell, dataCollection, true);
                        }
                        Log.Exception(e, LogCurrentState());
                        isInvalidRunspaceStateException = true;
                        throw new CustomPowerShellException(e.Message);
                    }
                    else
                        Log.Error(e.Message);
                }
            }
            return null;

        }

        /// <summary>
        /// Produces a single line such as "tenantId:5 isInitialized:False isAccessDeniedError:True
        /// ..." that is appended to failure logs.
        /// </summary>
        private string LogCurrentState()
        {
            return $"{nameof(tenantId)}:{tenantId} {nameof(isInitialized)}:{isInitialized} " +
                $"{nameof(isAccessDeniedError)}:{isAccessDeniedError} {nameof(isPSRemotingTransportException)}:{isPSRemotingTransportException}" +
                $" {nameof(isInvalidRunspaceStateException)}:{isInvalidRunspaceStateException} " +
                $"{nameof(isLegacyRunspaceLoaded)}:{isLegacyRunspaceLoaded} {nameof(isServAccModernRunspaceLoaded)}:{isServAccModernRunspaceLoaded} {nameof(isServAppModernRunspaceLoaded)}:{isServAppModernRunspaceLoaded}";
        }
        /// <summary>
        /// Does nothing when no runspace was ever assigned; otherwise it tears down the session and
        /// the runspaces.
        /// </summary>
        public void Dispose()
        {
            if (_runspace == null)
            {
                Log.Enabled($"T:{tenantId} No Runspace found.");
                return;
            }

            Log.Enabled($"T:{tenantId}  {_runspace.GetHashCode()}");

            ClearPSSessionAndDisposeRunspace();
        }

        /// <summary>
        /// Sends Get-PSSession piped to Remove-PSSession when the legacy flag or
        /// forceClearingSession is set. Sends Disconnect-ExchangeOnline -Confirm:$false when either
        /// modern flag is set. If a modern disconnect throws, it calls itself once with forcing on,
        /// and that inner call's finally disposes the runspaces. The outer finally then repeats the
        /// disposal, wrapped in JustTry.
        /// </summary>
        private void ClearPSSessionAndDisposeRunspace(bool forceClearingSession = false)
        {
            if (_runspace != null)
            {
                try
                {
                    Log.Enabled($"T:{tenantId} PSS Clear Started -- {_runspace.GetHashCode()}");
                    using (PowerShell powerShell = PowerShell.Create())
                    {
                        powerShell.Runspace = _runspace;
                        if (isLegacyRunspaceLoaded | forceClearingSession)
                        {
                            Log.Info("Clearing Legacy Runspace.");
                            powerShell.Commands.AddCommand("Get-PSSession");
                            powerShell.Commands.AddCommand("Remove-PSSession");
                        }
                        else if (isServAccModernRunspaceLoaded || isServAppModernRunspaceLoaded)
                        {
                            Log.Info("Clearing Modern Runspace.");
                            powerShell.AddCommand("Disconnect-ExchangeOnline");
                            powerShell.AddParameter("Confirm", new SwitchParameter(false));
                        }
                        var result = powerShell.Invoke();
                        Log.Enabled($"T:{tenantId} Going to print results");
                        ExceptionUtil.JustTry(() =>
                        {
                            Log.Enabled(result.ToJsonString());
                        });
                        Log.Enabled($"T:{tenantId} PSS Clear Completed");
                        powerShell.Streams.ClearStreams();
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, $"T:{tenantId} Runspace: {_runspace.GetHashCode()} -- Error: {e.Message}");
                    if ((isServAccModernRunspaceLoaded || isServAppModernRunspaceLoaded) && !forceClearingSession)
                    {
                        Log.Info($"T:{tenantId} Error when using Dispose-Exch. Trying legacy method.");
                        ClearPSSessionAndDisposeRunspace(true);
                    }
                }
                finally
                {
                    try
                    {
                        Log.Enabled($"T:{tenantId} Disposing Runspace...");
                        ExceptionUtil.JustTry(() => _runspace.Close());
                        ExceptionUtil.JustTry(() => _runspace.Dispose());
                        ExceptionUtil.JustTry(() => _initialRunspace.Dispose());
                        ExceptionUtil.JustTry(() => _psHost = null);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Uses a fresh in-process runspace to set the LocalMachine execution policy to
        /// Unrestricted with -Force. Failures are only logged.
        /// </summary>
        public static void SetExecutionPolicy()
        {
            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.Commands.AddCommand("Set-ExecutionPolicy");
                    powerShell.Commands.AddParameter("Scope", "LocalMachine");
                    powerShell.Commands.AddParameter("ExecutionPolicy", "Unrestricted");
                    powerShell.Commands.AddParameter("Force");
                    var results = powerShell.Invoke();
                    Log.Info("Setting Exec Pol R: " + results.ToJsonString());
                    powerShell.Streams.ClearStreams();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error when setting MSOL Execution Policy");
            }
        }

        /// <summary>
        /// Adds each config parameter, with a null value meaning a switch, and starts the cmdlet
        /// through ExecuteAsync. It then polls every 5 seconds. It keeps waiting while the pipeline
        /// is incomplete or dataCollection still holds items, so it returns only after all items
        /// have been removed from the collection.
        /// </summary>
        public bool CollectByConfig<T>(DataCollectionConfig config, PSDataCollection<PSObject> dataCollection, bool canRetry = true) where T : IPartitionRecord, new()
        {
            Tracker.UpdateAppEvent($"T:{tenantId}-{config.cmdlet}-RAM-Bf", ProcessUtil.GetCurrentProcessMemoryUsage().ToString());

            List<PSObject> psObjects = new List<PSObject>(2);

            using (PowerShell powerShell = PowerShell.Create())
            {

                powerShell.Runspace = _runspace;
                powerShell.AddCommand(config.cmdlet);
                if (config.parameters != null)
                {
                    foreach (var parameter in config.parameters)
                    {
                        if (parameter.Value == null)
                            powerShell.AddParameter(parameter.Key);
                        else
                            powerShell.AddParameter(parameter.Key, parameter.Value);
                    }
                }

                var asyncResult = ExecuteAsync(powerShell, dataCollection);

                while (asyncResult != null && (!asyncResult.IsCompleted || dataCollection.Count > 0))
                {
                    Thread.Sleep(5000);
                    Log.Enabled($"T:{tenantId} Sleeping until result is completed");
                    // A lost connection only records a tracker event; the loop keeps waiting.
                    if (!isInitialized)
                    {
                        Tracker.UpdateAppEvent("ExchangeDataCollectionError", "Breaking the Stream");
                    }
                }
                Log.Info($"T:{tenantId} {typeof(T)} IsCompleted:{asyncResult?.IsCompleted}; DataCollCount: {dataCollection.Count}; Data: {psObjects.Count}; Execution has stopped. The pipeline state: {powerShell.InvocationStateInfo.ToJsonString(true)}");

                // NotStarted covers the case where ExecuteAsync returned null without calling
                // BeginInvoke. One retry follows after RecreateRunspace, with canRetry false. A
                // second failure returns false, and the post-collection task runs only on success.
                if (powerShell.InvocationStateInfo.State == PSInvocationState.Failed ||
                    powerShell.InvocationStateInfo.State == PSInvocationState.NotStarted
                    )
                {
                    if (canRetry)
                    {
                        Log.Info($"T:{tenantId} {typeof(T)} Error occurred. Retrying once more.");
                        RecreateRunspace();
                        return CollectByConfig<T>(config, dataCollection, false);
                    }
                    Log.Info($"T:{tenantId} {typeof(T)} Error occurred. Retry also failed. Returning back.");
                    return false;
                }
                if (config.hasPostCollectionTask)
                    DataCollectionConfig.PostCollectionTask<T>(tenantId);
                powerShell.Streams.ClearStreams();
            }
            return true;
        }

        /// <summary>
        /// Returns the first parsed item, or default(T) when the cmdlet returned nothing.
        /// </summary>
        public T CollectItemByConfig2<T>(DataCollectionConfig config) where T : new()
        {
            var results = CollectByConfig2<T>(config);
            return results.Count > 0 ? results[0] : default;
        }

        /// <summary>
        /// Runs the configured cmdlet synchronously through Execute and parses the objects with
        /// config.propertyInfo. An empty result is retried after one second, up to retryCount more
        /// times. No retry happens when the stream exception mentions
        /// ManagementObjectNotFoundException or "Invalid JSON primitive:". Example: retryCount 2
        /// with empty output every time gives three calls, then an empty list. The default 0 means
        /// no retry.
        /// </summary>
        public List<T> CollectByConfig2<T>(DataCollectionConfig config, int retryCount = 0) where T : new()
        {
            var psObjects = new Collection<PSObject>();
            bool retry = false;

            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = _runspace;
                powerShell.AddCommand(config.cmdlet);
                if (config.parameters != null)
                {
                    foreach (var parameter in config.parameters)
                    {
                        if (parameter.Value == null)
                            powerShell.AddParameter(parameter.Key);
                        else
                            powerShell.AddParameter(parameter.Key, parameter.Value);
                    }
                }
                psObjects = Execute(powerShell);

                if (psObjects == null || psObjects.Count == 0)
                {
                    Log.Info($"No data returned by cmd-let: {config.cmdlet}. Error: {PowerShellUtil.GetErrorMessage(powerShell)}");
                    if (!PowerShellUtil.GetStreamException(powerShell).ContainsAnyOf("ManagementObjectNotFoundException", "Invalid JSON primitive:"))
                        retry = true;
                }
                powerShell.Streams.ClearStreams();
            }

            if (retry && retryCount > 0)//Retries K-times only
            {
                Log.Info("Retrying...");
                Thread.Sleep(1000);
                // Pre-decrement passes the reduced count, so the recursion ends once it reaches 0.
                return CollectByConfig2<T>(config, retryCount: --retryCount);
            }

            return (psObjects == null || psObjects.Count == 0) ? new List<T>() : PowerShellDataParser.ProcessObjects<T>(config.propertyInfo, psObjects, false);
        }

        /// <summary>
        /// Works in a fresh local runspace and returns a status sentence instead of throwing.
        /// Already true means nothing is changed. A GPO-sourced false is fixed by setting the
        /// AllowBasic policy value to 1 and checking again. Any other state runs winrm set. Success
        /// is reported only when the final text contains "Basic = true".
        /// </summary>
        public static String EnableBasicAuth()
        {
            try
            {
                Collection<PSObject> outputReceived = new Collection<PSObject>();
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();

                //CheckState of Basic Auth
                var value = CheckBasicAuthState(runspace, outputReceived);


                if (value != null)
                {
                    // The "true" check runs before the GPO check, so any state line containing
                    // "true" counts as already enabled.
                    if (value.Contains("true"))
                    {
                        runspace.Close();
                        return "WinRM Basic Auth is enabled";
                    }
                    if (value.Contains("false [Source=\"GPO\"]"))
                    {
                        using (PowerShell powerShell2 = PowerShell.Create())
                        {
                            powerShell2.Runspace = runspace;
                            powerShell2.AddCommand("Set-ItemProperty").AddParameter("Path", "HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WinRM\\Client").AddParameter("Name", "AllowBasic").AddParameter("Value", 1);
                            powerShell2.Invoke();
                            powerShell2.Dispose();
                        }
                        value = CheckBasicAuthState(runspace, outputReceived);
                    }
                    else
                    {
                        using (PowerShell powerShell3 = PowerShell.Create())
                        {
                            powerShell3.Runspace = runspace;
                            powerShell3.AddScript("winrm set winrm/config/client/auth '@{Basic=\"true\"}'");
                            outputReceived = powerShell3.Invoke();
                            powerShell3.Dispose();
                        }
                        // The state is read from the second output line of winrm set; fewer lines
                        // throw and end in the error message from the catch.
                        value = outputReceived[1].ToString();
                    }

                    Log.Info("WinRM Basic Auth State after enabled : " + value);
                    runspace.Close();


                    if (value.Contains("Basic = true"))
                        return "WinRM Basic Auth enabled successfully";

                    else
                        return "WinRM Basic Auth not enabled due to unexpected error";
                }
                else
                {
                    runspace.Close();
                    return "WinRM Basic Auth not enabled due to unexpected error";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Error occur while enable the WinRM Basic Auth";
            }
        }
        /// <summary>
        /// Runs winrm quickconfig -force first, then winrm get for the client auth settings, and
        /// returns the second output line. Reassigning psOutput does not change the caller's
        /// collection. Any exception, including output with fewer than two lines, returns null.
        /// </summary>
        private static string CheckBasicAuthState(Runspace rs, Collection<PSObject> psOutput)
        {
            try
            {
                using (PowerShell powerShell1 = PowerShell.Create())
                {
                    powerShell1.Runspace = rs;
                    using (PowerShell powerShell4 = PowerShell.Create())
                    {
                        powerShell4.Runspace = rs;
                        powerShell4.AddScript("winrm quickconfig -force");
                        powerShell4.Invoke();
                        powerShell4.Dispose();
                    }
                    powerShell1.AddScript("winrm get winrm/config/client/auth");
                    psOutput = powerShell1.Invoke();
                    powerShell1.Dispose();
                }
                Log.Info($"WinRM Basic Auth State : {psOutput[1]}");
                return psOutput[1].ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
    }
}
