using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zalmevan.Tests.Installer
{
    /// <summary>
    /// Runs the installer exe as a child process from a temporary tree: its build output sits in
    /// tree/webapp, where an install keeps it, so the install root it derives from its own
    /// location lies in the tree. TMPDIR points at tree/tmp, which holds the installer's temp log
    /// and the pipe "AdInstlSplash", served here as the splash (005) would.
    /// </summary>
    public sealed class InstallerTree : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "zinst-" + Guid.NewGuid().ToString("N")[..12]);
        public string WebApp => Path.Combine(Root, "webapp");
        public string Temp => Path.Combine(Root, "tmp");
        public ConcurrentQueue<string> SplashLines { get; } = new();

        public InstallerTree()
        {
            Directory.CreateDirectory(Temp);
            Directory.CreateDirectory(WebApp);
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(WebApp, Path.GetFileName(file)));
            CopyDirectory(Path.Combine(AppContext.BaseDirectory, "runtimes"), Path.Combine(WebApp, "runtimes"));
        }

        /// <summary>
        /// The root the installer works out: its own path with the relative part appended, as
        /// Program.InitializeInstallationRoot does.
        /// </summary>
        public string InstallRoot(string subDirectoryDepth) => Path.GetFullPath(Path.Combine(WebApp, "installer.dll") + subDirectoryDepth);

        public int Run(params string[] args)
        {
            // The pipe listens before the installer starts, and what the installer wrote to it is read to its end after
            // the installer has exited: the lines do not depend on how soon this process takes them.
            var splash = ServeSplash(NewSplashServer());
            var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = Root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(Path.Combine(WebApp, "installer.dll"));
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);
            startInfo.Environment["TMPDIR"] = Temp;
            using var process = Process.Start(startInfo);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(120_000), "installer did not end");
            Task.WaitAll(output, error);
            // A last connection of this process, queued behind any the installer made, ends the reading.
            using (var last = new NamedPipeClientStream(".", SplashPipe, PipeDirection.Out))
            {
                last.Connect(120_000);
                using var writer = new StreamWriter(last);
                writer.WriteLine(EndOfRun);
            }
            Assert.True(splash.Wait(120_000), "the splash pipe was not read to its end");
            return process.ExitCode;
        }

        /// <summary>The temp log that Main sets up before it reads the arguments.</summary>
        public string TempLog() => File.ReadAllText(Directory.GetFiles(Temp, "*adm-installer-*").Single());

        private string SplashPipe => Path.Combine(Temp, "CoreFxPipe_AdInstlSplash");

        private const string EndOfRun = "end of the test's run";

        private NamedPipeServerStream NewSplashServer() =>
            new NamedPipeServerStream(SplashPipe, PipeDirection.InOut, 5, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        /// <summary>
        /// Takes the pipe's connections in turn, each read to its end, until the one that carries EndOfRun. The next
        /// server is made before the last is closed, so a connection waiting behind the one being read is kept.
        /// </summary>
        private async Task ServeSplash(NamedPipeServerStream server)
        {
            while (true)
            {
                await server.WaitForConnectionAsync();
                var next = NewSplashServer();
                using (server)
                using (var reader = new StreamReader(server))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        if (line == EndOfRun)
                        {
                            next.Dispose();
                            return;
                        }
                        SplashLines.Enqueue(line);
                    }
                }
                server = next;
            }
        }

        private static void ExceptionIgnored(Action action)
        {
            try { action(); } catch (Exception) { }
        }

        private static void CopyDirectory(string source, string target)
        {
            foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(directory.Replace(source, target));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(source, target));
        }

        public void Dispose()
        {
            ExceptionIgnored(() => Directory.Delete(Root, true));
        }
    }

    public class InstallerJobTests
    {
        private const string InstallDepth = "\\..\\..\\";
        private const string BootstrapDepth = "\\..\\..\\..\\";

        [Fact]
        public void InstallExtractsTheFrontEndAndWritesTheConfig()
        {
            using var tree = new InstallerTree();
            string root = tree.InstallRoot(InstallDepth);
            string page = Path.Combine(tree.Root, "page");
            Directory.CreateDirectory(page);
            File.WriteAllText(Path.Combine(page, "index.html"), "<html></html>");
            ZipFile.CreateFromDirectory(page, root + @"\packages\webapp\ember.zip");

            Assert.Equal(0, tree.Run("/install"));

            Assert.True(File.Exists(Path.Combine(root + @"\webapp\wwwroot", "index.html")));
            var config = JObject.Parse(File.ReadAllText(root + @"\config" + @"\app.config"));
            Assert.Equal(root, (string)config["root"]);
            Assert.Equal("http", (string)config["protocol"]);
            Assert.Equal("endprocess", tree.SplashLines.Last());
        }

        [Fact]
        public void BootstrapMovesPostgresAndCopiesThePackagesOverTheRoot()
        {
            using var tree = new InstallerTree();
            string root = tree.InstallRoot(BootstrapDepth);
            Directory.CreateDirectory(Path.Combine(root + "\\pgsql-", "bin"));
            File.WriteAllText(Path.Combine(root + "\\pgsql-", "bin", "pg_ctl"), "");
            Directory.CreateDirectory(Path.Combine(root + "\\packages", "webapp"));
            File.WriteAllText(Path.Combine(root + "\\packages", "webapp", "web.config"), "");

            // The last step starts the unpacked installer.exe with /install, which this tree lacks.
            Assert.Equal(0, tree.Run("/bootstrap"));

            Assert.True(File.Exists(Path.Combine(root + "\\pgsql", "bin", "pg_ctl")));
            Assert.False(Directory.Exists(root + "\\pgsql-"));
            Assert.True(File.Exists(Path.Combine(root, "webapp", "web.config")));
            Assert.Equal("Downloading Plugins", tree.SplashLines.First());
        }

        [Fact]
        public void UpdateFilesArchivesTheOldLogsUnderTheOldVersion()
        {
            using var tree = new InstallerTree();
            string root = tree.InstallRoot(BootstrapDepth);
            Directory.CreateDirectory(root + "\\log" + "/webapp/");
            File.WriteAllText(root + "\\log" + "/webapp/ZalmevanLog.txt", "old");

            // args: the version being replaced, then the resume endpoint ("null": none given).
            Assert.Equal(0, tree.Run("/updatefiles", "5.9.0.0", "null"));

            string archive = Directory.GetFiles(root + "\\log" + "/archive", "log-5.9.0.0-*.zip").Single();
            using var zip = ZipFile.OpenRead(archive);
            Assert.Contains(zip.Entries, e => e.FullName.EndsWith("ZalmevanLog.txt"));
        }

        [Fact]
        public void UpdateFilesLeavesTheFilesWhenTheOldVersionIsTheCurrentOne()
        {
            using var tree = new InstallerTree();
            string root = tree.InstallRoot(BootstrapDepth);
            Directory.CreateDirectory(root + "\\log" + "/webapp/");
            File.WriteAllText(root + "\\log" + "/webapp/ZalmevanLog.txt", "old");

            // The old version as the update hands it over: its dots stripped.
            Assert.Equal(0, tree.Run("/updatefiles", Zalmevan.Configurations.InstallationConfig.productVersion.Replace(".", ""), "null"));

            Assert.True(File.Exists(root + "\\log" + "/webapp/ZalmevanLog.txt"));
            Assert.False(Directory.Exists(root + "\\log" + "/archive"));
        }

        [Fact]
        public void TestActionRunsAndOtherArgumentsAreOnlyLogged()
        {
            using var tree = new InstallerTree();

            Assert.Equal(0, tree.Run("/test"));
            Assert.Equal(0, tree.Run("/NoSuchAction"));
            // No arguments and no AutoUpdater marker: not patch mode.
            Assert.Equal(0, tree.Run());

            string log = string.Join("\n", Directory.GetFiles(tree.Temp, "*adm-installer-*").Select(File.ReadAllText));
            Assert.Contains("Ver Latest", log);
            Assert.Contains("Invalid action '/nosuchaction' provided.", log);
            Assert.Contains("No argumentns found", log);
        }

        [Fact]
        public void TestActionPostsItsMetricsToTheLicenceHost()
        {
            using var tree = new InstallerTree();
            var host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            var requests = new ConcurrentQueue<string>();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await host.AcceptTcpClientAsync();
                    var reader = new StreamReader(client.GetStream());
                    requests.Enqueue(await reader.ReadLineAsync());
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    await client.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\ntrue"u8.ToArray());
                }
            });
            // The installer reads the licence host from its app.config ("licenseSite"); "site" builds the links on it anew.
            string url = $"http://127.0.0.1:{((IPEndPoint)host.LocalEndpoint).Port}/";
            File.WriteAllText(tree.InstallRoot(InstallDepth) + @"\config\app.config", $"{{\"licenseSite\":\"{url}\",\"site\":\"{url}\"}}");

            Assert.Equal(0, tree.Run("/test"));
            host.Stop();

            var metrics = requests.Where(r => r?.StartsWith("GET /api/product/install?statType=Installation&") == true).ToList();
            Assert.Contains(metrics, r => r.Contains("&metrics=one%3a"));
            Assert.Contains(metrics, r => r.Contains("&metrics=two%3a"));
        }

        [Fact]
        public void PortalSettingsLogsOnlyTheSwitchAndTheActionName()
        {
            using var tree = new InstallerTree();

            Assert.Equal(0, tree.Run("/portalsettings", "enableHttps", "site", "443", "cert.pfx", "pfx-secret"));

            string log = tree.TempLog();
            Assert.Contains("/portalsettings || enableHttps", log);
            Assert.Contains("Insufficient arguments for EnableHttps.", log);
            Assert.DoesNotContain("pfx-secret", log);
        }

        [Fact]
        public void UninstallRemovesTheProductFolders()
        {
            using var tree = new InstallerTree();
            string root = tree.InstallRoot(InstallDepth);
            Directory.CreateDirectory(root + "\\config");
            Directory.CreateDirectory(root + "\\pgsql");
            Directory.CreateDirectory(root + "\\packages");
            // PostgreSQL is stopped first, and PgsqlManager reads its version with pgsql\bin\psql.exe on first use:
            // without the programs the install ships, Proceed ends in its catch and deletes nothing.
            string repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            Process.Start("bash", new[] { Path.Combine(repo, "scripts", "pgsql-bin.sh"), root }).WaitForExit();

            tree.Run("/uninstall");

            Assert.False(Directory.Exists(root + "\\config"));
            Assert.False(Directory.Exists(root + "\\pgsql"));
            Assert.False(Directory.Exists(root + "\\packages"));
        }
    }
}
