/*
 * Exposes HTTP endpoints under api/product/settings that let a super administrator read and change
 * product-wide settings: proxy, CSV delimiter, update channel, white-label branding, portal port,
 * HTTPS certificates and session timeout. Simple settings go straight to AppConfig, PortalSetting
 * or ProductConfig, mostly behind demo-mode and super-admin checks, and changes are reported to
 * Tracker. Port and certificate changes are not applied in-process; they are handed to
 * installer.exe in the webapp folder, with free-form arguments wrapped by QuoteArgument. Uploaded
 * certificates are first written into the install root's temp folder through GetFilePathInFolder.
 * GetImageFromURL fetches a remote image and returns it as a base64 data URI after filtering the
 * addresses it may connect to.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Settings.Config;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Filters.Encode;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Zalmevan.Common.CoreHttpContext;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.ProductCore.MicroserviceManagement;

namespace Zalmevan.ProductCore.Essentials.Settings.Controllers;

/// <summary>
/// Responses skip the response transform filter, so each action's value or ApiResponse goes out as
/// returned. Actions wrapped in try/catch log the exception and turn it into false, null or an
/// error ApiResponse.
/// </summary>
[Route("api/product/settings")]
[ApiController]
[SkipResponseTransform]
public class ProductSettingsController : ControllerBase
{
    /// <summary>
    /// Anonymous access is allowed, but the AllowProductInitialSetupOrSuperAdminOnly attribute
    /// narrows it. The password on the returned object is blanked, so it never appears in the
    /// response. A null result from Proxy.Get is returned as null.
    /// </summary>
    [AcceptVerbs("GET")]
    [Route("proxy/get")]
    [AllowAnonymous]
    [AllowProductInitialSetupOrSuperAdminOnly]
    public object getProxy()
    {
        var proxySettings = Proxy.Get();
        if (proxySettings != null) proxySettings.password = null;

        return proxySettings;
    }

    /// <summary>
    /// Route form of proxy setup: isEnabled comes from the URL path and the other values are bound
    /// from the request. User name and password are optional for when authentication is off. The
    /// Tracker event records 1 for enabled and 0 for disabled, and it is sent even when Proxy.Set
    /// returns false.
    /// </summary>
    [AcceptVerbs("POST")]
    [AllowAnonymous]
    [AllowProductInitialSetupOrSuperAdminOnly]
    [Route("proxy/set/{isEnabled}")]
    public bool setProxy(bool isEnabled, string server, bool isAuthEnabled, string userName = null, string password = null)
    {
        var result = Proxy.Set(isEnabled, server, isAuthEnabled, userName, password);
        Tracker.UpdateUserEvent("ProxySetup", "Done", isEnabled ? 1 : 0);

        return result;
    }

    /// <summary>
    /// Body form of proxy setup. Both overloads share Proxy.Set and the same tracking event, so a
    /// change to one usually belongs in the other.
    /// </summary>
    [AcceptVerbs("POST")]
    [Route("proxy/set")]
    [AllowAnonymous]
    [AllowProductInitialSetupOrSuperAdminOnly]
    public bool setProxy([FromBody] Proxy.ProxySettings proxySettings)
    {
        var result = Proxy.Set(proxySettings.isEnabled, proxySettings.server, proxySettings.isAuthEnabled, proxySettings.userName, proxySettings.password);
        Tracker.UpdateUserEvent("ProxySetup", "Done", proxySettings.isEnabled ? 1 : 0);

        return result;
    }

    /// <summary>
    /// The route is anonymous, so the super-admin check inside is what limits who can change the
    /// delimiter. Demo mode is refused first, before the user is looked at.
    /// </summary>
    [AcceptVerbs("GET", "POST")]
    [Route("csvDelimiter/Set")]
    [AllowAnonymous]
    public bool SetCsvDelimiter(string value)
    {
        // Any exception is logged and reported as false. If Tracker throws after the write, false
        // is returned even though the new delimiter is already stored.
        try
        {
            if (AppConfig.IsDemoMode)
            {
                Log.Info($"Unable set CSV Delimiter in Demo Mode.");
                return false;
            }

            if (!DelegationContext.GetCurrentContext().user.isSuperAdmin)
                return false;

            AppConfig.UpdateConfig("csvDelimiter", value);
            
            // The event value is 0 when the delimiter is cleared to null or empty and 1 otherwise.
            Tracker.UpdateUserEvent("ProductSettings.CsvDelimiter", value, value.IsNullOrEmpty() ? 0 : 1);
            
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);

            return false;
        }
    }


    /// <summary>
    /// Non-super-admins get null rather than an error. When nothing is stored, the null from
    /// ReadConfig falls back to a comma, so a caller can tell "not allowed" (null) from "unset"
    /// (",").
    /// </summary>
    [AcceptVerbs("GET", "POST")]
    [Route("csvDelimiter/get")]
    public string GetCsvDelimiter()
    {
        try
        {
            if (!DelegationContext.GetCurrentContext().user.isSuperAdmin)
                return null;

            return AppConfig.ReadConfig<string>("csvDelimiter") ?? ",";
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return null;
        }
    }


    [AcceptVerbs("GET", "POST")]
    [Route("skipLoginPage/{status}")]
    public bool skipLoginPage(bool status)
    {
        try
        {
            if (!DelegationContext.GetCurrentContext().user.isSuperAdmin)
                return false;

            // Tracing status true: the flag is stored as true and the event is sent with the text
            // "True" and value 1.
            AppConfig.UpdateConfig("skipLoginPage", status);
            Tracker.UpdateUserEvent("ProductSettings.SkipLoginPage", status.ToString(), status ? 1 : 0);

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return false;
        }
    }


    /// <summary>
    /// Only requests accepted by AllowLocalhostOnly reach this action. The allowed-key, demo-mode
    /// and super-admin checks all live in SetAppConfig, and its false result is returned unchanged.
    /// </summary>
    [AcceptVerbs("GET", "POST")]
    [Route("updateChannel/Set")]
    [AllowLocalhostOnly]
    public bool SetUpdateChannel(string value)
    {
        try
        {
            return SetAppConfig("productMode", value);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);

            return false;
        }
    }


    /// <summary>
    /// Returns the stored productMode for super admins and null for everyone else, via
    /// GetAppConfig. Exceptions also become null, so null alone does not tell the caller which case
    /// occurred.
    /// </summary>
    [AcceptVerbs("GET", "POST")]
    [Route("updateChannel/get")]
    public string GetUpdateChannel()
    {
        try
        {
            return GetAppConfig<string>("productMode");
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return null;
        }
    }



    /// <summary>
    /// White-label changes require the WhiteLabel licence feature. Without it, an error response is
    /// returned and the stored config is left untouched.
    /// </summary>
    [AcceptVerbs("GET", "POST")]
    [Route("productNameConfig/set")]
    [AllowSuperAdminOnly]
    public object SetProductName([FromBody]ProductConfigInfo productConfig)
    {
        try
        {
            if (LicenseManagement.CheckIsFeatureAllowed(FeatureNames.WhiteLabel, ""))
            {
                // The Teams app info is refreshed only when a white-label config already exists
                // and its company name differs from the incoming one. This comparison runs before
                // SetProductConfig, so it sees the config held before this save. A first save with
                // no current config skips the refresh.
                if (ProductConfig.currentWhiteLabelConfig != null && ProductConfig.currentWhiteLabelConfig.companyName != productConfig.companyName)
                    Office365Connector.UpdateTeamsAppInfoBasedOnProductConfig();
                
                return ProductConfig.SetProductConfig(productConfig);
            }
            else
            {
                return new ApiResponse(ApiResponse.ERROR_CODE, "White Labelling is a Pro Plus feature, please upgrade to proceed.");
            }

        }
        catch (Exception ex)
        {
            Log.Exception(ex);

            return new ApiResponse(ApiResponse.ERROR_CODE, $"{ex}");
        }
    }

    /// <summary>
    /// With no identifier, the default installation product's config is returned. A short name that
    /// MicroserviceConfigCache does not know also falls back to that default instead of failing, so
    /// the caller gets the default branding without any error.
    /// </summary>
    [AcceptVerbs("GET")]
    [Route("productNameConfig/Get")]
    public object GetProductName(string productShortNameIdentifier = null)
    {
        try
        {
            if (productShortNameIdentifier != null)
            {
                var microserviceInfo = MicroserviceConfigCache.GetMicroserviceByShortName(productShortNameIdentifier);
                if (microserviceInfo == null)
                    return ProductConfig.GetProductConfigByServiceId(MicroserviceConfigCache
                        .defaultInstallationProductId);

                return ProductConfig.GetProductConfigByServiceId(microserviceInfo.ServiceId);
            }
            
            return ProductConfig.GetProductConfigByServiceId(MicroserviceConfigCache
                .defaultInstallationProductId);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);

            return new ApiResponse(ApiResponse.ERROR_CODE, $"{ex}");
        }
    }
    
    [AcceptVerbs("GET")]
    [Route("productNameConfig/Revert")]
    [AllowSuperAdminOnly]
    public object RevertProductName()
    {
        try
        {
            // Super admins only; whatever SetDefaultConfig returns is passed back as the response.
            return ProductConfig.SetDefaultConfig();
        }
        catch (Exception ex)
        {
            Log.Exception(ex);

            return new ApiResponse(ApiResponse.ERROR_CODE, $"{ex}");
        }
    }
    
    [AcceptVerbs("GET")]
    [Route("productNameConfig/GetWhiteLabelInfo")]
    public object GetWhiteLabelInfo()
    {
        try
        {
            return ProductConfig.GetWhiteLabelInfo();
        }
        catch (Exception ex)
        {
            Log.Exception(ex);

            return new ApiResponse(ApiResponse.ERROR_CODE, $"{ex}");
        }
    }

    /// <summary>
    /// Downloads an image from a caller-supplied URL and returns it inside ApiResponse.Success as a
    /// data URI. The URL must be absolute http or https, and every address its host resolves to
    /// must pass the address filter. The connection is then made only to those same resolved
    /// addresses, so a later DNS answer cannot send it elsewhere. Every failure, including timeouts
    /// and oversize bodies, ends as the generic "Unable to fetch image" error.
    /// </summary>
    [AcceptVerbs("GET", "POST")]
    [Route("getImage")]
    public async Task<ApiResponse> GetImageFromURL(string url, string urlExtension)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return ApiResponse.Error("Invalid URL");

            if (uri.Scheme != "http" && uri.Scheme != "https")
                return ApiResponse.Error("Only HTTP/HTTPS allowed");

            // The host is resolved once and each address is checked. A single blocked address
            // rejects the whole URL, because the socket may connect to any entry of hostEntry. For
            // a host given as an IP literal, resolution returns that address itself.
            var hostEntry = await System.Net.Dns.GetHostAddressesAsync(uri.Host);

            foreach (var ip in hostEntry)
            {
                // Block loopback
                if (IPAddress.IsLoopback(ip))
                    return ApiResponse.Error("Internal URLs not allowed");

                var ipStr = ip.ToString();

                bool blocked =
                    ip.AddressFamily == AddressFamily.InterNetworkV6
                        ? (NetworkUtil.IsIpInRange(ipStr, "fc00::-fdff:ffff:ffff:ffff:ffff:ffff:ffff:ffff") || // ULA
                           NetworkUtil.IsIpInRange(ipStr, "fe80::-febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff") || // Link-local
                           NetworkUtil.IsIpInRange(ipStr, "ff00::-ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff") || // Multicast
                           NetworkUtil.IsIpInRange(ipStr, "::ffff:0:0-::ffff:ffff:ffff"))                        // IPv4-mapped
                        : (NetworkUtil.IsIpInRange(ipStr, "10.0.0.0-10.255.255.255") || // Private
                           NetworkUtil.IsIpInRange(ipStr, "172.16.0.0-172.31.255.255") ||
                           NetworkUtil.IsIpInRange(ipStr, "192.168.0.0-192.168.255.255") ||
                           NetworkUtil.IsIpInRange(ipStr, "169.254.0.0-169.254.255.255") || // Link-local
                           NetworkUtil.IsIpInRange(ipStr, "0.0.0.0-0.255.255.255") || // invalid
                           NetworkUtil.IsIpInRange(ipStr, "100.64.0.0-100.127.255.255") || // CGNAT
                           NetworkUtil.IsIpInRange(ipStr, "198.18.0.0-198.19.255.255"));   // benchmark

                if (blocked)
                    return ApiResponse.Error("Internal URLs not allowed");
            }


            // Redirects are turned off because a 3xx target would not have gone through the
            // address filter. GetByteArrayAsync treats a redirect status as a failure, so the
            // request ends in the catch.
            using var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromSeconds(5),
                ConnectCallback = async (connectContext, cancellationToken) =>
                {
                    // The socket is created with only a type and protocol, so one socket can serve
                    // both the IPv4 and the IPv6 entries of hostEntry.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        // A proxy endpoint is connected as given; the checked addresses are only
                        // for the image host itself.
                        if (string.Equals(connectContext.DnsEndPoint.Host, uri.IdnHost, StringComparison.OrdinalIgnoreCase))
                            await socket.ConnectAsync(hostEntry, connectContext.DnsEndPoint.Port, cancellationToken);
                        else
                            await socket.ConnectAsync(connectContext.DnsEndPoint, cancellationToken);
                        // The stream takes ownership of the socket, so disposing the connection
                        // closes it. Until this point the socket has no owner.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        // A failed connect leaves the socket unowned, so it is disposed here and
                        // the exception is rethrown for HttpClient to surface.
                        socket.Dispose();
                        throw;
                    }
                }
            };

            using var client = new HttpClient(handler);
            // Ten seconds bounds the whole request including the body, on top of the five-second
            // connect limit.
            client.Timeout = TimeSpan.FromSeconds(10);
            // Bodies over 4,000,000 bytes (decimal, not 4 MiB) make GetByteArrayAsync throw, which
            // ends in the generic error.
            client.MaxResponseContentBufferSize = 4 * 1000 * 1000;

            var bytes = await client.GetByteArrayAsync(uri);

            var base64 = Convert.ToBase64String(bytes);

            // The MIME prefix is picked from the extension hint, not from the downloaded bytes.
            // "svg" in any letter case gives image/svg+xml, and everything else, jpeg included, is
            // labelled image/png. A null urlExtension throws and returns the generic error.
            var prefix = urlExtension.ToLower() == "svg"
                ? "data:image/svg+xml;base64,"
                : "data:image/png;base64,";

            return ApiResponse.Success("Success", prefix + base64);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return ApiResponse.Error("Unable to fetch image");
        }
    }

    /// <summary>
    /// This method returns app config based on config key.
    /// </summary>
    /// <returns></returns>
    private T GetAppConfig<T>(string key)
    {
        // Non-super-admins get default(T): null for reference types, zero or false for value
        // types. For a bool or int setting, the caller therefore cannot tell a denial from a
        // stored false or 0.
        if (!DelegationContext.GetCurrentContext().user.isSuperAdmin)
            return default;

        return AppConfig.ReadConfig<T>(key);
    }
    
    /// <summary>
    /// This method sets product config settings based on the config keys.
    /// </summary>
    private bool SetAppConfig<T>(string key, T value)
    {
        // The value is logged before any check, so rejected attempts appear in the log too.
        Log.Info("Setting> Key:" + key + " value:" + value.ToJsonString(false));

        // Only keys in this allow-list can be written through this helper, and productMode is its
        // only entry. Any other key returns false before demo mode or permissions are checked.
        if (!key.EqualsAnyOf("productMode"))
        {
            Log.Info("No support for adding config: " + key);
            return false;
        }

        if (AppConfig.IsDemoMode)
        {
            Log.Info($"Unable set {key} with value {value?.ToJsonString(false)} in Demo Mode.");
            return false;
        }

        if (!DelegationContext.GetCurrentContext().user.isSuperAdmin)
            return false;

        AppConfig.UpdateConfig(key, value);
        // The event name is "ProductSettings." plus the key, e.g. ProductSettings.productMode,
        // with the value serialised as JSON and a fixed count of 1.
        Tracker.UpdateUserEvent("ProductSettings." + key, value.ToJsonString(false), 1);
        return true;
    }

    /// <summary>
    /// This api  restarts application IIS.
    /// </summary>
    /// <returns></returns>
    
    [AcceptVerbs("POST")]
    [Route("restartIIS")]
    [AllowSuperAdminOnly]
    public bool RestartIIS()
    {
        // The site restarted is the one named by InstallationConfig.siteName, and WebServerUtil's
        // bool is returned as is.
        return WebServerUtil.RestartIISWebsite(InstallationConfig.siteName);
    }
    
    /// <summary>
    /// This method returns portal info
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("GET")]
    [Route("getPortalInfo")]
    public object GetPortalInfo()
    {
        var portalSettings = PortalSetting.Get();
        return portalSettings;
    }
    
    /// <summary>
    /// This method returns portal info based on config file
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("GET")]
    [Route("getPortalInfoFromConfigFile")]
    [AllowAnonymous]
    public object GetPortalInfoFromConfigFile()
    {
        return PortalSetting.GetFromConfigFile();
    }
    
    [AcceptVerbs("POST")]
    [Route("updateShowErrorPopUpStatus")]
    public  bool UpdateShowErrorPopUpStatus(bool status = false)
    {
        // Read-modify-write on the portal settings from the config file: only error.showErrorPopUp
        // changes, and the rest is written back as read. With no status supplied it defaults to
        // false, so a bare POST turns the pop-up off. The method returns true whatever Set does.
        var portalSettings = PortalSetting.GetFromConfigFile();
        portalSettings.error.showErrorPopUp = status;
        PortalSetting.Set(portalSettings);
        return true;
    }


    /// <summary>
    /// This method is used for Validate certificate
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("POST")]
    [Route("validateCertificate")]
    [AllowSuperAdminOnly]
    public ApiResponse ValidateCertificate(string certPassword, string certificateHostName = null)
    {
        var verificationResult = new Dictionary<string, object>();
        string certFilePath = null;
        bool isVerificationSuccess = false;
        string result = null;
        var hostName = NetworkUtil.GetComputerNetworkName();
        if (AppConfig.IsDemoMode)
        {
            return ApiResponse.Error("This functionality is restricted in demo!");
        }
        // Each uploaded file is written to the temp folder under the install root. When several
        // files arrive, certFilePath ends up as the last one's path, and that is the file
        // verified. With no files, certFilePath stays null and is passed on as is.
        if (HttpContext.Request.Form.Files.Count > 0)
        {
            foreach (var file in HttpContext.Request.Form.Files)
            {
                var newFilePath = Path.Combine(ProductFolder.installedRoot, "temp");
                DirectoryUtil.CreateDirectoryIfNotExist(newFilePath);
                // GetFilePathInFolder keeps only the last segment of the upload's Name and throws
                // for names that resolve outside the temp folder. FileMode.Create overwrites an
                // earlier file of the same name.
                certFilePath = GetFilePathInFolder(newFilePath, file.Name);
                using (var fileStream = new FileStream(certFilePath, FileMode.Create))
                {
                    // Wait blocks this request until the copy completes, so the file is closed
                    // before verification reads it.
                    file.CopyToAsync(fileStream).Wait();
                }                
            }
        }
            // Without an explicit host name, the certificate is checked against this machine's
            // network name from NetworkUtil.
            if (certificateHostName == null)
                certificateHostName = hostName;
            verificationResult = PortalSetting.VerifyCertificate(certFilePath, certPassword, certificateHostName);
            // VerifyCertificate must return both "Result" and "isVerificationSuccess"; a missing
            // key throws KeyNotFoundException, and this action has no catch. "Result" becomes the
            // response message and is removed so it is not repeated in the data dictionary.
            result = verificationResult["Result"].ToString();
            verificationResult.Remove("Result");
            isVerificationSuccess = (bool)verificationResult["isVerificationSuccess"];

            if (isVerificationSuccess)
                return ApiResponse.Success(result, verificationResult);
            return ApiResponse.Error(result, verificationResult);
    }
    
    /// <summary>
    /// This method returns Available Ports
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("GET")]
    [Route("GetAvailablePort")]
    [AllowSuperAdminOnly]
    public int  GetAvailablePort(string protocol)
    {
        return PortalSetting.GetAvailablePort(protocol);
    }

    /// <summary>
    /// This method is used for validating hostName.
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("POST")]
    [Route("validateHostName")]
    [AllowSuperAdminOnly]
    public ApiResponse ValidateHostName(string hostName)
    {
        if (AppConfig.IsDemoMode)
        {
            return ApiResponse.Error("This functionality is restricted in demo!");
        }
        var validationResult = new Dictionary<string, object>();
        bool isVerificationSuccess = false;
        // The dictionary must carry "Result" and "isVerificationSuccess". Here "Result" serves as
        // the message and also stays in the returned data.
        validationResult = PortalSetting.ValidateHostName(hostName);
        string result = validationResult["Result"].ToString();
        isVerificationSuccess = (bool)validationResult["isVerificationSuccess"];

        if (isVerificationSuccess)
            return ApiResponse.Success(result, validationResult);
        return ApiResponse.Error(result, validationResult);
    }
    

    /// <summary>
    /// This method changes port
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("POST")]
    [Route("changePort")]
    [AllowSuperAdminOnly]
    public ApiResponse ChangePort(int port)
    {
        if (AppConfig.IsDemoMode)
        {
            return ApiResponse.Error("This functionality is restricted in demo!");
        }
        var context = HttpContextAccessorProxy.GetCurrentContext();
        // currentUrl rebuilds the request URL from scheme, host with port, path and query. It is
        // handed to the installer together with the local port the request arrived on.
        string currentUrl = context.Request.Scheme + "://" + context.Request.Host + context.Request.Path + context.Request.QueryString;
        var validationResult = PortalSetting.PortValidation(port, context.Request.IsHttps);
        var currPortalSettings = PortalSetting.Get();
        string hostName = currPortalSettings.hostName;
        // The installer runs only when validation reports isValidPort as true, and a missing key
        // counts as invalid. The error branch then reads "Result", which must exist.
        if (validationResult.ContainsKey("isValidPort") && (bool)validationResult["isValidPort"])
        {
            string workingDirectory = ProductFolder.installedRoot + "/webapp" ;
            string command= "installer.exe" ;
            // Free-form values go through QuoteArgument so spaces or quotes keep each one a single
            // argument, while the port and the bool and int values are formatted directly.
            // Example: the site name My Site is passed as "My Site".
            ProcessUtil.ExecuteProcess(workingDirectory, command, $"/portalsettings ChangePort {QuoteArgument(InstallationConfig.siteName)} {port} {QuoteArgument(hostName)} {context.Request.IsHttps} {context.Connection.LocalPort} {QuoteArgument(currentUrl)}" );
            if (context.Request.IsHttps)
            {
                validationResult.Add("appEndpoint", $"https://{context.Request.Host.Host}:{port}");
            }
            else
            {
                validationResult.Add("appEndpoint", $"http://{context.Request.Host.Host}:{port}");
            }
            validationResult.Add("port", port);
            return ApiResponse.Success("Changes updated successfully", validationResult);
        }
        return ApiResponse.Error(validationResult["Result"].ToString(),validationResult);
        
    }
    
    /// <summary>
    /// This method changes port for Https.
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("POST")]
    [Route("ConfigureHttps")]
    [AllowSuperAdminOnly]
    public ApiResponse ConfigureHTTPS(bool isEnabled, int port, string certPassword = null, bool isCertificateOnlyChanged = false, string certificateHostName = null)
    {
        Dictionary<string, object> result = null;
        string certPath = null;
        if (AppConfig.IsDemoMode)
        {
            return ApiResponse.Error("This functionality is restricted in demo!");
        }
        try
        {
            var context = HttpContextAccessorProxy.GetCurrentContext();
            string currentUrl = context.Request.Scheme + "://" + context.Request.Host + context.Request.Path + context.Request.QueryString;
            string hostName = string.Empty;
            // The certificate host is certificateHostName when non-empty, otherwise the machine's
            // network name. _prevPort is the local port this request arrived on and is passed to
            // the installer as the previous port.
            if (!certificateHostName.IsNullOrEmpty())
                hostName = certificateHostName;
            else
                hostName = NetworkUtil.GetComputerNetworkName();
            string port2 = context.Connection.LocalPort.ToString();
            var _prevPort = int.Parse(port2);
            if (isEnabled)
            {
                    var files = HttpContext.Request.Form.Files;
                    foreach (var file in files)
                    {
                        var newFilePath = Path.Combine(ProductFolder.installedRoot, "temp");
                        DirectoryUtil.CreateDirectoryIfNotExist(newFilePath);
                        certPath = GetFilePathInFolder(newFilePath, file.Name);
                        using (var fileStream = new FileStream(certPath, FileMode.Create))
                        {
                            file.CopyToAsync(fileStream).Wait();
                        }
                    }
                    // A certificate-only change returns through UpdateCertificate before port
                    // validation, so the port is not checked on that path. It uses the last
                    // uploaded file, or null if none was sent.
                    if (isCertificateOnlyChanged)
                    {
                        return UpdateCertificate(port,  certPath,  certPassword,  hostName,  currentUrl);
                    }
                result = PortalSetting.PortValidation(port, true);
                if (result.ContainsKey("isValidPort") && (bool) result["isValidPort"])
                {
                    string workingDirectory = ProductFolder.installedRoot + "/webapp";
                    string command = "installer.exe";
                    ProcessUtil.ExecuteProcess(workingDirectory, command,
                        $"/portalsettings EnableHttps {QuoteArgument(InstallationConfig.siteName)} {port} {QuoteArgument(certPath)} {QuoteArgument(certPassword)} {QuoteArgument(hostName)} {_prevPort} {QuoteArgument(currentUrl)}");
                    // The endpoint here is built from hostName, the certificate host, rather than
                    // from the request host.
                    result.Add("appEndpoint", $"https://{hostName}:{port}");
                    result.Add("port", port);
                    return ApiResponse.Success("Changes updated successfully", result);
                }
                return ApiResponse.Error(result["Result"].ToString(), result);
            }

            // With isEnabled false, no files are read, and the installer switches the site back to
            // HTTP on the validated port.
            result = PortalSetting.PortValidation(port, false);
            if (result.ContainsKey("isValidPort") && (bool) result["isValidPort"])
            {
                string workingDirectory = ProductFolder.installedRoot + "/webapp";
                string command = "installer.exe";
                ProcessUtil.ExecuteProcess(workingDirectory, command,
                    $"/portalsettings DisableHttps {QuoteArgument(InstallationConfig.siteName)} {port} {QuoteArgument(hostName)} {_prevPort} {QuoteArgument(currentUrl)}");
                result.Add("appEndpoint", $"http://{hostName}:{port}");
                result.Add("port", port);
                return ApiResponse.Success("Changes updated successfully", result);
            }

            return ApiResponse.Error(result["Result"].ToString(), result);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            // result is still null here if the exception happened before port validation ran.
            return ApiResponse.Error("Failed", result);
        }


    }
    /// <summary>
    /// This method is used for creating Self Signed Certificate.
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("POST")]
    [Route("createSelfSignedCertificate")]
    [AllowSuperAdminOnly]
    public ApiResponse CreateSelfSignedCertificate(string name, string Certpassword,int port, int validity = 1, bool isCertificateOnlyChanged = false, string certificateHostName = null)
    {
        if (AppConfig.IsDemoMode)
        {
            return ApiResponse.Error("This functionality is restricted in demo!");
        }
        // Same flow as ConfigureHTTPS, except the certificate comes from Certificate.Generate
        // instead of an upload. Nothing reaches the installer unless generation succeeds.
        var context = HttpContextAccessorProxy.GetCurrentContext();
        string currentUrl = context.Request.Scheme + "://" + context.Request.Host + context.Request.Path + context.Request.QueryString;
        var result = new Dictionary<string, object>();
        string hostName = string.Empty;
        if (!certificateHostName.IsNullOrEmpty())
            hostName = certificateHostName;
        else
            hostName = NetworkUtil.GetComputerNetworkName();
        string port2 = HttpContext.Connection.LocalPort.ToString();
        var _prevPort = int.Parse(port2);
        var certPath = Path.Combine(ProductFolder.installedRoot, "temp");
        // Generate writes into the temp folder under the install root, with Certpassword given for
        // the certificate. A false result leads to the error branch with an empty data dictionary.
        var generateStatus = Zalmevan.ProductCore.Essentials.Certificate.Certificate.Generate(name, validity, certPath, Certpassword);
        if (generateStatus)
        {
                // The path assumes Generate names its output <name>.pfx in that folder and joins
                // with a backslash. For example, the name portal gives ...\temp\portal.pfx.
                var _certPath = certPath + "\\" + name + ".pfx";
                if (isCertificateOnlyChanged)
                {
                    return UpdateCertificate(port,  _certPath,  Certpassword,  hostName,  currentUrl);
                }
                result = PortalSetting.PortValidation(port, true);
                if (result.ContainsKey("isValidPort") && (bool)result["isValidPort"])
                {
                    string workingDirectory = ProductFolder.installedRoot + "/webapp" ;
                    string command= "installer.exe" ;
                    ProcessUtil.ExecuteProcess(workingDirectory, command, $"/portalsettings EnableHttps {QuoteArgument(InstallationConfig.siteName)} {port} {QuoteArgument(_certPath)} {QuoteArgument(Certpassword)} {QuoteArgument(hostName)} {_prevPort} {QuoteArgument(currentUrl)}" );
                    result.Add("appEndpoint", $"https://{hostName}:{port}");
                    result.Add("port", port);
                    return ApiResponse.Success("Changes updated successfully", result);

                }
                
                return ApiResponse.Error(result["Result"].ToString(), result);
        }
        else
        {
            return ApiResponse.Error("Unable to Generate Self Signed Certificate",result);
        }
    }

    /// <summary>
    /// This method is used to update certificate
    /// </summary>
    /// <param name="port"></param>
    /// <param name="certificateFilePath"></param>
    /// <param name="certPassword"></param>
    /// <param name="hostName"></param>
    /// <param name="currentUrl"></param>
    /// <returns></returns>
    [NonAction]
    public ApiResponse UpdateCertificate(int port, string certificateFilePath, string certPassword, string hostName, string currentUrl)
    {
        // Not routed because of NonAction; ConfigureHTTPS and CreateSelfSignedCertificate call it
        // for certificate-only changes. It runs the installer twice in sequence, first
        // UpdateCertificate and then RestartIIS for the same site. It then reports the https
        // endpoint built from hostName and port.
        var result = new Dictionary<string, object>();
        string workingDirectory = ProductFolder.installedRoot + "/webapp" ;
        string command= "installer.exe" ;
        ProcessUtil.ExecuteProcess(workingDirectory, command, $"/portalsettings UpdateCertificate {QuoteArgument(InstallationConfig.siteName)} {port} {QuoteArgument(certificateFilePath)} {QuoteArgument(certPassword)} {QuoteArgument(hostName)} {QuoteArgument(currentUrl)}" );
        result.Add("appEndpoint", $"https://{hostName}:{port}");
        result.Add("port", port);
        var workingDirectory2 = ProductFolder.installedRoot + "/webapp" ;
        var command2 = "installer.exe" ;
        var args2 = $"/portalsettings RestartIIS {QuoteArgument(InstallationConfig.siteName)}";
        ProcessUtil.ExecuteProcess(workingDirectory2, command2, args2);
        return ApiResponse.Success("Changes updated successfully", result);
    }

    /// <summary>
    /// Wraps a value in quotes so that it is passed to the installer as a single argument.
    /// </summary>
    private static string GetFilePathInFolder(string folder, string fileName)
    {
        // Path.GetFileName keeps only the last segment, so ..\certs\a.pfx becomes a.pfx. A null
        // name becomes empty, which resolves to the folder itself.
        var filePath = Path.Combine(folder, Path.GetFileName(fileName ?? string.Empty));
        // basePath is the full folder path with exactly one trailing separator, so a sibling such
        // as temp2 cannot pass the prefix test for temp.
        var basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // This rejects names that resolve to the folder itself (empty or null) or above it (".."),
        // since their full paths lack the trailing separator of basePath. The comparison ignores
        // case.
        if (!Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Invalid file name");
        return filePath;
    }

    private static string QuoteArgument(string value)
    {
        // Follows the Windows command-line quoting rules: backslashes right before a quote are
        // doubled and the quote is escaped. For example, a\"b becomes a\\\"b. Null becomes an
        // empty string, so the final result is "".
        var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", "$1$1\\\"");
        // Trailing backslashes are doubled so they do not escape the closing quote added next.
        // C:\temp\ becomes C:\temp\\ and, once quoted, "C:\temp\\".
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }
    
    
    /// <summary>
    /// This method changes session timeout
    /// </summary>
    /// <returns></returns>
    [AcceptVerbs("POST")]
    [Route("changeSessionTimeout")]
    [AllowSuperAdminOnly]
    public ApiResponse ChangeSessionTimeout(int timeout)
    {
        var result = new Dictionary<string, object>();
        if (AppConfig.IsDemoMode)
        {
            return ApiResponse.Error("This functionality is restricted in demo!");
        }
        // Success is decided by the "isSessionTimeoutUpdated" flag, and a missing flag counts as
        // failure. "Result" must be present in either case, since it supplies the message.
        result = PortalSetting.SetSessionTimeout(timeout);
        if (result.ContainsKey("isSessionTimeoutUpdated") && (bool)result["isSessionTimeoutUpdated"])
            return ApiResponse.Success( result["Result"].ToString(),result);
        return ApiResponse.Error(result["Result"].ToString(),result);
        
    }

    
     /// <summary>
    /// Get the SettingConfig of the setting category selected.
    /// </summary>
    /// <param name="id">Value of the settingcategory combobox option.</param>
    /// <param name="settingDataFetcherMethodProps">Additional settingDataFetcherMethodProps can be provided here</param>
    /// <returns>The SettingConfig.</returns>
    [AcceptVerbs("GET")]
    [Route("getSettingConfig")]
    public SettingConfig GetSettingConfig(int id, string settingDataFetcherMethodProps = null)
    {
        // Passes the category id and the optional fetcher props unchanged to SettingConfig.Get and
        // returns its result.
        return SettingConfig.Get(id, settingDataFetcherMethodProps);
    }
}
