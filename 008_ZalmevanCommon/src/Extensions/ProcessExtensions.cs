/*
 * Finds a process's parent through Windows performance counters: FindIndexedProcessName maps a PID
 * to its counter instance name, then FindPidFromIndexedProcessName reads that instance's creating
 * process ID.
 */
#nullable enable

using System.Diagnostics;

namespace Zalmevan.Common.Extensions
{
    public static class ProcessExtensions
    {
        private static string? FindIndexedProcessName(int pid)
        {
            var processName = Process.GetProcessById(pid).ProcessName;
            var processesByName = Process.GetProcessesByName(processName);
            string? processIndexdName = null;

            for (var index = 0; index < processesByName.Length; index++)
            {
                // Instances sharing a process name are the bare name, then name#1, name#2 and so
                // on; the loop reads each "ID Process" until it equals pid, returning the last
                // name tried if none matches.
                processIndexdName = index == 0 ? processName : processName + "#" + index;
                var processId = new PerformanceCounter("Process", "ID Process", processIndexdName);
                if ((int)processId.NextValue() == pid)
                {
                    break;
                }
            }

            return processIndexdName;
        }

        private static Process FindPidFromIndexedProcessName(string indexedProcessName)
        {
            var parentId = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName);
            return Process.GetProcessById((int)parentId.NextValue());
        }

        public static Process? Parent(this Process process)
        {
            return FindPidFromIndexedProcessName(FindIndexedProcessName(process.Id)!);
        }
    }
}
