using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Zalmevan.Common.Utils
{
    public class ProcessUtil
    {
        /// <summary>
        /// Runs fileName from workingDirectory and returns its exit code, or 0 when waitForExit is
        /// false and the process started. With a verb (e.g. "runas") the shell starts it and its
        /// output is not captured; otherwise each output and error line is captured and passed
        /// to logEvent.
        /// </summary>
        public static int ExecuteProcess(string workingDirectory, string fileName, string arguments, bool waitForExit = true,
            bool hideWindow = true, Dictionary<string, string> envVariables = null, Action<string> logEvent = null, string verb = null)
        {
            return Execute(workingDirectory, fileName, arguments, waitForExit, hideWindow, envVariables, logEvent, verb).ErrorLevel;
        }

        /// <summary>
        /// Like ExecuteProcess, but returns the process id, exit code and the captured output and
        /// error text (empty, never null, when nothing was captured).
        /// </summary>
        public static ProcessResponse Execute(string workingDirectory, string fileName, string arguments, bool waitForExit = true,
            bool hideWindow = true, Dictionary<string, string> envVariables = null, Action<string> logEvent = null, string verb = null)
        {
            var output = new StringBuilder();
            var error = new StringBuilder();
            bool useShell = !string.IsNullOrEmpty(verb);
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(workingDirectory ?? "", fileName),
                Arguments = arguments ?? "",
                WorkingDirectory = workingDirectory ?? "",
                UseShellExecute = useShell,
                CreateNoWindow = hideWindow,
                WindowStyle = hideWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                RedirectStandardOutput = !useShell,
                RedirectStandardError = !useShell
            };
            if (useShell)
                startInfo.Verb = verb;
            if (envVariables != null && !useShell)
            {
                foreach (var variable in envVariables)
                    startInfo.Environment[variable.Key] = variable.Value;
            }

            Log.Info($"Executing: {startInfo.FileName} {startInfo.Arguments}");
            using (var process = new Process { StartInfo = startInfo })
            {
                if (!useShell)
                {
                    process.OutputDataReceived += (sender, e) => OnLine(e.Data, output, logEvent);
                    process.ErrorDataReceived += (sender, e) => OnLine(e.Data, error, logEvent);
                }
                process.Start();
                if (!useShell)
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                if (!waitForExit)
                    return new ProcessResponse(process.Id, 0, "", "");

                process.WaitForExit();
                Log.Info($"Executed: {fileName} ErrorLevel:{process.ExitCode}");
                return new ProcessResponse(process.Id, process.ExitCode, error.ToString(), output.ToString());
            }
        }

        private static void OnLine(string line, StringBuilder target, Action<string> logEvent)
        {
            if (line == null)
                return;
            lock (target)
            {
                target.AppendLine(line);
            }
            logEvent?.Invoke(line);
        }

        /// <summary>
        /// With onlyErrorLevel the exit code as text, e.g. "0"; otherwise the output and error text
        /// followed by "ErrorLevel:" and the exit code, e.g. "...ErrorLevel:3010".
        /// </summary>
        public static string ExecuteProcessWithResult(string workingDirectory, string fileName, string arguments = null, bool onlyErrorLevel = false)
        {
            var response = Execute(workingDirectory, fileName, arguments);
            if (onlyErrorLevel)
                return response.ErrorLevel.ToString();
            return response.OutputMsg + response.ErrorMsg + "ErrorLevel:" + response.ErrorLevel;
        }

        /// <summary>
        /// Runs the process, waits for it and returns its exit code.
        /// </summary>
        public static int RunProcess(string workingDirectory, string fileName, string arguments)
        {
            return Execute(workingDirectory, fileName, arguments).ErrorLevel;
        }

        /// <summary>
        /// Runs the process, waits for it and returns what it wrote to standard output, trimmed.
        /// </summary>
        public static string GetProcessOutput(string workingDirectory, string fileName, string arguments)
        {
            return Execute(workingDirectory, fileName, arguments).OutputMsg.Trim();
        }

        /// <summary>
        /// Kills every process with this name (without extension), with its child processes.
        /// </summary>
        public static void KillAllProcess(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill(true);
                }
                catch (Exception e)
                {
                    Log.Exception(e, $"Could not kill {processName} ({process.Id})");
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Working set of this process in MB.
        /// </summary>
        public static long GetCurrentProcessMemoryUsage()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return process.WorkingSet64 / (1024 * 1024);
            }
        }
    }
}
