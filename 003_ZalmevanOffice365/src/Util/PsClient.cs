/*
 * Wraps a remote PowerShell session to the Exchange Online endpoint for one tenant, opened with
 * the tenant's cached service-account credentials. The constructor opens the runspace through
 * Initialize, either directly or under a long retry policy, and records the outcome in public
 * flags and an error code. Execute and ExecuteAsync run commands on that runspace. On a transport
 * or runspace-state error they reopen it once and retry, then throw CustomPowerShellException if
 * the retry also fails. Dispose closes and releases the runspace.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace Zalmevan.Office365.Util
{
    /// <summary>
    /// Callers should check isInitialized after construction, because a failed open is logged and
    /// tracked rather than thrown.
    /// </summary>
    public class PsClient : IDisposable
    {
        private const String ShellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

        private static readonly Uri ConnectionUri = new Uri("https://outlook.office365.com/powershell-liveid/");

        /// <summary>
        /// Replaced on each Initialize call, with any previous runspace closed first. Execute and
        /// ExecuteAsync assign it to every PowerShell object they run.
        /// </summary>
        public Runspace _runspace;

        public Boolean isInitialized;
        /// <summary>
        /// Set when a failed Initialize ends in a transport error with code -2144108477. It is
        /// cleared by a successful open or by a failure of any non-transport exception type.
        /// </summary>
        public Boolean isAccessDeniedError;
        public Boolean isPSRemotingTransportException;
        public Boolean isInvalidRunspaceStateException;

        private int tenantId;
        /// <summary>
        /// Set to -1 for any failed Initialize and replaced by the transport error code when there
        /// is one. It is passed to Tracker along with the failure.
        /// </summary>
        private int errorCode;

        /// <summary>
        /// Builds the WinRM connection with Basic authentication for the given account. CA and CN
        /// checks stay on, the certificate revocation check is skipped, and at most 5 redirects are
        /// followed.
        /// </summary>
        private static WSManConnectionInfo GetWsManConnectionInfo(String userName, String password)
        {
            PSCredential credential = new PSCredential(userName, password.ToSecureString());

            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(ConnectionUri, ShellUri, credential);
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
            connectionInfo.SkipCACheck = false;
            connectionInfo.SkipCNCheck = false;
            connectionInfo.SkipRevocationCheck = true;
            connectionInfo.MaximumConnectionRedirectionCount = 5;

            // Proxy setup runs under JustTry, so a failure while reading the proxy settings leaves
            // the connection with its default proxy behaviour.
            ExceptionUtil.JustTry(() =>
            {
                ProductCore.Essentials.Settings.Proxy.ProxySettings smartProxy = ProductCore.Essentials.Settings.Proxy.Get();
                // With the proxy enabled and UseProxy on, the connection uses the WinHTTP proxy
                // settings, adding Basic proxy credentials when proxy authentication is on. With
                // UseProxy off, no proxy is used at all. With UseProxy on but the proxy disabled,
                // neither branch runs and the default stays.
                if (smartProxy.isEnabled && ProductCore.Essentials.Settings.SmartProxyConfiguration.UseProxy)
                {
                    connectionInfo.ProxyAccessType = System.Management.Automation.Remoting.ProxyAccessType.WinHttpConfig;
                    Log.Info("Applying Proxy Config");

                    if (smartProxy.isAuthEnabled)
                    {
                        connectionInfo.ProxyAuthentication = AuthenticationMechanism.Basic;
                        connectionInfo.ProxyCredential = new PSCredential(smartProxy.userName, smartProxy.password.ToSecureString());
                    }
                }
                else if (!ProductCore.Essentials.Settings.SmartProxyConfiguration.UseProxy)
                {
                    Log.Dev("Disabling Proxy");
                    connectionInfo.ProxyAccessType = ProxyAccessType.NoProxyServer;
                }
            });

            return connectionInfo;
        }

        /// <summary>
        /// Updated with the message of the last Initialize failure. The exception is a transport
        /// error rethrown under throwPsException, which leaves errMsg unchanged.
        /// </summary>
        public String errMsg = "Unknown Error";
        public PsClient(int tenantId, Boolean isLongRetryHandling = false)
        {
            this.tenantId = tenantId;

            // Long-retry mode calls Initialize(true), which rethrows transport errors so the long
            // retry policy sees them; other failures return false inside the lambda. When the
            // retries run out, the exception is logged and tracked here. The object is still
            // built, with isInitialized false.
            if (isLongRetryHandling)
            {
                try
                {
                    RetryUtil.longRetryPolicy.Execute(() =>
                    {
                        return Initialize(true);
                    });
                }
                catch (Exception ex)
                {
                    Log.Debug(ex.ToJsonString(true));
                    Log.Debug(LogCurrentState());

                    Tracker.UpdateAppEvent("PsInitErr-RetryFailed", ex.Message, errorCode);
                    Log.Error("Retry Failed");
                }
            }
            else
            {
                Initialize();
            }
        }

        private Boolean Initialize(Boolean throwPsException = false)
        {
            try
            {
                // A tenant with no cached service account gets false without any flag changing, so
                // a fresh client keeps isInitialized false.
                ServiceAccountInfo serviceAccInfo = ServiceAccountInfoCache.Get(tenantId);
                if (serviceAccInfo == null)
                {
                    Log.Info(String.Format("ServiceAccountInfo is null for tenant {0}", tenantId));
                    return false;
                }

                RetryUtil.generalRetryPolicy.Execute(() =>
                {
                    try
                {
                    // Closes any earlier runspace before opening a new one. A failure while
                    // closing is caught by ExceptionUtil.Try and does not stop the reopen.
                    if (_runspace != null) ExceptionUtil.Try(() => { _runspace.Close(); });
                    _runspace = RunspaceFactory.CreateRunspace(GetWsManConnectionInfo(serviceAccInfo.accountName, serviceAccInfo.password));
                    _runspace.Open();

                    isInitialized = true;
                    isAccessDeniedError = false;
                    isPSRemotingTransportException = false;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    if (ex is PSRemotingTransportException)
                    {
                        PSRemotingTransportException remotingEx = (PSRemotingTransportException)ex;
                        Log.Dev(remotingEx.ErrorCode.ToString());
                        Log.Dev(String.Format("{0}  {1} -2144108477", remotingEx.ErrorCode == -2144108477, remotingEx.ErrorCode));
                        // For these two transport codes the attempt waits two minutes before
                        // rethrowing, so generalRetryPolicy's next try starts at least that late.
                        if (remotingEx.ErrorCode == -2144108477)
                        {
                            Thread.Sleep(TimeSpan.FromMinutes(2));
                        }
                        else if (remotingEx.ErrorCode == -2141974624)
                        {
                            Thread.Sleep(TimeSpan.FromMinutes(2));
                        }
                    }

                    throw ex;
                }
                });
            }
            catch (Exception ex)
            {
                // Handles the exception that escaped the general retry policy.
                errorCode = -1;
                if (ex is PSRemotingTransportException)
                {
                    isPSRemotingTransportException = true;
                    PSRemotingTransportException remotingEx = (PSRemotingTransportException)ex;
                    errorCode = remotingEx.ErrorCode;
                    if (remotingEx.ErrorCode == -2144108477)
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

                
                Log.Error("PowerShell Intitialization Failed");

                // Under throwPsException only transport errors propagate. Everything else is
                // logged and tracked, and the method returns false.
                if (isPSRemotingTransportException && throwPsException) throw ex;

                errMsg = ex.Message;

                Log.Debug(ex.ToJsonString(true));
                Log.Debug(LogCurrentState());

                Tracker.UpdateAppEvent("PsInitErr", ex.Message, errorCode);
            }

            return isInitialized;
        }

        /// <summary>
        /// Runs the command on the current runspace under the connectivity retry policy. A
        /// transport or runspace-state failure triggers one Initialize and one recursive call with
        /// isRetry set, and a second such failure throws CustomPowerShellException. Any other
        /// exception is logged and an empty collection is returned. An empty result can therefore
        /// mean either no output or an error.
        /// </summary>
        public Collection<PSObject> Execute(PowerShell powerShell, Boolean isRetry = false)
        {
            try
            {
                powerShell.Runspace = _runspace;

                Collection<PSObject> collection = RetryUtil.internetConnectivityRetryPolicy.Execute(() =>
                {
                    return powerShell.Invoke();
                });

                isInvalidRunspaceStateException = false;
                if (isRetry) Tracker.UpdateAppEvent("PsExecuteRetry-Success", DateTime.Now.ToString("s"));

                return collection;
            }
            catch (Exception ex)
            {
                // Transport and runspace-state errors are treated as a broken session. The
                // runspace state and reason are logged before recovery starts.
                if (ex is PSRemotingTransportException || ex is InvalidRunspaceStateException || ex is InvalidRunspacePoolStateException)
                {
                    Log.Info(String.Format("{0} | {1} {2}",
                        _runspace.RunspaceStateInfo.State,
                        _runspace.RunspaceStateInfo.Reason,
                        ExceptionUtil.JustTry(() => {
                            return _runspace.RunspaceStateInfo.ToJsonString();
                        }))
                    );
                    if (!isRetry)
                    {
                        Log.Error(ex.Message);
                        // The reopen uses the default throwPsException of false, so a failed
                        // reopen does not throw here. If it failed, the retried call runs against
                        // a runspace that was not reopened.
                        Initialize();
                        Tracker.UpdateAppEvent("PsExecuteError", ex.Message);
                        return Execute(powerShell, true);
                    }
                    else
                    {
                        Log.Exception(ex, LogCurrentState());
                        Tracker.UpdateAppEvent("PsExecuteErrorRetry-Failed", ex.Message);
                        // This flag stays true until a later successful Execute or ExecuteAsync
                        // clears it.
                        isInvalidRunspaceStateException = true;
                        throw new CustomPowerShellException(ex.Message);
                    }
                }

                Log.Error(ex.Message);
            }

            return new Collection<PSObject>();
        }

        /// <summary>
        /// Uses the same recovery as Execute, but starts the command with BeginInvoke writing into
        /// dataCollection and returns the IAsyncResult. Errors that are not recovered give null
        /// instead of an empty collection.
        /// </summary>
        public IAsyncResult ExecuteAsync(PowerShell powerShell, PSDataCollection<PSObject> dataCollection, Boolean isBeingRetried = false)
        {
            try
            {
                powerShell.Runspace = _runspace;

                // Attaches the error-stream handler only on the first attempt, so the retried call
                // does not subscribe PowerShellUtil.Error_DataAdded twice.
                if (!isBeingRetried) powerShell.Streams.Error.DataAdded += new EventHandler<DataAddedEventArgs>(PowerShellUtil.Error_DataAdded);

                IAsyncResult psAsync = RetryUtil.internetConnectivityRetryPolicy.Execute(() =>
                {
                    return powerShell.BeginInvoke<PSObject, PSObject>(null, dataCollection);
                });

                isInvalidRunspaceStateException = false;
                if (isBeingRetried) Tracker.UpdateAppEvent("PsExecuteAsyncErrorRetry-Success", DateTime.Now.ToString("s"));

                return psAsync;
            }
            catch (Exception ex)
            {
                if (ex is PSRemotingTransportException || ex is InvalidRunspaceStateException || ex is InvalidRunspacePoolStateException)
                {
                    Log.Info(String.Format("{0} | {1} {2}",
                        _runspace.RunspaceStateInfo.State,
                        _runspace.RunspaceStateInfo.Reason,
                        ExceptionUtil.JustTry(() => {
                            return _runspace.RunspaceStateInfo.ToJsonString();
                        }))
                    );
                    if (!isBeingRetried)
                    {
                        Log.Error(ex.Message);
                        Initialize();
                        Tracker.UpdateAppEvent("PsExecuteAsyncError", ex.Message);
                        return ExecuteAsync(powerShell, dataCollection, true);
                    }
                    else
                    {
                        Log.Exception(ex, LogCurrentState());
                        Tracker.UpdateAppEvent("PsExecuteAsyncErrorRetry-Failed", ex.Message);
                        isInvalidRunspaceStateException = true;
                        throw new CustomPowerShellException(ex.Message);
                    }
                }

                Log.Error(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Produces text such as "tenantId:5 isInitialized:False isAccessDeniedError:True
        /// isPSRemotingTransportException:True isInvalidRunspaceStateException:False" for the debug
        /// logs.
        /// </summary>
        private String LogCurrentState()
        {
            return String.Format("{0}:{1} {2}:{3} {4}:{5} {6}:{7} {8}:{9}",
                nameof(tenantId), tenantId,
                nameof(isInitialized), isInitialized,
                nameof(isAccessDeniedError), isAccessDeniedError,
                nameof(isPSRemotingTransportException), isPSRemotingTransportException,
                nameof(isInvalidRunspaceStateException), isInvalidRunspaceStateException
                );
        }

        /// <summary>
        /// Errors while closing or disposing are tracked and logged, not thrown. _runspace keeps
        /// its reference afterwards.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_runspace != null)
                {
                    _runspace.Close();
                    _runspace.Dispose();
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent("PsClient.Dispose", ex.Message);
                Log.Exception(ex);
            }
        }
    }
}
