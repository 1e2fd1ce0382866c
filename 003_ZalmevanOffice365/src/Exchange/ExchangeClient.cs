/*
 * Runs Exchange Online cmdlets for one tenant through one of two back ends, chosen once in the
 * constructor. The REST client is reached through static calls keyed by the tenant id; the
 * PowerShell client is an instance this object creates and disposes. Every public call branches on
 * UsingExchRestApiClient, so both paths must take the same inputs and give the same kind of
 * result. CollectByConfig and CollectByConfig2 log and swallow most failures, returning false or
 * an empty list, but rethrow CustomPowerShellException. ExecuteWithStreams collects errors and
 * warnings from either path into the two instance lists.
 */
namespace Zalmevan.Office365.Exchange;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.Office365.Util;
using ExchPsClient = Zalmevan.Office365.Util.ExchPsClient;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Configurations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

public class ExchangeClient : IDisposable
{
    /// <summary>
    /// Only ExecuteWithStreams adds to this list and this class never clears it, so messages from
    /// successive calls on one instance pile up until the caller empties it.
    /// </summary>
    public List<string> ErrorStream { get; set; } = new List<string>();
    public List<string> WarningStream { get; set; } = new List<string>();

    /// <summary>
    /// The initializer value true is also the fallback the static constructor passes to AppConfig,
    /// so the REST back end is used unless the config sets this key to false.
    /// </summary>
    public static readonly bool useExoV3RestApi = true;

    public static CustomLogger ExchLog = new CustomLogger("ExchLog", $"{ProductFolder.logRoot}\\webapp\\exoUtil.txt");

    private int tenantId;
    private ExchPsClient ps;
    private ExchangeClientType clientType; // initialized with config default value, if not specified while initializing instance
    private bool hasLongRetryHandling;
    private bool forceServiceAccAuth;

    public static ExchangeClientType DefaultClientType => useExoV3RestApi ? ExchangeClientType.RestAPI : ExchangeClientType.PowerShell;

    /// <summary>
    /// The REST path needs no setup here, so it always counts as initialized; the PowerShell path
    /// depends on the client it created.
    /// </summary>
    public bool IsInitialized => clientType == ExchangeClientType.RestAPI || (ps != null && ps.isInitialized);

    public bool UsingExchRestApiClient => clientType == ExchangeClientType.RestAPI;

    /// <summary>
    /// Null when the REST back end was chosen, because the constructor then creates no PowerShell
    /// client.
    /// </summary>
    public ExchPsClient PsClient => ps;

    static ExchangeClient()
    {
        useExoV3RestApi = AppConfig.ReadConfig<bool>("useExoV3RestApi", useExoV3RestApi);
    }

    public ExchangeClient(int tenantId, ExchangeClientType clientType = ExchangeClientType.Default, bool isLongRetryHandling = false, bool forceServiceAccAuth = false)
    {
        this.tenantId = tenantId;
        // Default is resolved here, so clientType is never Default afterwards and every later
        // branch sees only RestAPI or PowerShell.
        this.clientType = clientType == ExchangeClientType.Default ? DefaultClientType : clientType;
        hasLongRetryHandling = isLongRetryHandling;
        this.forceServiceAccAuth = forceServiceAccAuth;
        if (this.clientType == ExchangeClientType.PowerShell)
            ps = new ExchPsClient(this.tenantId, hasLongRetryHandling, this.forceServiceAccAuth);
    }

    public bool CollectByConfig<T>(DataCollectionConfig config, PSDataCollection<PSObject> dataCollection, bool canRetry = true)
        where T : IPartitionRecord, new()
    {
        try
        {
            // canRetry becomes a retry count for REST (exoRetryForNullResponse when true, 0 when
            // false) but reaches the PowerShell client as a flag.
            return UsingExchRestApiClient ?
                    ExchRestApiClient.CollectByConfig<T>(tenantId, config, dataCollection, canRetry ? ExchangeDataProcessor.exoRetryForNullResponse : 0) :
                    ps.CollectByConfig<T>(config, dataCollection, canRetry);
        }
        catch (Exception ex)
        {
            // An expired pagination token is retried once from the start with no data collection;
            // the recursive call passes canRetry false, so a repeating expiry is not retried again.
            if (ex is OutlookClientException && ((OutlookClientException)(ex)).innererror?.internalexception?.message is string message && message.Contains("Expired or Invalid pagination request") && canRetry)
            {
                return CollectByConfig<T>(config, null, false);
            }
            // Rethrown unchanged so callers handle PowerShell failures themselves; any other
            // exception is tracked with the tenant and a back-end tag, logged, and turned into a
            // false result.
            if (ex is CustomPowerShellException) throw;
            Tracker.UpdateAppEvent($"T:{tenantId} {(UsingExchRestApiClient ? "RestApiErr-" : "PsExecErr-")}", ex.ToJsonString(false));
            ExchLog.Exception(ex);
        }
        return false;
    }

    public T? CollectItemByConfig2<T>(DataCollectionConfig config, bool utcTime = true) where T : new()
    {
        var result = CollectByConfig2<T>(config, utcTime: utcTime);
        // An empty result gives default(T), which is null for reference types, so a swallowed
        // failure looks the same as no item.
        return result.Count > 0 ? result[0] : default(T);
    }

    public List<T> CollectByConfig2<T>(DataCollectionConfig config, int retryCount = 0, bool utcTime = true) where T : new()
    {
        try
        {
            return UsingExchRestApiClient ?
                    ExchRestApiClient.CollectByConfig2<T>(tenantId, config, retryCount, utcTime: utcTime) :
                    ps.CollectByConfig2<T>(config, retryCount);
        }
        catch (Exception ex)
        {
            if (ex is CustomPowerShellException) throw;
            Tracker.UpdateAppEvent($"T:{tenantId} {(UsingExchRestApiClient ? "RestApiErr-" : "PsExecErr-")}", ex.ToJsonString(false));
            ExchLog.Exception(ex);
        }
        // A failure other than CustomPowerShellException yields a new empty list, the same as a
        // query with no matches.
        return new();
    }

    /// <summary>
    /// A failing cmdlet throws on both paths: the REST path raises the service's
    /// OutlookClientException, which the management functions catch to report its message.
    /// </summary>
    public Collection<PSObject> Execute(string command, Dictionary<string, object?>? parameters = null) =>
        UsingExchRestApiClient ?
        new Collection<PSObject>(ExchRestApiClient.Collect<PSObject>(tenantId, command, parameters, throwException: true)) :
        ps.Execute(command, parameters);

    public IEnumerable<T?> ExecuteWithStreams<T>(string cmdlet, Dictionary<string, object?>? parameters = null, bool throwException = false)
     where T : class, new()
    {
        if (UsingExchRestApiClient)
        {
            var result = new List<T>();
            var requestHeader = new Dictionary<string, string>()
            {
                { "X-CmdletName", cmdlet },
            };
            // The header and body are built once and resent for every page; only the request URL
            // changes, following nextLink.
            var reqBody = ExchRestApiClient.ComputeCmdletJson(cmdlet, parameters);
            string? nextLink = null;
            do
            {
                OutlookResponse? oResult = null;
                try
                {
                    oResult = OutlookClient.Get(tenantId, requestUrl:nextLink, headers:requestHeader, postData:reqBody, throwException: true);
                }
                catch(OutlookClientException ex)
                {
                    // With throwException false, the message goes to ErrorStream and the items
                    // already read are returned, so a failure on page three still yields pages one
                    // and two.
                    if (throwException) throw;
                    ErrorStream.Add(ex.message);
                    return result;
                }

                // A null response ends paging with whatever has been gathered so far.
                if (oResult == null) return result;

                if (oResult.warning != null)
                    foreach (var warning in oResult.warning)
                        WarningStream.Add(warning);

                // PSObject results pass through as they are; any other T is built from the
                // PSObjects by PowerShellDataParser.
                result.AddRange(typeof(T) == typeof(PSObject) ? (IEnumerable<T>)oResult.psObjects
                                            : PowerShellDataParser.ProcessObjects<T>(oResult.psObjects));

                nextLink = oResult.nextLink;

            } while (!nextLink.IsNullOrEmpty());

            return result;
        }

        // The PowerShell path runs the cmdlet on the client's existing runspace, so no new session
        // is opened per call.
        using (var shell = PowerShell.Create())
        {
            shell.Runspace = ps._runspace;
            shell.Commands.AddCommand(cmdlet);
            if (parameters != null) shell.AddParameters(parameters);
            var results = ps.Execute(shell);
            // Only the first error record becomes the thrown RemoteException, and it is thrown
            // before any record is copied to ErrorStream.
            if (throwException && shell.Streams.Error.Count > 0)
            {
                Log.Info($"T:{tenantId}, Throw streams exception.");
                var exceptionText = shell.Streams.Error[0].Exception.ToString();
                throw new RemoteException(exceptionText);
            }
            foreach (ErrorRecord error in shell.Streams.Error)
            {
                ErrorStream.Add(error.ToString());
            }
            foreach (WarningRecord warning in shell.Streams.Warning) WarningStream.Add(warning.ToString());
            shell.Streams.ClearStreams();
            return typeof(T) == typeof(PSObject) ? (IEnumerable<T>)results : PowerShellDataParser.ProcessObjects<T>(results);
        }
    }

    public void Dispose()
    {
        // Null-conditional because instances using the REST back end hold no PowerShell client.
        ps?.Dispose();
    }
}
