using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Web
{
    /// <summary>
    /// The real start: 007 Program.Main in its own process, from its output folder, on the install root that
    /// scripts/start.sh lays out (007_ZalmevanWebPortal/bin/Debug, its own PostgreSQL cluster).
    /// </summary>
    [Collection("Product start")]
    public class ProgramStartTests
    {
        public ProgramStartTests(ProductStart start) { }

        [Fact]
        public void ProgramAnswersHealthAndRefusesAnAnonymousCallToASignedInRoute()
        {
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "scripts"))) repo = Directory.GetParent(repo.TrimEnd('/')).FullName;
            var output = Directory.GetDirectories(Path.Combine(repo, "007_ZalmevanWebPortal/bin/Debug"), "net*")[0];
            var root = Directory.GetParent(output).FullName;

            // What scripts/start.sh puts in the install root before it runs the program.
            Process.Start("bash", new[] { Path.Combine(repo, "scripts/install-root.sh"), root }).WaitForExit();
            RealStart.KeepClusterPort(root);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var log = Path.Combine(output, "log/webapp/ZalmevanLog.txt");
            var logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = output, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(output, "Zalmevan.WebPortal.dll"));
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add(url);
            start.Environment["ZalmeVan_Installation_Folder"] = root;
            start.Environment["PATH"] = Path.Combine(repo, "stubs/netsh") + ":" + start.Environment["PATH"];
            using var program = Process.Start(start);
            try
            {
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(url) };
                HttpResponseMessage health = null;
                // The first start sets up its PostgreSQL cluster and schema before Kestrel listens.
                for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromMinutes(10) && !program.HasExited; Thread.Sleep(2000))
                {
                    try { health = client.GetAsync("/health").Result; break; }
                    catch (AggregateException) { }
                }
                Assert.False(program.HasExited, "the program stopped");
                Assert.Equal(HttpStatusCode.OK, health.StatusCode);
                Assert.Equal("Healthy", health.Content.ReadAsStringAsync().Result);

                // AutoStart.Perform has run every plugin's start, the last one (ActiveDirectory) included, and none stopped.
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    reader.BaseStream.Seek(logStart, SeekOrigin.Begin);
                    var thisRun = reader.ReadToEnd();
                    Assert.Contains("Initializing Plugin:ActiveDirectory", thisRun);
                    Assert.DoesNotContain("Unhandled Exception occurred in", thisRun);
                }

                // GET / is HomeController.Index, open to all: before the first Office 365 set-up it shows the welcome page.
                var portal = client.GetAsync("/").Result;
                Assert.Equal(HttpStatusCode.OK, portal.StatusCode);
                Assert.Equal(File.ReadAllText(Path.Combine(output, "wwwroot/welcome-Office365.html")).Trim(), portal.Content.ReadAsStringAsync().Result.Trim());

                // Every MVC action sits behind the global AuthorizeFilter; without the sign-in cookie the call is
                // sent to the login page (or refused) and never reaches the action.
                var anonymous = client.GetAsync("/api/reports/default?reportId=1").Result;
                Assert.True(anonymous.StatusCode == HttpStatusCode.Unauthorized
                    || anonymous.StatusCode == HttpStatusCode.Found && anonymous.Headers.Location.AbsolutePath == "/",
                    anonymous.StatusCode + " " + anonymous.Headers.Location);
            }
            finally
            {
                if (!program.HasExited) program.Kill(true);
                RealStart.StopClusters(root);
            }
        }
    }
}
