using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace Zalmevan.Tests.Start
{
    /// <summary>
    /// The stand-in for Microsoft's online services (stubs/OnlineServices) started by scripts/online-services.sh, as
    /// scripts/start.sh starts it, and this test process made its client the way start.sh makes the server one: its
    /// proxy for Microsoft's hosts, its authority in the certificate bundle (SSL_CERT_FILE, read when the process
    /// first checks a certificate), for the tests of a class. The stand-in takes free ports.
    /// Started once per test run; the stand-in ends with the test process.
    /// </summary>
    public sealed class OnlineServicesStart : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc", SetLastError = true)]
        private static extern int unsetenv(string name);

        // Started once for the test run (a new authority at each start would not be taken: the process reads its
        // certificate bundle once), stopped when the process ends.
        private static readonly Lazy<Dictionary<string, string>> started = new Lazy<Dictionary<string, string>>(Start);

        private readonly Dictionary<string, string> before = new Dictionary<string, string>();
        private readonly IWebProxy proxyBefore = HttpClient.DefaultProxy, webProxyBefore = WebRequest.DefaultWebProxy;
        public readonly HttpClient Client;

        /// <summary>Makes this process the stand-in's client for the tests of a class; Dispose gives back the settings it had.</summary>
        public OnlineServicesStart()
        {
            foreach (var (name, value) in started.Value)
            {
                before[name] = Environment.GetEnvironmentVariable(name);
                Set(name, value);
            }
            var proxy = new WebProxy(started.Value["HTTPS_PROXY"], true);
            HttpClient.DefaultProxy = proxy;
            WebRequest.DefaultWebProxy = proxy;
            Client = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true });
        }

        public void Dispose()
        {
            Client.Dispose();
            foreach (var (name, value) in before)
                Set(name, value);
            HttpClient.DefaultProxy = proxyBefore;
            WebRequest.DefaultWebProxy = webProxyBefore;
        }

        private static void Set(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            if (value == null) unsetenv(name); else setenv(name, value, 1);
        }

        private static Dictionary<string, string> Start()
        {
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "scripts"))) repo = Directory.GetParent(repo.TrimEnd('/')).FullName;
            var run = Path.Combine(AppContext.BaseDirectory, "online-services");
            var start = new ProcessStartInfo("bash", new[] { Path.Combine(repo, "scripts/online-services.sh"), run });
            foreach (var name in new[] { "ONLINE_HTTP_PORT", "ONLINE_PROXY_PORT", "ONLINE_TLS_PORT" })
                start.Environment[name] = FreePort();
            start.Environment.Remove("SSL_CERT_FILE");
            using (var script = Process.Start(start)) script.WaitForExit();
            var pid = int.Parse(File.ReadAllText(Path.Combine(run, "online-services.pid")).Trim());
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } };

            var settings = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(Path.Combine(run, "online-services.env")))
            {
                var pair = line.Substring("export ".Length).Split('=', 2);
                settings[pair[0]] = pair[1];
            }
            return settings;
        }

        private static string FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        /// <summary>An application token of the seeded reporting portal's registration in a tenant, from the stand-in's sign-in.</summary>
        public string AppToken(string tenant)
        {
            var answer = Client.PostAsync($"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials", ["client_id"] = "f6000000-0000-4000-8000-000000000001",
                ["client_secret"] = "portal-secret-1", ["scope"] = "https://graph.microsoft.com/.default"
            })).Result;
            return (string)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["access_token"];
        }

        /// <summary>A Graph read (v1.0) in a tenant, with the tenant's application token.</summary>
        public System.Text.Json.Nodes.JsonNode Graph(string tenant, string path)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/" + path);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AppToken(tenant));
            return System.Text.Json.Nodes.JsonNode.Parse(Client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>A user's token through the stand-in's sign-in page (the account chosen on it) and the code it hands back.</summary>
        public string UserToken(string tenant, string login, string scope)
        {
            const string client = "f6000000-0000-4000-8000-000000000001", back = "http://localhost/signed-in";
            var handler = new HttpClientHandler { Proxy = HttpClient.DefaultProxy, AllowAutoRedirect = false };
            using var browser = new HttpClient(handler);
            var page = browser.PostAsync($"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/authorize?client_id={client}&response_type=code&redirect_uri={Uri.EscapeDataString(back)}&scope={Uri.EscapeDataString(scope)}&state=1",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = login })).Result;
            var code = System.Web.HttpUtility.ParseQueryString(page.Headers.Location.Query)["code"];
            var answer = Client.PostAsync($"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["client_id"] = client, ["client_secret"] = "portal-secret-1",
                ["code"] = code, ["redirect_uri"] = back, ["scope"] = scope
            })).Result;
            return (string)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["access_token"];
        }

        /// <summary>What a mailbox received, read through Graph's users/{id}/messages with the given token.</summary>
        public JArray Inbox(string token, string mailbox)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"https://graph.microsoft.com/v1.0/users/{mailbox}/messages?$filter=parentFolderId eq 'inbox'");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return (JArray)JObject.Parse(Client.SendAsync(request).Result.Content.ReadAsStringAsync().Result)["value"];
        }
    }
}
