/*
 * Sends Exchange admin commands as HTTP POSTs to a per-tenant InvokeCommand endpoint. Each request
 * is routed with an X-AnchorMailbox header made from a fixed mailbox name and a domain chosen per
 * tenant. Initialize must run for a tenant before Get is called with a null requestUrl, because it
 * fills the endpoint, the configured organization override and the probed working domain. Get
 * retries failed calls recursively. When Exchange reports an expired pagination request, Get flips
 * the tenant in a persisted list that switches the fallback anchor between the default and initial
 * domain. Responses deserialize into OutlookResponse, whose CLIXML payload becomes PowerShell
 * objects.
 */
namespace Zalmevan.Office365.Operations.Outlook
{
	using System;
	using System.Collections.Generic;
	using Zalmevan.Common.Extensions;
	using Zalmevan.Common.Utils;
	using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
	using Zalmevan.Office365.Operations.Setup.Tenant;
	using Zalmevan.ProductCore.AppEnvironment;
	using Zalmevan.ProductCore.Essentials.Caching;
	using Zalmevan.ProductCore.Essentials.Delegation;
	using Zalmevan.ProductCore.Essentials.Tracking;
	using Zalmevan.Office365.Util;

	public static class OutlookClient
	{
		/// <summary>
		/// Local part of the anchor mailbox UPN. It is joined with "@" and a tenant domain in
		/// GetAnchorMailbox, and the same literal is repeated in CheckDomainWorks.
		/// </summary>
		private static string OrganizationMailboxUserName = "SystemMailbox{bb558c35-97f1-4cb9-8ff7-d53741dc928c}";
		/// <summary>
		/// Tenants whose fallback anchor uses the default domain instead of the initial domain. The
		/// list is loaded from CacheManager under its own field name and written back whenever Get
		/// toggles a tenant.
		/// </summary>
		private static List<int> ExchDataCollectionWithDefaultDomainTenantIds = new List<int>();
		/// <summary>
		/// Tenant id to InvokeCommand URL. Entries exist only for tenants initialized with
		/// AdvancedReporting on.
		/// </summary>
		private static Dictionary<int, string> EndPoints = new Dictionary<int, string>();
		/// <summary>
		/// Per-tenant organization read from config key
		/// "CustomOrganizationToCollectExchangeData:&lt;tenantId&gt;". A null or empty value means
		/// no override.
		/// </summary>
		private static Dictionary<int, string> CustomOrganizationToCollectExchangeData = new Dictionary<int, string>();
		/// <summary>
		/// Domain found by FindOrganizationMailboxDoamin. It is null when no candidate passed the
		/// check or the probe threw.
		/// </summary>
		private static Dictionary<int, string> VerifiedOrganizationDomains = new Dictionary<int, string>();

		public static void Initialize()
		{
			// Loads the persisted list before the per-tenant setup so GetValidOrganization sees
			// earlier toggles; a missing cache entry becomes an empty list.
			ExchDataCollectionWithDefaultDomainTenantIds = CacheManager.Get<List<int>>(nameof(ExchDataCollectionWithDefaultDomainTenantIds)) ?? new List<int>();
			foreach(TenantInfo tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
				Initialize(tenantInfo);
		}

		public static void Initialize(int tenantId)
		{
			TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
			Initialize(tenantInfo);
		}

		/// <summary>
		/// Calling this again overwrites the tenant's entries. Tenants without AdvancedReporting
		/// get none, so Get with a null requestUrl hits a KeyNotFoundException on EndPoints. That
		/// exception goes through Get's retry path and ends in null or a throw.
		/// </summary>
		public static void Initialize(TenantInfo tenantInfo)
		{
			if (tenantInfo.AdvancedReporting)
			{
				EndPoints[tenantInfo.TenantId] = $"{MicrosoftEndpointUtil.GetOutlookAdminEndpoint(tenantInfo.TenantId)}/{tenantInfo.TenantGuid}/InvokeCommand";
				CustomOrganizationToCollectExchangeData[tenantInfo.TenantId] = AppConfig.ReadConfig<string>($"{nameof(CustomOrganizationToCollectExchangeData)}:{tenantInfo.TenantId}");
				// Makes live Get-Mailbox calls, up to one per candidate domain, so initialization
				// time grows with the number of verified domains.
				VerifiedOrganizationDomains[tenantInfo.TenantId] = OutlookClientUtil.FindOrganizationMailboxDoamin(tenantInfo.TenantId);
				Log.Info($"EndPoint for T:{tenantInfo.TenantId} ({tenantInfo.TenantName}) => {EndPoints[tenantInfo.TenantId]}");
				Log.Info($"{nameof(CustomOrganizationToCollectExchangeData)} for T:{tenantInfo.TenantId} ({tenantInfo.TenantName}) => {CustomOrganizationToCollectExchangeData[tenantInfo.TenantId]}");
				Log.Info($"{nameof(VerifiedOrganizationDomains)} for T:{tenantInfo.TenantId} ({tenantInfo.TenantName}) => {VerifiedOrganizationDomains[tenantInfo.TenantId]}");
			}
			else Log.Info($"Not initialized for T:{tenantInfo.TenantId} ({tenantInfo.TenantName}) as Advanced Reporting is disabled!");
		}

		/// <summary>
		/// Precedence is config override, then probed domain, then default domain if the tenant is
		/// listed, then initial domain. For example, with no override and a null probe result, a
		/// listed tenant anchors on its default domain. Because a probed domain wins, the toggle in
		/// Get only changes routing for tenants whose probe found nothing.
		/// </summary>
		private static string GetValidOrganization(int tenantId)
		{
			if (CustomOrganizationToCollectExchangeData.ContainsKey(tenantId) && !CustomOrganizationToCollectExchangeData[tenantId].IsNullOrEmpty()) return CustomOrganizationToCollectExchangeData[tenantId];
			else if(VerifiedOrganizationDomains.ContainsKey(tenantId) && !VerifiedOrganizationDomains[tenantId].IsNullOrEmpty()) return VerifiedOrganizationDomains[tenantId];
			else if (ExchDataCollectionWithDefaultDomainTenantIds.Contains(tenantId)) return TenantInfo.GetDefaultDomain(tenantId);
			else return TenantInfo.GetInitialDomain(tenantId);
		}

		private static string GetAnchorMailbox(int tenantId) => OrganizationMailboxUserName + "@" + GetValidOrganization(tenantId);

		/// <summary>
		/// Token is requested for the Outlook endpoint's "/.default" scope.
		/// </summary>
		public static string GetAuthToken(int tenantId) => Services.TokenProvider.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetOutlookEndpoint(tenantId) + "/.default", false);

		/// <summary>
		/// retryCount counts extra attempts, so the default 3 allows up to four posts. The result
		/// is null when every attempt fails and throwException is false.
		/// </summary>
		public static OutlookResponse Get(int tenantId, string requestUrl, Dictionary<string, string> headers, Dictionary<string, object> postData, int requestTimeOut = 0, int retryCount = 3, bool throwException = false, bool retryForNullResponse = false)
		{
			try
			{
				// Adds auth, anchor and format headers to the caller's dictionary in place. A null
				// token throws here and goes through the retry path.
				OutlookClientUtil.AddRequiredHeaders(headers, tenantId, GetAnchorMailbox(tenantId));
				// A null requestUrl targets the tenant's InvokeCommand endpoint; a nextLink from
				// an earlier page can be passed instead.
				OutlookResponse response = HttpUtil.Post(requestUrl ?? EndPoints[tenantId], headers: headers, postData: postData, requestTimeOut: requestTimeOut).DeserializeFromJson<OutlookResponse>();
				// The error is thrown only when no value rows came back; a response carrying both
				// an error and rows is returned as is.
				if (response?.error != null && response.value.IsNullOrEmpty())
					throw response.error;
				// A null response is retried only when the caller opts in and attempts remain.
				// Otherwise null is returned directly. The log line reads the "X-CmdletName"
				// header, so callers using this option supply it.
				if (response == null && retryForNullResponse && retryCount > 0)
				{
					Log.Error($"T:{tenantId} Retrying OutlookClient API for {headers["X-CmdletName"]} as a result of receiving a null response...");
					throw new Exception("Null response returned");
				}

				return response;
			}
			catch (Exception ex)
			{
				if(ex is OutlookClientException)
				{
					Log.Enabled(ex.ToJsonString());
					string errMessage = ((OutlookClientException)ex).innererror?.internalexception?.message;
					// On this message the tenant's fallback domain is flipped and persisted, then
					// the exception is rethrown without retrying, whatever throwException says.
					// The caller's next call then anchors on the other domain.
					if (errMessage != null && errMessage.Contains("Expired or Invalid pagination request"))
					{
						if (ExchDataCollectionWithDefaultDomainTenantIds.Contains(tenantId))
						{
							Log.Info($"Removing tenantId from {nameof(ExchDataCollectionWithDefaultDomainTenantIds)} persistent cache & collecting data with Initial Domain:" + OrganizationMailboxUserName + "@" + TenantInfo.GetInitialDomain(tenantId));
							Tracker.UpdateAppEvent("Exchange Pagination Err", "Collecting Data using AnchorMailbox with initial domain");
							ExchDataCollectionWithDefaultDomainTenantIds.Remove(tenantId);
							CacheManager.Put(nameof(ExchDataCollectionWithDefaultDomainTenantIds), ExchDataCollectionWithDefaultDomainTenantIds, true);
						}
						else
						{
							Log.Info($"Adding tenantId to {nameof(ExchDataCollectionWithDefaultDomainTenantIds)} persistent cache & collecting data with Default Domain:" + OrganizationMailboxUserName + "@" + TenantInfo.GetDefaultDomain(tenantId));
							Tracker.UpdateAppEvent("Exchange Pagination Err", "Collecting Data using AnchorMailbox with default domain");
							ExchDataCollectionWithDefaultDomainTenantIds.Add(tenantId);
							CacheManager.Put(nameof(ExchDataCollectionWithDefaultDomainTenantIds), ExchDataCollectionWithDefaultDomainTenantIds, true);
						}
						throw ex;
					}
				}
				// Recurses with one fewer retry. Starting at 3, the calls run with 3, 2, 1 and 0;
				// at 0 the exception is either rethrown or logged with the post data.
				if (retryCount > 0)
					return Get(tenantId, requestUrl, headers, postData, requestTimeOut, retryCount-1, throwException, retryForNullResponse);
				else if (throwException)
					throw ex;
				else
					Log.Exception(ex, "Exception occurred for " + postData.ToJsonString(), false);
			}
			// Reached only when the final failure was logged rather than thrown.
			return null;
		}
	}

	/// <summary>
	/// JSON body of an InvokeCommand reply; nextLink, when present, addresses the next page.
	/// </summary>
	public class OutlookResponse
	{
		[Newtonsoft.Json.JsonProperty("@odata.context")]
		public string metadata;
		[Newtonsoft.Json.JsonProperty("@odata.nextLink")]
		public string nextLink;
		[Newtonsoft.Json.JsonProperty("adminapi.warnings@odata.type")]
		public string warningType;
		[Newtonsoft.Json.JsonProperty("@adminapi.warnings")]
		public IEnumerable<string> warning;
		/// <summary>
		/// Result rows. With the "clixml" response format, the first row's "_clixml" entry holds
		/// the serialized output.
		/// </summary>
		public List<Dictionary<string, string>> value;
		public OutlookClientException error;
		
		public IEnumerable<System.Management.Automation.PSObject> psObjects{
			get{
				// Deserializes only value[0]["_clixml"], treats its BaseObject as a sequence and
				// casts each element to PSObject. A null or empty value throws. The work is redone
				// on every read.
				return System.Linq.Enumerable.Cast<System.Management.Automation.PSObject>((System.Collections.IEnumerable)((System.Management.Automation.PSObject)System.Management.Automation.PSSerializer.Deserialize(value[0]["_clixml"])).BaseObject);
			}
		}
	}
    /// <summary>
    /// Error object from the JSON body, typed as an Exception so Get can throw it directly. Nested
    /// fields reuse the type, which lets Get and CheckDomainWorks read
    /// innererror.internalexception.message.
    /// </summary>
    public class OutlookClientException : Exception
    {
        public string code;
        public string target;
        public string message;
        public string type;
        public string stacktrace;
        public OutlookClientException innererror;
        public OutlookClientException internalexception;
        public OutlookClientException innerexception;
        public List<OutlookClientException> details;

        /// <summary>
        /// Builds a tab-indented text. An optional Type line comes from innererror.type, then the
        /// top-level message always, then the first detail's message if it is non-empty. With type
        /// "T" and message "M" the result is "\tType: \"T\"\n\tMessage: \"M\"".
        /// </summary>
        public override string Message
        {
            get {
                String Message = "";
                if (innererror != null && !(innererror.type ?? "").IsNullOrEmpty())
                    Message += "\tType: \"" + innererror.type + "\"";
                Message += "\n\tMessage: \"" + message + "\"";
                if (details?.Count > 0 && !(details[0].message ?? "").IsNullOrEmpty())
                    Message += "\n\tError Detail: " + details[0].message;
                return Message;
            }
        }
    }

    public static class OutlookClientUtil
    {
		/// <summary>
		/// Tries the initial domain, then the default domain unless it equals the initial one, then
		/// the remaining verified domains in the order returned. The first domain that passes
		/// CheckDomainWorks is returned. Any exception, or no passing domain, yields null.
		/// </summary>
		public static string FindOrganizationMailboxDoamin(int tenantId) {
			try
			{
				TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
				string initialDomain = TenantInfo.GetInitialDomain(tenantId);
				Log.Info($"T:{tenantId} Checking initial domain:{initialDomain}...");
				if (CheckDomainWorks(tenantInfo, initialDomain)) return initialDomain;

				Log.Info($"T:{tenantId} Initial domain:{initialDomain} fails...");

				string defaultDomain = TenantInfo.GetDefaultDomain(tenantId);
				if (defaultDomain == initialDomain)
					Log.Info($"T:{tenantId} Skip checking of default domain:{defaultDomain} as it is same as initial domain:{initialDomain}");
				else
				{
					Log.Info($"T:{tenantId} Checking default domain:{defaultDomain}...");
					if (CheckDomainWorks(tenantInfo, defaultDomain)) return defaultDomain;
					Log.Info($"T:{tenantId} Default domain:{defaultDomain} fails...");
				}

				List<string> verifiedDomains;
                using (DelegationContext.App)
                {
					// The verified-domain lookup runs inside the app delegation context opened by
					// the using block.
					verifiedDomains = TenantDetail.GetVerifiedDomains(tenantId);
                }
				// Drops domains already tried so they are not probed twice; Remove does nothing
				// when a domain is absent.
				verifiedDomains.Remove(initialDomain);
				verifiedDomains.Remove(defaultDomain);
				Log.Info($"T:{tenantId} Checking other domains ({string.Join(", ", verifiedDomains)})");
				foreach (string domain in verifiedDomains)
					if (CheckDomainWorks(tenantInfo, domain)) return domain;
			}
			catch (Exception ex) {
				Log.Exception(ex);
			}
			return null;
		}

		/// <summary>
		/// A domain passes when a one-item Get-Mailbox page can be followed by its nextLink without
		/// an error. A missing nextLink also passes. A null first response, an error on the second
		/// page or any exception fails.
		/// </summary>
		private static bool CheckDomainWorks(TenantInfo tenantInfo, string domain)
		{
			try
			{
				Log.Info($"Checking Mailbox data collection for tenant:{tenantInfo.TenantId} with domain:{domain}");
				string contentType = "application/json";
				var postData = new Dictionary<string, object> { { "CmdletInput", new Dictionary<string, object> { { "CmdletName", "Get-Mailbox" }, { "Parameters", new Dictionary<string, object> { { "ResultSize", "Unlimited" }, { "IncludeInactiveMailbox", true } } } } } };
				// A page size of 1 makes a second page, and so a nextLink, appear whenever the
				// tenant has more than one mailbox.
				var headers = new Dictionary<string, string> { { "X-CmdletName", "Get-Mailbox" }, { "Prefer", "odata.maxpagesize=1" } };
				AddRequiredHeaders(headers, tenantInfo.TenantId, "SystemMailbox{bb558c35-97f1-4cb9-8ff7-d53741dc928c}@" + domain);
				OutlookResponse response = HttpUtil.Post($"{MicrosoftEndpointUtil.GetOutlookAdminEndpoint(tenantInfo.TenantId)}/{tenantInfo.TenantGuid}/InvokeCommand", null, headers, postData, contentType, requestTimeOut: 600).DeserializeFromJson<OutlookResponse>();
				if(response == null)
				{
					Log.Error($"Null response returned for tenant:{tenantInfo.TenantId} with domain:{domain}");
					return false;
				}
				string nextLink = response.nextLink;
				if (!nextLink.IsNullOrEmpty())
				{
					response = HttpUtil.Post(nextLink, null, headers, postData, contentType, requestTimeOut: 600).DeserializeFromJson<OutlookResponse>();
					if (response.error != null && response.error != null)
					{
						Log.Info($"Mailbox data collection for tenant:{tenantInfo.TenantId} with domain:{domain} fails with below error");
						if (!response.error.message.IsNullOrEmpty())
							Log.Error("ErrorMessage: "+response.error.message);
						string internalErrorMessage = response.error.innererror?.internalexception?.message;
						if (!internalErrorMessage.IsNullOrEmpty())
							Log.Error("InternalErrorMessage: "+internalErrorMessage);
						Log.Error(response.error.ToJsonString());
						return false;
					}
					Log.Info($"Mailbox data collection for tenant:{tenantInfo.TenantId} with domain:{domain} succeed");
				}
				else Log.Info($"No nextLink found after collecting 1st page of mailbox for tenant:{tenantInfo.TenantId} with domain:{domain}");
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			return false;
		}

        public static void AddRequiredHeaders(Dictionary<string, string> headers, int tenantId, string orgMailboxUPN)
        {
            string token = OutlookClient.GetAuthToken(tenantId);
            if (token == null)
                throw new Exception("Null token returned from ServiceApplicationInfoCache");
            if (headers == null)
                headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + token;
            headers["X-AnchorMailbox"] = "UPN:" + orgMailboxUPN;
            headers["X-ResponseFormat"] = "clixml";
            headers["X-SerializationLevel"] = "Partial";
            headers["Accept-Encoding"] = "gzip";
            // Accept-Language is sent only when the current UI culture has a name; the invariant
            // culture's empty name skips it.
            if (!System.Globalization.CultureInfo.CurrentUICulture.Name.IsNullOrEmpty())
                headers["Accept-Language"] = System.Globalization.CultureInfo.CurrentUICulture.Name;
        }
    }
}
