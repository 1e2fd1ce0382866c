using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Tests.Start
{
    /// <summary>
    /// The real start against the stand-in for the online services, as scripts/start.sh does it, at most once per test
    /// run (on the first use of Url, Env or Client; stopped at the end of the "Product start" collection, whose fixture
    /// this is, so that no two product starts pick their PostgreSQL port at once): scripts/online-services.sh on free
    /// ports, 007 Program in its own process with the stand-in's variables, scripts/client-apps.sh. The product takes
    /// the parent of the folder it runs from for its install root, so it runs from a copy of its output folder (hard
    /// links) in a root of its own beside it (laid out by scripts/install-root.sh, removed at the end): the tenant it
    /// adds stays out of the root that ProgramStartTests finds before its first set-up. Then the seed's global admin
    /// signs in through /Login and the stand-in's sign-in page and adds the tenant on the welcome page: Client carries
    /// that session.
    /// </summary>
    public sealed class RealStart : IDisposable
    {
        public const string Admin = "admin@example.org";

        private readonly Lazy<bool> started;
        private string folder, url;
        private Process program;
        private readonly Dictionary<string, string> env = new Dictionary<string, string>();
        private HttpClient client;

        public RealStart() => started = new Lazy<bool>(Start);

        /// <summary>The server's address and the stand-in's settings (its online-services.env, and the netsh stand-in's NETSH_STATE).</summary>
        public string Url => started.Value ? url : null;
        public Dictionary<string, string> Env => started.Value ? env : null;
        /// <summary>Signed in as Admin, after adding the tenant.</summary>
        public HttpClient Client => started.Value ? client : null;

        private bool Start()
        {
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "scripts"))) repo = Directory.GetParent(repo.TrimEnd('/')).FullName;
            var output = Directory.GetDirectories(Path.Combine(repo, "007_ZalmevanWebPortal/bin/Debug"), "net*")[0];
            folder = Path.Combine(Path.GetDirectoryName(output), "realstart-" + Guid.NewGuid().ToString("N"));
            var root = Path.Combine(folder, "root");
            var webapp = Path.Combine(root, "webapp");
            Directory.CreateDirectory(root);
            Process.Start("cp", new[] { "-al", output, webapp }).WaitForExit();
            if (Directory.Exists(Path.Combine(webapp, "log"))) Directory.Delete(Path.Combine(webapp, "log"), true);

            Run(repo, "scripts/online-services.sh", Path.Combine(folder, "run"), ("ONLINE_HTTP_PORT", FreePort()), ("ONLINE_PROXY_PORT", FreePort()), ("ONLINE_TLS_PORT", FreePort()));
            foreach (Match m in Regex.Matches(File.ReadAllText(Path.Combine(folder, "run/online-services.env")), @"^export (\w+)=(.*)$", RegexOptions.Multiline))
                env[m.Groups[1].Value] = m.Groups[2].Value;
            Run(repo, "scripts/install-root.sh", root);

            url = "http://localhost:" + FreePort();
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = webapp, UseShellExecute = false };
            foreach (var argument in new[] { Path.Combine(webapp, "Zalmevan.WebPortal.dll"), "--urls", url }) start.ArgumentList.Add(argument);
            start.Environment["ZalmeVan_Installation_Folder"] = root;
            env["NETSH_STATE"] = Path.Combine(folder, "run/winhttp-proxy");
            foreach (var variable in env) start.Environment[variable.Key] = variable.Value;
            // The server reaches the stand-in through its own proxy setting (set below), not through the variables, and
            // hands the setting to WinHTTP through netsh (stubs/netsh), which keeps it in NETSH_STATE.
            start.Environment.Remove("HTTPS_PROXY");
            start.Environment.Remove("NO_PROXY");
            start.Environment["PATH"] = Path.Combine(repo, "stubs/netsh") + ":" + start.Environment["PATH"];
            program = Process.Start(start);
            Run(repo, "scripts/client-apps.sh", root);

            client = Browser();
            for (var wait = Stopwatch.StartNew(); !Healthy() && wait.Elapsed < TimeSpan.FromMinutes(10) && !program.HasExited; Thread.Sleep(2000)) { }
            // The stand-in's proxy, set as an admin sets it on the welcome page before the first set-up.
            var proxy = client.PostAsync("/api/product/settings/proxy/set", new StringContent(new JObject { ["isEnabled"] = true, ["server"] = env["HTTPS_PROXY"] }.ToString(), Encoding.UTF8, "application/json")).Result;
            if (proxy.Content.ReadAsStringAsync().Result != "true") throw new InvalidOperationException("proxy/set answered " + proxy.StatusCode);
            SignIn(client, Admin).EnsureSuccessStatusCode();
            var setup = client.GetStringAsync("/office365/authorize/requestUrl/dirWrite?returnUrl=/").Result;
            Login(client, setup, Admin).EnsureSuccessStatusCode();
            return true;
        }

        /// <summary>A client of the server with cookies of its own, as a browser; the stand-in's pages are on localhost too.</summary>
        public HttpClient NewClient() => started.Value ? Browser() : null;

        /// <summary>A browser signed in as Admin, and a twin with its cookies that does not follow redirects.</summary>
        public (HttpClient browser, HttpClient manual) ConsentBrowser()
        {
            var cookies = new CookieContainer();
            HttpClient Client(bool follow) => new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseProxy = false, AllowAutoRedirect = follow }) { BaseAddress = new Uri(Url) };
            var browser = Client(true);
            SignIn(browser, Admin).EnsureSuccessStatusCode();
            return (browser, Client(false));
        }

        /// <summary>
        /// A consent (the product's link or route) as the browser goes through it: on to the stand-in's Microsoft sign-in
        /// page, the account given there, and its answer followed back to the product, where the browser ends. The page is
        /// asked for in plain HTTP on the stand-in's port of the relay, which serves its host name too: this process checks
        /// no certificate of this stand-in, whose bundle it would otherwise keep for the tests of the in-process stand-in.
        /// </summary>
        public HttpResponseMessage Consent(HttpClient browser, HttpClient manual, string link, string account)
        {
            var page = new Uri(new Uri(url), link.Replace(" ", "%20"));
            while (page.Host != "login.microsoftonline.com") page = new Uri(page, manual.GetAsync(page).Result.Headers.Location);
            var port = new Uri(env["UrlConfig__authHostUrl"]).Port;
            using var stand = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false, UseProxy = false,
                ConnectCallback = async (_, token) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPAddress.Loopback, port, token);
                    return new NetworkStream(socket, true);
                }
            });
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = account });
            var back = stand.PostAsync(new UriBuilder(page) { Scheme = "http", Port = -1 }.Uri, form).Result;
            return browser.GetAsync(back.Headers.Location).Result;
        }

        private HttpClient Browser() => new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), UseProxy = false }) { BaseAddress = new Uri(url) };

        /// <summary>Opens /Login, follows its "Sign in with office365" link and signs in there as the account.</summary>
        public HttpResponseMessage SignIn(HttpClient browser, string account)
        {
            var link = Regex.Match(browser.GetStringAsync("/Login").Result, "href=\"([^\"]*/auth/handler\\?[^\"]*)\"").Groups[1].Value;
            return Login(browser, WebUtility.HtmlDecode(link), account);
        }

        /// <summary>The account given on a sign-in page of the stand-in (its answer followed).</summary>
        public static HttpResponseMessage Login(HttpClient browser, string page, string account) =>
            browser.PostAsync(page, new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = account })).Result;

        private bool Healthy()
        {
            try { return client.GetStringAsync("/health").Result == "Healthy"; }
            catch (AggregateException) { return false; }
        }

        private static string FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        private static void Run(string repo, string script, string argument, params (string, string)[] environment)
        {
            var info = new ProcessStartInfo("bash") { WorkingDirectory = repo, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(repo, script));
            info.ArgumentList.Add(argument);
            foreach (var (name, value) in environment) info.Environment[name] = value;
            // The stand-in's bundle is built from the machine's roots, not from a bundle that this test process may hold.
            info.Environment.Remove("SSL_CERT_FILE");
            using var process = Process.Start(info);
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(script + " ended with " + process.ExitCode);
        }

        // The program, the stand-in and the PostgreSQL cluster that the program set up in its root, then the folder.
        public void Dispose()
        {
            if (folder == null) return;
            if (program is { HasExited: false }) program.Kill(true);
            var pid = Path.Combine(folder, "run/online-services.pid");
            if (File.Exists(pid)) Process.Start("kill", File.ReadAllText(pid).Trim()).WaitForExit();
            StopClusters(Path.Combine(folder, "root"));
            Process.Start("rm", new[] { "-rf", folder }).WaitForExit();
        }

        /// <summary>
        /// Stops the PostgreSQL clusters that the product set up in the install root with its pg_ctl: its data folder
        /// (root\pgsql\data, or data-{guid} when a first set-up found one there already).
        /// </summary>
        public static void StopClusters(string root)
        {
            var pgsql = root + "\\pgsql\\";
            foreach (var data in Directory.GetDirectories(Path.GetDirectoryName(root)).Where(d => d.StartsWith(pgsql + "data")))
                Process.Start(pgsql + "bin/pg_ctl.exe", new[] { "-D", data, "-m", "immediate", "stop" }).WaitForExit();
        }

        /// <summary>
        /// Before a later start on an install root whose cluster the tests stopped: the product starts its cluster on the
        /// port of its database settings only, so when another cluster of this machine took that port meanwhile, the
        /// settings get the next free port from 40000, as the product's first set-up picks one.
        /// </summary>
        public static void KeepClusterPort(string root)
        {
            var settings = root + "\\config\\database\\database.config";
            if (!File.Exists(settings)) return;
            var config = JObject.Parse(File.ReadAllText(settings));
            if (NetworkUtil.IsPortAvailable((int)config["dbPort"]) || File.Exists(root + "\\pgsql\\" + config["dbDataDirName"] + "/postmaster.pid")) return;
            config["dbPort"] = NetworkUtil.GetNextAvailablePortStartingFrom(40000);
            File.WriteAllText(settings, config.ToString());
        }
    }
}
