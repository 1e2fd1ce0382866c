using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Zalmevan.Common.Utils
{
    public class WindowsUtil
    {
        /// <summary>
        /// Physical memory of the machine in GB, rounded to the nearest whole GB; read once.
        /// </summary>
        public static long SystemRAMSizeInGB => systemRamSizeInGB.Value;

        private static readonly Lazy<long> systemRamSizeInGB = new Lazy<long>(() =>
            (long)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024)));

        public static int LogicalProcessorCount()
        {
            return Environment.ProcessorCount;
        }

        public static string GetOperatingSystem()
        {
            return RuntimeInformation.OSDescription;
        }

        /// <summary>
        /// A variable of the signed-in user's environment, falling back to this process's and then
        /// the machine's.
        /// </summary>
        public static string GetLoggedInUsersEnvironmentVariable(string name)
        {
            string value = null;
            if (OperatingSystem.IsWindows())
                value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
            value ??= Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process);
            if (value == null && OperatingSystem.IsWindows())
                value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
            return value;
        }

        /// <summary>
        /// True when Windows enforces FIPS-compliant algorithms (the Lsa FipsAlgorithmPolicy
        /// "Enabled" value is 1); false elsewhere.
        /// </summary>
        public static bool IsFIPSEnabled()
        {
            if (!OperatingSystem.IsWindows())
                return false;
            var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", "Enabled", 0);
            return value is int enabled && enabled == 1;
        }

        /// <summary>
        /// The drive that holds the path. A drive letter alone ("C") or a full path may be given;
        /// of the mounted drives, the one with the longest matching root is taken.
        /// </summary>
        public static DriveInfo GetDriveInfo(string path)
        {
            if (path.Length == 1 && char.IsLetter(path[0]))
                path += ":" + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var drive = DriveInfo.GetDrives()
                .Where(d => fullPath.StartsWith(d.RootDirectory.FullName, comparison))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            return drive ?? new DriveInfo(Path.GetPathRoot(fullPath));
        }

        /// <summary>
        /// Free bytes available on the drive that holds the path.
        /// </summary>
        public static long GetDriveFreeSpace(string path)
        {
            return GetDriveInfo(path).AvailableFreeSpace;
        }

        /// <summary>
        /// Free bytes of each ready fixed drive, keyed by drive name.
        /// </summary>
        public static Dictionary<string, long> GetAllDrivesFreespace()
        {
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .ToDictionary(d => d.Name, d => d.AvailableFreeSpace);
        }
    }
}
