/*
 * Brings a tenant's service account online and then starts its data collection. Start sets up two
 * service applications and, on success, calls PostServiceAccountUpdated. That method queues every
 * sync job, then on background tasks polls each back-end with the Verify helpers and launches the
 * jobs that depend on it. Each Verify helper retries a probe every 5 seconds until it passes or
 * its budget runs out. TryGettingMetaData downloads the reporting service metadata with account
 * credentials and retries on 403. The two static dictionaries are shared process-wide:
 * IsSetupRunning and RegisterEmail read RunningJobs, and RegisterEmail writes RegisteredEmails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Configurations;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.Msol.Operations.Reporting;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.MessageCenter;
using Zalmevan.Office365.Operations.Activity;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Graph.Photo;
using Zalmevan.Office365.Operations.Graph.TeamsSync;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Devices;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.Util;
using ExchPsClient = Zalmevan.Office365.Util.ExchPsClient;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using NHibernate;
using NHibernate.Linq;
using Polly;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService;

public class ReportingWebServiceSetup
{
    /// <summary>
    /// Entries are keyed by a guid string. A non-empty map means a setup is in progress.
    /// </summary>
    private static readonly Dictionary<string, int> RunningJobs = new Dictionary<string, int>();
    private static readonly Dictionary<string, string> RegisteredEmails = new Dictionary<string, string>();
    
    private static readonly string metadataUrl = "https://reports.office365.com/ecp/reportingwebservice/reporting.svc/$metadata";
    public static bool Start(int tenantId)
    {
        try
        {
            Log.Info($"T:{tenantId} Creating Service Application...");
            // `&=` on bool does not short-circuit, so the second setup runs even when the first
            // fails. resp ends true only if both succeed.
            var resp=ServiceAppManagement.GetZalmevanServiceApplicationManagement(tenantId).Setup();
            resp&=new ServiceAppManagement(tenantId,ServiceApplicationType.Get(1)).Setup();

            // This status report runs fire-and-forget and only for tenant 1. Its failure cannot
            // affect the return value.
            Task.Run(() =>
            {
                if (tenantId == 1)
                {
                    HttpUtil.Get
                    (WebSiteLink.installationLogUrl + "setupServiceAcc",
                        new Dictionary<string, string>
                        {
                            {"id", Tracker.installationId},
                            {"status", resp?"Done":"Failed"}
                        }
                    );
                }
            });
            
            if (resp)
            {
                PostServiceAccountUpdated(tenantId);
            }

            return resp;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return false;
        }
    }

    public static void UpdateTracker()
	{
		try
		{
			using ISession session = DBService.GetSession();
			// -1 stays in place when the count query throws, so the tracker and the posted stats
			// show -1 rather than a false zero.
			int active = -1;
			int inactive = -1;
			try
			{
				// The 30-day threshold splits mailboxes into two disjoint sets. A mailbox at 29
				// days counts as active, and one at 30 counts as inactive.
				active = session.Query<Exchange.PersistentObjects.Mailbox>().Count((Exchange.PersistentObjects.Mailbox x) => x.InactiveDays < 30);
				inactive = session.Query<Exchange.PersistentObjects.Mailbox>().Count((Exchange.PersistentObjects.Mailbox x) => x.InactiveDays >= 30);
			}
			catch (Exception e)
			{
				Log.Exception(e, " ");
			}
			Tracker.UpdateAppEvent("Exchange-MailboxStat", $"active:{active} inactive:{inactive}");

			Task.Run(() =>
			{
				HttpUtil.Get
				(WebSiteLink.installationLogUrl + "exchSyncStat",
					new Dictionary<string, string>
					{
						{"id", Tracker.installationId},
						{"activeMailbox", active.ToString()},
						{"inactiveMailbox", inactive.ToString()}
					}
				);
			});
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
	}

    public static bool IsSetupRunning()
    {
        return RunningJobs.Count > 0;
    }

    public static void PostServiceAccountUpdated(int tenantId)
    {
        // Each job is first prepared and queued with zero delay, so it is registered even if the
        // verification below stalls. The TaskManager.Run calls later start the same job types.
        TaskInfo.Get<ExchangeSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<ExchangeSyncJob>()).Queue(0);
        TaskInfo.Get<SharePointSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<SharePointSyncJob>()).Queue(0);
        TaskInfo.Get<TeamsSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<TeamsSyncJob>()).Queue(0);
        
        TaskInfo.Get<EmailSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<EmailSyncJob>()).Queue(0);
        TaskInfo.Get<EmailATPSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<EmailATPSyncJob>()).Queue(0);
        
        TaskInfo.Get<AuditSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<AuditSyncJob>()).Queue(0);
        
        TaskInfo.Get<SignInSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<SignInSyncJob>()).Queue(0);
        TaskInfo.Get<MessageCenterSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<MessageCenterSyncJob>()).Queue(0);
        
        TaskInfo.Get<ConditionalAccessPolicySyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<ConditionalAccessPolicySyncJob>()).Queue(0);
        TaskInfo.Get<MFASyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<MFASyncJob>()).Queue(0);
        TaskInfo.Get<BitlockerSyncJob>(tenantId).PrepareNew(0, SyncSourceConfig.GetTaskName<BitlockerSyncJob>()).Queue(0);

        UsageReportingDataCollector.QueueAllModules(tenantId,0);

        // The outer task handles Exchange-side work, and the inner task handles Graph and
        // SharePoint work, so neither set waits on the other's polling. The verification calls
        // only block; their results are not checked, and the jobs after them start either way.
        Task task = new Task(() =>
        {
            TenantManagement.UpdateAdvancedReporting(tenantId);
            OutlookClient.Initialize(tenantId);
            Task newtask = new Task(() =>
            {
                // This waits up to about 5 minutes, 60 tries × 5 s, for Graph before the usage,
                // photo, MFA and Bitlocker work starts.
                VerifyGraph(tenantId);

                Log.Info($"T:{tenantId} Initializing the {nameof(UsageReportingSyncJob)}/{tenantId}...");
                UsageReportingSettings UsageReportingConfig = new UsageReportingSettings(tenantId);

                UsageReportingConfig.VerifyDisplayConcealedNameChanges();
                TaskManager.Run<UsageReportingSyncJob>(tenantId, 0 );
                
                Log.Info($"T:{tenantId} Initializing the {nameof(PhotoCollector)}/{tenantId}...");
                // The photo collector and the MFA job are deferred until the user id cache for the
                // tenant has loaded.
                UserIdCache.ExecuteAfterLoading(tenantId, () => PhotoCollector.Start(tenantId), "PhotoCollection");
                
                Log.Info($"T:{tenantId} Initializing the {nameof(TeamsSyncJob)}/{tenantId}...");
                UserIdCache.ExecuteAfterLoading(tenantId, () =>
                {
                    TaskManager.Run<MFASyncJob>(tenantId, 0 );
					return true;
				} , "MFADatasync");

                Log.Info($"T:{tenantId} Initializing the {nameof(BitlockerSyncJob)}/{tenantId}...");
                TaskManager.Run<BitlockerSyncJob>(tenantId, 0 );

				// This blocks SharePointSyncJob until the site probe passes, gives up with -2, or
				// 60 tries pass.
				VerifyCSOM(tenantId);

                Log.Info($"T:{tenantId} Initializing the {nameof(SharePointSyncJob)}/{tenantId}...");
                TaskManager.Run<SharePointSyncJob>(tenantId, 0);
            });
            newtask.Start();

            // The Exchange probe matches the client type in use, REST or remote PowerShell. Audit
            // config is checked before the audit and Exchange jobs start.
            if (ExchangeClient.DefaultClientType == ExchangeClientType.RestAPI)
                VerifyExoV3RestApi(tenantId);
            else
                VerifyRemotePowerShell(tenantId);
            VerifyAuditConfig(tenantId);

            Log.Info($"T:{tenantId} Initializing the {nameof(ExchangeSyncJob)}/{tenantId}...");
            TaskManager.Run<ExchangeSyncJob>(tenantId, 0 );

            Log.Info($"T:{tenantId} Initializing the {nameof(TeamsSyncJob)}/{tenantId}...");
            TaskManager.Run<TeamsSyncJob>(tenantId, 0);
        
            Log.Info($"T:{tenantId} Initializing the {nameof(AuditSyncJob)}/{tenantId}...");
            TaskManager.Run<AuditSyncJob>(tenantId, 0);

            Log.Info($"T:{tenantId} Initializing the {nameof(SignInSyncJob)}/{tenantId}...");
            TaskManager.Run<SignInSyncJob>(tenantId, 0);

            Log.Info($"T:{tenantId} Initializing the {nameof(MessageCenterSyncJob)}/{tenantId}...");
            TaskManager.Run<MessageCenterSyncJob>(tenantId, 0);

            Log.Info($"T:{tenantId} Initializing the {nameof(EmailSyncJob)}/{tenantId}...");
            TaskManager.Run<EmailSyncJob>(tenantId, 0);

            Log.Info($"T:{tenantId} Initializing the {nameof(EmailATPSyncJob)}/{tenantId}...");
            TaskManager.Run<EmailATPSyncJob>(tenantId, 0);

            Log.Info($"T:{tenantId} Initializing the {nameof(ConditionalAccessPolicySyncJob)}/{tenantId}...");
            TaskManager.Run<ConditionalAccessPolicySyncJob>(tenantId, 0);
        });
        task.Start();
    }

    /// <summary>
    /// The time budget is in seconds, 1800 by default, about 30 minutes. The do-while makes at
    /// least one attempt even with a budget of 0. The elapsed time is checked after each 5 s sleep;
    /// with a budget of 10, attempts happen near 0 s and 5 s, and possibly 10 s. Exceptions are
    /// logged and end the wait with false.
    /// </summary>
    public static bool VerifyServiceAccount(int tenantId, int iterationDuration = 1800)
    {
        Log.Info($"T:{tenantId} Verifying Service Account for tenantId:{tenantId} with Iteration Duration:{iterationDuration} seconds.");
        DateTime startTime = DateTime.Now;
        int iterationCount = 0;
        try
        {
            MsolPsClient msolPsClient = new MsolPsClient(tenantId);
            do
            {
                // The client is created once outside the loop and reused for every connection
                // attempt.
                Log.Info($"T:{tenantId} Token Validation Try: {++iterationCount}");
                bool isValid = msolPsClient.ConnectToMsOnlineService("");
                if (isValid)
                    return true;
                Thread.Sleep(5000);
                Log.Enabled($"T:{tenantId} Token Validation Total Time taken until now: {(DateTime.Now - startTime).TotalSeconds} seconds.");
            }
            while ((DateTime.Now - startTime).TotalSeconds <= iterationDuration);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// The count is expected to be positive, since the loop ends only when it reaches exactly zero.
    /// The try number is logged from 0, computed as the original count minus the remaining count.
    /// Success means the accepted-domain query returned at least one object. An exception stops
    /// retrying at once.
    /// </summary>
    public static bool VerifyExoV3RestApi(int tenantId, int iterationCount = 60)
	{
        Log.Info($"T:{tenantId} Validating Exo V3 Rest Api for tenantId:{tenantId} with iterationCount:{iterationCount}");
		int actualIterationCount = iterationCount;
		try
		{
			do
			{
				Log.Info($"T:{tenantId} Exo V3 Rest Api Validation Try: {actualIterationCount - iterationCount}");
                var dataObject = ExchRestApiClient.Collect<PSObject>(tenantId, "Get-AcceptedDomain");
                bool isValid = dataObject.Count > 0;
                if (isValid)
					return true;
				Thread.Sleep(5000);
				iterationCount--;
			} while (iterationCount != 0);
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
		return false;
	}

	/// <summary>
	/// A fresh client is built each try and is disposed by the using declaration at the end of that
	/// iteration, including when it returns true. Success is judged by isInitialized alone.
	/// </summary>
	public static bool VerifyRemotePowerShell(int tenantId, int iterationCount = 60)
    {
        Log.Info($"T:{tenantId} Validating PsClient for tenantId:{tenantId} with iterationCount:{iterationCount}");
        int actualIterationCount = iterationCount;
        try
        {
            do
            {
                Log.Info($"T:{tenantId} PsClient Validation Try: {actualIterationCount - iterationCount}");
                using ExchPsClient exchPsClient = new ExchPsClient(tenantId);
                if (exchPsClient != null && exchPsClient.isInitialized)
                    return true;
                Thread.Sleep(5000);
                iterationCount--;
            } while (iterationCount != 0);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// The probe passes once an audit config object exists for the tenant. A null result sleeps 5 s
    /// and tries again, up to iterationCount times.
    /// </summary>
    public static bool VerifyAuditConfig(int tenantId, int iterationCount = 60)
	{
		Log.Info($"T:{tenantId} Validating AuditConfig for tenantId:{tenantId} with iterationCount:{iterationCount}");
		int actualIterationCount = iterationCount;
		try
		{
			do
			{
				Log.Info($"T:{tenantId} AuditConfig Validation Try: {actualIterationCount - iterationCount}");
				bool isValid = AuditConfigManager.GetAuditConfig(tenantId) != null;
				if (isValid)
					return true;
				Thread.Sleep(5000);
				iterationCount--;
			} while (iterationCount != 0);
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
		return false;
	}

	/// <summary>
	/// TestSites has three outcomes here: 0 passes, -2 gives up immediately without further tries,
	/// and any other value sleeps 5 s and retries.
	/// </summary>
	public static bool VerifyCSOM(int tenantId, int iterationCount = 60)
    {
        Log.Info($"T:{tenantId} Validating CSOM for tenantId:{tenantId} with iterationCount:{iterationCount}");
        int actualIterationCount = iterationCount;
        try
        {
            do
            {
                Log.Info($"T:{tenantId} CSOM Validation Try: {actualIterationCount - iterationCount}");
				
				var output = Office365.SharePoint.Operations.Reporting.DataCollector.TestSites(tenantId);
				if (output == 0)
					return true;
				if(output == -2)
					return false;
				
                Thread.Sleep(5000);
                iterationCount--;
            } while (iterationCount != 0);
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "VerifyCSOM failed, so SPO initial sync may not happen.");
        }
        return false;

    }

    public static bool VerifyGraph(int tenantId, int iterationCount = 60)
    {
        Log.Info($"T:{tenantId} Validating Graph Api for tenantId:{tenantId} with iterationCount:{iterationCount}");
        int actualIterationCount = iterationCount;
        try
        {
            // One collector instance is reused across all tries of the Teams probe.
            var teamsDataCollector= new TeamsDataCollector(tenantId);
            do
            {
                Log.Info($"T:{tenantId} Graph Api Validation Try: {actualIterationCount - iterationCount}");
                bool isValid = teamsDataCollector.TestTeams();
                if (isValid)
                    return true;
                Thread.Sleep(5000);
                iterationCount--;
            } while (iterationCount != 0);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }
    
    /// <summary>
    /// The email is stored only for a guid already in RunningJobs. Add throws ArgumentException if
    /// that guid already has an email.
    /// </summary>
    public static bool RegisterEmail(string guid,string email)
    {
        if (RunningJobs.ContainsKey(guid))
        {
            RegisteredEmails.Add(guid,email);
            return true;
        }
        else return false;
    }
    
    /// <summary>
    /// Up to 10 outer attempts, each wrapped by the shared Polly policy. A WebException with a 403
    /// response, or with no response at all, falls through to the sleep and the next attempt. Any
    /// other status is rethrown to the outer catch, which logs it and records it; it reaches the
    /// caller only when throwError is set. The finally block records the final result even on the
    /// early return.
    /// </summary>
    public static bool TryGettingMetaData(ServiceAccountInfo serviceAccInfo, bool throwError = false)
    {
        var result = false;
        try
        {
            int retry = 10;
            while (retry > 0)
            {
                try
                {
                    result = RetryUtil.generalRetryPolicy.Execute(() => GetMetaData(serviceAccInfo));
                    return result;
                }
                catch (System.Net.WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response == null)
                        Log.Exception(ex);
                    if (response != null && response.StatusCode != HttpStatusCode.Forbidden) // retry only if httpcode is 403 - forbidden
                        throw;
                }

                // The wait shrinks from 7 s down to 1 s, then sits at 3 s. For example, retry=10
                // gives 7000 ms, retry=4 gives 1000 ms, and retry=3, 2 or 1 give 3000 ms.
                var sleepTimeInterval = ((retry - 3) <= 0 ? 3 : retry - 3) * 1000;
                // 10 - retry numbers the attempts 0 to 9 in the log and the tracker.
                Log.Info($"T:{serviceAccInfo.tenantId} MetaData Retry Count - {10 - retry} Duration - {sleepTimeInterval}");
                Tracker.UpdateAppEvent("RwsSetup", $"MetaData Retry-{10 - retry}");

                Thread.Sleep(sleepTimeInterval);
                retry--;
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            Tracker.UpdateAppEvent("RwsSetup-Err", "MetaData - " + ex.Message);
            if (throwError) throw;
        }
        finally
        {
            Tracker.UpdateAppEvent("RwsSetup", $"Fetched Meta - {result}", result ? 1 : 0);
            Log.Enabled($"Metadata Fetch done with {result} status");
        }

        return result;
    }

    /// <summary>
    /// Either returns true or throws; there is no false path. The body is decoded with the
    /// response's own charset and saved through CreateInitFile as
    /// "&lt;tenantId&gt;\rws-metadata-&lt;tenantName&gt;.xml".
    /// </summary>
    private static bool GetMetaData(ServiceAccountInfo serviceAccInfo)
    {
        var metadataRequest = (HttpWebRequest)WebRequest.Create(metadataUrl);
        metadataRequest.Method = "GET";
        // These headers ask the service for an OData 3.0 response in EN-US, for a fixed reporting
        // service version.
        metadataRequest.Headers.Add("DataServiceVersion", "3.0");
        metadataRequest.Headers.Add("MaxDataServiceVersion", "3.0");
        metadataRequest.Headers.Add("Accept-Language", "EN-US");
        metadataRequest.Headers.Add("X-RWS-Version", "2013-V1");
        // With redirects off, the request cannot be sent on to a different URL with these
        // credentials attached.
        metadataRequest.AllowAutoRedirect = false;

        metadataRequest.Credentials = new NetworkCredential(serviceAccInfo.accountName, serviceAccInfo.password);

        HttpWebResponse response = (HttpWebResponse)metadataRequest.GetResponse();

        var responseEncoding = Encoding.GetEncoding(response.CharacterSet);
        using (var stream = response.GetResponseStream())
        using (var reader = new StreamReader(stream, responseEncoding))
            Plugin.Office365.CreateInitFile($"{serviceAccInfo.tenantId}\\rws-metadata-{serviceAccInfo.tenantName}.xml", reader.ReadToEnd());
        return true;
    }
}
