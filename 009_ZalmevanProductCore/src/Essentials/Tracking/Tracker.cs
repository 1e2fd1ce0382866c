/*
 * Sends app and user usage events through two analytics clients and reports install, start and
 * machine data to the product's web endpoints. The static constructor reads codes and secrets from
 * the analytics model and builds both clients. It then runs LoadConfiguration, which settles the
 * installation id and customer id and can itself send events, so the clients must exist first.
 * Update sends each event on a background task, labelled with the installation id by default.
 * _isEnabled gates only SignIn, SignOut, AppStart, AppStop, Install and Uninstall, and the other
 * public senders ignore it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Google;
using Zalmevan.Common.Internal.Injectors;

namespace Zalmevan.ProductCore.Essentials.Tracking
{
    public class Tracker
    {
        /// <summary>
        /// UTC ticks recorded by AppStart. The field stays 0 until then, and AppStop reads 0 as no
        /// start time.
        /// </summary>
        static private long appStartTime;
        /// <summary>
        /// Starts as "1". LoadConfiguration replaces it with the text after the installation id's
        /// first colon, or with the current UTC time text when a TrackerID is configured.
        /// </summary>
        public static string customerId = "1";

        public static string trackerCodeForApp;
        public static string trackerCodeForUser;

        private static string trackerApiSecretForApp;
        private static string trackerApisecretForUser;

        private static bool _isEnabled = true;

        /// <summary>
        /// Starts true. Only LoadConfiguration's new-registration branch clears it, which arms the
        /// one-time Registration event in VerifyRegistration.
        /// </summary>
        private static bool _hasRegistered = true;


        private static AnalyticsApi UserTracker;
        private static AnalyticsApi AppTracker;

        /// <summary>
        /// Stays "0" until LoadConfiguration runs, and it also serves as the default event label.
        /// </summary>
        public static string installationId = "0";

        static Tracker()
        {
            try
            {
                GoogleAnalyticsModel.LoadGoogleAnalyticsModel();

                trackerCodeForApp = ExceptionUtil.JustTry(() => GoogleAnalyticsModel.Model.GoogleAnalyticsAccountCodeForApp);
                trackerCodeForUser = ExceptionUtil.JustTry(() => GoogleAnalyticsModel.Model.GoogleAnalyticsAccountCodeForUser);

                trackerApiSecretForApp = ExceptionUtil.JustTry(() => GoogleAnalyticsModel.Model.GoogleAnalyticsApisecretForApp);
                trackerApisecretForUser = ExceptionUtil.JustTry(() => GoogleAnalyticsModel.Model.GoogleAnalyticsApiSecretForUser);


                // Both clients are built before LoadConfiguration because that call can send
                // Install and Load events through AppTracker.
                AppTracker = new AnalyticsApi(customerId, trackerApiSecretForApp, trackerCodeForApp);
                UserTracker = new AnalyticsApi(customerId, trackerApisecretForUser, trackerCodeForUser);

                LoadConfiguration();

                Log.Info("Installation ID: " + installationId);

                // Hands UpdateAppEvent as a delegate to the common injector Tracker, a different
                // class with the same name.
                Zalmevan.Common.Internal.Injectors.Tracker.Inject(UpdateAppEvent);


                if (!IsEnabled) return;
            }
            catch (Exception e)
            {
                // A failure above is logged and swallowed, and any field not yet set keeps its
                // default; Flush tolerates null clients through ?.
                Log.Exception(e);

            }
        }

        public static bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
        }

        public static void TurnOn()
        {
            _isEnabled = true;
        }

        public static void TurnOff()
        {
            _isEnabled = false;
        }

        /// <summary>
        /// Expects the keys category, type, value and isUserEvent. A missing key, or a value
        /// Convert cannot turn into an int or bool, throws and is only logged. Example: value "5"
        /// with isUserEvent true sends a user event with value 5.
        /// </summary>
        public static void UpdateTrackerEvent(Dictionary<string, object> data)
        {
            try
            {
                string category = Convert.ToString(data["category"]);
                string type = Convert.ToString(data["type"]);
                int value = Convert.ToInt32(data["value"]);
                bool isUserEvent = Convert.ToBoolean(data["isUserEvent"]);
                if (isUserEvent)
                {
                    UpdateUserEvent(category, type, value);
                }
                else
                {
                    UpdateAppEvent(category, type, value);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Not gated by _isEnabled, and a null label becomes installationId inside Update.
        /// </summary>
        public static void UpdateAppEvent(string category, string action, int? value = null, string label = null)
        {
            Update(AppTracker, category, action, value, label);
        }
        public static void UpdateUserEvent(string category, string action, int? value = null, string label = null)
        {
            Update(UserTracker, category, action, value, label);
        }

        /// <summary>
        /// Runs the send on a newly started task, so callers do not wait for it. The catch covers
        /// only creating and starting the task, and exceptions from TrackEvent surface on the task,
        /// not here.
        /// </summary>
        private static void Update(AnalyticsApi tracker, string category, string action, int? value = null, string label = null)
        {
            try
            {
                new Task(() =>
                      {
                          // An action for which IsNullOrEmpty holds is sent as "-".
                          if (action.IsNullOrEmpty()) action = "-";


                          // installationId is read when the task runs, not when Update is called.
                          tracker.TrackEvent(category, action, label ?? installationId, value);
                      }).Start();
            }
            catch (Exception e)
            {
                Log.Exception(e, "c:{0} a:{1} v:{2}".FormatWith(category, action, value));
            }
        }

        [Obsolete("Not implemented.")]
        public static void PageLogger()
        {
        }

        /// <summary>
        /// Posts type, installation id, product version and content as fields to the registration
        /// URL. It is not wrapped in a task or a try block, so exceptions from HttpUtil.Post reach
        /// the caller.
        /// </summary>
        public static void Notify(string type, string content)
        {
            HttpUtil.Post(WebSiteLink.productRegistrationUrl,
                null,
                null,
                new Dictionary<string, string>() { { "statType", type }, { "id", installationId }, { "version", InstallationConfig.productVersion }, { "metrics", content } }, contentType: "application/json; utf-8");
        }

        public static void SignIn(string userId)
        {
            try
            {
                if (!_isEnabled) return;

                // The user id is sent as the action of a SignIn user event, with the installation
                // id as label.
                UpdateUserEvent("SignIn", userId);
            }
            catch (Exception e)
            {
                Log.Exception(e);

            }
        }

        /// <summary>
        /// signOutTimeInTicks is subtracted from DateTime.UtcNow.Ticks, so it must be UTC ticks,
        /// and a time in the future yields a negative value. manualSignOut picks the action manual
        /// or timeout.
        /// </summary>
        public static void SignOut(bool manualSignOut, long signOutTimeInTicks)
        {
            try
            {
                if (!_isEnabled) return;

                int value = 0;

                // The tick difference is capped at int.MaxValue ticks, which is about 214
                // seconds. For example, 100 s is 1,000,000,000 ticks and fits, while 300 s is
                // capped.
                value = (int)Math.Min(DateTime.UtcNow.Ticks - signOutTimeInTicks, int.MaxValue);

                UpdateUserEvent("SignOut", manualSignOut ? "manual" : "timeout", value);
            }
            catch (Exception e)
            {
                Log.Exception(e);

            }
        }

        public static void AppStart()
        {
            if (!_isEnabled) return;

            try
            {
                // The action is the local start time in sortable "s" format, sent with no value.
                UpdateAppEvent("AppStart", DateTime.Now.ToString("s"), null);
                // Recorded after the event, so AppStop can measure uptime in ticks from here.
                appStartTime = DateTime.UtcNow.Ticks;


                // A fire-and-forget GET to the install log with the id, whose result and failures
                // are not observed here.
                Task.Run(() =>
                {
                    HttpUtil.Get(WebSiteLink.installationLogUrl + "appStart",
                                new Dictionary<string, string>() { { "id", installationId } });
                });
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void AppStop(string stopReason, string stackTrace)
        {
            if (!_isEnabled) return;

            try
            {
                // Ticks since AppStart, capped at int.MaxValue as in SignOut. No value is sent
                // when AppStart was never called.
                int? value = appStartTime == 0 ? (int?)null : (int)Math.Min(DateTime.UtcNow.Ticks - appStartTime, int.MaxValue);

                // A reason over 500 characters also sends a truncated copy with its own label, and
                // the full reason still follows. A null reason throws here and is logged.
                if (stopReason.Length > 500)
                {
                    UpdateAppEvent("AppStop-Reason-Short", stopReason.Substring(0, 500), value, "Stop Reason Truncatted");
                }

                UpdateAppEvent("AppStop-Reason", stopReason, value);
                // The stack trace goes in a separate event with the same uptime value.
                UpdateAppEvent("AppStop-Stack", stackTrace, value);
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(stopReason));
            }
        }

        public static void Install()
        {
            if (!_isEnabled) return;

            try
            {
                // Sends the version first, then machine data, then the install time in RFC1123 "R"
                // format.
                UpdateAppEvent("Installation", InstallationConfig.productVersion);
                UpdateEnvironmentInfo();
                UpdateAppEvent("Install-Time", DateTime.Now.ToString("R"));
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        private static void UpdateEnvironmentInfo()
        {
            try
            {
                UpdateAppEvent("Env-MachineName", System.Environment.MachineName);

                // os and osName are each read once and reused in both the events and the GET
                // below.
                var os = ExceptionUtil.Try(() => System.Environment.OSVersion);
                UpdateAppEvent("Env-OS-ServicePack", os.ServicePack);
                UpdateAppEvent("Env-OS-Version", os.VersionString);

                var osName = ExceptionUtil.Try(() => WindowsUtil.GetOperatingSystem());
                UpdateAppEvent("Env-OS-Name", osName);

                string appType = "";
                // appType stays empty unless AppConfig has an AppType key.
                if (Zalmevan.ProductCore.AppEnvironment.AppConfig.HasConfig("AppType"))
                {
                    appType = AppConfig.ReadConfig<string>("AppType");
                }
                // osId joins the OS version and service pack with " :: ", and the request runs on
                // its own task without being awaited.
                Task.Run(() => HttpUtil.Get(WebSiteLink.installationLogUrl + "machineInfo",
                            new Dictionary<string, string>() {
                                    {"id",installationId },
                                    { "version",InstallationConfig.productVersion },
                                    { "machineName", System.Environment.MachineName },
                                    { "osId", os.VersionString + " :: " + os.ServicePack },
                                    { "osName", osName},
                                    {"appType",appType }
                            }));

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void Uninstall()
        {
            if (!_isEnabled) return;

            try
            {
                UpdateAppEvent("Uninstallation", InstallationConfig.productVersion);
            }
            catch (Exception e)
            {
                Log.Exception(e);

            }
        }

        /// <summary>
        /// Sets installationId by priority. A configured TrackerID wins and returns early. Failing
        /// that, an existing registration file is read. Otherwise a new id of the form "&lt;UTC
        /// timestamp&gt;:&lt;guid&gt;" is made, Install runs and the file is written.
        /// </summary>
        public static void LoadConfiguration()
        {
            try
            {
                string registrationFileName = "registration.info";

                try
                {
                    var sd = GoogleAnalyticsModel.Model.TrackerID;
                    if (!sd.IsNullOrEmpty())
                    {
                        installationId = sd;
                        // In this branch customerId becomes the current UTC time text, and the
                        // colon split below is skipped.
                        customerId = DateTime.UtcNow.ToString();
                        return;
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, "TrackerID initialization error");
                }


                if (Plugin.Essentials.IsInitialized(registrationFileName))
                {
                    installationId = Plugin.Essentials.ReadInitFile(registrationFileName);

                    // An existing registration during initial setup sends a Load event with the
                    // product version.
                    if (ProductBase.IsInitialSetup())
                    {
                        UpdateAppEvent("Load", InstallationConfig.productVersion);
                    }
                }
                else
                {
                    _hasRegistered = false;
                    // The timestamp uses only dashes, so the colon appended after it is the first
                    // colon in the id.
                    installationId = (DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss") + ":" + RandomUtil.GuidAsString());
                    Log.Info("Updating Registration Id " + installationId);
                    // Install checks _isEnabled itself, but the registration file is written
                    // either way.
                    Install();
                    Plugin.Essentials.CreateInitFile(registrationFileName, installationId);
                }

                // Keeps the text after the first colon, e.g. "abc:def" gives "def". With no colon,
                // IndexOf returns -1, +1 makes it 0, and the whole id is kept.
                customerId = installationId.Substring(installationId.IndexOf(":") + 1);
            }
            catch (Exception e)
            {
                Log.Exception(e);

            }
        }

        public static void VerifyRegistration()
        {
            // Sends Registration at most once per process after a new id was created, then sets
            // the flag so repeat calls send nothing.
            if (!_hasRegistered)
            {
                UpdateAppEvent("Registration", installationId);
                _hasRegistered = true;
            }
        }

        public static void Flush()
        {
            // Each client flushes in its own try, so a failing AppTracker does not stop
            // UserTracker, and ?. skips a client the static constructor never built.
            try
            {
                AppTracker?.Flush();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Tracker flush: AppTracker flush failed");
            }

            try
            {
                UserTracker?.Flush();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Tracker flush: UserTracker flush failed");
            }
        }
    }
}
