/*
 * Creates per-tenant MsolPsClient objects and checks for and installs the MSOnline PowerShell
 * module. GetNewMsolPsClient builds the client directly, or inside a cached per-tenant AppDomain
 * when useAppDomainModel is set; any failure falls back to a direct build after logging and
 * tracking. The AppDomain cache is filled under a double-checked lock, and a finalizer object held
 * in a static field unloads the cached domains. Installation runs in-process PowerShell pipelines:
 * an existence check, then the NuGet package provider, then the module itself. Each outcome is
 * reported as a tracked app event with a numeric code.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.Operations.LocalCache;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporter;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Configurations;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace Zalmevan.Office365.Azure.Msol.Operations.Reporting
{
    public class MsolPsHelper
    {
        //need to have static constructor to clean with app domains generated.
        private class StaticDestructor
        {
            /// <summary>
            /// Runs when the instance held in sd is finalized; each unload is wrapped so one
            /// failing domain does not stop the rest.
            /// </summary>
            ~StaticDestructor()
            {
                if (useAppDomainModel)
                {
                    foreach (AppDomain appDomain in appDomainCache.Values)
                    {
                        Common.Utils.ExceptionUtil.Try(() =>
                        {
                            AppDomain.Unload(appDomain);
                        });
                    }
                }
            }

        };
        // Used for ensuring the destructor is up when unhandled exceptions happen.
        private static readonly StaticDestructor sd = new StaticDestructor();
        private static readonly Dictionary<int, AppDomain> appDomainCache = new Dictionary<int, AppDomain>();
        /// <summary>
        /// Readonly and false here, so GetNewMsolPsClient takes the direct-construction branch and
        /// the finalizer skips unloading.
        /// </summary>
        private static readonly bool useAppDomainModel = false;
        private static readonly object lockObjectForInitialization = new object();

        /// <summary>
        /// Path of the assembly containing this class, handed to CreateInstanceFromAndUnwrap so the
        /// target domain can load MsolPsClient from it.
        /// </summary>
        private static readonly string AssemblyDllPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// This function is to get the component for running powershell scripts.
        /// Keeping it in utility classes as the connection methods are same for all the usages.
        /// Reuse your code with Utilities!
        /// </summary>
        /// <param name="tenantId">The ID of the tenant to be connected.</param>
        public static MsolPsClient GetNewMsolPsClient(int tenantId)
        {
            try
            {
                if (useAppDomainModel)
                {
                    AppDomain appDomain = GetAppDomainForTenant(tenantId);
                    // The single tenantId argument selects the matching constructor in the target
                    // domain; the literal type name is used only if FullName is null.
                    return (MsolPsClient)appDomain.CreateInstanceFromAndUnwrap(AssemblyDllPath, typeof(MsolPsClient).FullName ?? "Zalmevan.Office365.Azure.Msol.Operations.Reporting.MsolPsClient", true, System.Reflection.BindingFlags.Default, null, new object[] { tenantId }, null, null);
                }
                else
                {
                    return new MsolPsClient(tenantId, false, false);
                }
            }
            catch (Exception ex)
            {
                // Any failure in either branch lands here; the client is then built directly so
                // callers still get an object, and the failure is tracked with value -2000.
                Log.Exception(ex);
                Log.Error($"T:{tenantId} Initializing object using default AppDomain as the custom AppDomain failed to create. Find exception trace above.");
                Log.Info($"T:{tenantId} Returning default object without using AppDomain");

                ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent(category: "MSOL-AppDomain",
                                             action: "Unable to create Object with AppDomain. Error: " + ex.ToString(),
                                             value: -2000);

                return new MsolPsClient(tenantId, false, false);
            }
        }

        private static AppDomain GetAppDomainForTenant(int tenantId)
        {
            // Unlocked fast path for tenants already cached; the locked re-check prevents two
            // first-time callers from both inserting.
            if (appDomainCache.ContainsKey(tenantId))
            {
                return appDomainCache[tenantId];
            }

            lock (lockObjectForInitialization)
            {
                if (!appDomainCache.ContainsKey(tenantId))
                {
                    //Creating dumy appDomain, currently reports not using appDomain
                    AppDomain appDomain = AppDomain.CurrentDomain;

                    // Every tenant is mapped to the current AppDomain rather than a newly created
                    // one.
                    appDomainCache[tenantId] = appDomain;
                }
            }
            return appDomainCache[tenantId];
        }
        private static bool IsMsOnlineModuleInstalled()
        {
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands.AddCommand("Get-Module");
                    ps.AddParameter("Name", "MSOnline");
                    ps.AddParameter("ListAvailable");

                    // Get-Module -ListAvailable lists installed modules, not only loaded ones, so
                    // any returned object means MSOnline is present; an empty result or an
                    // exception gives false, the latter tracked as -100.
                    var results = PowerShellUtil.CustomInvoke(ps, true);
                    ps.Streams.ClearStreams();
                    { if (results.Count > 0) return true; }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("MSOL-PowerShell",
                                             "Error when verifying the Module Installation",
                                             -100);
            }
            return false;
        }
        public static bool InstallMsOnlineModule(bool forceInstall = false)
        {
            // Without forceInstall, an existing installation short-circuits with event 101 and
            // true.
            if (forceInstall == false)
            {
                if (IsMsOnlineModuleInstalled())
                {
                    Log.Info("MSOnline Module is already installed in this computer.");
                    ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("MSOL-PowerShell",
                        "MSOnline module already installed", 101);
                    return true;
                }
            }
            Log.Info("Going to install MSOnline Module.");
            //Open PowerShell Administration console.
            //Install - PackageProvider -Name NuGet -RequiredVersion 2.8.5.201 -Force -Verbose
            try
            {
                // The NuGet provider comes first because Install-Module needs it to fetch modules
                // from the PowerShell Gallery.
                Log.Info("Attempting to install NuGet V 2.8.5.201.");
                using (var ps = PowerShell.Create())
                {
                    ps.Commands.AddCommand("Install-PackageProvider");
                    ps.AddParameter("Name", "NuGet");
                    ps.AddParameter("RequiredVersion", "2.8.5.201");
                    ps.AddParameter("Force");
                    ps.AddParameter("Verbose");
                    PowerShellUtil.CustomInvoke(ps, false);
                    PowerShellUtil.PrintStreamsAndClear(ps);
                }
                ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("MSOL-PowerShell", "Installed NuGet package for MSOnline installation",
                    102);
            }
            catch (Exception ex)
            {
                // A NuGet failure is logged and tracked as -200 but does not stop the module
                // install attempt below.
                Log.Exception(ex);
                ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("MSOL-PowerShell",
                                                         "Error when installing NuGet for MSOnline module",
                                                         -200);
            }

            try
            {
                Log.Info("Attempting to install MSOnline module.");
                //Install-Module MSOnline -Force -Verbose
                using (var ps = PowerShell.Create())
                {
                    ps.Commands.AddCommand("Install-Module");
                    ps.AddParameter("Name", new string[] { "MSOnline" });
                    ps.AddParameter("Force");
                    ps.AddParameter("Verbose");
                    PowerShellUtil.CustomInvoke(ps, false);
                    PowerShellUtil.PrintStreamsAndClear(ps);
                }
                ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("MSOL-PowerShell", "MSOnline module installed",
                         105);
                // True means the Install-Module pipeline ran without throwing, recorded as event
                // 105.
                return true;
            }
            catch (Exception ex)
            {
                // Failure is tracked as -303 and the method falls through to return false.
                Log.Exception(ex);
                ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("MSOL-PowerShell",
                                                         "Error when installing MSOnline module",
                                                         -303);
            }
            return false;
        }
    }
}
