// Stand-in for Microsoft's online services and the vendor hosts that the product reaches, none of which can be had
// on this machine: Microsoft sign-in and Microsoft Graph (SignIn.cs, Graph*.cs), the Exchange admin API, the Teams
// developer portal and the Bot Framework connector (TeamsDevPortal.cs, BotConnector.cs), the Partner Center API
// (PartnerCenter.cs), the Microsoft 365 home page (OfficeHome.cs), and the vendor hosts of 006 WebSiteLink. One in-memory directory per tenant, seeded from a JSON
// file (Directory.cs); with --state, what the product changed there is saved to that file after each request that
// changed it and loaded from it at the next start.
// Microsoft's hosts are reached through an HTTP proxy (ConnectProxy.cs, HTTPS_PROXY) whose tunnels end at a TLS
// port with a certificate per host name from this program's own authority (Authority.cs), written to --ca-out at
// start; the vendor hosts are plain HTTP on --http, where the product's UrlConfig settings point.
//   usage: OnlineServices [--seed FILE] [--state FILE] [--ca-out FILE] [--http PORT] [--proxy PORT] [--tls PORT]
using System.Net;
using OnlineServices;

var options = new Dictionary<string, string>
{
    ["--seed"] = Path.Combine(AppContext.BaseDirectory, "seed.json"),
    ["--ca-out"] = Path.Combine(AppContext.BaseDirectory, "authority.pem"),
    ["--http"] = "5100",
    ["--proxy"] = "5180",
    ["--tls"] = "5143"
};
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

options.TryGetValue("--state", out var state);
var directory = OnlineServices.Directory.Load(File.Exists(state) ? state : options["--seed"]);
var authority = new Authority();
File.WriteAllText(options["--ca-out"], authority.CertificatePem + "\n");

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, int.Parse(options["--http"]));
    kestrel.Listen(IPAddress.Loopback, int.Parse(options["--tls"]), listen => listen.UseHttps(https =>
        https.ServerCertificateSelector = (connection, name) => authority.For(name ?? "localhost")));
});
var app = builder.Build();

// Callers that join "/v1.0" onto an endpoint ending in "/" send "//v1.0": the path is taken as one slash.
app.Use((context, next) =>
{
    if (context.Request.Path.Value?.Contains("//") == true)
    {
        context.Request.Path = new PathString(System.Text.RegularExpressions.Regex.Replace(context.Request.Path.Value, "/{2,}", "/"));
    }
    return next(context);
});
if (state != null)
{
    app.Use(async (context, next) =>
    {
        try
        {
            await next(context);
        }
        finally
        {
            directory.Save(state);
        }
    });
}
app.UseRouting();

SignIn.Map(app, directory);
Graph.Map(app, directory);
AuthRelay.Map(app, directory);
GraphApps.Map(app, directory);
GraphSubscriptions.Map(app, directory);
Vendor.Map(app, directory);
Exchange.Map(app, directory);
GraphDelta.Map(app, directory);
GraphDirectory.Map(app, directory);
GraphBatch.Map(app, directory);
GraphLicense.Map(app, directory);
GraphSignIns.Map(app, directory);
GraphTeams.Map(app, directory);
GraphAuthMethods.Map(app, directory);
GraphMail.Map(app, directory);
GraphSites.Map(app, directory);
GraphDrives.Map(app, directory);
TeamsDevPortal.Map(app, directory);
GraphAppCatalog.Map(app, directory);
BotConnector.Map(app, directory);
PartnerCenter.Map(app, directory);
OfficeHome.Map(app);

new ConnectProxy(int.Parse(options["--proxy"]), int.Parse(options["--tls"])).Start();
app.Run();
