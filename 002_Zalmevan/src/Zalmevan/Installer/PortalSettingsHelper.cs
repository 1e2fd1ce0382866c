/*
 * Runs a portal settings action named on the command line. ExecutePortalSettingsAction matches the
 * name regardless of letter case and checks a minimum argument count. It then parses the
 * positional strings into typed values and calls a private wrapper, which forwards to
 * PortalSetting or, for a restart, to WebServerUtil. A short argument list is only logged as an
 * error. FormatException from int.Parse or bool.Parse is not caught here and reaches the caller.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Settings;
using System;

namespace Zalmevan.Installer
{
    public class PortalSettingsHelper
    {
        /// <summary>
        /// args holds only the action's own parameters, with the command switch and action name
        /// already removed. Values beyond the required count are ignored.
        /// </summary>
        public static void ExecutePortalSettingsAction(string actionName, string[] args)
        {
            // Lowercased, so "UpdateCertificate" and "updatecertificate" select the same case.
            switch (actionName.ToLower())
            {
                case "updatecertificate":
                    // Six positional values: site, port, pfx path, password, host name and current
                    // URL.
                    if (args.Length >= 6)
                    {
                        string siteName = args[0];
                        // A value that is not numeric, such as "443a", throws here before any
                        // setting changes.
                        int port = int.Parse(args[1]);
                        string pfxFilePath = args[2];
                        string certPassword = args[3];
                        string hostName = args[4];
                        string currentUrl = args[5];
                        UpdateCertificate(siteName, port, pfxFilePath, certPassword, hostName, currentUrl);
                    }
                    else
                    {
                        Log.Error("Insufficient arguments for UpdateCertificate.");
                    }
                    break;

                case "enablehttps":
                    // Takes the same leading values as updatecertificate, plus the current port at
                    // index 5, which moves the current URL to index 6.
                    if (args.Length >= 7)
                    {
                        string siteName = args[0];
                        int port = int.Parse(args[1]);
                        string certificatePath = args[2];
                        string certPassword = args[3];
                        string hostName = args[4];
                        int currentPort = int.Parse(args[5]);
                        string currentUrl = args[6];
                        EnableHttps(siteName, port, certificatePath, certPassword, hostName, currentPort, currentUrl);
                    }
                    else
                    {
                        Log.Error("Insufficient arguments for EnableHttps.");
                    }
                    break;

                case "disablehttps":
                    // No certificate path or password here, so the indexes shift: host at 2,
                    // current port at 3, URL at 4.
                    if (args.Length >= 5)
                    {
                        string siteName = args[0];
                        int port = int.Parse(args[1]);
                        string hostName = args[2];
                        int currentPort = int.Parse(args[3]);
                        string currentUrl = args[4];
                        DisableHttps(siteName, port, hostName, currentPort, currentUrl);
                    }
                    else
                    {
                        Log.Error("Insufficient arguments for DisableHttps.");
                    }
                    break;

                case "changeport":
                    if (args.Length >= 6)
                    {
                        string siteName = args[0];
                        int port = int.Parse(args[1]);
                        string hostName = args[2];
                        bool isSecureConnection = bool.Parse(args[3]);
                        int currentPort = int.Parse(args[4]);
                        string currentUrl = args[5];
                        ChangePort(siteName, port, hostName, isSecureConnection, currentPort, currentUrl);
                    }
                    else
                    {
                        Log.Error("Insufficient arguments for ChangePort.");
                    }
                    break;

                case "restartiis":
                    // Only the site name is needed; the app pool to restart comes from
                    // configuration.
                    if (args.Length >= 1)
                    {
                        string siteName = args[0];
                        Log.Info("Calling IIS Restart");
                        RestartIIS(siteName);
                    }
                    else
                    {
                        Log.Error("Insufficient arguments for RestartIIS.");
                    }
                    break;
                // An unknown name is only logged; no action runs.
                default:
                    Log.Error("Invalid action ID.");
                    break;

            }
        }

        private static void UpdateCertificate(string siteName, int port, string pfxFilePath, string certPassword, string hostName, string currentUrl)
        {
            PortalSetting.UpdateCertificate(siteName, port, pfxFilePath, certPassword, hostName, currentUrl);
        }

        private static void EnableHttps(string siteName, int port, string certificatePath, string certPassword, string hostName, int currentPort, string currentUrl)
        {
            PortalSetting.EnableHttps(siteName, port, certificatePath, certPassword, hostName, currentPort, currentUrl);
        }

        private static void DisableHttps(string siteName, int port, string hostName, int currentPort, string currentUrl)
        {
            PortalSetting.DisableHttps(siteName, port, hostName, currentPort, currentUrl);
        }

        private static void ChangePort(string siteName, int port, string hostName, bool isSecureConnection, int currentPort, string currentUrl)
        {
            PortalSetting.ChangePort(siteName, port, hostName, isSecureConnection , currentPort, currentUrl);
        }

        private static void RestartIIS(string siteName)
        {
            // The configured app pool is restarted first, then the named site, so the pool is
            // independent of siteName.
            WebServerUtil.RestartAppPool(InstallationConfig.appPoolName);
            WebServerUtil.RestartIISWebsite(siteName);
        }
    }
}
