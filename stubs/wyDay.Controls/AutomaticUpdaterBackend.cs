// Stands in for wyDay.Controls (the wyBuild AutomaticUpdater library, not served on NuGet): the
// AutomaticUpdaterBackend members the installer's UpdateClient calls. It runs the wyUpdate client
// at wyUpdateLocation with wyUpdateCommandline and reads its exit code; it talks to no update
// server itself.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace wyDay.Controls
{
    public enum UpdateType
    {
        Automatic,
        CheckAndDownload,
        OnlyCheck,
        DoNothing
    }

    public enum UpdateStepOn
    {
        Nothing,
        Checking,
        UpdateAvailable,
        UpdateReadyToInstall
    }

    public class SuccessArgs : EventArgs
    {
        public string Version { get; set; }
    }

    public delegate void SuccessHandler(object sender, SuccessArgs e);

    public class AutomaticUpdaterBackend
    {
        // wyUpdate /quickcheck exit codes.
        private const int NoUpdateExitCode = 0;
        private const int UpdateAvailableExitCode = 2;

        public string GUID { get; set; }
        public UpdateType UpdateType { get; set; }
        public string wyUpdateCommandline { get; set; }
        public string wyUpdateLocation { get; set; }
        public UpdateStepOn UpdateStepOn { get; private set; }
        public DateTime LastCheckDate { get; private set; }
        public bool ClosingForInstall { get; private set; }
        /// <summary>Version of the update found; wyUpdate's exit code does not carry it, so it stays null here.</summary>
        public string Version { get; private set; }

        public event SuccessHandler UpToDate;
        public event EventHandler ReadyToBeInstalled;

        public void Initialize()
        {
            if (string.IsNullOrEmpty(GUID))
                throw new InvalidOperationException("You must specify the GUID of the application to update.");
        }

        /// <summary>An update interrupted in an earlier run is not resumed: this stand-in keeps no state between runs.</summary>
        public void AppLoaded()
        {
        }

        /// <summary>
        /// Starts a check in the background and returns at once; false when a check is already
        /// running and recheck is not set. The result comes back through UpToDate or ReadyToBeInstalled.
        /// </summary>
        public bool ForceCheckForUpdate(bool recheck)
        {
            if (UpdateStepOn == UpdateStepOn.Checking && !recheck)
                return false;
            UpdateStepOn = UpdateStepOn.Checking;
            Task.Run(() =>
            {
                int exitCode;
                try
                {
                    using var process = Process.Start(new ProcessStartInfo(wyUpdateLocation, wyUpdateCommandline ?? "")
                    {
                        WorkingDirectory = Path.GetDirectoryName(wyUpdateLocation),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                catch (Exception)
                {
                    exitCode = -1;
                }
                LastCheckDate = DateTime.Now;
                if (exitCode == NoUpdateExitCode)
                {
                    UpdateStepOn = UpdateStepOn.Nothing;
                    UpToDate?.Invoke(this, new SuccessArgs { Version = Version });
                }
                else if (exitCode == UpdateAvailableExitCode)
                {
                    UpdateStepOn = UpdateType == UpdateType.Automatic ? UpdateStepOn.UpdateReadyToInstall : UpdateStepOn.UpdateAvailable;
                    if (UpdateStepOn == UpdateStepOn.UpdateReadyToInstall)
                        ReadyToBeInstalled?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    UpdateStepOn = UpdateStepOn.Nothing;
                }
            });
            return true;
        }

        /// <summary>Hands the install to wyUpdate and marks this process as closing for it.</summary>
        public void InstallNow()
        {
            ClosingForInstall = true;
            Process.Start(new ProcessStartInfo(wyUpdateLocation, wyUpdateCommandline ?? "")
            {
                WorkingDirectory = Path.GetDirectoryName(wyUpdateLocation),
                UseShellExecute = false
            });
        }
    }
}
