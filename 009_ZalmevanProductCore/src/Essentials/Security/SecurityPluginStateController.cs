/*
 * Connects the security module to the plugin lifecycle but only reports load-progress messages at
 * application start and first-time setup. Every other hook is empty, and HasRunningJob always
 * reports false. Pause, resume, maintenance, patch and license events therefore have no effect
 * here.
 */
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.Security
{
    class SecurityPluginStateController : PluginStateController
    {
        /// <summary>
        /// Nothing here touches SecurityHelper; its static constructor sets up encryption on first
        /// use.
        /// </summary>
        public override void OnApplicationStart()
        {
           
            UpdateLoadProgress("Initializing Security Engine...");
        }
        public override void OnFirstTimeSetup()
        {

            UpdateLoadProgress("Preparing Security Engine...");
        }
        public override void AfterApplicationStart()
        {
        }

        public override void PostApplicationStart()
        {
        }

        public override void DailyMaintenance()
        {

        }

        public override void DailyMorningJob()
        {
        }

        public override void OnPatch(string oldVersion, string currentVersion)
        {
        }

        /// <summary>
        /// Always false, so the host sees this plugin as idle whenever it asks.
        /// </summary>
        public override bool HasRunningJob()
        {
            return false;
        }

        public override void PauseJobs(string reason = "")
        {
        }

        public override void ResumeJobs()
        {
            
        }

        public override void OnLicenseExpiry(bool isTrial = true)
        {
          
        }

        public override void OnActivateLicense(bool isRenewal = false)
        {
            
        }
    }
}
