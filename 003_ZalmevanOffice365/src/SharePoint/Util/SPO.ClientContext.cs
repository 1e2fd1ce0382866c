/*
 * Builds SharePoint CSOM ClientContext objects for one tenant. The host name comes from the
 * Microsoft Graph root-site response, or is supplied by the caller. The admin URL comes from app
 * config, or else is derived from the host name. The tenant admin context fetches a
 * certificate-based token on every request, while a site context gets its token once, at creation.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Utils;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using System;

namespace Zalmevan.Office365.SharePoint.Util
{
	public class SPOClientContext
	{
		int tenantId;

		public string HostName
		{
			get;
		}

		public string AdminSiteUrl
		{
			get;
		}

		public string AdminSiteFullScope => AdminSiteUrl + ".default";

		public SPOClientContext(int tenantId)
		{
			this.tenantId = tenantId;
			// HostName must be set first, because GetAdminSiteUrl falls back to it.
			HostName = GetHostName();
			AdminSiteUrl = GetAdminSiteUrl();
		}

		public SPOClientContext(int tenantId, string adminSiteUrl, string hostName)
		{
			this.tenantId = tenantId;
			HostName = hostName;
			AdminSiteUrl = adminSiteUrl;
		}

		private string GetAdminSiteUrl()
		{
			// Tenant 1 reads "admin_url"; other tenants append their id, so tenant 5 reads
			// "admin_url5".
			var configName = tenantId == 1 ? "admin_url" : "admin_url" + tenantId;

			if (AppConfig.HasConfig(configName))
				return AppConfig.ReadConfig<string>(configName);

			var adminSiteUrl = $"https://{HostName}-admin.sharepoint.com/";
			return adminSiteUrl;
		}

		private string GetHostName()
		{
			// Blocks until the Graph root-site call finishes and its body is read.
			var response = JObject.Parse(AsyncContext.Run(() => HttpClientUtil.Get(Office365.Util.MicrosoftEndpointUtil.GetRootSiteEndpoint(tenantId), tenantId).Content.ReadAsStringAsync()));
			// "example.sharepoint.com" becomes "example"; if the response lacks these keys, this
			// line throws, and so does the constructor.
			var hostName = response["siteCollection"]["hostname"].ToString().Replace(".sharepoint.com", "");

			return hostName;
		}

		public ClientContext GetTenantClientContext()
		{
			try
			{
				if (AdminSiteUrl != null)
				{
					ClientContext ctx = new ClientContext(AdminSiteUrl);
					var clientContext = new ClientContext(AdminSiteUrl);
					{
						// The token is fetched inside the handler, so every request made by this
						// context asks the cache again.
						clientContext.ExecutingWebRequest += (oSender, webRequestEventArgs) =>
						{
							webRequestEventArgs.WebRequestExecutor.RequestHeaders["Authorization"] =
								"Bearer " + Office365.Operations.LocalCache.ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, AdminSiteFullScope);
						};

						return clientContext;
					}
				}
			}
			catch (Exception e)
			{
				// On failure, an app event is recorded and null is returned; null is also returned
				// when AdminSiteUrl is null.
				Log.Exception(e);
				ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent($"T:{tenantId} SpoDataCollection-GetContextErr", e.Message);
			}

			return null;
		}

		public ClientContext GetSiteClientContext(string siteUrl)
		{
			try
			{
				string[] scopes = { "https://" + HostName + ".sharepoint.com/.default" };
				var AccessToken = Office365.Operations.LocalCache.ServiceApplicationInfoCache.GetAccessTokenForClient(tenantId, scopes);
				ClientContext ctx = new ClientContext(siteUrl);


				// The token captured once above is sent on every request of this context.
				ctx.ExecutingWebRequest += (oSender, webRequestEventArgs) =>
				{
					webRequestEventArgs.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + AccessToken;
				};

				return ctx;
			}
			catch (Exception e)
			{
				// Any failure is logged and gives null.
				Log.Exception(e);
			}
			return null;
		}
	}
}
