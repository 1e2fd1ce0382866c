/*
 * Launches a Chromium-based export engine as an external headless process to print pages to PDF,
 * take screenshots, render HTML to a Base64 PNG, or serve a remote-debugging instance. All state
 * is static: UpdateBinaryPath can override the binary folder and file name, SwitchOldExeCommand
 * can downgrade the headless flag, and the result of the first VerifySupport call is cached.
 * Command lines are built from the shared flag strings plus per-call arguments, with URLs and
 * paths wrapped by QuoteArgument, and are then handed to ProcessUtil. StartRemoteInstance only
 * runs after VerifySupport has succeeded, while GenerateInstant does not check compatibility.
 */
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.HeadlessChrome.HelperClass;
using Zalmevan.ProductCore.AppEnvironment;
using System;
using System.ComponentModel;
using Zalmevan.Common.Constants;
using System.Text;
using System.Text.Json;
using System.IO;
using static Zalmevan.ProductCore.HeadlessChrome.HelperClass.ChromeExportLog;

namespace Zalmevan.ProductCore.HeadlessChrome
{
    public class ChromeEngine
    {
        /// <summary>
        /// Application name of the export engine executable.
        /// </summary>
        public static readonly string ApplicationName = "export-engine";

        /// <summary>
        /// The custom application name when one is set, otherwise <see cref="ApplicationName"/>.
        /// </summary>
        private static string EffectiveApplicationName => string.IsNullOrEmpty(CustomApplicationName) ? ApplicationName : CustomApplicationName;

        /// <summary>
        /// Application name with .exe extension.
        /// </summary>
        public static string ApplicationNameWithExt
        {
            get
            {
                // With a custom name from UpdateBinaryPath such as chrome, this yields chrome.exe;
                // the .exe suffix is added on every platform.
                return EffectiveApplicationName + ".exe";
            }
        }

        /// <summary>
        /// Headless flag passed to the export engine. Switched to --headless for engines that do not support --headless=new.
        /// </summary>
        private static string CommonHeadlessExeCommand = "--headless=new ";

        /// <summary>
        /// Common Headless Chrome exe commands. Chromium does not start as root on Linux without --no-sandbox.
        /// </summary>
        private static readonly string CommonExeCommand = "--ignore-certificate-errors --disable-gpu" + (!OperatingSystem.IsWindows() && Environment.IsPrivilegedProcess ? " --no-sandbox" : "");

        /// <summary>
        /// Falls back to the exportEngine folder under ProductFolder.toolsRoot when no custom
        /// folder is set; calling UpdateBinaryPath with an empty path restores this default.
        /// </summary>
        public static string ChromeBinaryPath { get
            {
                return string.IsNullOrEmpty(CustomBinaryPath) ? ProductFolder.toolsRoot + "\\exportEngine" : CustomBinaryPath;
            }
        }


        /// <summary>
        /// Custom Binary Path for the customEngine
        /// </summary>
        private static string CustomBinaryPath = "";

        /// <summary>
        /// Custom Application Name
        /// </summary>

        private static string CustomApplicationName = "";

        /// <summary>
        /// Switch the headless command to the old --headless flag.
        /// </summary>
        public static void SwitchOldExeCommand()
        {
            // The switch is process-wide and one-way, since nothing here sets the flag back. It
            // affects RunInstance, ConvertHtmlToPngBase64 and CheckCompatibility, but not
            // GenerateInstant, which hardcodes --headless.
            CommonHeadlessExeCommand = "--headless";
        }

        /// <summary>
        /// Splits a full executable path into folder and file name: for C:\tools\chrome.exe the
        /// folder becomes C:\tools and the name chrome, so later launches run chrome.exe from
        /// C:\tools. An empty or null path clears both overrides and reverts to the defaults. A
        /// non-empty path that does not exist returns a message and leaves state unchanged. The
        /// result is always a status message, not a flag.
        /// </summary>
        public static string UpdateBinaryPath(string path = "")
        {
            //Finding the executbale
            if (!path.IsNullOrEmpty() && !File.Exists(path))
            {
                return "Not found at the specified path.";
            }
            //Update the Application Name (File Name)
            CustomApplicationName = Path.GetFileNameWithoutExtension(path) ?? "";
            //Update the BinaryPath Name (Folder Path)
            CustomBinaryPath = Path.GetDirectoryName(path) ?? "";

            return path.IsNullOrEmpty() ? "Changes are reverted" : "New Path Updated";
        }

        /// <summary>
        /// Runs the Chromium Instance
        /// </summary>
        private static int RunInstance(string arguments)
        {
            try
            {
                // The full arguments go only to the Dev log, while the Info log gets a fixed
                // message.
                HeadlessChromeLog.Dev($"Starting ExportEngine Instance with {arguments.ToString()}");

                HeadlessChromeLog.Info($"Starting ExportEngine Instance ");

                // The final command line is the headless flag, then the shared flags, then a fixed
                // 1123x794 window, then the caller's arguments.
                int result = ProcessUtil.ExecuteProcess(ChromeBinaryPath, ApplicationNameWithExt,
                    $"{CommonHeadlessExeCommand} {CommonExeCommand} --window-size=1123,794 {arguments}");

                HeadlessChromeLog.Info($"ExportEngine Instance Result : {result}");

                return result;
            }
            catch (Exception ex)
            {
                HeadlessChromeLog.Error($"Not able to start the ExportEngine. May be missing the ExportEngine instance " + ex.StackTrace);
                // Any launch exception is logged and reported as 0, so a 0 result alone does not
                // tell a failure from a process that returned 0.
                return 0;
            }

        }
        /// <summary>
        /// Start an Instance of the export engine with remote debugging enabled on the given port.
        /// </summary>
        /// <param name="targetUrl">URL of the webpage which needs to export</param>
        /// <param name="port">Port number to PROBE for connections from an outside URL</param>
        public static int StartRemoteInstance(string targetUrl, int port)
        {
            // Reads the cached flags directly and never runs the check itself. VerifySupport must
            // therefore have been called and succeeded earlier, or this returns 0 without starting
            // anything.
            if (CompatibilityVerified && IsExeCompatible)
            {
                string remoteAllowOrigins = GetAllowedRemoteOrigins();
                // The origin list lets DevTools connections from localhost and from the local
                // application origin reach the debugging port.
                string startArgument = $"--remote-debugging-port={port} --remote-allow-origins={remoteAllowOrigins} ";
                // Engine logging to export-engine.log is turned on only outside dev and debug
                // modes.
                if (!AppConfig.IsDevMode && !AppConfig.IsDebugMode)
                {
                    startArgument += " --enable-logging=export-engine.log";
                }
                return RunInstance($" {startArgument} {QuoteArgument(targetUrl)}");
            }
            return 0;
        }
        private static string GetAllowedRemoteOrigins()
        {
            string localAppPoint = ChromeEngineHelpers.GetLocalAppEndPoint();
            // Create a Uri instance to ensure proper URL parsing
            var uri = new Uri(localAppPoint);
            string port = uri.IsDefaultPort ? $"{uri.Scheme}://{uri.Host}" : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
            return "http://localhost," + port;
        }

        /// <summary>
        /// Wraps a value in double quotes so that it is read back as a single command-line argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Follows the Windows command-line parsing rules: backslashes stay literal unless they
            // come before a quote, in which case they are doubled and one more is added to escape
            // the quote. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\"; null
            // gives an empty quoted string.
            var sb = new StringBuilder("\"");
            // Counts a pending run of backslashes, whose escaping is decided only by the character
            // that follows it.
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // A trailing run is doubled because the closing quote comes next and must not be
            // escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        /// <summary>
        /// Prints a webpage to a PDF file instantly
        /// </summary>
        public static string GenerateInstantPDF(string source, string exportPath, string arguments = "")
        {
            return GenerateInstant(source, exportPath, "PDF", arguments);
        }

        /// <summary>
        /// Prints a webpage to a PDF file or takes a screenshot of it instantly
        /// </summary>
        /// <param name="fileType">"PDF" to print to PDF, anything else to take a screenshot</param>
        public static string GenerateInstant(string source, string exportPath, string fileType, string arguments = "")
        {
            // The comparison is exact and case-sensitive, so a fileType of pdf or PNG takes the
            // --screenshot branch. For example, exportPath C:\out\a.pdf gives
            // --print-to-pdf="C:\out\a.pdf".
            var filetToExt = (fileType == "PDF" ? "--print-to-pdf" : "--screenshot")  + "=" + QuoteArgument(exportPath);

            string args = $"{(arguments.IsNullOrEmpty() ? "" : arguments.Trim())} {filetToExt} {QuoteArgument(source)}";

            HeadlessChromeLog.Dev($"Starting ExportEngine Instance with {args.ToString()}");

            // Unlike RunInstance, this hardcodes --headless --disable-gpu, skips the shared flags
            // and window size, and passes the name without .exe. The caller's arguments come
            // first, then the output flag, then the quoted source.
            return ProcessUtil.ExecuteProcessWithResult(ChromeBinaryPath, EffectiveApplicationName, $"--headless --disable-gpu " + args.Trim());
        }

        public static string ConvertHtmlToPngBase64(string htmlContent, string instanceArgs = "")
        {
            try
            {
                // Returns NotCompatible when the engine check fails, and any exception, including
                // one from the file steps, ends in an empty string.
                if (VerifySupport())
                {
                    // Create a temporary file path for the HTML content
                    string folderPath = ProductFolder.tempRoot;

                    // Ensure the directory exists
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    // Separate GUID names keep concurrent conversions from sharing temp files.
                    string htmlFilePath = Path.Combine(ProductFolder.tempRoot, Guid.NewGuid().ToString() + ".html");
                    string outputImagePath = Path.Combine(ProductFolder.tempRoot, Guid.NewGuid().ToString() + ".png");

                    try
                    {
                        // Write the serialized HTML content to the file
                        File.WriteAllText(htmlFilePath, htmlContent);

                        // Prepare arguments for headless Chrome to convert the HTML file to a PNG
                        string args =
                            $"{CommonHeadlessExeCommand} {CommonExeCommand} --hide-scrollbars --screenshot=\"{outputImagePath}\" \"{new Uri(htmlFilePath).AbsoluteUri}\" {instanceArgs.Trim()}";
                        // Run headless Chrome to generate the PNG image
                        ProcessUtil.ExecuteProcessWithResult(ChromeBinaryPath, EffectiveApplicationName, args);

                        // Check if the output image was successfully created
                        if (File.Exists(outputImagePath))
                        {
                            // Convert the PNG image to Base64
                            byte[] imageBytes = File.ReadAllBytes(outputImagePath);
                            string base64String = Convert.ToBase64String(imageBytes);

                            return base64String; // Return the Base64 encoded string
                        }


                        // An empty result here means the engine ran but no PNG file appeared.
                        return string.Empty;
                    }
                    finally
                    {
                        // Cleanup temporary files
                        if (File.Exists(htmlFilePath)) File.Delete(htmlFilePath);
                        if (File.Exists(outputImagePath)) File.Delete(outputImagePath);
                    }


                }
                return "NotCompatible";

            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message);
                return string.Empty;
            }

        }

        /// <summary>
        /// Check Exe is compatible for Headless Process
        /// </summary>
        private static bool CompatibilityVerified = false;

        /// <summary>
        /// Holds the result of the first check and is only meaningful once CompatibilityVerified is
        /// true.
        /// </summary>
        private static bool IsExeCompatible = false;

        /// <summary>
        /// CompatibilityVerified is set before the probe runs, so CheckCompatibility runs at most
        /// once per process. A failed first probe therefore stays cached, even if UpdateBinaryPath
        /// later points to a working binary.
        /// </summary>
        public static bool VerifySupport()
        {
            if (CompatibilityVerified)
            {
                return IsExeCompatible;
            }
            //Check the Executable
            IsExeCompatible = CheckCompatibility();
            return IsExeCompatible;
        }
        /// <summary>
        /// Check <see cref="ChromeBinaryPath"/> has the compatilbe <see cref="ApplicationNameWithExt"/>
        /// </summary>
        private static bool CheckCompatibility()
        {
            try
            {
                // Attempt to execute the process
                CompatibilityVerified = true;
                // Probes by running the engine with the current headless flag and --version; only
                // launch exceptions decide the outcome, and the returned value is ignored.
                ProcessUtil.ExecuteProcess(ChromeBinaryPath, ApplicationNameWithExt, CommonHeadlessExeCommand + " --version");
            }
            catch (Win32Exception ex)
            {
                // Check for the "incompatible executable" error (Error 193 on Windows)
                if (ex.NativeErrorCode == 193)
                {
                    Log.Error("Incompatible executable for the current OS platform. Error 193.");
                    return false;
                }

                // Check for executable not found (Error 2)
                if (ex.NativeErrorCode == 2)
                {
                    Log.Error("Executable not found (Error 2).");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unexpected exception in CheckCompatibility: {ex.Message}\n{ex.StackTrace}");
                return false;
            }

            // If no error occurred, the executable is compatible
            return true;
        }


        /// <summary>
        /// Force kill all export engine processes
        /// </summary>

        public static void KillAllProcess()
        {
            // Uses ApplicationName, not a custom name set through UpdateBinaryPath.
            ProcessUtil.KillAllProcess(ApplicationName);
        }
    }
}
