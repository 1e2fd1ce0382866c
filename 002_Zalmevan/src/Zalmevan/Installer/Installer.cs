/*
 * Installs and repairs a web application hosted in IIS from a Windows desktop installer process.
 * Proceed drives the main run: it unpacks the front-end zip, posts start-up metrics, recreates the
 * IIS site and app pool on a free port, probes the site and opens a browser page, then writes the
 * port and site id to a JSON config file. Other entry points download runtime installers through
 * ranged, parallel HTTP requests and run them silently, and fetch extra zip packages listed in
 * links.json. All methods share static state: the chosen port and site id, two metric collectors,
 * and flags such as IsReinstall and RestartRequired that steer HandleIISError and OpenWelcomePage.
 * When the site stays down, HandleIISError restarts or reinstalls IIS, and it may register a
 * RunOnce entry so installation resumes after the next logon.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using Zalmevan.Installer;
using Microsoft.Win32;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using System.Configuration;
using Polly;
using System.Net.Http;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Internal.Models;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace Zalmevan.Installer
{
    partial class Installer
    {
        #region DLL IMPORT
        /// <summary>
        /// Win32 message box used for the yes/no and notice dialogs in HandleIISError; it returns
        /// the id of the button the user pressed.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);
        /// <summary>
        /// Style flags for MessageBox, OR-ed together where used, e.g. a Yes/No box with a question
        /// icon.
        /// </summary>
        private const uint MB_YESNO = 0x00000004;
        private const uint MB_ICONQUESTION = 0x00000020;
        private const uint MB_OK = 0x00000000;
        #endregion DLL IMPORT


        #region FIELDS
        /// <summary>
        /// Exact uninstall DisplayName that DoesNetCoreBundleAlreadyInstalled compares against,
        /// using a case-sensitive ordinal match.
        /// </summary>
        public const string DotnetCoreBundleInstallationName = "Microsoft .NET Core 2.2.8 - Windows Server Hosting";
        /// <summary>
        /// Both the native and the 32-bit (WOW6432Node) uninstall registry roots, so a bundle
        /// registered under either view is found.
        /// </summary>
        private static string[] registrySearchPaths = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
        /// <summary>
        /// Download source for the older hosting bundle, used by InstallDotNetCoreBundle.
        /// </summary>
        private const string DotnetCoreBundleLink = "https://download.visualstudio.microsoft.com/download/pr/ba001109-03c6-45ef-832c-c4dbfdb36e00/e3413f9e47e13f1e4b1b9cf2998bc613/dotnet-hosting-2.2.8-win.exe";
        /// <summary>
        /// Download source used by InstallDotNetCore8Bundle.
        /// </summary>
        private const string DotnetCore8BundleLink = "https://builds.dotnet.microsoft.com/dotnet/aspnetcore/Runtime/8.0.19/dotnet-hosting-8.0.19-win.exe";
        /// <summary>
        /// Download source used by InstallVcRedistSilently, which splits it into 5 ranges rather
        /// than ChunkFileSize.
        /// </summary>
        private const string VcRedistDownloadLink = "https://download.visualstudio.microsoft.com/download/pr/571ad766-28d1-4028-9063-0fa32401e78f/5D3D8C6779750F92F3726C70E92F0F8BF92D3AE2ABD43BA28C6306466DE8A144/VC_redist.x64.exe";

        /// <summary>
        /// Passed as numberOfChunks to DownloadFileAsync, so each download is split into this many
        /// concurrent byte-range requests; it is a count, not a size.
        /// </summary>
        private const int ChunkFileSize = 15;

        /// <summary>
        /// Path of the JSON settings file. The static constructor sets it and WriteConfig writes
        /// it.
        /// </summary>
        public static string configFile;
        /// <summary>
        /// 8000 is only the starting value. CreateSite overwrites it with a free port before the
        /// health checks, the shortcut and the config file use it.
        /// </summary>
        public static int webAppPort = 8000;
        /// <summary>
        /// Chosen by CreateSite through GetAvailableSiteIdInIIS and persisted by WriteConfig.
        /// </summary>
        public static int siteId;
        /// <summary>
        /// Collects metrics for the main installation run; Proceed posts them once, at its end.
        /// </summary>
        public static InstallStat installStat;
        /// <summary>
        /// Separate collector for HandleIISError, posted from that method's finally block.
        /// </summary>
        public static InstallStat iisTrobleshoot;
        /// <summary>
        /// Set by HandleIISError before it reinstalls IIS. It changes the event names and keeps
        /// OpenWelcomePage from starting troubleshooting again.
        /// </summary>
        public static bool IsReinstall = false;
        /// <summary>
        /// Set at the start of HandleIISError, so OpenWelcomePage calls it at most once per
        /// process.
        /// </summary>
        public static bool Handled_IIS_Error = false;
        /// <summary>
        /// Set in EnableIIS when the W3SVC service already exists.
        /// </summary>
        public static bool IISExistsAlready = false;
        /// <summary>
        /// Set when the IIS enable batch output ends with ErrorLevel:3010. HandleIISError then
        /// schedules a RunOnce resume instead of continuing.
        /// </summary>
        public static bool RestartRequired = false;
        /// <summary>
        /// Set when HandleIISError postpones installation, so OpenWelcomePage returns without
        /// opening any browser page.
        /// </summary>
        public static bool SkipWelcomePage = false;
        /// <summary>
        /// Set by HandleIISError when a matching crash entry is found in the event log.
        /// OpenWelcomePage then points the browser at a different error page URL.
        /// </summary>
        public static knownErrors occuredError;


        /// <summary>
        /// links.json beside the executable: a JSON array of CloudContainerFiles entries with
        /// FileName, Url and RelativePath, read by InstallStaticFiles and RemoveCloudFiles.
        /// </summary>
        public static String LinksPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "links.json");

        #endregion FIELDS

        #region APIS
        /// <summary>
        /// Runs once, before the first use of any static member, so configFile and both metric
        /// collectors exist before any install step touches them.
        /// </summary>
        static Installer()
        {
            Log.Enabled("Version 3.2");
            Log.Info("InstallationId:" + Zalmevan.ProductCore.Essentials.Tracking.Tracker.installationId);
            Log.Info("installation location: {0}".FormatWith(ProductFolder.installedRoot));
            // Despite the .config extension, WriteConfig stores JSON in this file, not XML.
            configFile = ProductFolder.configRoot + @"\app.config";
            installStat = new InstallStat();
            iisTrobleshoot = new InstallStat();
        }

        /// <summary>
        /// Main sequence, whose order matters: CreateSite sets webAppPort and siteId, which
        /// OpenWelcomePage and WriteConfig then read. Each step catches and reports its own errors,
        /// so a failure in one normally does not stop the next. The outer catch only sees what
        /// escapes them, and the splash is always closed.
        /// </summary>
        public static void Proceed()
        {
            try
            {
                ExtractFiles();
                NotifyInstallation();
                CreateSite();
                OpenWelcomePage();
                WriteConfig();

                // Posted only if no exception escaped the steps above.
                installStat.PostMetrics("Installation-Metrics", true);
                Log.Info("Finished Installation");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ErrorTracker(ex);
            }
            finally { SplashUpdater.CloseSplash(); }
        }

        /// <summary>
        /// Downloads url to outputPath as numberOfChunks byte ranges, fetched concurrently over one
        /// HttpClient and then joined in index order. Any failure is logged and swallowed, so
        /// callers can detect success only by checking that outputPath exists. The file is created
        /// only after every range has arrived.
        /// </summary>
        public static async Task DownloadFileAsync(string url, string outputPath, int numberOfChunks)
        {
            try
            {
                var handler = new HttpClientHandler();

                using (var client = new HttpClient(handler))
                {
                    // A 30-minute limit that applies to each request on this client, including
                    // every range request.
                    client.Timeout = TimeSpan.FromMinutes(30);

                    // ResponseHeadersRead returns as soon as the headers arrive; only
                    // Content-Length is read from this first response, and its body is never
                    // consumed.
                    var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    long? totalLength = response.Content.Headers.ContentLength;
                    // Without Content-Length the ranges cannot be computed, so the download is
                    // abandoned and the catch below logs it.
                    if (!totalLength.HasValue)
                    {
                        throw new InvalidOperationException("Content length is not specified.");
                    }

                    long contentLength = totalLength.Value;
                    // Integer division, with the remainder going to the last range. Example: 100
                    // bytes in 15 chunks gives chunkSize 6, ranges [0-5] through [78-83], and a
                    // last range [84-99] of 16 bytes.
                    long chunkSize = contentLength / numberOfChunks;
                    var tasks = new List<Task<byte[]>>();

                    for (int i = 0; i < numberOfChunks; i++)
                    {
                        long start = i * chunkSize;
                        // Range ends are inclusive, matching the HTTP Range header.
                        long end = (i == numberOfChunks - 1) ? contentLength - 1 : start + chunkSize - 1;

                        if (start >= contentLength || end >= contentLength)
                        {
                            throw new InvalidOperationException($"Chunk range [{start}-{end}] is out of bounds.");
                        }

                        // Each task starts at once, so all ranges are in flight together.
                        tasks.Add(DownloadChunkWithRetryAsync(client, url, start, end));
                    }

                    // WhenAll returns results in the order the tasks were added, which keeps the
                    // ranges in file order. If any range still fails after its retries, the
                    // exception surfaces here and no file is written.
                    var chunks = await Task.WhenAll(tasks);


                    // FileMode.Create truncates any existing file at this path.
                    using (var finalStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        foreach (var chunk in chunks)
                        {
                            await finalStream.WriteAsync(chunk, 0, chunk.Length);
                        }
                    }

                    Log.Info("Download completed: " + outputPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error during download: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the Installed value under the x64 VC runtime registry key. It returns true only
        /// when that value is a DWORD equal to 1, and false when the key or value is missing or has
        /// another type.
        /// </summary>
        public static bool DoesVcRedistAlreadyAdded()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                if (key is not null)
                {
                    var installedValue = key.GetValue("Installed");
                    // Registry DWORD values come back as int, so a string or QWORD value falls
                    // through to false.
                    if (installedValue is int installedInt)
                    {
                        return installedInt == 1;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Scans every uninstall entry under both registry roots for a DisplayName equal to the
        /// 8.0.19 host's name, ignoring case; the first hit returns true.
        /// </summary>
        public static bool DoesNetCore8BundleAlreadyInstalled()
        {
            foreach (var path in registrySearchPaths)
            {
                // using var disposes each key at the end of its loop iteration.
                using var rootKey = Registry.LocalMachine.OpenSubKey(path);

                if (rootKey is null)
                    continue;

                foreach (var subKeyName in rootKey.GetSubKeyNames())
                {
                    using var subKey = rootKey.OpenSubKey(subKeyName);

                    if (subKey is null)
                        continue;

                    var subKeyDispalyName = subKey.GetValue("DisplayName") as string;

                    if (string.Equals(subKeyDispalyName, "Microsoft .NET Host - 8.0.19 (x64)", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same scan as DoesNetCore8BundleAlreadyInstalled, but against
        /// DotnetCoreBundleInstallationName with a case-sensitive ordinal comparison.
        /// </summary>
        public static bool DoesNetCoreBundleAlreadyInstalled()
        {
            foreach (var path in registrySearchPaths)
            {
                using var rootKey = Registry.LocalMachine.OpenSubKey(path);

                if (rootKey is null)
                    continue;

                foreach (var subKeyName in rootKey.GetSubKeyNames())
                {
                    using var subKey = rootKey.OpenSubKey(subKeyName);

                    if (subKey is null)
                        continue;

                    // A missing or non-string DisplayName becomes null and never matches.
                    var subKeyDispalyName = subKey.GetValue("DisplayName") as string;

                    if (string.Equals(subKeyDispalyName, DotnetCoreBundleInstallationName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tries DownloadChunkAsync up to maxRetries times, with a one-second pause between tries.
        /// The exception filter lets the exception escape on the last try, so with the default of 3
        /// the third failure propagates its own exception to Task.WhenAll in DownloadFileAsync.
        /// </summary>
        private static async Task<byte[]> DownloadChunkWithRetryAsync(HttpClient client, string url, long start, long end, int maxRetries = 3)
        {
            int attempt = 0;
            while (attempt < maxRetries)
            {
                try
                {
                    return await DownloadChunkAsync(client, url, start, end);
                }
                catch (Exception ex) when (attempt < maxRetries - 1)
                {
                    // Writes to the console, not to the log file.
                    Console.WriteLine($"Retry {attempt + 1}/{maxRetries} for chunk [{start}-{end}] due to: {ex.Message}");
                    await Task.Delay(1000);
                }
                attempt++;
            }

            throw new InvalidOperationException($"Failed to download chunk [{start}-{end}] after {maxRetries} attempts.");
        }

        /// <summary>
        /// Requests one inclusive byte range and returns its body. HttpRequestException is wrapped
        /// so the message names the range; other exceptions, such as the TaskCanceledException from
        /// a timeout, pass through unwrapped.
        /// </summary>
        private static async Task<byte[]> DownloadChunkAsync(HttpClient client, string url, long start, long end)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, end);

                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException($"Failed to download range [{start}-{end}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes each zip named in links.json from the application base directory. Missing zips
        /// are skipped, and any read or parse error is only logged.
        /// </summary>
        public static void RemoveCloudFiles()
        {
            try
            {
                string cloudContainerFileSerialized = System.IO.File.ReadAllText(LinksPath);

                var cloudContainerFiles = JsonConvert.DeserializeObject<List<CloudContainerFiles>>(cloudContainerFileSerialized);

                foreach (var cloudContainerFile in cloudContainerFiles)
                {
                    // Same naming rule as DownloadAllContainerFiles: FileName plus .zip in the
                    // base directory.
                    string zipFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cloudContainerFile.FileName + ".zip");

                    if (System.IO.File.Exists(zipFile))
                    {
                        System.IO.File.Delete(zipFile);
                    }

                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }



        /// <summary>
        /// Downloads the hosting installer into a fresh temp folder on each attempt and runs it.
        /// Only ExeFileNotFound, meaning the download left no file, triggers another attempt;
        /// Success and UnknownError end the loop. The limit check runs after the install call, so
        /// with maxRetries 3 there are at most five attempts: the count goes from 0 to 4, and the
        /// fifth attempt breaks.
        /// </summary>
        private static void InstallDotNetCore8Bundle()
        {
            int maxRetries = 3;
            int currentRetries = 0;

            while (true)
            {
                // A new random folder on each attempt, so a file from an earlier attempt is never
                // reused.
                string hostingBundleFile = CreateDownloadPath("dotnet8.exe");
                // Blocks the calling thread until the download finishes. Download errors are
                // swallowed inside, which leaves no file behind.
                DownloadFileAsync(DotnetCore8BundleLink, hostingBundleFile, ChunkFileSize).Wait();
                var operationResult = InstallBundleSilently(hostingBundleFile);

                if (currentRetries > maxRetries)
                    break;

                switch (operationResult)
                {
                    case ExeBundleInstallationStatus.Success:
                    case ExeBundleInstallationStatus.FipsBasedHashGenerationException:
                    case ExeBundleInstallationStatus.UnknownError:
                        break;

                    case ExeBundleInstallationStatus.ExeFileNotFound:
                        currentRetries++;
                        continue;
                }

                // Reached for every result other than ExeFileNotFound, including values the switch
                // does not list.
                break;
            }
        }
        /// <summary>
        /// Same loop as InstallDotNetCore8Bundle, for the older hosting bundle saved as dotnet.exe.
        /// </summary>
        private static void InstallDotNetCoreBundle()
        {
            int maxRetries = 3;
            int currentRetries = 0;

            while (true)
            {
                string hostingBundleFile = CreateDownloadPath("dotnet.exe");
                DownloadFileAsync(DotnetCoreBundleLink, hostingBundleFile, ChunkFileSize).Wait();
                var operationResult = InstallBundleSilently(hostingBundleFile);

                if (currentRetries > maxRetries)
                    break;

                switch (operationResult)
                {
                    case ExeBundleInstallationStatus.Success:
                    case ExeBundleInstallationStatus.FipsBasedHashGenerationException:
                    case ExeBundleInstallationStatus.UnknownError:
                        break;

                    case ExeBundleInstallationStatus.ExeFileNotFound:
                        currentRetries++;
                        continue;
                }

                break;
            }
        }

        /// <summary>
        /// Same loop again, for the VC runtime installer downloaded in 5 ranges.
        /// </summary>
        private static void InstallVcRedistSilently()
        {
            int maxRetries = 3;
            int currentRetries = 0;

            while (true)
            {
                string hostingBundleFile = CreateDownloadPath("vc_redist.exe");
                DownloadFileAsync(VcRedistDownloadLink, hostingBundleFile, 5).Wait();
                var operationResult = InstallBundleSilently(hostingBundleFile);

                if (currentRetries > maxRetries)
                    break;

                switch (operationResult)
                {
                    case ExeBundleInstallationStatus.Success:
                    case ExeBundleInstallationStatus.FipsBasedHashGenerationException:
                    case ExeBundleInstallationStatus.UnknownError:
                        break;

                    case ExeBundleInstallationStatus.ExeFileNotFound:
                        currentRetries++;
                        continue;
                }

                break;
            }
        }

        /// <summary>
        /// Returns fileName inside a newly created, uniquely named folder under the user's temp
        /// path.
        /// </summary>
        private static string CreateDownloadPath(string fileName)
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Runs the installer at path silently, waits for it, and maps the outcome. ExeFileNotFound
        /// means the file is missing, and UnknownError covers a non-zero exit code or any
        /// exception. Success requires exit code 0 and IIS then listing AspNetCoreModuleV2 among
        /// its global modules; this module check applies to every executable passed in.
        /// </summary>
        public static ExeBundleInstallationStatus InstallBundleSilently(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return ExeBundleInstallationStatus.ExeFileNotFound;

                // /quiet /passive /norestart suppresses the installer UI and defers any reboot.
                // UseShellExecute false with CreateNoWindow starts it without a console window.
                var process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = path,
                        Arguments = "/quiet /passive /norestart",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                process.Start();
                process.WaitForExit();

                // Any non-zero code, including codes that ask for a reboot, maps to UnknownError.
                if (process.ExitCode is not 0)
                    return ExeBundleInstallationStatus.UnknownError;

                // The exception thrown here is caught below, so a missing module is reported as
                // UnknownError rather than propagated.
                if (!DoesAspNetCoreV2ModuleIsFound())
                {
                    throw new Exception("v2 module module not present in the IIS need to fix this !!!!!");
                }
                return ExeBundleInstallationStatus.Success;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ExeBundleInstallationStatus.UnknownError;
            }
        }


        /// <summary>
        /// Searches the globalModules section of applicationHost.config for an entry named
        /// AspNetCoreModuleV2, ignoring case. Any failure, such as unreadable IIS configuration,
        /// yields false.
        /// </summary>
        public static bool DoesAspNetCoreV2ModuleIsFound()
        {
            try
            {
                using (var serverManager = new ServerManager())
                {
                    var applicationHostConfiguration = serverManager.GetApplicationHostConfiguration();
                    var globalModuleCollection = ((Microsoft.Web.Administration.ConfigurationElement)applicationHostConfiguration.GetSection("system.webServer/globalModules")).GetCollection();

                    bool found = false;
                    foreach (var module in globalModuleCollection)
                    {
                        // Entries without a name attribute are skipped.
                        string name = module.Attributes["name"]?.Value?.ToString();
                        if (name != null && name.Equals("AspNetCoreModuleV2", StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }

                    return found ? true : false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Reads links.json and repeatedly downloads and extracts its entries. Each round after the
        /// first retries only the entries whose zip is absent afterwards. With retryLimit 5 and the
        /// counter starting at 1, at most five rounds run, because the check after round five hits
        /// the limit. Returns false only when reading or parsing links.json throws; download
        /// failures still yield true.
        /// </summary>
        public static bool InstallStaticFiles()
        {
            try
            {
                const int retryLimit = 5;
                int currentRetryNumber = 1;

                string cloudContainerFileSerialized = System.IO.File.ReadAllText(LinksPath);

                var cloudContainerFiles = JsonConvert.DeserializeObject<List<CloudContainerFiles>>(cloudContainerFileSerialized);

                // A JSON value of null skips the loop entirely.
                while (cloudContainerFiles is not null)
                {
                    DownloadAllContainerFiles(cloudContainerFiles);

                    var notCompletedDownloads = FetchNotDownloadedPlugins(cloudContainerFiles);

                    if (!notCompletedDownloads.Any())
                        break;

                    // The list is narrowed to the outstanding entries before the limit check, so a
                    // final break leaves it holding what is still missing.
                    cloudContainerFiles = notCompletedDownloads;

                    if (currentRetryNumber >= retryLimit)
                    {
                        Log.Error("file download retry limit reached, proceeding installation...");
                        break;
                    }

                    currentRetryNumber++;
                    SplashUpdater.UpdateStatus("Retrying download of plugins");
                }

                cloudContainerFiles = JsonConvert.DeserializeObject<List<CloudContainerFiles>>(cloudContainerFileSerialized);


                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Starts one background task per entry, which downloads the zip in ChunkFileSize ranges
        /// and then extracts it, and waits for all of them. The whole block runs inside
        /// ExceptionUtil.JustTry.
        /// </summary>
        private static void DownloadAllContainerFiles(List<CloudContainerFiles> cloudContainerFiles)
        {
            ExceptionUtil.JustTry(() =>
            {
                var tasks = new List<Task>();

                foreach (var cloudContainerFile in cloudContainerFiles)
                {
                    Log.Info("downloading " + cloudContainerFile.FileName);
                    // Entries are processed concurrently, so extractions of different zips can
                    // overlap in the same target folders.
                    tasks.Add(Task.Run(async () =>
                    {
                        await DownloadFileAsync(cloudContainerFile.Url, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cloudContainerFile.FileName + ".zip"), ChunkFileSize);

                        ProcessFileExtraction(cloudContainerFile);
                    }));

                }

                // Blocks until every entry's download and extraction have finished.
                Task.WhenAll(tasks).Wait();
            });
        }
        /// <summary>
        /// Returns the entries whose FileName.zip is not present in the base directory, in their
        /// input order.
        /// </summary>
        private static List<CloudContainerFiles> FetchNotDownloadedPlugins(List<CloudContainerFiles> cloudContainerFiles)
        {
            var notDownloadedContainerFiles = new List<CloudContainerFiles>();
            foreach (var cloudContainerFile in cloudContainerFiles)
            {
                string zipFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cloudContainerFile.FileName + ".zip");
                if (!System.IO.File.Exists(zipFile))
                {
                    notDownloadedContainerFiles.Add(cloudContainerFile);
                }
            }
            return notDownloadedContainerFiles;
        }
        /// <summary>
        /// Extracts one entry's zip with overwrite, then deletes the zip whether or not extraction
        /// worked. A zip path containing "config" anywhere, base directory included, extracts under
        /// installedRoot\packages\RelativePath; every other zip goes under
        /// installedRoot\RelativePath. A null RelativePath targets that root folder itself.
        /// </summary>
        private static void ProcessFileExtraction(CloudContainerFiles cloudContainerFile)
        {
            string zipFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cloudContainerFile.FileName + ".zip");
            try
            {

                if (System.IO.File.Exists(zipFile))
                {
                    if (zipFile.Contains("config"))
                    {
                        // GetFullPath resolves relative segments, so a RelativePath of "a\..\b"
                        // lands in "b" under the chosen root.
                        zipFile.ExtractToDirectory(System.IO.Path.GetFullPath(System.IO.Path.Combine(ProductFolder.installedRoot, "packages", cloudContainerFile.RelativePath ?? "")), overwrite: true);
                    }
                    else
                    {
                        zipFile.ExtractToDirectory(System.IO.Path.GetFullPath(System.IO.Path.Combine(ProductFolder.installedRoot, cloudContainerFile.RelativePath ?? "")), overwrite: true);
                    }
                    Log.Info("extracted file " + zipFile);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Runs outside the try, so the zip is removed even after a failed extraction.
            ExceptionUtil.JustTry(() =>
            {
                System.IO.File.Delete(zipFile);
            });
        }
        /// <summary>
        /// Posts a one-off start event with the user, machine, OS, version, install location,
        /// times, time zone details, FIPS state and internet reachability. The event name records
        /// whether this is an automatic reinstall.
        /// </summary>
        private static void NotifyInstallation()
        {
            try
            {
                var initMetrics = new InstallStat();
                initMetrics.AddMetric("userName", WindowsIdentity.GetCurrent().Name);
                initMetrics.AddMetric("machine", Environment.MachineName);
                initMetrics.AddMetric("os", WindowsUtil.GetOperatingSystem());
                initMetrics.AddMetric("version", InstallationConfig.productVersion);
                initMetrics.AddMetric("installLoc", ProductFolder.installedRoot, true);
                initMetrics.AddMetric("install-startTime-utc", DateTime.UtcNow.ToString("F"));
                initMetrics.AddMetric("install-startTime-local", DateTime.Now.ToString("F"));
                // Offset from UTC in minutes; a UTC+05:30 zone records 330.
                initMetrics.AddMetric("timezone", DateTimeOffset.Now.Offset.TotalMinutes);
                initMetrics.AddMetric("isDayLight", TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now));
                initMetrics.AddMetric("timezone_stdName", TimeZone.CurrentTimeZone.StandardName);
                initMetrics.AddMetric("timezone_dayLightName", TimeZone.CurrentTimeZone.DaylightName);

                //FIPS
                var fipsFlag = WindowsUtil.IsFIPSEnabled().ToJsonString();
                // The same serialised flag is also sent as the FIPS app event below.
                initMetrics.AddMetric("fips", fipsFlag);

                initMetrics.AddMetric("internet", NetworkUtil.CheckForInternetConnection());
                // IsReinstall is only true once HandleIISError has begun reinstalling IIS.
                initMetrics.PostMetrics(IsReinstall ? "Auto-Reinstallation-Started" : "Installation-Started", true);

                Tracker.UpdateAppEvent("FIPS", fipsFlag);

            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ");
                ErrorTracker(ex);
            }
        }
        /// <summary>
        /// Recreates the desktop shortcut: it deletes any existing .lnk, then calls
        /// makeShortcut.bat with five quoted arguments (URL, icon path, product name, description
        /// and shortcut path). It reads webAppPort, so it belongs after CreateSite has chosen the
        /// port.
        /// </summary>
        private static void CreateShortCut()
        {
            try
            {
                Log.Info("Creating Shortcut");
                SplashUpdater.UpdateStatus("Creating Desktop Shortcut...");
                string url = "http://localhost:{0}".FormatWith(webAppPort);
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string iconPath = ProductFolder.installedRoot + @"\images\logo\logo265.ico";
                string description = "Open the {0} web application in browser".FormatWith(InstallationConfig.productName);
                string shortcutFilePath = Path.Combine(desktopPath, InstallationConfig.productName + ".lnk");

                if (File.Exists(shortcutFilePath))
                {
                    Log.Info("Deleting Shortcut");
                    File.Delete(shortcutFilePath);
                }

                string parameters = "{0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"".FormatWith(url, iconPath, InstallationConfig.productName, description, shortcutFilePath);


                ProcessUtil.ExecuteProcess(ProductFolder.binRoot, "makeShortcut.bat", parameters, false);
                installStat.AddMetric("shortcut", "created", true);
            }
            catch (Exception ex)
            {
                installStat.AddMetric("shortcut", ex.Message, true);
                Log.Exception(ex);
                ErrorTracker(ex);
            }
        }
        /// <summary>
        /// Waits for the pool's worker process to exit by itself; after shutdownTimeLimitMs it
        /// kills the process and allows 5 more seconds. Returns false when no worker process is
        /// found, and after a kill returns the result of the final wait. Any exception, such as the
        /// process having already exited before GetProcessById, is logged and reported as true.
        /// </summary>
        public static bool WaitForGraceFullShutDown(string appPoolName, int shutdownTimeLimitMs = 60000)
        {
            if (!TryGetw3wpProcessIdFromAppPoolName(appPoolName, out int processId))
            {
                return false;
            }

            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    bool exited = process.WaitForExit(shutdownTimeLimitMs);
                    if (!exited)
                    {
                        process.Kill();
                        return process.WaitForExit(5000);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return true;
            }
        }
        /// <summary>
        /// Finds the IIS worker process (w3wp.exe) that serves the pool: its command line names the
        /// pool after "-ap". False when no such process runs or the process list cannot be read.
        /// </summary>
        private static bool TryGetw3wpProcessIdFromAppPoolName(string appPoolName, out int processId)
        {
            processId = 0;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'w3wp.exe'"))
                {
                    foreach (ManagementObject process in searcher.Get())
                    {
                        string commandLine = process["CommandLine"]?.ToString();
                        // The pool name must appear in double quotes right after -ap. The first
                        // matching process wins.
                        if (commandLine != null && commandLine.Contains($"-ap \"{appPoolName}\"", StringComparison.OrdinalIgnoreCase))
                        {
                            processId = Convert.ToInt32(process["ProcessId"]);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        /// <summary>
        /// Runs two appcmd commands. The first turns off service auto-start for the site's root
        /// application and clears its provider; the second deletes the provider entry named
        /// siteName + "autoStartProvider" from applicationHost. Returns true only when both results
        /// equal the string "0".
        /// </summary>
        public static bool RemoveOldAutoStartConfiguration()
        {
            try
            {
                var arguments = "set app /app.name:\"{0}/\" /serviceAutoStartEnabled:False /serviceAutoStartProvider:".FormatWith(InstallationConfig.siteName);
                // Built the same way as in ConfigureAutoStart; for site "S" the name is
                // "SautoStartProvider".
                var autoStartProviderName = InstallationConfig.siteName + "autoStartProvider";
                var cmdArgs = "set config -section:system.applicationHost/serviceAutoStartProviders /-\"[name='{0}']\" /commit:apphost".FormatWith(autoStartProviderName);


                var configResult = ProcessUtil.ExecuteProcessWithResult(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, arguments, true);
                var configResult2 = ProcessUtil.ExecuteProcessWithResult(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, cmdArgs, true);

                Log.Info("auto start configuration change result..  removeAppAutoConfigStatus : " + configResult + " removeServiceAutoStartConfigStatus : " + configResult2);

                return configResult.Equals("0") && configResult2.Equals("0");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Records the appPool_autostart metric as started and then done. In between it builds
        /// appcmd arguments that pair the site's root application with a provider named siteName
        /// plus autoStartProvider, backed by the configured class and assembly. An exception
        /// replaces the metric value with its message and is tracked.
        /// </summary>
        private static void ConfigureAutoStart()
        {

            try
            {
                installStat.AddMetric("appPool_autostart", "started", true);

                Log.Info("Configuring IIS Application AutoStart Configuration...");

                var autoStartProviderName = InstallationConfig.siteName + "autoStartProvider";

                var arguments = "set app /app.name:\"{0}/\" /serviceAutoStartEnabled:True /serviceAutoStartProvider:{1}".FormatWith(InstallationConfig.siteName, autoStartProviderName);
                var cmdArgs = "set config -section:system.applicationHost/serviceAutoStartProviders /+\"[name='{0}',type='{1},{2}']\" /commit:apphost".FormatWith(autoStartProviderName, InstallationConfig.autoStatClassName, InstallationConfig.autoStatAssemblyName);

                Log.Info("Configured AutoStart Configuration...");
                installStat.AddMetric("appPool_autostart", "done", true);
            }
            catch (Exception ex)
            {
                installStat.AddMetric("appPool_autostart", ex.Message, true);
                Log.Exception(ex);
                ErrorTracker(ex);
            }
        }
        /// <summary>
        /// Unpacks packages\webapp\ember.zip into webapp\wwwroot under the install root,
        /// overwriting existing files. A missing zip is recorded as a metric and logged, not
        /// thrown.
        /// </summary>
        private static void ExtractFiles()
        {
            try
            {
                SplashUpdater.UpdateStatus("Verifying Files...");
                Log.Info("Extracting Ember Zip...");

                string zipFile = ProductFolder.installedRoot + @"\packages\webapp\ember.zip";

                if (File.Exists(zipFile))
                {
                    zipFile.ExtractToDirectory(ProductFolder.installedRoot + @"\webapp\wwwroot", overwrite: true);
                    installStat.AddMetric("ember", "extracted", true);
                }
                else
                {
                    Log.Info("Ember zip not found...");
                    installStat.AddMetric("ember-error", "zip not found", true);
                }

            }
            catch (Exception ex)
            {
                installStat.AddMetric("ember-error", ex.Message, true);
                Log.Exception(ex);
                ErrorTracker(ex);
            }
        }
        /// <summary>
        /// Probes the health endpoint and, if the site stays down, tries to repair IIS. It then
        /// opens either the welcome page or an error page in the browser, and returns whether the
        /// site answered.
        /// </summary>
        private static bool OpenWelcomePage()
        {
            bool isSiteUp = false;
            bool isHostingBundleError = false;

            try
            {
                SplashUpdater.UpdateStatus("Verifying Application Deployment...");

                // One retry after 5 seconds allows at most two runs of the block. Returning false
                // in the hosting-bundle case ends without a retry; only the final throw triggers
                // one. A second throw escapes to the catch below and leaves isSiteUp false.
                isSiteUp = Policy
                    .Handle<Exception>()
                    .WaitAndRetry(1, retryAttempt => TimeSpan.FromSeconds(5), RetryUtil.onRetry)
                    .Execute(() =>
                    {
                        var (siteUp, is500Error) = CheckSiteHealth($"http://localhost:{webAppPort}/office365/init/hasSetupFinished");

                        if (siteUp)
                            return true;

                        // A 500.19 or 500.21 response points at the hosting bundle, so the IIS
                        // cleanup is skipped.
                        if (is500Error)
                        {
                            isHostingBundleError = true;
                            return false;
                        }

                        // Stops WAS, clears IIS's temp appPools folder and starts W3SVC before the
                        // second probe.
                        CleanupAppPoolTempLinks();
                        var (siteUp1, is5001Error) = CheckSiteHealth($"http://localhost:{webAppPort}/office365/init/hasSetupFinished");
                        installStat.AddMetric("CleanupAppPoolTempLinks", siteUp1, true);

                        if (siteUp1)
                            return true;

                        if (is5001Error)
                        {
                            isHostingBundleError = true;
                            return false;
                        }

                        // Signals failure to Polly so that the wait-and-retry runs.
                        throw new Exception();
                    });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            installStat.AddMetric("isSiteUp", isSiteUp, true);


            // Handle hosting bundle errors
            if (!isSiteUp && isHostingBundleError)
            {
                installStat.AddMetric("HostingBundleError", "500.19 or 500.21 detected", true);
                // Ends here without opening the welcome page; the troubleshooting HTML is shown
                // instead.
                OpenHostingBundleTroubleShoot();
                return false;
            }

            // Runs the heavier IIS troubleshooting only on a first install and only once. It can
            // restart or reinstall IIS, or set SkipWelcomePage and RestartRequired.
            if (!isSiteUp && !IsReinstall && !Handled_IIS_Error)
            {
                isSiteUp = HandleIISError();
            }

            // HandleIISError sets this flag when it postpones installation until after a restart.
            if (SkipWelcomePage)
            {
                return false;
            }

            string urlToOpenInBrowser;

            if (!isSiteUp)
            {
                urlToOpenInBrowser = WebSiteLink.installationErrorUrl + $"?host=http://localhost:{webAppPort}/";
            }
            else
            {
                urlToOpenInBrowser = "http://localhost:{0}/welcome-Office365.html".FormatWith(webAppPort);
            }

            installStat.AddMetric("WelcomeURL", urlToOpenInBrowser, true);
            Tracker.UpdateAppEvent("Welcome", "URL: " + urlToOpenInBrowser);

            try
            {
                installStat.AddMetric("browser_open", "start", true);
                SplashUpdater.UpdateStatus("Opening Web Application In Your Browser...");

                try
                {
                    // When the site is down, two pages are launched: the local welcome page first,
                    // then the error page.
                    if (!isSiteUp)
                    {
                        // occuredError is set by the event log scan in HandleIISError; this case
                        // swaps in an error page URL that carries an error code.
                        if (occuredError == knownErrors.MMACrashError)
                        {
                            var site = $"http://localhost:{webAppPort}/";
                            urlToOpenInBrowser = WebSiteLink.host + "error?host=" + site + "&errorCode=scomMma";
                        }
                        Process.Start("http://localhost:{0}/welcome-Office365.html".FormatWith(webAppPort));
                    }
                    Process.Start(urlToOpenInBrowser);
                }
                catch (Exception ex)
                {
                    // If launching the URL directly throws, explorer.exe is asked to open it
                    // instead.
                    Process.Start("explorer.exe", urlToOpenInBrowser);
                    Log.Exception(ex);
                }

                installStat.AddMetric("browser_open", "done", true);
            }
            catch (Exception ex)
            {
                installStat.AddMetric("browser_open", ex.Message, true);
                Log.Exception(ex);
                ErrorTracker(ex);
            }

            return isSiteUp;
        }

        /// <summary>
        /// Reads the default HTTP open command from HKEY_CLASSES_ROOT and returns its first quoted
        /// segment, the executable path. Example: "\"C:\b\b.exe\" -- \"%1\"" split on quotes gives
        /// C:\b\b.exe at index 1. A missing key or an unquoted command throws inside the try and
        /// yields null.
        /// </summary>
        private static string GetDefaultBrowserPath()
        {
            try
            {
                const string userChoice = @"HTTP\shell\open\command";
                using (var httpClassKey = Registry.ClassesRoot.OpenSubKey(userChoice, false))
                    return ((string)httpClassKey.GetValue(null, null)).Split('"')[1];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ErrorTracker(ex);
            }
            return null;
        }
        /// <summary>
        /// GETs url with a 30-second timeout and blocks until the result arrives. Returns (true,
        /// false) for any 2xx status, and (false, true) when a 500, 502 or 503 body mentions 500.19
        /// or 500.21. Every other status or exception, timeouts included, gives (false, false).
        /// </summary>
        private static (bool success, bool is500Error) CheckSiteHealth(string url)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);

                var response = client.GetAsync(url).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return (true, false);
                }

                // Check for specific HTTP errors
                switch ((int)response.StatusCode)
                {
                    case 500: // Internal Server Error
                    case 502: // Bad Gateway
                    case 503: // Service Unavailable
                        // Check if it's a hosting bundle issue by reading response content
                        var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // A 5xx response whose body lacks both sub-status texts counts as an
                        // ordinary failure.
                        if (content != null && (content.Contains("500.19") || content.Contains("500.21")))
                        {
                            Log.Info("Detected HTTP 500.19 error - .NET Core Hosting Bundle issue");
                            return (false, true);
                        }
                        break;
                }

                return (false, false);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return (false, false);
            }
        }

        /// <summary>
        /// Opens the HTML troubleshooting file for .NET Core Hosting Bundle issues
        /// </summary>
        private static void OpenHostingBundleTroubleShoot()
        {
            try
            {
                string troubleshootHtmlPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DotNetCoreBundleTroubleShoot.html");

                Log.Info("Opening hosting bundle troubleshoot page: " + troubleshootHtmlPath);
                SplashUpdater.UpdateStatus("Detected .NET Core Hosting Bundle Issue...");
                // The splash is closed before the page opens; Proceed's finally block calls
                // CloseSplash again later.
                SplashUpdater.CloseSplash();

                if (System.IO.File.Exists(troubleshootHtmlPath))
                {
                    // Open the HTML file in the default browser
                    try
                    {
                        // UseShellExecute true lets Windows open the .html file with its
                        // registered default program. If that throws, explorer.exe is tried
                        // instead.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = troubleshootHtmlPath,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception)
                    {
                        Process.Start("explorer.exe", troubleshootHtmlPath);
                    }
                }
                else
                {
                    Log.Error("Troubleshoot HTML not found at: " + troubleshootHtmlPath);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ErrorTracker(ex);
            }
        }
        /// <summary>
        /// Removes any existing site with the configured name, then creates the app pool and site
        /// through appcmd on a newly chosen free port and site id. The two phases have separate try
        /// blocks, so a failed cleanup is tracked under oldSite-cleanup and creation still goes
        /// ahead.
        /// </summary>
        private static void CreateSite()
        {
            try
            {
                string OldSite = "list site /name:\"{0}\"".FormatWith(InstallationConfig.siteName);
                // Non-empty output from list site means a site with that name exists. The variable
                // holds the site listing, not a pool.
                string OldAppPool = ProcessUtil.GetProcessOutput(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, OldSite);
                Log.Info("OldSite: " + OldAppPool);

                if (!OldAppPool.IsNullOrEmpty())
                {
                    installStat.AddMetric("iis_site_oldSite", "available", true);
                    Log.Error("Deleting old IIS Site...");
                    Uninstaller.RemoveSite();
                    // The db init config file is deleted together with the old site.
                    if (File.Exists(ProductFile.dbInitConfig)) File.Delete(ProductFile.dbInitConfig);
                    installStat.AddMetric("iis_site_oldSite", "removed", true);
                }

            }
            catch (Exception ex)
            {
                installStat.AddMetric("iis_site_oldSite_cleanupError", ex.Message, true);
                Log.Exception(ex, "Cleaning up existing uninstallation");
                ErrorTracker(ex, "oldSite-cleanup");
            }

            try
            {
                installStat.AddMetric("iis_site_setup", "started", true);

                Log.Info("Setting up IIS site...");
                SplashUpdater.UpdateStatus("Choosing the Available Port for Web Server...");
                // Replaces the default 8000. The binding, every later URL and WriteConfig all use
                // this value.
                webAppPort = NetworkUtil.GetFancyUnoccupiedPortNumber();
                installStat.AddMetric($"iis_site_port", webAppPort.ToString(), true);
                SplashUpdater.UpdateStatus("Deploying Required Files...");
                // The search for a free site id starts at 15.
                siteId = GetAvailableSiteIdInIIS(15);

                string CreateSite = "add site /name:\"{0}\" /id:{1} /physicalPath:\"{2}webapp\" /bindings:\"http/*:{3}:\"".FormatWith(InstallationConfig.siteName, siteId, ProductFolder.installedRoot, webAppPort);
                string CreateAppPool = "add apppool /name:{0} /managedRuntimeVersion:v4.0".FormatWith(InstallationConfig.appPoolName);
                string ConfigSite = "set site /site.name:{0} /[path='/'].applicationPool:{1}".FormatWith(InstallationConfig.siteName, InstallationConfig.appPoolName);
                // Sets the LocalSystem identity, an idle timeout of 00:00:00 so the pool never
                // idles out, the AlwaysRunning start mode, and 64-bit worker processes.
                string ConfigureAppPool = "set config /section:applicationPools /[name='{0}'].processModel.identityType:LocalSystem /[name='{0}'].processModel.idleTimeout:00:00:00 /[name='{0}'].startMode:AlwaysRunning /[name='{0}'].enable32BitAppOnWin64:false".FormatWith(InstallationConfig.appPoolName);

                // Disables time-based recycling and rapid-fail protection and forbids overlapping
                // recycles. It allows up to one hour for startup and 10 seconds for shutdown.
                string ConfigureAppPaths = "set AppPool " + InstallationConfig.appPoolName + " /recycling.periodicRestart.time:00:00:00 /recycling.disallowOverlappingRotation:true /failure.rapidFailProtection:false /processModel.startupTimeLimit:01:00:00 /processModel.shutdownTimeLimit:00:00:10";
                // "\\\\" in C# source is two backslashes, so doubled separators in logRoot
                // collapse to one. The same command turns on preload for the site's applications.
                string ConfigureAppPreLoad = $"set site \"{InstallationConfig.siteName}\" /logFile.directory:\"{ProductFolder.logRoot.Replace("\\\\", "\\")}\" -applicationDefaults.preloadEnabled:True";
                string getConfig = "list apppool \"{0}\" /text:*".FormatWith(InstallationConfig.appPoolName);


                // The pool is created and configured before the site is created and assigned to
                // it. The log and preload settings then apply to the existing site. Each call runs
                // appcmd with the runas verb.
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, CreateAppPool, true, true, null, null, "runas");
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, ConfigureAppPool, true, true, null, null, "runas");
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, ConfigureAppPaths, true, true, null, null, "runas");
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, CreateSite, true, true, null, null, "runas");
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, ConfigSite, true, true, null, null, "runas");
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, ConfigureAppPreLoad, true, true, null, null, "runas");

                // Sends the pool's full settings listing to Tracker.Notify. ExceptionUtil.Try with
                // false as its fallback keeps a failure here from touching the setup metric.
                ExceptionUtil.Try(() =>
                    {
                        var getConfigInfo = ProcessUtil.GetProcessOutput(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, getConfig);
                        Tracker.Notify("Installation", getConfigInfo);

                        return true;
                    }
                    , false
                );

                installStat.AddMetric("iis_site_setup", "done", true);
            }
            catch (Exception ex)
            {
                installStat.AddMetric("iis_site_setup", "error : " + ex.Message, true);
                Log.Exception(ex);
                ErrorTracker(ex);
            }
        }

        /// <summary>
        /// Reapplies the overlap, rapid-fail and time-limit pool settings and the site preload flag
        /// from CreateSite. Periodic recycling and the log folder are left as they are. Returns
        /// true only when both appcmd results equal "0".
        /// </summary>
        public static bool ChangeSiteAndAppPoolConfigForAutoStart()
        {
            try
            {
                string ConfigureAppPaths = "set AppPool " + InstallationConfig.appPoolName + " /recycling.disallowOverlappingRotation:true /failure.rapidFailProtection:false /processModel.startupTimeLimit:01:00:00 /processModel.shutdownTimeLimit:00:00:10";
                string ConfigureAppPreLoad = "set site \"" + InstallationConfig.siteName + "\" -applicationDefaults.preloadEnabled:True";

                var overlapConfigStatus = ProcessUtil.ExecuteProcessWithResult(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, ConfigureAppPaths, true);
                var preloadConfigStatus = ProcessUtil.ExecuteProcessWithResult(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, ConfigureAppPreLoad, true);

                Log.Info("auto start configuration change result..  overlapConfigStatus : " + overlapConfigStatus + " preloadConfigStatus : " + preloadConfigStatus);

                return overlapConfigStatus.Equals("0") && preloadConfigStatus.Equals("0");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Skips the download when the registry already lists the bundle; otherwise it runs the
        /// retrying install loop. Returns true once that loop ends, and false only when an
        /// exception escapes.
        /// </summary>
        public static bool InstallNetCoreHostingBundle(bool fromUpdate = false)
        {
            try
            {
                if (DoesNetCoreBundleAlreadyInstalled())
                {
                    Log.Info(".net core bundle is already installed");
                    return true;
                }

                installStat.AddMetric($"trying to installing .net core bundle", "installing", true);
                SplashUpdater.UpdateStatus("Installing DotNet Core Hosting bundle...");
                InstallDotNetCoreBundle();

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Same flow for the newer hosting bundle, gated on DoesNetCore8BundleAlreadyInstalled.
        /// </summary>
        public static bool InstallNetCore8HostingBundle(bool fromUpdate = false)
        {
            try
            {
                if (DoesNetCore8BundleAlreadyInstalled())
                {
                    Log.Info(".net core 8 bundle is already installed");
                    return true;
                }
                installStat.AddMetric($"trying to installing .net core 8 bundle", "installing", true);
                SplashUpdater.UpdateStatus("Installing DotNet Core Hosting bundle...");
                InstallDotNetCore8Bundle();

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Same flow for the VC runtime, gated on the registry Installed flag, without a splash
        /// status update.
        /// </summary>
        public static bool InstallVcRedist()
        {
            try
            {
                if (DoesVcRedistAlreadyAdded())
                {
                    Log.Info("vc redist already installed");
                    return true;
                }
                installStat.AddMetric($"trying to installing vc redist", "installing", true);
                InstallVcRedistSilently();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// If W3SVC exists but is stopped, starts it. Then it always runs enable_IIS.bat and
        /// EnableFeatures, flags RestartRequired from the batch output, and posts that output to
        /// the registration endpoint. A failure in the first check is tracked as oldSiteError and
        /// does not stop the batch step.
        /// </summary>
        private static void EnableIIS()
        {
            try
            {
                try
                {
                    Log.Info("Checking IIS Availability...");
                    installStat.AddMetric("iis_setup", "verifying", true);
                    SplashUpdater.UpdateStatus("Verifying IIS Features...");

                    var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "W3SVC");

                    if (service != null)
                    {
                        IISExistsAlready = true;
                        installStat.AddMetric("iis_setup", "already exist", true);
                        SplashUpdater.UpdateStatus("Starting IIS Service...");
                        Log.Info("IIS Service Status : " + service.Status.ToString());
                        // Only Stopped and StopPending trigger Start; a service that is running or
                        // starting is left alone.
                        if (service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.StopPending))
                        {
                            installStat.AddMetric("iis_setup", "already stopped", true);
                            Log.Info("Starting IIS Service...");
                            service.Start();
                        }

                    }
                    else
                    {
                        installStat.AddMetric("iis_setup", "not exist", true);
                    }
                }
                catch (Exception ex)
                {
                    installStat.AddMetric("iis_setup", "oldSiteError - " + ex.Message, true);
                    Log.Exception(ex, "Error while checking existing IIS service");
                    ErrorTracker(ex, "oldSiteError");
                }

                SplashUpdater.UpdateStatus("Verifying IIS Features...");
                installStat.AddMetric("iis_setup", "starting", true);
                // The batch output is logged and also posted as the metrics text below.
                string msg = ProcessUtil.ExecuteProcessWithResult(ProductFolder.binRoot, "enable_IIS.bat");
                EnableFeatures();
                Log.Info(msg);

                // The check looks only at the end of the output, so ErrorLevel:3010 must be the
                // batch's last text for a restart to be flagged.
                if (msg.EndsWith("ErrorLevel:3010"))
                {
                    installStat.AddMetric("iis_setup", "restartRequired", true);
                    RestartRequired = true;
                }

                HttpUtil.Post(WebSiteLink.productRegistrationUrl, null, null, new Dictionary<string, string>()
                {
                    { "statType", "Installation" },
                    { "id", Tracker.installationId },
                    { "version", InstallationConfig.productVersion },
                    { "metrics", msg }
                });
                Log.Enabled(WebSiteLink.productRegistrationUrl);
                installStat.AddMetric("iis_setup", "done", true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ErrorTracker(ex);
            }
        }

        /// <summary>
        /// Runs enableFeatures.bat from binRoot, falling back to packages\bin when the batch is not
        /// there. Returns true only when the result equals "0".
        /// </summary>
        public static bool EnableFeatures()
        {
            try
            {
                Log.Info("enabling iis auto start features...");

                var workingDir = ProductFolder.binRoot;
                if (!File.Exists(Path.Combine(workingDir, "enableFeatures.bat")))
                {
                    workingDir = Path.Combine(ProductFolder.packagesRoot, "bin");
                }
                var enableFeaturesStatus = ProcessUtil.ExecuteProcessWithResult(workingDir, "enableFeatures.bat", null, true);

                return enableFeaturesStatus.Equals("0");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the lowest site id at or above startFrom that no IIS site uses. Example:
        /// startFrom 15 with existing ids 15, 16 and 18 returns 17. If IIS cannot be queried,
        /// startFrom is returned unchanged.
        /// </summary>
        private static int GetAvailableSiteIdInIIS(int startFrom = 1)
        {
            Log.Info("Getting Available SiteIDs in IIS");
            int selectedSiteId = startFrom;
            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    var existingSiteIds = serverManager.Sites.Select(x => x.Id).ToList();
                    while (existingSiteIds.Contains(selectedSiteId))
                    {
                        selectedSiteId++;
                    }
                    installStat.AddMetric("iis_site_id_allocated", selectedSiteId.ToString(), true);
                    return selectedSiteId;
                }
            }
            catch (Exception ex)
            {
                installStat.AddMetric("iis_site_id_error", ex.Message, true);
                Log.Exception(ex);
                ErrorTracker(ex);

            }

            installStat.AddMetric("iis_site_id_default", selectedSiteId.ToString(), true);
            return selectedSiteId;
        }

        /// <summary>
        /// Opens the machine configuration, reopens the same file through a file map, and saves it
        /// when it exists on disk. Either success or the exception message goes to the iis_maxCon
        /// metric.
        /// </summary>
        private static void SetMaxConcurrentConnection()
        {
            try
            {
                Log.Info("Setting Maximum Concurrent Connection");

                System.Configuration.Configuration machineConfig = ConfigurationManager.OpenMachineConfiguration();
                ConfigurationFileMap map = new ConfigurationFileMap(machineConfig.FilePath);
                Log.Info("MachineConfig FilePath=$" + machineConfig.FilePath);

                System.Configuration.Configuration machineConfigMapped = ConfigurationManager.OpenMappedMachineConfiguration(map);
                if (machineConfigMapped.HasFile) machineConfigMapped.Save();
                installStat.AddMetric("iis_maxCon", "success", true);
            }
            catch (Exception ex)
            {
                installStat.AddMetric("iis_maxCon", ex.Message, true);
                Log.Exception(ex);
                ErrorTracker(ex);
            }
        }
        /// <summary>
        /// Writes port, siteId, protocol and root as indented JSON to configFile, replacing its
        /// previous content. It reads webAppPort and siteId, so it must run after CreateSite; e.g.
        /// {"port": 8123, "siteId": 15, "protocol": "http", "root": ...}.
        /// </summary>
        private static void WriteConfig()
        {
            try
            {
                SplashUpdater.UpdateStatus("Saving Configuration Settings..");
                Log.Info("Writing Configuration Information");
                var configRecord = new Dictionary<string, object> { { "port", webAppPort }, { "siteId", siteId }, { "protocol", "http" }, { "root", ProductFolder.installedRoot } };

                string jsonData = JsonConvert.SerializeObject(configRecord, Newtonsoft.Json.Formatting.Indented);

                File.WriteAllText(configFile, jsonData);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ErrorTracker(ex);
            }
        }

        /// <summary>
        /// Runs a three-line PowerShell script in an in-process runspace. The script force-stops
        /// WAS, deletes everything under the IIS temp appPools folder and starts W3SVC. Exceptions
        /// from opening or invoking the runspace are only logged.
        /// </summary>
        public static void CleanupAppPoolTempLinks()
        {
            CimOperationOptions op = new CimOperationOptions();
            op.Timeout = TimeSpan.FromSeconds(30);
            try
            {
                Log.Info("Cleaningup AppPool TempLinks");


                StringBuilder script = new StringBuilder();

                // -Force also stops services that depend on WAS, such as W3SVC. Starting W3SVC
                // afterwards brings WAS back, because W3SVC depends on it.
                script.AppendLine("Stop-Service -Force WAS");
                script.AppendLine("Remove-Item -Recurse -Force C:\\inetpub\\temp\\appPools\\*");
                script.AppendLine("Start-Service W3SVC");

                using (var runspace = RunspaceFactory.CreateRunspace())
                {
                    try
                    {
                        runspace.Open();
                        var pipeline = runspace.CreatePipeline();
                        pipeline.Commands.AddScript(script.ToString());
                        Console.WriteLine("Invoking Ps...");
                        pipeline.Invoke();

                    }
                    finally
                    {
                        // Runs even when Invoke throws, before the outer catch logs the error.
                        runspace.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Records the exception's message and stack trace as two app events named after the
        /// calling method, with methodId appended when given. Errors inside tracking are logged and
        /// reported as ErrTracker-Err.
        /// </summary>
        public static void ErrorTracker(Exception exception, string methodId = "")
        {
            try
            {
                // Frame 1 is the caller. Called from CreateSite with methodId "oldSite-cleanup",
                // the name becomes CreateSite-oldSite-cleanup.
                string name = new StackFrame(1, true).GetMethod().Name;
                if (methodId != "")
                    name = name + "-" + methodId;

                Tracker.UpdateAppEvent(name, exception.Message);
                Tracker.UpdateAppEvent(name, exception.StackTrace);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Tracker.UpdateAppEvent("ErrTracker-Err", ex.Message);
            }
        }

        #endregion APIS

        #region TroubleShoot
        /// <summary>
        /// Tries to bring the site up after OpenWelcomePage found it down. It starts WAS and W3SVC,
        /// starts the app pool and probes the site. On failure it may offer to remove IIS and WAS,
        /// schedule a resume after restart, or reinstall IIS and recreate the site. Returns true
        /// only when the site answers; several paths return false and set SkipWelcomePage or
        /// occuredError for OpenWelcomePage to act on.
        /// </summary>
        public static bool HandleIISError()
        {
            // Set first, so the flag holds even if this method throws.
            Handled_IIS_Error = true;
            bool IISNeedsAttention = false;
            bool IISSiteWasDown = false;
            // Stays MinValue unless W3SVC starts below; the event log scan uses it as the start of
            // its time window.
            DateTime installStartTime = DateTime.MinValue;

            try
            {
                if (IsReinstall)
                {
                    iisTrobleshoot.AddMetric("iis_reinstall", "true", true);
                }


                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "W3SVC");

                if (service != null)
                {
                    iisTrobleshoot.AddMetric("iis_exist", "true", true);

                    // WAS is started before W3SVC, which depends on it.
                    if (StartService("WAS", "Windows Process Activation"))
                    {
                        iisTrobleshoot.AddMetric("was_started", "true", true);
                        if (StartService("W3SVC", "IIS"))
                        {
                            installStartTime = DateTime.Now;
                            iisTrobleshoot.AddMetric("iis_started", "true", true);

                            var stat = WebServerUtil.GetAppPoolStatus(InstallationConfig.appPoolName);
                            iisTrobleshoot.AddMetric($"appPool_preStatus", stat, true);

                            WebServerUtil.StartAppPool(InstallationConfig.appPoolName);

                            stat = WebServerUtil.GetAppPoolStatus(InstallationConfig.appPoolName);

                            iisTrobleshoot.AddMetric($"appPool_postStatus", stat, true);

                            // Only records a to-do metric; the site probe below runs anyway.
                            if (stat != "Running") iisTrobleshoot.AddMetric("ToDo:AppPoolTroubleShoot", stat, true);

                            // Up to three probes, a minute apart.
                            var siteUp = IsSiteUp();
                            iisTrobleshoot.AddMetric($"iis_up", siteUp.ToString(), true);
                            if (siteUp)
                            {
                                iisTrobleshoot.AddMetric($"Troubleshoot", "Success", true);
                                return true;
                            }
                            else
                            {
                                IISSiteWasDown = true;
                                iisTrobleshoot.AddMetric("ToDo:SiteTroubleShoot", stat, true);
                            }
                        }
                        else
                        {
                            iisTrobleshoot.AddMetric("iis_started", "false", true);
                            IISNeedsAttention = true;
                        }

                    }
                    else
                    {
                        iisTrobleshoot.AddMetric("was_started", "false", true);

                        SplashUpdater.CloseSplash();

                        Log.Info("Confirm box");
                        // Modal dialog; 6 is the return value of the Yes button.
                        var result = MessageBox(IntPtr.Zero, "ZalmeVan has detected that IIS service is not running due to Windows Process Activation Service error. \nDo you want to reinstall the IIS server and Windows Process Activation Service?", "ZalmeVan Installation Troubleshoot", MB_YESNO | MB_ICONQUESTION);

                        if (result == 6) // 6 for yes
                        {
                            iisTrobleshoot.AddMetric("REINSTALL", "Permission Given", true);

                            SplashUpdater.UpdateStatus("Removing IIS Service...");
                            // Removes IIS and then WAS through batch files and logs the output of
                            // each.
                            Log.Info(ProcessUtil.ExecuteProcessWithResult(ProductFolder.binRoot, "disable_IIS.bat"));
                            iisTrobleshoot.AddMetric("iis-removed", "-", true);
                            SplashUpdater.UpdateStatus("Removing Windows Process Activation Service...");
                            Log.Info(ProcessUtil.ExecuteProcessWithResult(ProductFolder.binRoot, "disable_WAS.bat"));
                            iisTrobleshoot.AddMetric("was-removed", "-", true);

                            // Registers this executable with /runonce, so installation resumes at
                            // the next logon.
                            AddRunOnce();
                            SplashUpdater.CloseSplash();
                            MessageBox(IntPtr.Zero, "ZalmeVan has removed IIS and Windows Process Activation Service. \nZalmeVan will resume the product installation on the next restart of your machine.", "ZalmeVan Installation Postponed", MB_OK);
                            SkipWelcomePage = true;
                            return false;
                        }
                        else
                        {
                            // Declining falls through with neither attention flag set, so only the
                            // RestartRequired check below can still act.
                            iisTrobleshoot.AddMetric("REINSTALL", "NO PERMISSION GIVEN!", true);
                        }
                    }
                }
                else
                {
                    iisTrobleshoot.AddMetric("iis_exist", "false", true);
                    IISNeedsAttention = true;
                }

                // A restart flagged earlier by EnableIIS means IIS changes are pending, so
                // installation is deferred instead of reinstalling IIS.
                if (RestartRequired)
                {
                    Tracker.UpdateAppEvent("RestartRequired", "case1");
                    AddRunOnce();

                    SkipWelcomePage = true;
                    return false;
                }



                // Reinstalling IIS

                if (IISNeedsAttention || IISSiteWasDown)
                {
                    //check eventviewer here

                    EventLog Log = new EventLog();
                    // The local Log declared just above hides the static logger for the rest of
                    // this block.
                    Log.Source = "Application";
                    foreach (EventLogEntry entry in Log.Entries)
                    {
                        // Matches entries with instance id 1000 and category 100 whose message
                        // mentions PerfMon64.dll and which were written within 7 minutes after
                        // installStartTime. If W3SVC never started here, installStartTime is still
                        // MinValue and the window closes 7 minutes after it, so no real entry
                        // falls inside.
                        if (entry.InstanceId == 1000 && entry.CategoryNumber == 100 && entry.Message.Contains("PerfMon64.dll") && entry.TimeGenerated > installStartTime && entry.TimeGenerated < installStartTime.AddMinutes(7))
                        {
                            occuredError = knownErrors.MMACrashError;
                            return false;

                        }
                    }

                    // Set before EnableIIS, so metrics and events from here on are labelled as a
                    // reinstall.
                    IsReinstall = true;
                    installStat.AddMetric("iis_setup_REINSTALL", "Started", true);
                    Tracker.UpdateAppEvent("IIS-Reinstall", "Start");

                    // Re-enables IIS and rebuilds the site on a new port, then waits up to about
                    // two minutes for it to answer.
                    EnableIIS();

                    CreateSite();
                    ConfigureAutoStart();
                    var iisRetryStatus = IsSiteUp();
                    installStat.AddMetric("iis_setup_REINSTALL_status", iisRetryStatus, true);

                    if (iisRetryStatus)
                    {
                        return true;
                    }
                }

                // EnableIIS just above may have set RestartRequired. The user is then told that
                // installation resumes after a restart.
                if (RestartRequired)
                {
                    Tracker.UpdateAppEvent("RestartRequired", "case2");
                    AddRunOnce();

                    MessageBox(IntPtr.Zero, "IIS installed successfully but it requires a restart. \nSo ZalmeVan will resume the product installation on the next restart of your machine.", "ZalmeVan Installation Postponed", MB_OK);
                    return false;
                }

                iisTrobleshoot.AddMetric($"ToDo:Troubleshoot", "Add more cases", true);
            }
            catch (Exception ex)
            {
                iisTrobleshoot.AddMetric("IIS Troubleshoot", "Error-" + ex.Message, true);
                Log.Exception(ex);
            }
            finally
            {
                // Runs on every return path, including the early returns above.
                iisTrobleshoot.PostMetrics(IsReinstall ? "IIS Reinstall" : "IIS Troubleshoot", true);
            }

            return false;
        }

        /// <summary>
        /// Polls the health endpoint up to three times, a minute apart; any non-null response
        /// counts as success. When all tries fail, ExceptionUtil.Try falls back to false.
        /// </summary>
        private static bool IsSiteUp()
        {
            return ExceptionUtil.Try(() =>
                            Policy
                            .Handle<Exception>()
                            .WaitAndRetry(2, retryAttempt => TimeSpan.FromMinutes(1), RetryUtil.onRetry)
                            .Execute(() =>
                            {
                                if (HttpUtil.Get($"http://localhost:{webAppPort}/office365/init/hasSetupFinished") != null)
                                    return true;

                                throw new Exception();
                            })
            , false
            );
        }
        /// <summary>
        /// Starts the named service if it is Stopped or Paused, and reports whether it is then
        /// Running or StartPending. A missing service leaves service null, so the Status access
        /// throws and the error is recorded before returning false.
        /// </summary>
        private static bool StartService(string serviceName, string displayName)
        {
            try
            {
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
                SplashUpdater.UpdateStatus($"Trying to Start {displayName} Service...");
                Log.Info($"{serviceName} Status : {service?.Status}");
                if (service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.Paused))
                {
                    Log.Info($"Starting {serviceName}...");
                    service.Start();
                    // Start does not wait, and Refresh reloads Status; without the refresh the
                    // check below would still see the old Stopped value.
                    service.Refresh();
                }
                Log.Info($"{serviceName} Status : {service.Status}");
                if (service.Status.Equals(ServiceControllerStatus.Running) || service.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    SplashUpdater.UpdateStatus($"{serviceName} Started...");
                    return true;
                }
            }
            catch (Exception ex)
            {
                iisTrobleshoot.AddMetric($"startService-{serviceName}", ex.Message, true);
                Tracker.UpdateAppEvent($"startService-{serviceName}", ex.Message);
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Adds a current-user RunOnce value that relaunches the entry assembly with /runonce;
        /// Windows runs and removes RunOnce values at the next logon. A missing key or a failed
        /// write records runOnce-err and returns false.
        /// </summary>
        private static bool AddRunOnce()
        {
            try
            {
                var subkey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
                var key = Registry.CurrentUser.OpenSubKey(subkey, writable: true);
                var appName = System.Reflection.Assembly.GetEntryAssembly().Location;
                var value = "ZalmeVan";
                // An existing value with this name is left unchanged.
                if (!key.GetValueNames().Contains(value))
                    key.SetValue(value, "\"" + appName + "\" /runonce");

                key.Close();
            }
            catch (Exception ex)
            {
                iisTrobleshoot.AddMetric("runOnce-err", ex.Message, true);
                Log.Exception(ex);
                return false;
            }
            iisTrobleshoot.AddMetric("runOnce", "ok", true);
            return true;
        }
        /// <summary>
        /// Deletes the same RunOnce value if it exists. A missing key makes OpenSubKey return null,
        /// and the resulting failure is recorded as runOnce-removal-err.
        /// </summary>
        public static bool RemoveRunOnce()
        {
            try
            {
                var subkey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
                var key = Registry.CurrentUser.OpenSubKey(subkey, writable: true);

                var assemblyPath = System.Reflection.Assembly.GetEntryAssembly().Location;
                var valueName = "ZalmeVan";

                // Check and delete specific value if it exists
                if (key.GetValueNames().Contains(valueName))
                {
                    key.DeleteValue(valueName);
                }

                key.Close();
            }
            catch (Exception ex)
            {
                iisTrobleshoot.AddMetric("runOnce-removal-err", ex.Message, true);
                Log.Exception(ex);
                return false;
            }

            iisTrobleshoot.AddMetric("runOnce-removal", "ok", true);
            return true;
        }

        /// <summary>
        /// Rebuilds the all-users desktop shortcut through PowerShell and WScript.Shell, so it
        /// launches webapp\installer.exe with /open and uses the site favicon, then renames it.
        /// File.Move throws if the new name already exists, and any error is only logged.
        /// </summary>
        public static void UpdateShortcut()
        {
            try
            {
                string shortcutFileName360 = Path.Combine(
                                                            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                                                            "ZalmeVan Office 365 Reporter.lnk"
                                                        );


                string targetExePath = Path.Combine(ProductFolder.webappRoot, "installer.exe");

                string iconPath = Path.Combine(ProductFolder.webappRoot, "wwwroot", "favicon.ico");

                // The paths go into PowerShell single-quoted strings, where a quote is written
                // twice; a'b becomes a''b.
                string quotedShortcutPath = shortcutFileName360.Replace("'", "''");
                string quotedTargetPath = targetExePath.Replace("'", "''");
                string quotedIconPath = iconPath.Replace("'", "''");

                var command = $@"
            $sh = New-Object -ComObject WScript.Shell;
            $sc = $sh.CreateShortcut('{quotedShortcutPath}');
            $sc.TargetPath = '{quotedTargetPath}';
            $sc.IconLocation = '{quotedIconPath}';
            $sc.Arguments = '/open';
            $sc.Save()
            ";

                ProcessUtil.ExecuteProcessWithResult(Path.GetDirectoryName(InstallationConfig.PowershellExePath), "powershell.exe", command);


                string newFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "ZalmeVan 365.lnk");

                // The shortcut is created under its first name and then moved to the second name
                // on the same desktop.
                File.Move(shortcutFileName360, newFilePath);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while updating shortuct");
            }
        }

        #endregion TroubleShoot
    }
}
