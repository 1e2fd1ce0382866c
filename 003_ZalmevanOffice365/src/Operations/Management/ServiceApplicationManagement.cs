/*
 * Registers and maintains a directory application for a tenant through the Azure AD Graph client,
 * then stores the credentials it generated. Setup calls CreateOrUpdate, which finds the
 * application by display name, creates it or overwrites its required resource access, makes sure a
 * service principal exists, grants that principal an app role assignment for every listed
 * permission, and for an existing application issues a new secret and certificate. The resulting
 * ServiceAppInfo is persisted through ServiceApplicationInfoCache. The static isOnError and
 * errorInfo fields are written by several failure paths and read back by Setup when it reports the
 * outcome.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Certificate;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Office365.Operations.LocalCache;
using Nito.AsyncEx;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Configuration;
using Zalmevan.ProductCore;

namespace Zalmevan.Office365.Operations.Management
{
    public class ServiceApplicationManagement
	{

		static string WindowsAzureActiveDirectory = "00000002-0000-0000-c000-000000000000";
		static string MicrosoftGraph = "00000003-0000-0000-c000-000000000000";
		static string SharePointOnline = "00000003-0000-0ff1-ce00-000000000000";
		static string AzurePortalConsoleApp = "b677c290-cf4b-4a8e-a60e-91ba650a4abe";

		/// <summary>
		/// Static fields initialize in textual order, so testId is still null when AppName is
		/// formed; interpolating null yields empty text, so the name carries no suffix.
		/// </summary>
		public static string AppName = $"ZalmeVan Service Application{testId}";
		public static string CertName = "appcert";
		static string testId = "";

		/// <summary>
		/// The single permission list used when creating the app, when updating it and when
		/// authorizing. AuthorizeServicePrincipal turns every entry, Scope or Role alike, into one
		/// app role assignment against the service principal of its ResourceAppId.
		/// </summary>
		static List<RequiredResourceAccess> requiredResourceAccess =
			new List<RequiredResourceAccess>()
			{
				new RequiredResourceAccess()
				{
					ResourceAppId = AzureAppId.WindowsAzureActiveDirectory,
					ResourceAccess = new List<ResourceAccess>()
					{
						new ResourceAccess()
						{
							Type = "Scope",
							Id = Guid.Parse("a42657d6-7f20-40e3-b6f0-cee03008a62a")
						},
						new ResourceAccess()
						{
							Type = "Scope",
							Id = Guid.Parse("78c8a3c8-a07e-4b9e-af1b-b5ccab50a175"),
						},
					}
				},
				new RequiredResourceAccess()
				{
					ResourceAppId = SharePointOnline,
					ResourceAccess = new List<ResourceAccess>()
					{
						new ResourceAccess()
						{
							Type = "Role",
							Id = Guid.Parse("678536fe-1083-478a-9c59-b99265e6b0d3"),
						},
					}
				},
				new RequiredResourceAccess()
				{

					ResourceAppId = AzureAppId.MicrosoftGraph,
					ResourceAccess = new List<ResourceAccess>()
					{
						new ResourceAccess()
						{
							Type = "Role",
							Id = Guid.Parse("741f803b-c850-494e-b5df-cde7c675a1ca"),

						},
						new ResourceAccess()
						{
							Type = "Role",
							Id = Guid.Parse("19dbc75e-c2e2-444c-a770-ec69d8559fc7"),
						},
						new ResourceAccess()
						{
							Type = "Role",
							Id = Guid.Parse("230c1aed-a721-4c5d-9cb4-a90514e508ef"),
						},
					}
				}
			};

		/// <summary>
		/// Shared across all calls in the process and not cleared by Setup, so a flag set by one
		/// run still shows in the report of a later run.
		/// </summary>
		static string errorInfo = "";
		static bool isOnError = false;

		/// <summary>
		/// Returns true only when CreateOrUpdate produced an info and the cache reported a
		/// successful persist; any exception is logged and yields false, and the tracking event is
		/// sent in both cases.
		/// </summary>
		public static bool Setup(int tenantId)
		{
			var success = false;
			try
			{
				Log.Info(string.Format("Setting up serviceApp for {0}", tenantId));
				var info = CreateOrUpdate(tenantId);
				if (info != null)
				{
					success = ServiceApplicationInfoCache.Persist(info);
				}
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}
			Tracker.UpdateUserEvent("ServiceApplication", $"finalStatus:{success} errorStatus:{isOnError}-{errorInfo}");
			return success;
		}

		static ServiceAppInfo CreateOrUpdate(int tenantId)
		{
			ServiceAppInfo info = null;

			// The lookup is by display name, so changing AppName makes the next run create a
			// separate application.
			var app = GetApplication(AppName);
			if (app == null)
			{
				info = Create(tenantId);
				info.isNewApp = true;
				// Fetched again after creation so the object used below comes from the directory
				// and carries its assigned AppId.
				app = GetApplication(AppName);
				Tracker.Notify("Installation", "Service App Created");
			}
			else
			{
				var appObject = (Application)app;
				// Replaces whatever permissions the existing application had with the fixed list,
				// rather than merging.
				appObject.RequiredResourceAccess = requiredResourceAccess;
				AsyncContext.Run(() => appObject.UpdateAsync());
			}

			Log.Dev($"{app?.ToJsonString(true)}");

			if (app == null)
			{
				Tracker.UpdateUserEvent("ServiceApp-SetupErr", $"App Fetch Err");
				return null;
			}

			var spObject = GetServicePrincipal(app.AppId);
			if (spObject == null)
			{
				spObject = CreateServicePrincipal(app);
			}
			AuthorizeServicePrincipal(app, spObject);
			// Info is still null only on the existing-application path, so key rotation runs there
			// and a freshly created app keeps the credentials from Create.
			if (info == null)
			{
				info = Update(tenantId, (Application)app);
				Tracker.Notify("Installation", "Service App Updated");
			}

			return info;
		}

		public static KeyCredential GetKeyCredential(int tenantId, string certName, string password)
		{

			// The certificate is written under the config directory in a folder named by tenant,
			// e.g. tenant 42 and "appcert" give {configDirectory}\42\appcert.cert, which the
			// import below reads back.
			Certificate.Generate(certName, 5, string.Format(@"{0}\{1}", Plugin.Office365.configDirectory, tenantId), password);

			X509Certificate certificate = new X509Certificate();
			certificate.Import(string.Format(@"{0}\{1}\{2}.cert", Plugin.Office365.configDirectory, tenantId, certName));

			// StartDate takes the certificate's effective date and EndDate its expiration date,
			// both parsed from their string forms and converted to UTC.
			var validBefore = DateTime.Parse(certificate.GetEffectiveDateString()).ToUniversalTime();
			var validAfter = DateTime.Parse(certificate.GetExpirationDateString()).ToUniversalTime();
			var certRawData = certificate.GetRawCertData();

			// KeyId is a new GUID on every call, so each call adds a distinct key credential; the
			// hash serves as the custom identifier.
			return new KeyCredential
			{
				CustomKeyIdentifier = certificate.GetCertHash(),
				KeyId = Guid.NewGuid(),
				Type = "AsymmetricX509Cert",
				Usage = "Verify",
				Value = certRawData,
				StartDate = validBefore,
				EndDate = validAfter
			};

		}

		static PasswordCredential GetPasswordCredentials()
		{
			RNGCryptoServiceProvider cryptoProvider = new RNGCryptoServiceProvider();
			// 512 random bytes encode to a 684-character Base64 secret (171 groups of four
			// characters).
			byte[] secretKeyBytes = new byte[512];
			cryptoProvider.GetBytes(secretKeyBytes);
			var clientSecret = Convert.ToBase64String(secretKeyBytes);

			// KeyId is derived from Tracker.customerId, which is how Update finds the previous
			// secret to remove before adding this one.
			return new PasswordCredential
			{
				StartDate = DateTime.UtcNow,
				EndDate = DateTime.UtcNow.AddYears(5),
				Value = clientSecret,
				KeyId = ExceptionUtil.Try(() => Guid.Parse(Tracker.customerId)),
			};
		}

		static ServicePrincipal GetServicePrincipal(string AppId)
		{
			ServicePrincipal newServicePrincipal = null;
			try
			{
				Log.Info("Fetching ServicePrincipals");
				// Blocks on the query result; any exception is logged and null returned, so
				// callers cannot tell a failed query from a missing principal.
				newServicePrincipal = (ServicePrincipal)AzureGraphUtil.GetADClientForGraph(1).ServicePrincipals.Where(m => m.AppId == AppId).ExecuteSingleAsync().Result;
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}
			return newServicePrincipal;
		}

		public static IApplication GetApplication(string AppName)
		{
			IApplication application = null;
			try
			{
				Log.Debug("Fetching Applications");
				application = AzureGraphUtil.GetADClientForGraph(1).Applications.Where(m => m.DisplayName == AppName).ExecuteSingleAsync().Result;
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}
			return application;
		}

		public static ServiceAppInfo Create(int tenantId)
		{
			Log.Info($"Creating Application - {tenantId}");
			Tracker.UpdateUserEvent("Service-App", "Create");
			var activeDirectoryClient = AzureGraphUtil.GetADClientForGraph(1);
			Application appObject = new Application()
			{
				DisplayName = AppName
			};
			PasswordCredential clientPasswordCredential = null;
			// The random password protects the generated certificate and is returned in the info
			// so it is persisted alongside the secret.
			string certPassword = RandomUtil.GeneratePassword(10);
			try
			{
				appObject.IdentifierUris.Add("https://zalmevan.com/serviceapplication" + testId);
				appObject.ReplyUrls.Add("https://zalmevan.com/");
				appObject.Homepage = "https://zalmevan.com/";

				appObject.RequiredResourceAccess = requiredResourceAccess;


				clientPasswordCredential = GetPasswordCredentials();
				appObject.PasswordCredentials.Add(clientPasswordCredential);
				appObject.KeyCredentials.Add(GetKeyCredential(tenantId, CertName, certPassword));



				// Run to completion so that a failed add lands in the catch; the secret and
				// certificate password exist only in memory and reach the caller through the
				// returned info.
				AsyncContext.Run(() => activeDirectoryClient.Applications.AddApplicationAsync(appObject));

			}
			catch (Exception e)
			{
				isOnError = true;
				errorInfo = "Error while Service App Creation";
				Tracker.UpdateUserEvent("Service-App-Err", $"CreateApp:{e.Message}");
				Log.Exception(e);
				return null;
			}

			return new ServiceAppInfo(tenantId, appObject, clientPasswordCredential, certPassword);
		}

		public static ServicePrincipal CreateServicePrincipal(IApplication appObject)
		{
			Log.Info($"Creating ServicePrincipal - {appObject.DisplayName}");
			ServicePrincipal newServicePrincpal = new ServicePrincipal();

			try
			{
				Log.Debug(appObject.ToJsonString(true));
				newServicePrincpal.DisplayName = appObject.DisplayName;
				newServicePrincpal.AccountEnabled = true;
				// Setting AppId is what binds this principal to the application registered above.
				newServicePrincpal.AppId = appObject.AppId;



				Log.Info($"Creating SP");
				AsyncContext.Run(() => AzureGraphUtil.GetADClientForGraph(1).ServicePrincipals.AddServicePrincipalAsync(newServicePrincpal));
				Log.Info($"Created SP : {((Microsoft.Azure.ActiveDirectory.GraphClient.DirectoryObject)newServicePrincpal)?.ObjectId}");
				return newServicePrincpal;
			}
			catch (Exception e)
			{
				isOnError = true;
				errorInfo = "Error while creating service principal for the Service App";
				Tracker.UpdateUserEvent("Service-App-Err", $"CreateSP:{e.Message}");
				Log.Exception(e);
				return null;
			}
		}

		/// <summary>
		/// Collects every assignment first and sends them in one update, so a missing resource
		/// principal returns false before anything is granted. A null principal throws at the first
		/// log line and the catch returns false.
		/// </summary>
		public static bool AuthorizeServicePrincipal(IApplication appObject, ServicePrincipal newServicePrincpal)
		{
			try
			{
				Log.Info($"SP - {newServicePrincpal.AppDisplayName}");
				// With the current list of three resources holding two, one and three entries, six
				// assignments are added.
				foreach (var requiredResources in appObject.RequiredResourceAccess)
				{
					Log.Info($"Required Resource : {requiredResources.ResourceAppId}");
					ServicePrincipal resourceServicePrincipal = GetServicePrincipal(requiredResources.ResourceAppId);

					Log.Dev($"Retrived RSP : {resourceServicePrincipal?.ToJsonString(false)}");
					if (resourceServicePrincipal == null)
					{
						isOnError = true;
						errorInfo = "Error while fetching service principal for resource";
						Tracker.UpdateUserEvent("Service-App-Err", $"NoResServicePrincipal:{requiredResources.ResourceAppId}");
						return false;
					}

					foreach (var Scope in requiredResources.ResourceAccess)
					{

						AppRoleAssignment aa = new AppRoleAssignment();
						// Both the assignment's ObjectId and PrincipalId come from the new
						// principal, while ResourceId points at the resource's principal and Id at
						// the permission.
						aa.ObjectId = newServicePrincpal.ObjectId;
						aa.PrincipalId = Guid.Parse(newServicePrincpal.ObjectId);
						aa.ResourceId = Guid.Parse(resourceServicePrincipal.ObjectId);
						aa.Id = Scope.Id;
						newServicePrincpal.AppRoleAssignments.Add(aa);
					}
				}

				// The update is run to completion here, so errors from it reach the catch below.
				AsyncContext.Run(() => newServicePrincpal.UpdateAsync());
			}
			catch (Exception e)
			{
				isOnError = true;
				errorInfo = "Error while authorizing Service App";
				Tracker.UpdateUserEvent("Service-App-Err", $"Excep:Authorize:{e.Message}");
				Log.Exception(e);
				return false;
			}
			return true;
		}

		public static ServiceAppInfo Update(int tenantId, Application application)
		{
			PasswordCredential clientPasswordCredential = null;
			string certPassword = RandomUtil.GeneratePassword(10);
			Log.Info($"Updating Keys - {tenantId}");
			Tracker.UpdateUserEvent("Service-App", "UpdateKeys");
			try
			{
				// The loop breaks right after Remove, so the collection is not enumerated again
				// after it changes; the removal is saved before the new secret is added.
				foreach (var passwordCredential in application.PasswordCredentials)
				{
					if (passwordCredential.KeyId == Guid.Parse(Tracker.customerId))
					{
						application.PasswordCredentials.Remove(passwordCredential);
						AsyncContext.Run(() => application.UpdateAsync());
						break;
					}
				}

				clientPasswordCredential = GetPasswordCredentials();
				application.PasswordCredentials.Add(clientPasswordCredential);
				// Key credentials are only added here, so each Update leaves earlier certificates
				// on the application.
				application.KeyCredentials.Add(GetKeyCredential(tenantId, CertName, certPassword));
				AsyncContext.Run(() => application.UpdateAsync());
			}
			catch (Exception e)
			{
				Log.Exception(e);
				Tracker.UpdateUserEvent("Service-App-Err", $"Update:{e.Message}");
				return null;
			}

			return new ServiceAppInfo(tenantId, application, clientPasswordCredential, certPassword);
		}

		public static bool UpdatePermissions()
		{
			Log.Info($"Updating Application Permission");
			try
			{
				// A missing application makes the cast yield null and the next line throw, which
				// the catch reports as a failure.
				var app = (Application)GetApplication(AppName);

				app.RequiredResourceAccess = requiredResourceAccess;
				AsyncContext.Run(() => app.UpdateAsync());

				var sp = GetServicePrincipal(app.AppId);

				// Re-fetched after the update so AuthorizeServicePrincipal reads the stored
				// RequiredResourceAccess rather than the local copy.
				app = (Application)GetApplication(AppName);

				if (!AuthorizeServicePrincipal(app, sp))
				{
					return false;
				}

				// The cached info records the granted permissions as JSON with a UTC timestamp,
				// only after authorization succeeded.
				var info = ServiceApplicationInfoCache.Get(1);
				info.permissions = requiredResourceAccess.ToJsonString();
				info.updatedOn = DateTime.UtcNow;

				ServiceApplicationInfoCache.Persist(info);
				return true;
			}
			catch (Exception e)
			{
				// Reports the inner exception's message when one exists, since the Graph client's
				// async calls may wrap the underlying error.
				Tracker.UpdateAppEvent("ServiceAppPermissionUpdate-Err", e.InnerException == null ? e.Message : e.InnerException.Message);
				Log.Exception(e);
			}
			return false;
		}
	}

}
