/*
 * Keeps an IIS site's bindings and TLS certificate in step with a PortalSettings record, which
 * lives both in a shared cache entry and in a config file. Before EnableHttps or UpdateCertificate
 * attach a certificate through a ServerManager, the verification helpers check it for a private
 * key, the digital-signature key usage, a host name matching a SAN or the CN, and a host that
 * resolves to this machine. DisableHttps and ChangePort rewrite bindings through a ServerManager
 * in the same way. Each of these methods builds a fresh PortalSettings, sets
 * isPortalSettingsChanges after a commit or records an error on failure, saves it with
 * SetOnConfigFile and returns a string-keyed dictionary for the client. After a restart,
 * UpdatePortalSettings and Initialize rebuild the record from the live bindings, while Get loads
 * the config file into the cache once per process and then reads only the cache.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Hooks;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;

using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Essentials.Settings
{
    /// <summary>
    /// Most members are static helpers over IIS, the certificate store and the settings record; the
    /// instance methods IsConfigured and GetActionInfo let the pending-changes flag be offered as a
    /// restart action.
    /// </summary>
    public class PortalSetting : IActionRegistry
    {
        /// <summary>
        /// Minutes. It is used wherever a stored timeout of zero means unset, and as the divisor
        /// that turns minutes into hours in SetSessionTimeout.
        /// </summary>
        public const double DefaultSessionTimeOut = 60;

        /// <summary>
        /// Get the port of the site's https binding if one is configured
        /// </summary>
        /// <param name="siteName">application site name</param>
        /// <returns> return False if no https binding is found or an error occurs else true </returns>
        public static bool TryGetPortIfHttpsConfigured(string siteName,out int port)
        {
            // The out value is 443 on every false return, so callers must check the result before
            // trusting the port.
            port = 443;
            bool status = false;
            if (string.IsNullOrEmpty(siteName))
                return false;

            var serverManager = CreateServerManager();

            if (serverManager == null)
                return false;

            // The Sites indexer looks the site up by name and yields null when no site has that
            // name.
            var site = serverManager.Sites[siteName];
            if (site == null)
                return false;

            // The loop never breaks, so when several https bindings exist the port of the last one
            // in collection order is the one returned.
            foreach (var binding in site.Bindings)
            {
                if (binding.Protocol.Equals("https"))
                {
                    # region Port
                    // Binding information has the form address:port:host, so "*:8443:" splits into
                    // "*", "8443" and an empty host, and element one is the port.
                    string[] bindingComponents = binding.BindingInformation?.Split(":");
                    // A binding with no information ends the search with false, even if an earlier
                    // https binding had already set the port and status.
                    if (bindingComponents is null || bindingComponents.Length == 0)
                        return false;
                    // int.Parse throws on a non-numeric port, and nothing in this method catches
                    // it, so the exception reaches the caller.
                    port = int.Parse(bindingComponents[1]);            
                    status = true;
                    # endregion
                }
            }

            return status;
        }

        public static ServerManager CreateServerManager()
        {
            return new();
        }


        /// <summary>
        /// Get Subject Alternative Names (SAN) List From certificate
        /// </summary>
        /// <param name="cert">X509Certificate2 certificate file</param>
        /// <returns>List of string values</returns>
        private static List<string> GetSubjectAlternativeNames(X509Certificate2 cert)
        {
            // Returns lowercased names, or an empty list when the certificate has no SAN
            // extension.
            var subjectAlternativeNames = new List<string>();
            // Only the first matching extension is read, and Format(true) renders it as multi-line
            // text with one entry per line in a type=value form.
            string sanVal = (from n in cert.Extensions.Cast<X509Extension>()
                             where n.Oid.Value == "2.5.29.17" // Where Oid.Value for Subject Alternative Name is 2.5.29.17
                             select new AsnEncodedData(n.Oid, n.RawData)
                        ).Select(n => n.Format(true)).FirstOrDefault();

            if (sanVal != null)
            {
                // Splitting on every kind of line ending keeps the entries apart whichever
                // separator the formatter used.
                string[] sanValSplit = sanVal.Split(separator: new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (var n in sanValSplit)
                {
                    // The first group is greedy, so group two holds the text after the last '=';
                    // an entry such as "DNS Name=app.example.com" gives "app.example.com", and
                    // lines without '=' leave group two empty and are skipped.
                    GroupCollection matches = Regex.Match(n, "^(.*)=(.*)").Groups;
                    if (matches.Count > 0 && !string.IsNullOrEmpty(matches[2].Value))
                    {
                        // Lowercasing here matches isHostNameMatchesWithCertificate, which
                        // lowercases both sides before comparing.
                        subjectAlternativeNames.Add(matches[2].Value.ToLower());
                    }
                }
            }
            return subjectAlternativeNames;
        }


        /// <summary>
        /// Get common Name (CN) From certificate
        /// </summary>
        /// <param name="subject">The fully qualified distinguished name for the certificate</param>
        /// <returns>CommonName</returns>
        public static string getCommonNameFromCertificate(string subject)
        {
            string cn = null;
            try
            {
                // The subject is split on commas into attributes; for example "CN=portal.local,
                // O=Org" gives "CN=portal.local" and " O=Org".
                string[] subjectAttributes = subject.Split(',');

                foreach (string attribute in subjectAttributes)
                {
                    // The prefix test ignores case and leading spaces, and the first CN attribute
                    // wins; in the example above the result is "portal.local".
                    if (attribute.Trim().StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    {
                        cn = attribute.Trim().Substring(3);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A null subject makes Split throw, and that exception is logged here so the
                // method returns null instead of failing.
                Log.Exception(ex);
            }

            // Null when no CN attribute is present or the subject could not be read.
            return cn;
        }


        /// <summary>
        /// The certificateHostName is compared to see if it matches with certificate Name
        /// </summary>
        /// <param name="certName">existing certificate domain name</param>
        /// <param name="hostName">certificateHostName</param>
        /// <returns>if match return true else false</returns>
        public static bool isHostNameMatchesWithCertificate(string certName, string hostName)
        {
            try
            {
                #region Match the certificate name with the hostName
                // Both sides are lowercased, so the match ignores case; a null certName throws
                // here and lands in the catch below.
                certName = certName.ToLower();
                hostName = hostName.ToLower();
                // A wildcard covers exactly one extra label. With "*.example.com", the domain is
                // "example.com" with one dot: "app.example.com" has two dots and ends with
                // ".example.com", so it matches; "a.b.example.com" has three dots and fails; bare
                // "example.com" lacks the leading dot and fails.
                if (certName.StartsWith("*."))
                {
                    string domainName = certName.Substring(2);
                    return (hostName.EndsWith("." + domainName) && hostName.Count(c => c == '.') == domainName.Count(c => c == '.') + 1);
                }
                #endregion
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Names without a wildcard need an exact match after lowercasing; a wildcard name
            // never reaches this line unless lowercasing failed.
            return hostName == certName;
        }

        /// <summary>
        /// Check if the host name matches the subject Alternative
        /// </summary>
        /// <param name="sanNamesList">List of san domain names</param>
        /// <param name="hostName">certificateHostName</param>
        /// <returns>if match return true else false</returns>
        public static bool isHostNameMatchFoundInSAN(List<string> sanNamesList, string hostName)
        {
            // A null list or null host gives false, and every entry in the list is tested with the
            // wildcard rules above.
            if (sanNamesList != null && hostName != null)
            {
                foreach (var sanName in sanNamesList)
                {
                    if (isHostNameMatchesWithCertificate(sanName, hostName))
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Check if the key usage has usage
        /// </summary>
        /// <param name="cert">X509Certificate2 certificate file</param>
        /// <param name="flag">X509KeyUsageFlags value</param>
        /// <returns>if match return true else false</returns>
        public static bool KeyUsageHasUsage(X509Certificate2 cert, X509KeyUsageFlags flag)
        {
            // Version 1 and 2 certificates carry no extensions, so they are treated as allowing
            // any key usage.
            if (cert.Version < 3)
                return true;
            // Only the first key usage extension is consulted; the flag counts as present when the
            // bitwise AND with it is non-zero.
            var keyUsageExtensions = cert.Extensions.OfType<X509KeyUsageExtension>().ToList();
            if (keyUsageExtensions.Any())
                return (keyUsageExtensions[0].KeyUsages & flag) > 0;
            // A version 3 certificate without a key usage extension is treated as unrestricted.
            return true;
        }


        /// <summary>
        /// Verify the certificate
        /// Check if the certificate contains Private Key
        /// Check if the DigitalSignature exists in the 'Key Usage' Key
        /// Check if the host name provided is matches with either SAN or With CN
        /// Check if the host name resolved to the localMachine
        /// </summary>
        /// <param name="certificatePath">path of the certificate file</param>
        /// <param name="certPassword">certificate password</param>
        /// <param name="certificateHostName">host name entered by user</param>
        public static Dictionary<string, object> VerifyCertificate(string certificatePath,string certPassword,string certificateHostName)
        {
            // Checks run in a fixed order, and the first failing check sets Result. The
            // certificate details and the application endpoint are added only when every check
            // passes and the host resolves to this machine.
            bool isVerificationSuccess = false;
            string result = null;
            List<string> SANNames = new();
            Dictionary<string, object> details = new Dictionary<string, object>();

            try
            {
                // MachineKeySet stores the private key in the machine key store, and PersistKeySet
                // keeps it there after the object goes away. A wrong password or an unreadable
                // file throws, and the catch below returns the exception message as Result.
                var cert = new X509Certificate2(certificatePath, certPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                SANNames = GetSubjectAlternativeNames(cert);
                string CName = getCommonNameFromCertificate(cert.Subject);

                // A certificate without its private key cannot serve TLS, so this check comes
                // first.
                if (!cert.HasPrivateKey)
                {
                    result = "Certificate does not contain Private Key";
                }
                else if (!KeyUsageHasUsage(cert, X509KeyUsageFlags.DigitalSignature))
                {
                    result = "Certificate contains invalid 'Key Usage' value";
                    // Only this branch adds detailedMsg, so the client must treat that key as
                    // optional.
                    string detailedMsg = "Your browser requires ‘Digital Signature’ parameter to be added to your certificate.";
                    details.Add("detailedMsg", detailedMsg);
                }
                else if (certificateHostName != null && SANNames != null && !isHostNameMatchFoundInSAN(SANNames, certificateHostName) && CName != null && !isHostNameMatchesWithCertificate(CName, certificateHostName))
                    result = "Host Name provided is not present in the Certificate";
                else
                {
                    // The name test above reports a mismatch only when a host is given, is not in
                    // the SAN list, and differs from a CN that is not null; every other case
                    // reaches this branch. A null host makes the DNS lookup throw inside
                    // isHostResolvedToLocalMachine, which then returns false.
                    bool isHostResolvedToLocalMachine = PortalSetting.isHostResolvedToLocalMachine(certificateHostName);
                    if (isHostResolvedToLocalMachine)
                    {
                        var portalSetting = Get();
                        isVerificationSuccess = true;
                        details.Add("certificateName", CName);
                        details.Add("certificateCreationTime", cert.NotBefore);
                        details.Add("certificateExpiryTime", cert.NotAfter);
                        details.Add("appEndpoint", portalSetting.isHttpsEnabled ? $"https://{certificateHostName}:{portalSetting.port}" : $"http://{certificateHostName}:{portalSetting.port}");
                        
                        result = "Certificate Uploaded Successfully";
                    }
                    else
                        result = "Host entry not found";
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
                Log.Exception(ex);
            }
            // The uploaded file, and any matching .cert file, is deleted on success and on failure
            // alike, after the certificate has been loaded into memory.
            RemoveCertificateFromPath(certificatePath);
            // isVerificationSuccess and Result are always present in the returned dictionary; the
            // other keys depend on the branch taken.
            details.Add("isVerificationSuccess", isVerificationSuccess);
            details.Add("Result", result);
            return details;
        }


        /// <summary>
        /// Validate the user entered hostname, if hostname resolved to local machine it return true otherwise false
        /// </summary>
        /// <param name="hostName">host name user entered</param>
        /// <returns></returns>
        public static Dictionary<string, object> ValidateHostName(string hostName)
        {
            // The host is saved only when every address it resolves to belongs to this machine;
            // otherwise nothing is stored.
            try
            {
                bool isHostResolvedToLocalMachine = PortalSetting.isHostResolvedToLocalMachine(hostName);
                if (isHostResolvedToLocalMachine)
                {
                    var portalSetting = Get();
                    portalSetting.hostName = hostName;
                    // The endpoint keeps the current scheme and port and only swaps in the new
                    // host name.
                    portalSetting.appEndpoint = portalSetting.isHttpsEnabled ? $"https://{hostName}:{portalSetting.port}" : $"http://{hostName}:{portalSetting.port}";
                    // Set writes both the cache entry and the config file, so the new host
                    // survives a restart.
                    Set(portalSetting);
                    return new Dictionary<string, object>() { { "isVerificationSuccess", true }, { "appEndpoint",portalSetting.appEndpoint }, { "Result", "Verfied successfully" } };
                }
                else
                    return new Dictionary<string, object>() { { "isVerificationSuccess", false }, { "Result", "Host entry not found" } };
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Any failure, including a null record from Get, is reported as a failed
                // verification carrying the exception message.
                return new Dictionary<string, object>() { { "isVerificationSuccess", false }, { "Result", ex.Message } };
            }
        }



        /// <summary>
        /// is HostName Resolved To Local Machine
        /// </summary>
        /// <param name="hostName">user entered host name</param>
        /// <returns>true if resolved to local machine else false</returns>
        public static bool isHostResolvedToLocalMachine(string hostName)
        {
            // False is the default result, so any exception during the lookups below reports the
            // host as not local.
            bool hostNameResolvedLocally = false;
            try
            {

                // An unknown name makes the lookup throw, and the catch turns that into false.
                IPAddress[] hostIPs = Dns.GetHostAddresses(hostName);  // Get the IP addresses of the host

                // The machine's own addresses are limited to IPv4 and IPv6 before they are
                // compared.
                List<IPAddress> localIPs = Dns.GetHostAddresses(Dns.GetHostName())   // Get the IP addresses of the local host
                                            .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork || // IPv4 addresses
                                                    ip.AddressFamily == AddressFamily.InterNetworkV6) // IPv6 addresses
                                            .ToList();
                localIPs.Add(IPAddress.Loopback);  // 127.0.0.1 (IPv4)
                localIPs.Add(IPAddress.IPv6Loopback); // ::1 (IPv6)

                // Check if hostIP is resolved locally
                if (hostIPs.Length > 0 && localIPs.Count > 0)
                {
                    hostNameResolvedLocally = hostIPs.All(ip => localIPs.Contains(ip));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return hostNameResolvedLocally;
        }

        /// <summary>
        /// Remove certificate from my folder
        /// </summary>
        /// <param name="certThumbprint">Thumprint value of certificate</param>
        /// <remarks>Call it after the certificate is attached to binding to avoid unused cert in my folder</remarks>
        public static void RemoveCertificatefromStore(string certThumbprint)
        {
            try
            {
                // Targets the personal store of the local machine, the same store that the binding
                // methods below add certificates to.
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // validOnly is false, so expired or untrusted certificates are found and can be
                // removed too.
                var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, false);

                if (certificates.Count > 0)
                {
                    // Only the first certificate with the thumbprint is removed.
                    store.Remove(certificates[0]);
                    store.Close();
                    Log.Info("Certificate removed successfully.");
                }
                else
                {
                    Log.Info("Certificate not found in the store.");
                }

                store.Close();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Remove certificate from path if exist
        /// </summary>
        /// <param name="pfxFilePath">path of the certificate file</param>
        public static void RemoveCertificateFromPath(string pfxFilePath)
        {
            // ChangeExtension with null strips the extension, so "C:\certs\site.pfx" gives
            // "C:\certs\site.cert".
            string cerFilePath = Path.ChangeExtension(pfxFilePath, null) + ".cert"; // Replace the extension with the cert  extension
            // The .cert file is deleted only when the .pfx file exists. Nothing here catches
            // errors, so a failed delete propagates to the caller.
            if (File.Exists(pfxFilePath))
            {
                // Delete the PFX file itself
                File.Delete(pfxFilePath);
                if (File.Exists(cerFilePath))
                    File.Delete(cerFilePath);
            }
        }


        /// <summary>
        /// Checks the given port already bind with any certificate
        /// </summary>
        /// <param name="siteName">site name</param>
        /// <param name="port">port number</param>
        /// <returns>if certificate attached to the binding for the port return true else false</returns>
        public static bool IsCertificateAttachedToBinding(string siteName, int port)
        {
            // Returns true when no https binding uses the port, and false at the first such
            // binding that has no certificate hash.
            ServerManager serverManager = CreateServerManager();
            Site site = serverManager.Sites[siteName];
            // ToList takes a snapshot of the bindings before the loop walks them.
            foreach (Binding binding in site.Bindings.ToList())
            {
                if (binding.Protocol == "https" && binding.EndPoint.Port == port)
                {
                    if (binding.CertificateHash == null)
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Check if the same certificate is already in use
        /// </summary>
        /// <param name="siteName">site name</param>
        /// <returns></returns>
        public static bool IsCertificateAlreadyInUse(string siteName)
        {
            try
            {
                // Each https binding's hash is compared only with the hash of the https binding
                // just before it, so the result is true when two https bindings in a row share one
                // certificate.
                byte[] lastCert = new byte[100];
                ServerManager serverManager = CreateServerManager();
                Site site = serverManager.Sites[siteName];
                foreach (Binding binding in site.Bindings.ToList())
                {
                    if (binding.Protocol == "https")
                    {
                        // A binding without a hash makes SequenceEqual throw, and the catch then
                        // returns false.
                        if (binding.CertificateHash.SequenceEqual(lastCert))
                            return true;
                        else
                            lastCert = binding.CertificateHash;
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
        /// Update the existing certificate details with the new one
        /// </summary>
        /// <param name="siteName">site name</param>
        /// <param name="port">port number</param>
        /// <param name="pfxFilePath">certificate file path</param>
        /// <param name="certPassword">certificate password</param>
        /// <param name="hostName">host name user entered</param>
        /// <param name="retryUrl">error retry url</param>
        /// <returns>details about the certificate update</returns>
        public static Dictionary<string, object> UpdateCertificate( string siteName, int port, string pfxFilePath, string certPassword, string hostName, string retryUrl)
        {
            // This placeholder is replaced as soon as the certificate loads; if loading throws,
            // the error is recorded on this empty record instead.
            PortalSettings portalSettings = new();
            string result = null;
            Dictionary<string, object> details = new()
            {
                { "isConnectionUpdated",false}
            };
            ServerManager serverManager = CreateServerManager();
            Site site = serverManager.Sites[siteName];
            // The site and binding are looked up before the try block, so a missing site throws to
            // the caller without an error record being saved.
            Binding binding = site.Bindings.FirstOrDefault(b => b.Protocol == "https" && b.EndPoint.Port == port);

            try
            {
                var cert = new X509Certificate2(pfxFilePath, certPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                string CName = getCommonNameFromCertificate(cert.Subject);
                // When no host is supplied, the certificate's CN becomes the host name used in the
                // endpoint and URLs.
                if (hostName == null) { hostName = CName; }
                // The fallback record has https on and the given port; the certificate fields are
                // filled in only after the commit succeeds.
                portalSettings = new(true, port, null, DateTime.MinValue, DateTime.MinValue, hostName);
                if (binding != null)
                {                    
                    // The old hash bytes become the hex thumbprint format the store search
                    // expects, for example bytes AB 01 give "AB01". The thumbprint is kept so the
                    // old certificate can be removed after the switch.
                    string currentCertThumbprint = BitConverter.ToString(binding.CertificateHash).Replace("-", "");


                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    // The store is searched before adding, so the same certificate is never added
                    // twice; after an add the search is repeated to get the store's copy.
                    var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
                    
                    if (certificates.Count == 0) // If already certificate exists it not add
                    {
                        store.Add(cert);
                        certificates = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
                    }
                    store.Close();
                    // The binding now points at the new certificate, and the change takes effect
                    // on the commit that follows.
                    binding.CertificateHash = certificates[0].GetCertHash();


                    serverManager.CommitChanges();

                    // The old certificate is removed only when its thumbprint differs;
                    // re-uploading the same certificate must keep it, because the binding now uses
                    // it.
                    portalSettings.isPortalSettingsChanges = true;

                    // remove existing certificate from store
                    if (!string.Equals(currentCertThumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                        RemoveCertificatefromStore(currentCertThumbprint);
                    // The uploaded file is deleted only on this success path.
                    RemoveCertificateFromPath(pfxFilePath);

                    portalSettings.certificateUsed = CName;
                    portalSettings.certificateCreation = cert.NotBefore;
                    portalSettings.certificateExpiry = cert.NotAfter;
                    portalSettings.appEndpoint = $"https://{hostName}:{port}";
                    result = "SSL Certificate Updated";
                    Log.Info(result);
                    details.Add("isCertificateOnlyChanged", true);
                    details.Add("newUrl", $"https://{hostName}:{port}");
                    details.Add("certificateName", CName);
                    details.Add("certificateCreationTime", cert.NotBefore);
                    details.Add("certificateExpiryTime", cert.NotAfter);
                    // This overwrites the false entry set when the dictionary was created.
                    details["isConnectionUpdated"] = true;
                }
                else
                {
                    // The same port is passed as both the new and the current port, so EnableHttps
                    // builds its fallback record on this port.
                    Log.Info($"Binding not found so creating binding on port:{port}");
                    // When no https binding exists on the port, creating one is delegated to
                    // EnableHttps. That call writes its own settings, and its result is returned.
                    return EnableHttps(siteName, port, pfxFilePath, certPassword, hostName, port, retryUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // On failure Result stays null, isConnectionUpdated stays false, and the saved
                // record carries the error popup data.
                portalSettings.UpdateErrorProps("UpdateCertificate", "An unexpected error occurred while updating the certificate. Please try again or contact support.", ex.Message, retryUrl);
            }
            details.Add("Result", result);

            // Only the config file and the application endpoint are written here; the cache entry
            // read by Get is left as it was.
            SetOnConfigFile(portalSettings);
            return details;
        }


        /// <summary>
        /// Enable HTTPS to the site
        /// </summary>
        /// <param name="siteName">site name</param>
        /// <param name="port">port number</param>
        /// <param name="certificatePath">certificate file </param>
        /// <param name="certPassword">certificate password</param>
        /// <param name="hostName">host name entered user</param>
        /// <param name="currentPort">current port of the application is using</param>
        /// <param name="retryUrl">error retry url</param>
        /// <returns>details showing if the connection has been updated, along with specific error messages related to the selected port.</returns>
        public static Dictionary<string, object> EnableHttps(string siteName, int port, string certificatePath, string certPassword, string hostName, int currentPort, string retryUrl)
        {
            PortalSettings portalSettings = new();
            ServerManager serverManager = CreateServerManager();
            string result = null;
            bool isValidPort = false;
            bool isPortAvailable = true;
            bool isPortUnsafe = false;
            Dictionary<string, object> details = new();
            // The fallback record has https off and the current port, so a failure saves the
            // previous connection state together with the error.
            portalSettings = new(false, currentPort, null, DateTime.MinValue, DateTime.MinValue, hostName);
            try
            {
                // isValidPort becomes true before anything can throw, so it is true whenever the
                // try block is entered.
                isValidPort = true;
                Site site = serverManager.Sites[siteName];
                var cert = new X509Certificate2(certificatePath, certPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                string CName = getCommonNameFromCertificate(cert.Subject);

                // When an https binding already exists on the port, no binding or store change is
                // made and isPortalSettingsChanges stays false.
                Binding binding = site.Bindings.FirstOrDefault(b => b.Protocol == "https" && b.EndPoint.Port == port);
                if (binding == null)
                {
                    Binding httpsBinding = site.Bindings.CreateElement("binding");
                    httpsBinding["protocol"] = "https";
                    // "*:port:" listens on all addresses with no host header.
                    httpsBinding["bindingInformation"] = $"*:{port}:";
                    // The hash is stored as a hex string with the dashes removed, and
                    // certificateStoreName tells IIS to look for it in the personal store.
                    httpsBinding["certificateHash"] = BitConverter.ToString(cert.GetCertHash()).Replace("-", string.Empty);
                    httpsBinding["certificateStoreName"] = "My";

                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    // The certificate is added to the local machine personal store only when it is
                    // not already there, because that is where the binding refers.
                    var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
                    if (certificates.Count == 0)
                    {
                        store.Add(cert);
                    }
                    store.Close();

                    site.Bindings.Add(httpsBinding);

                    // A single commit writes the new binding into the server configuration.
                    serverManager.CommitChanges();

                    portalSettings.isPortalSettingsChanges = true;
                }

                portalSettings.isHttpsEnabled = true;
                portalSettings.port = port;
                portalSettings.certificateCreation = cert.NotBefore;
                portalSettings.certificateExpiry = cert.NotAfter;
                portalSettings.certificateUsed = CName;
                portalSettings.appEndpoint = $"https://{hostName}:{port}";
                details.Add("newUrl", $"https://{hostName}:{port}");
                details.Add("port", port);
                details.Add("certificateName", CName);
                details.Add("certificateCreationTime", cert.NotBefore);
                details.Add("certificateExpiryTime", cert.NotAfter);
                details["isConnectionUpdated"] = true;
                Log.Info(result);
                // The uploaded file is deleted only after the settings are filled in, so a failure
                // earlier in the block leaves it in place.
                RemoveCertificateFromPath(certificatePath);
            }
            catch (Exception ex) // Any Port availability or certificate binding error occured it will be hanlded and sent to client
            {
                result = ex.Message;
                Log.Exception(ex);
                portalSettings.UpdateErrorProps("EnableHttps", "An unexpected error occurred while enabling the https. Please try again or contact support.", ex.Message, retryUrl);
            }
            // isValidPort and Result are added on both paths.
            details.Add("isValidPort", isValidPort);
            details.Add("Result", result);

            // The success record or the error record is saved to the config file in every case.
            SetOnConfigFile(portalSettings);
            return details;
        }


        /// <summary>
        /// Disable Https to the site
        /// </summary>
        /// <param name="siteName">site name</param>
        /// <param name="port">port number</param>
        /// <param name="hostName">host name</param>
        /// <param name="currentPort">current port of the application using</param>
        /// <param name="retryUrl">error retry url</param>
        /// <returns>new url</returns>
        public static Dictionary<string, object> DisableHttps(string siteName, int port, string hostName, int currentPort, string retryUrl)
        {
            PortalSettings portalSettings = new();
            ServerManager serverManager = CreateServerManager();
            string result = null;
            bool isValidPort = false;
            bool isPortAvailable = true;
            bool isPortUnsafe = false;
            Dictionary<string, object> details = new();
            details.Add("isConnectionUpdated", false);
            // The fallback record has https on and the current port, so a failure keeps describing
            // the previous secure state.
            portalSettings = new(true, currentPort, null, DateTime.MinValue, DateTime.MinValue, hostName);
            try
            {
                #region Disable Https
                isValidPort = true;
                Site site = serverManager.Sites[siteName];
                // An existing http binding on the port is reused. Otherwise one is created that
                // listens on all addresses.
                Binding binding = site.Bindings.FirstOrDefault(b => b.Protocol == "http" && b.EndPoint.Port == port);
                // If an http binding on the port already exists, it is reused. The https
                // bindings are removed and committed in either case.
                if (binding == null)
                {
                    Binding httpBinding = site.Bindings.CreateElement("binding");
                    httpBinding["protocol"] = "http";
                    httpBinding["bindingInformation"] = $"*:{port}:";
                    site.Bindings.Add(httpBinding);
                }

                // Every https binding is removed, not only the one on currentPort. The removals
                // are staged on the same ServerManager, so one commit applies them together with
                // the new http binding.
                RemoveAllHttpsBindings(siteName, serverManager);

                serverManager.CommitChanges();
                portalSettings.isPortalSettingsChanges = true;
                portalSettings.isHttpsEnabled = false;
                portalSettings.port = port;
                portalSettings.appEndpoint = $"http://{hostName}:{port}";
                // The success record is saved here, and saved again with the same content after
                // the catch.
                SetOnConfigFile(portalSettings);
                result = $"HTTPS Disabled Successfully";
                details.Add("newUrl", $"http://{hostName}:{port}");
                details.Add("port", port);
                // This overwrites the false entry added before the try.
                details["isConnectionUpdated"] = true;
                #endregion
                Log.Info(result);
            }
            catch (Exception ex)  // Any Port availability error occured it will be hanlded and sent to client
            {
                Log.Exception(ex);
                result = ex.Message;
                portalSettings.UpdateErrorProps("DisableHttps", "An unexpected error occurred while disabling the https. Please try again or contact support.", ex.Message, retryUrl);
            }
            details.Add("isValidPort", isValidPort);
            details.Add("Result", result);

            SetOnConfigFile(portalSettings);
            return details;
        }


        /// <summary>
        /// Change Port to the site
        /// </summary>
        /// <param name="siteName">site name</param>
        /// <param name="port">new port</param>
        /// <param name="hostName">host name</param>
        /// <param name="isSecureConnection">is use https</param>
        /// <param name="currentPort">current port being user by the applciation</param>
        /// <param name="retryUrl">error retry url</param>
        /// <returns>new port to be assigned</returns>
        public static Dictionary<string, object> ChangePort(string siteName, int port, string hostName,  bool isSecureConnection, int currentPort, string retryUrl)
        {
            PortalSettings portalSettings = new();
            ServerManager serverManager = CreateServerManager();
            string result = null;
            bool isValidPort = false;
            Dictionary<string, object> details = new();

            // The fallback keeps the current port and the given scheme, so a failure records an
            // error against the old address.
            portalSettings = new(isSecureConnection, currentPort, null, DateTime.MinValue, DateTime.MinValue, hostName);
            
            try
            {
                isValidPort = true;

                Site site = serverManager.Sites[siteName];
                // Both lookups match on port only, whatever the protocol. When no binding uses
                // currentPort, binding is null, reading its Protocol throws, and the catch records
                // an error.
                Binding binding = site.Bindings.FirstOrDefault(b => b.EndPoint.Port == currentPort);
                Binding binding2 = site.Bindings.FirstOrDefault(b => b.EndPoint.Port == port);               
                // When any binding already uses the target port, no binding change is made; only
                // the endpoint and port in the settings are updated.
                if (binding2 == null) // If Port number found then no need to change further
                {
                    Binding newBinding = site.Bindings.CreateElement("binding");
                    // The new binding copies the protocol of the binding on the current port.
                    newBinding["protocol"] = binding.Protocol;
                    newBinding["bindingInformation"] = $"*:{port}:";
                    if (binding.Protocol == "https")
                    {
                        X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.ReadWrite);
                        newBinding["certificateStoreName"] = "My";
                        // The certificate is carried over by looking up the current hash in the
                        // personal store. If it is not found there, the new https binding gets no
                        // certificate.
                        string currentCertThumbprint = BitConverter.ToString(binding.CertificateHash).Replace("-", "");
                        var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, currentCertThumbprint, false);
                        if (certificates.Count != 0)
                        {
                            newBinding.CertificateHash = certificates[0].GetCertHash();
                        }
                        store.Close();
                    }
                    site.Bindings.Add(newBinding);
                    // The old binding is removed only for secure connections; for http, the
                    // binding on currentPort stays, so the site keeps listening on both ports.
                    if(isSecureConnection) 
                    {
                        RemoveBinding(siteName, serverManager, "https", currentPort);
                    }

                    // One commit applies both the added binding and any removal.
                    serverManager.CommitChanges();

                    portalSettings.isPortalSettingsChanges = true;
                }
                // The scheme of the new URL follows isSecureConnection, not the protocol of the
                // binding that was copied.
                if (isSecureConnection)
                {
                    details.Add("newUrl", $"https://{hostName}:{port}");
                    portalSettings.appEndpoint = $"https://{hostName}:{port}";
                }
                else
                {
                    details.Add("newUrl", $"http://{hostName}:{port}");
                    portalSettings.appEndpoint = $"http://{hostName}:{port}";
                }
                portalSettings.port = port;
                details.Add("port", port);
                details["isConnectionUpdated"] = true;
                result = $"Port changed to {port}";
                Log.Info(result);
            }
            catch (Exception ex)  // Any Port availability error occured it will be hanlded and sent to client
            {
                result = ex.Message;
                Log.Exception(ex);
                portalSettings.UpdateErrorProps("ChangePort", $"An unexpected error occurred while changing the port to {port}. Please try again or contact support.", ex.Message, retryUrl);

            }
            details.Add("isValidPort", isValidPort);
            details.Add("Result", result);

            SetOnConfigFile(portalSettings);
            return details;
        }


        /// <summary>
        /// Port validation for the use entered port to use it for https or http
        /// </summary>
        /// <param name="port">user entered port</param>
        /// <param name="isSecureConnection">is secure connection</param>
        /// <returns></returns>
        public static Dictionary<string, object> PortValidation(int port, bool isSecureConnection)
        {
            string result = string.Empty;
            Dictionary<string, object> details = new();
            bool isValidPort = false;
            // Both port checks run before the range test, even for a port outside 1 to 65535.
            bool isPortAvailable = NetworkUtil.IsPortAvailable(port);
            bool isPortUnsafe = WebServerUtil.isPortRestricted(port);

            // The checks run in order (range, reserved port, in use, restricted), and the first
            // failure sets Result. For example, https on port 80 gets the reserved-port message
            // even when port 80 is free.
            if (port < 1 || port > 65535)
            {
                result = $"Please choose a port number between 1 and 65535";
            }
            else if ((isSecureConnection && port == 80) || ( !isSecureConnection && port == 443) )
            {
                result = $"Port {port} can't be used!";
                string detailedMsg = (isSecureConnection && port == 80) ? "Port 80 is reserved for HTTP connections. Please choose a different port." : "Port 443 is reserved for HTTPS connections. Please choose a different port to continue using HTTP.";
                details.Add("detailedMsg", detailedMsg);
            }
            else if (!isPortAvailable)
                result = $"Port {port} is already in use!";
            else if (isPortUnsafe )
            {
                result = $"Port {port} is unsafe. Choose a different port.";
                // Add key, value that retrieves unsafe ports
                var unsafePorts = WebServerUtil.RestrictedPorts();
                // The restricted port list is returned so the client can show which ports to
                // avoid.
                details.Add("UnsafePorts", unsafePorts);
            }
            else
            {
                isValidPort = true;
            }

            // Result is an empty string when the port is valid.
            details.Add("isValidPort", isValidPort);
            details.Add("Result", result);
            return details;
        }


        public static int GetAvailablePort(string protocol)
        {
            // The search starts at 443 for https, compared without regard to case, and at 8000 for
            // any other protocol, then moves up one port at a time. If 8000 and 8001 are busy, the
            // result is 8002.
            int initialPort = protocol.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 8000;
            int availablePort = initialPort;

            while (!IsPortAvailable(availablePort))
            {
                availablePort++;
            }

            return availablePort;
        }

        private static bool IsPortAvailable(int port)
        {
            // A port counts as free only when no active TCP listener and no active TCP connection
            // uses it locally; UDP use is not checked.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] tcpListeners = ipGlobalProperties.GetActiveTcpListeners();
            TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();

            return !tcpListeners.Any(l => l.Port == port) && !tcpConnections.Any(c => c.LocalEndPoint.Port == port);
        }

        private static void RemoveAllHttpsBindings(string siteName, ServerManager serverManager)
        {
            // Removals are only staged on the given ServerManager; the caller must call
            // CommitChanges for them to take effect.
            Site site = serverManager.Sites[siteName];

            // ToList takes a copy, so bindings can be removed from the live collection while the
            // loop runs.
            foreach (Binding binding in site.Bindings.ToList())
            {
                if (binding.Protocol == "https")
                {
                    site.Bindings.Remove(binding);
                    Log.Info($"Binding removed. Port: {binding.EndPoint.Port}");
                }
            }
        }

        private static void RemoveBinding(string siteName, ServerManager serverManager, string protocol, int port)
        {
            Site site = serverManager.Sites[siteName];
            // Only the first binding that matches both protocol and port is removed, and like
            // RemoveAllHttpsBindings it is not committed here.
            Binding bindingToRemove = site.Bindings
            .Where(x => x.Protocol == protocol && x.EndPoint.Port == port)
            .FirstOrDefault();

            if (bindingToRemove != null)
            {
                site.Bindings.Remove(bindingToRemove);
                Log.Info($"Binding removed. Port: {bindingToRemove.EndPoint.Port}");
            }
        }


        /// <summary>
        /// Set session timeout
        /// </summary>
        /// <param name="timeout">timeout in minutes</param>
        /// <returns></returns>
        public static Dictionary<string, object> SetSessionTimeout(int timeout)
        {
            Dictionary<string, object> details = new();
            string result = null;
            bool isSessionTimeoutUpdated = false;
            try
            {
                // Both bounds are inclusive, so 5 and 1440 are accepted.
                if (timeout < 5 || timeout > 1440) // 5 minutes (min), 1440 minutes (max)
                {
                    result = "Choose a session duration between 5 minutes and 24 hours (1440 minutes) to continue.";
                }
                else
                {
                    
                        // The cookie expiration is updated first, and the session is then rebuilt
                        // from the stored object. The timeout is saved only when both steps
                        // succeed.
                        if (FormsAuthenticationHooks.UpdateCookieExpirationTime(TimeSpan.FromMinutes(timeout)))
                            if (AppAuthenticator.CreateSessionFromStoredObject())
                            {
                                var portalSetting = Get();
                                portalSetting.sessionTimeout = timeout;
                                // Only the config file is written here; the object came from Get,
                                // so it is the record the cache returned.
                                SetOnConfigFile(portalSetting);
                                // Minutes are converted to hours: 30 gives 0.5, which takes the
                                // minutes message; 90 gives 1.5, which becomes "1 hour and 30
                                // minutes (90 minutes)"; 120 gives 2, which becomes "2 hour (120
                                // minutes)".
                                double hour = (timeout / DefaultSessionTimeOut);
                                if (hour < 1)
                                    result = $"Your session timeout is set to {timeout} minutes";
                                else if ((hour % 1) != 0)
                                {
                                    // TimeSpan splits a fractional hour into whole hours and
                                    // minutes, so 1430 minutes gives 23.83 hours, shown as 23
                                    // hours and 50 minutes.
                                    TimeSpan t = TimeSpan.FromHours(hour);
                                    result = $"Your session timeout is set to {t.Hours} hour and {t.Minutes} minutes ({timeout} minutes)";
                                }
                                else
                                    result = $"Your session timeout is set to {hour} hour ({timeout} minutes)";

                                // Only this path reports success; the failure branches below leave
                                // the flag false.
                                isSessionTimeoutUpdated = true;
                            }
                            else
                            { result = "session timeout set failed..."; }
                        else
                        { result = "session timeout set failed..."; }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                result = ex.Message;
            }
            // isSessionTimeoutUpdated and Result are returned on every path, including validation
            // and exception failures.
            details.Add("isSessionTimeoutUpdated", isSessionTimeoutUpdated);
            details.Add("Result", result);
            return details;
        }


        /// <summary>
        /// Try Get sessionTimeout from cache, if not set return default value
        /// </summary>
        /// <param name="timeOut">out parameter - default will be returned if session not found in cache</param>
        /// <returns> @True - if time out found in cache
        ///             @False - if default value was set</returns>
        public static bool TryGetSessionTimeOut(out double timeOut)
        {
            try
            {
                var portalSetting = Get();
                timeOut = portalSetting.sessionTimeout;
                // A stored zero means unset and becomes 60, yet the method still returns true in
                // that case.
                timeOut = portalSetting.sessionTimeout == 0 ? DefaultSessionTimeOut : portalSetting.sessionTimeout;
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // A null record from Get throws when it is read and ends here, which yields the
                // default with false.
                timeOut = DefaultSessionTimeOut;
                return false;
            }
        }


        /// <summary>
        /// Get sessionTimeout from cache
        /// </summary>
        /// <param name="timeout">out parameter</param>
        /// <returns> @True - if time out found in cache
        ///             @False - if default value was set</returns>
        public static bool TimeOutSettingsFromCache(out TimeSpan timeout)
        {
            try
            {
                PortalSetting.PortalSettings portalSetting = PortalSetting.Get();
                // Unlike TryGetSessionTimeOut, no default is substituted, so a stored zero gives a
                // zero TimeSpan and false.
                timeout = TimeSpan.FromMinutes(portalSetting.sessionTimeout);
                return portalSetting.sessionTimeout != 0;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                timeout = TimeSpan.FromMinutes(0);
                return false;
            }
        }


        /// <summary>
        /// Intiliaze the portal setting editable fields
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // The record is rebuilt from the live bindings of the installed site. If the site
                // or its bindings cannot be read, the exception is logged and nothing is saved.
                PortalSettings portalSettings = new();
                ServerManager serverManager = CreateServerManager();

                Site site = serverManager.Sites[InstallationConfig.siteName];
                // The first https binding wins, and its port becomes the portal port.
                Binding httpsBinding = site.Bindings.Where(x => x.Protocol == "https").FirstOrDefault();
                if (httpsBinding != null)
                {
                    // Every local machine store is searched for the binding's certificate.
                    X509Certificate2? cert = GetCertificateByHash(httpsBinding.CertificateHash);
                    // With no certificate found, https is still marked on but the certificate
                    // fields stay empty. The session timeout comes from the cookie expiration, in
                    // minutes.
                    if (cert is not null)
                        portalSettings = new(true, httpsBinding.EndPoint.Port, getCommonNameFromCertificate(cert.Subject), cert.NotBefore, cert.NotAfter, sessionTimeout: FormsAuthenticationHooks.GetExpirationTime().TotalMinutes);
                    else
                        portalSettings = new(true, httpsBinding.EndPoint.Port, null, DateTime.MinValue, DateTime.MinValue, sessionTimeout: FormsAuthenticationHooks.GetExpirationTime().TotalMinutes);

                }
                else
                {
                    // With no https binding, the port of the last binding is used. A site with no
                    // bindings at all makes LastOrDefault null, so reading its port throws.
                    portalSettings = new(false, site.Bindings.LastOrDefault().EndPoint.Port, null, DateTime.MinValue, DateTime.MinValue, sessionTimeout: FormsAuthenticationHooks.GetExpirationTime().TotalMinutes);
                }
                // The previous error record is carried over so that a failure recorded before a
                // restart is still shown. Get may load the config file into the cache on its first
                // call.
                var originalPortSettings = Get();
                if (originalPortSettings is not null)
                {
                    portalSettings.error = originalPortSettings.error;
                }

                // Reads the public endpoint from the app config.
                ApplyPublicEndpointFromConfig(portalSettings);

                // Set writes both the cache and the file; the new record has
                // isPortalSettingsChanges false.
                Set(portalSettings);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        private static void ApplyPublicEndpointFromConfig(PortalSettings portalSettings)
        {
            // usePublicEndpoint is read only when proxyAppEndpoint is configured; without it, both
            // fields are reset.
            if (AppConfig.HasConfig("proxyAppEndpoint"))
            {
                portalSettings.publicEndpoint = AppConfig.ReadConfig<string>("proxyAppEndpoint");
                portalSettings.usePublicEndpoint = AppConfig.ReadConfig<bool>("usePublicEndpoint");
                Log.Info($"Public endpoint updated. {portalSettings.publicEndpoint}|{portalSettings.usePublicEndpoint}");
            }
            else
            {
                portalSettings.publicEndpoint = string.Empty;
                portalSettings.usePublicEndpoint = false;
            }
        }

        /// <summary>
        /// The path is built from the installed root macro with environment variables expanded, so
        /// it is fixed once when the class is loaded.
        /// </summary>
        public static readonly string PortalSettingConfigFileLocation = @$"{EnvironmentUtil.ExpandEnvironmentVariablesWithFallback($"{ProductFolder.installedRootMacro}\\config\\portal\\portal-settings.config")}";
        /// <summary>
        /// Reads the file directly, not the cache; a missing file or a zero timeout gives 60
        /// minutes.
        /// </summary>
        public static double GetSessionTimeOutFromConfigFile()
        {
            PortalSettings portalSettings = GetFromConfigFile();
            if (portalSettings != null && portalSettings.sessionTimeout != 0)
            {
                return portalSettings.sessionTimeout;
            }

            return DefaultSessionTimeOut;
        }

        /// <summary>
        /// A record of the portal's connection state, written whole by SetOnConfigFile and read
        /// back by GetFromConfigFile.
        /// </summary>
        [Serializable]
        public class PortalSettings
        {
            /// <summary>
            /// A process-wide flag: Get loads the file into the cache only while it is true and
            /// then clears it.
            /// </summary>
            public static bool FetchFromConfigFile = true;
            public static bool UpdatePortalSettingsChangesTaskTriggered = false;

            public bool isHttpsEnabled;
            public int port;
            public string? appEndpoint;

            public string publicEndpoint;
            public bool usePublicEndpoint;

            public string? certificateUsed;

            public string hostName;
            public DateTime certificateCreation;
            public DateTime certificateExpiry;
            public double sessionTimeout;

            /// <summary>
            /// UTC and local times of when the record was built or last refreshed.
            /// </summary>
            public DateTime lastUpdatedTime;
            public DateTime lastUpdatedLocalTime;
            /// <summary>
            /// Set to true after a binding change is committed, and cleared when
            /// UpdatePortalSettings finds a matching binding. IsConfigured reports it from the
            /// file.
            /// </summary>
            public bool isPortalSettingsChanges;
            /// <summary>
            /// The full constructor sets a success value with no popup; UpdateErrorProps replaces
            /// it with a failure that shows a popup.
            /// </summary>
            public PortalSettingsError error;

            public class PortalSettingsError
            {
                /// <summary>
                /// When true, the client is expected to show the error popup; the full constructor
                /// sets it false and UpdateErrorProps sets it true.
                /// </summary>
                public bool showErrorPopUp;

                public bool isSuccessfull;

                public string errorActionName;

                public string errorDescription;

                public string errorMessage;

                public string retryUrl;

                /// <summary>
                /// isSuccessfull is the inverse of showErrorPopUp in both places this class creates
                /// an error value.
                /// </summary>
                public PortalSettingsError(bool showErrorPopUp, bool isSuccessfull, string errorActionName, string errorDescription, string errorMessage, string retryUrl)
                {
                    this.showErrorPopUp = showErrorPopUp;
                    this.isSuccessfull = isSuccessfull;
                    this.errorDescription = errorDescription;
                    this.errorMessage = errorMessage;
                    this.retryUrl = retryUrl;
                    this.errorActionName = errorActionName;
                }
            }

            /// <summary>
            /// Leaves every field at its default, including a null error, unlike the full
            /// constructor.
            /// </summary>
            public PortalSettings()
            {
            }


            /// <summary>
            /// Update few details of the portal settings
            /// </summary>
            /// <param name="isHttpsEnabled">is using https</param>
            /// <param name="port">port number user using</param>
            /// <param name="certificateUsed">common name of the certificate being user</param>
            /// <param name="certificateCreation">certificate creation date</param>
            /// <param name="certificateExpiry">certificate expire date</param>
            /// <param name="hostName">host name of the application</param>
            /// <param name="sessionTimeout">session timeout value</param>
            public PortalSettings(bool isHttpsEnabled, int port, string? certificateUsed, DateTime certificateCreation, DateTime  certificateExpiry, string? hostName = null, double sessionTimeout =0)
            {
                this.isHttpsEnabled = isHttpsEnabled;
                this.port = port;
                this.certificateUsed = certificateUsed;
                this.certificateCreation = certificateCreation;
                this.certificateExpiry = certificateExpiry;
                // A non-zero argument wins; otherwise the value comes from the saved file, and 0
                // when there is no file. For example, passing 0 while the file holds 30 gives 30.
                this.sessionTimeout = sessionTimeout != 0 ? sessionTimeout: GetFromConfigFile() != null ? GetFromConfigFile().sessionTimeout : 0;
                this.lastUpdatedTime = DateTime.UtcNow;
                this.lastUpdatedLocalTime = DateTime.Now;
                this.error = new(false, true, string.Empty, string.Empty, string.Empty, string.Empty);
                // An empty or null host falls back to the machine's network name.
                this.hostName = hostName.IsNullOrEmpty()? NetworkUtil.GetComputerNetworkName(): hostName;
                this.appEndpoint = isHttpsEnabled ? $"https://{this.hostName}:{port}": $"http://{this.hostName}:{port}";
            }

            /// <summary>
            /// Marks the record as failed, with a popup and the retry URL.
            /// </summary>
            public void UpdateErrorProps(string errorActionName, string errorDescription, string errorMessage, string retryUrl)
            {
                this.error = new PortalSettingsError(true, false, errorActionName, errorDescription, errorMessage, retryUrl);
            }
        }

        /// <summary>
        /// Get the portal settings from cache, loading them from the config file on first use.
        /// </summary>

        public static PortalSettings? Get()
        {
            // The first call in a process copies the file into the cache and clears the flag;
            // later calls read only the cache. The flag is cleared even when there is no file, and
            // then the cache result may be null.
            PortalSettings? portalSettings = null;
            if (PortalSettings.FetchFromConfigFile)
            {
                portalSettings = GetFromConfigFile();

                if (portalSettings is not null)
                {
                    // Set also rewrites the file with the content just read from it.
                    Set(portalSettings);
                }

                PortalSettings.FetchFromConfigFile = false;
            }
            // A cached value that is not a PortalSettings makes this cast throw.
            portalSettings = (PortalSettings)CacheManager.Get("Portal-Settings");
            return portalSettings;
        }

        public static PortalSettings.PortalSettingsError GetErrorObject()
        {
            // Null when no settings exist in the cache or the file.
            var portalSettings = Get();
            if (portalSettings is not null)
            {
                return portalSettings.error;
            }
            return null;
        }

        /// <summary>
        /// Store portal settings in cache and in the config file.
        /// </summary>
        /// <param name="portalSettings"></param>

        public static void Set(PortalSettings portalSettings)
        {
            // The cache entry is written first, then the file and the application endpoint.
            CacheManager.Put("Portal-Settings", portalSettings, true);
            SetOnConfigFile(portalSettings);
            Log.Enabled("Portal-Settings Updated");
        }


        /// <summary>
        /// Set the new Portal Settings to config file
        /// </summary>
        /// <param name="portalSettings"></param>
        public static void SetOnConfigFile(PortalSettings portalSettings)
        {
            // The whole record is logged as JSON together with the file path.
            Log.Info("File location:" + PortalSettingConfigFileLocation + " \nPortalSettings:" + portalSettings.ToJsonString());

            // The application endpoint is also kept in the main app config. If the normal update
            // fails, that file is loaded, edited and saved directly, then AppConfig is initialized
            // again with true.
            if (!AppConfig.UpdateConfig("appEndpoint", portalSettings.appEndpoint))
            {
                Log.Info("Can't able to update appendpoint using AppConfig.UpdateConfig so updating directly by ConfigHelper");
                var adWebConfig = ConfigHelper.Load(AppConfig.FileLocation);
                if (adWebConfig is not null)
                {
                    adWebConfig["appEndpoint"] = portalSettings.appEndpoint;
                    ConfigHelper.Save(AppConfig.FileLocation, adWebConfig);
                    AppConfig.Initialize(true);
                }
            }

            // The whole record is saved to the portal settings file.
            ConfigHelper.SaveAsObject(PortalSettingConfigFileLocation, portalSettings);
        }

        public static PortalSettings? GetFromConfigFile()
        {
            return ConfigHelper.Load<PortalSettings>(PortalSettingConfigFileLocation);
        }

        public bool IsConfigured()
        {
            // Reads the file rather than the cache, so it sees the flag as last saved by the
            // binding methods.
            return IsPortalSettingsChanges();
        }

        public ActionInfo GetActionInfo()
        {
            // HasProgress is false, so this restart action offers no progress reporting.
            return new ActionInfo
            {
                Name = "Restart",
                Title = "ZalmeVan has applied the recent changes made to the portal settings and its restarting. This may take a few minutes. Please wait for the loading process to complete.",
                action = ConfiguredAction.PortalSetting,
                Description = "applied the recent changes made to the portal settings",
                HasProgress = false };
        }

        public static bool IsPortalSettingsChanges()
        {
            // A missing file is logged as an error and treated as no pending changes.
            PortalSettings portalSettings = GetFromConfigFile();
            if (portalSettings == null)
            {
                Log.Error("Portal settings data returned as empty");
                return false;
            }
            return portalSettings.isPortalSettingsChanges;
        }

        private static void UpdatePotalSettingsChangesStatus()
        {
            // Clears the pending-changes flag and saves it to both the cache and the file; a
            // missing file makes the record null and the write throw.
            PortalSettings portalSettings = GetFromConfigFile();
            portalSettings.isPortalSettingsChanges = false;
            Set(portalSettings);
        }


        /// <summary>
        /// Update the portal settings after portal restarted
        /// </summary>
        public static void UpdatePortalSettings()
        {
            try
            {
                ServerManager serverManager = CreateServerManager();
                Site site = serverManager.Sites[InstallationConfig.siteName];
                // The record comes from the cache, or from the file on the first call in the
                // process; with no record at all, the settings are rebuilt from the bindings.
                PortalSettings currentPortalSettingsInDB = Get() ; // Existing portal settings
                if (currentPortalSettingsInDB == null)
                {
                    Initialize();
                }
                else
                {
                    /**
                     * update the portal settings only if the below condition are met.
                     *
                     * 1. if the user is restarting the portal via Restart Portal menu in Portal Settings page.
                     * 2. Https is enabled and binding exist for the given http port
                     * 3. If the site is reset by user manually.
                     */
                    Binding currentBinding = site.Bindings
                                                 .Where(x => x.Protocol == (currentPortalSettingsInDB.isHttpsEnabled ? "https" : "http") && x.EndPoint.Port == currentPortalSettingsInDB.port)
                                                 .FirstOrDefault();

                    // currentBinding is the binding matching the saved scheme and port. When the
                    // record says http but any https binding now exists, the record is rebuilt so
                    // that https is picked up.
                    if (!currentPortalSettingsInDB.isHttpsEnabled && site.Bindings.Where(x => x.Protocol == "https").FirstOrDefault() != null) // Https binding exist for http port now while restarting the portal then re initial the portal settings
                    {
                        Log.Info($"HTTPS binding found. Updating portal settings to enable HTTPS. Current portal isHttpsEnabled: {currentPortalSettingsInDB.isHttpsEnabled}, current portal port: {currentPortalSettingsInDB.port}");
                        Initialize();
                    }
                    else if (currentBinding != null) // case 1 & 3: if binding already exists for the given port
                    {
                        Log.Info($"Portal settings binding found. Updating cert details, isHttpsEnabled:{currentPortalSettingsInDB.isHttpsEnabled}, port:{currentPortalSettingsInDB.port}");

                        // Certificate fields are refreshed only for https; when the certificate
                        // cannot be found, the old values are kept.
                        if (currentBinding.Protocol.Equals("https"))
                        {
                            Log.Info("Updating certificate info in portal settings");
                            X509Certificate2 cert = GetCertificateByHash(currentBinding.CertificateHash);
                            if (cert is not null)
                            {
                                currentPortalSettingsInDB.certificateUsed = getCommonNameFromCertificate(cert.Subject);
                                currentPortalSettingsInDB.certificateCreation = cert.NotBefore;
                                currentPortalSettingsInDB.certificateExpiry = cert.NotAfter;
                            }
                        }
                        // The timeout is re-read from the cookie expiration, and the pending flag
                        // is cleared because the saved binding is live.
                        currentPortalSettingsInDB.sessionTimeout = FormsAuthenticationHooks.GetExpirationTime().TotalMinutes;
                        currentPortalSettingsInDB.lastUpdatedTime = DateTime.UtcNow;
                        currentPortalSettingsInDB.lastUpdatedLocalTime = DateTime.Now;
                        currentPortalSettingsInDB.isPortalSettingsChanges = false;
                        ApplyPublicEndpointFromConfig(currentPortalSettingsInDB);
                        Set(currentPortalSettingsInDB);
                    }
                    else // case 2: port migration occured. Re init portal settings on data
                    {
                        Log.Info($"Portal settings binding not found so updating anyone of available binding as portal settings binding, isHttpsEnabled:{currentPortalSettingsInDB.isHttpsEnabled}, port:{currentPortalSettingsInDB.port}");
                        // The saved binding no longer exists, so the record is rebuilt from
                        // whichever bindings the site has now.
                        Initialize();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static X509Certificate2? GetCertificateByHash(byte[] certificateHash)
        {
            // The hash bytes become a hex thumbprint without dashes, which is the form the store
            // search expects.
            string certificateThumbprint = BitConverter.ToString(certificateHash)?.Replace("-", "");

            // Every store name is searched in the local machine location, in enum order, and the
            // first match is returned.
            StoreName[] stores = (StoreName[])Enum.GetValues(typeof(StoreName));
            foreach (StoreName storeName in stores)
            {
                var store = new X509Store(storeName, StoreLocation.LocalMachine);
                // The store is opened read-only, since it is only searched here.
                store.Open(OpenFlags.ReadOnly);
                var cert = store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbprint, false)
                            .FirstOrDefault();
                store.Close();

                if (cert != null)
                    return cert;
            }
            // Logs the thumbprint when no store holds the certificate, and returns null.
            Log.Error("Certficate not found, Thumbprint:" + certificateThumbprint);
            return null;
        }

        private static void AddUrlRewriteRule(ServerManager serverManager, string siteName, int httpsPort)
        {
            // Makes sure the rewrite module is present first. The rule added below is only staged
            // on serverManager, so the caller must call CommitChanges.
            CheckAndInstallUrlRewriteModule();
            var site = serverManager.Sites[siteName];
            if (site == null)
            {
                Log.Error($"Site {siteName} not found.");
                return;
            }

            var config = site.GetWebConfiguration();
            var rewriteSection = config.GetSection("system.webServer/rewrite/rules");
            var rewriteRulesCollection = rewriteSection.GetCollection();

            // Add HTTP to HTTPS rewrite rule
            var httpsRuleElement = rewriteRulesCollection.CreateElement("rule");
            httpsRuleElement["name"] = "HTTP_TO_HTTPS";
            // stopProcessing keeps later rules from running on a request that this rule redirects.
            httpsRuleElement["stopProcessing"] = true;

            var httpsMatchElement = httpsRuleElement.ChildElements["match"];
            httpsMatchElement["url"] = @"(.*)";

            var httpsConditionsElement = httpsRuleElement.ChildElements["conditions"];
            var httpsConditionsCollection = httpsConditionsElement.GetCollection();
            var httpsConditionElement = httpsConditionsCollection.CreateElement("add");
            httpsConditionElement["input"] = "{HTTPS}";
            // The condition matches only when the HTTPS server variable is OFF, which means plain
            // http requests.
            httpsConditionElement["pattern"] = @"^OFF$";
            httpsConditionsCollection.Add(httpsConditionElement);

            var httpsActionElement = httpsRuleElement.ChildElements["action"];
            httpsActionElement["type"] = "Redirect";
            httpsActionElement["url"] = @$"https://{{SERVER_NAME}}:{httpsPort}";
            // Permanent makes the rewrite module send a 301 redirect, and appendQueryString keeps
            // the query string.
            httpsActionElement["redirectType"] = "Permanent";
            httpsActionElement["appendQueryString"] = true;

            rewriteRulesCollection.Add(httpsRuleElement);

            Log.Info("URL Rewrite rule added successfully.");
        }

        private static void RemoveUrlRewriteRule(ServerManager serverManager, string siteName)
        {
            // Unlike AddUrlRewriteRule, this method commits its own change as soon as the rule is
            // found.
            CheckAndInstallUrlRewriteModule();
            var site = serverManager.Sites[siteName];
            if (site == null)
            {
                Console.WriteLine($"Site {siteName} not found.");
                return;
            }

            var config = site.GetWebConfiguration();
            var rewriteSection = config.GetSection("system.webServer/rewrite/rules");
            var rewriteRulesCollection = rewriteSection.GetCollection();

            string ruleName = "HTTP_TO_HTTPS";
            // Only the first rule with this name is removed, and the method returns straight after
            // the commit.
            for (int i = 0; i < rewriteRulesCollection.Count; i++)
            {
                var ruleElement = rewriteRulesCollection[i];
                if (ruleElement["name"].ToString() == ruleName)
                {
                    rewriteRulesCollection.Remove(ruleElement);
                    serverManager.CommitChanges();
                    Log.Info("URL Rewrite rule removed successfully.");
                    return;
                }
            }

            Log.Error($"URL Rewrite rule '{ruleName}' not found.");
        }

        private static void CheckAndInstallUrlRewriteModule()
        {
            try
            {
                // Any failure, including an exception rethrown by the install, is logged and not
                // passed on.
                if (!IsUrlRewriteInstalled())
                {
                    InstallUrlRewriteModule();
                }
                else
                {
                    Log.Info("URL Rewrite module already installed.");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static bool IsUrlRewriteInstalled()
        {
            try
            {
                // Uses its own ServerManager, disposed by the using block, so the caller's pending
                // changes are not touched.
                using (var serverManager = new ServerManager())
                {
                    // Looks in the global modules of the application host configuration for an
                    // entry named RewriteModule, ignoring case.
                    ConfigurationSection rewriteSection = serverManager.GetApplicationHostConfiguration().GetSection("system.webServer/globalModules");
                    ConfigurationElementCollection rewriteRulesCollection = rewriteSection.GetCollection();

                    foreach (ConfigurationElement rewriteRulesElement in rewriteRulesCollection)
                    {
                        if (rewriteRulesElement.Attributes["name"].Value.ToString().Equals("RewriteModule", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error while reading the configuration is treated as not installed.
                Log.Exception(ex, "An error occurred while checking if URL Rewrite module is installed: " + ex.Message);
            }
            return false;
        }

        private static void InstallUrlRewriteModule()
        {
            try
            {
                string filePath = ProductFolder.configRoot + @"\essentials\IIS\Url_Rewrite_Module.msi";
                ProcessStartInfo msiExecInfo = new ProcessStartInfo("msiexec.exe");
                // msiexec installs the packaged installer silently with /quiet and /norestart, and
                // the call below waits for it to finish.
                msiExecInfo.Arguments = "/i \"" + filePath + "\" /quiet /norestart";
                msiExecInfo.UseShellExecute = false;
                msiExecInfo.CreateNoWindow = true;

                using (Process process = Process.Start(msiExecInfo))
                {
                    process.WaitForExit();

                    // A non-zero exit code is only logged, so the caller goes on as if the module
                    // were present.
                    if (process.ExitCode == 0)
                    {
                        Log.Info("URL Rewrite module installed successfully.");
                    }
                    else
                    {
                        Log.Info($"Failed to install URL Rewrite module. Exit code: {process.ExitCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "An error occurred during installation: " + ex.Message);
                // Start failures are wrapped in a new exception; CheckAndInstallUrlRewriteModule
                // catches and logs it.
                throw new Exception("An error occurred during Url Rewrite module installation: " + ex.Message);
            }
        }
    }
}
