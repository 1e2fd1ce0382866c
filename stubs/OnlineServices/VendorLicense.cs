// Stand-in for the vendor's licence host (006 WebSiteLink.licenseHost, UrlConfig:licenseHostUrl), under /licensehost/:
// the calls of 007 LicenseController, 009 GlobalLicenseDetails and OnlineSettings, 003 TokenHandler, and the telemetry
// of 009 Tracker and the installer's InstallStat. Nothing is ever paid here: an activation or a validation is always
// refused, a purchase order stays unpaid, an installation has no licence and no custom settings, and the product's
// own trial and licence checks decide the rest. Telemetry posts are kept (in memory) and written to the output.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static class VendorLicense
    {
        /// <summary>Purchase orders by id: the installation and the selection they were asked for, never paid.</summary>
        private static readonly ConcurrentDictionary<Guid, JsonObject> PurchaseOrders = new ConcurrentDictionary<Guid, JsonObject>();

        /// <summary>Telemetry received (installation and product statistics, installation log entries), in order.</summary>
        public static readonly ConcurrentQueue<JsonObject> Telemetry = new ConcurrentQueue<JsonObject>();

        public static void Map(WebApplication app)
        {
            var host = app.MapGroup("/licensehost");

            // Activation (LicenseController activateLicense, v2/activateLicense, v2/validateLicense).
            host.MapPost("/api/license/website/activateLicense", (string id, string installationId) =>
                Results.Json(Refusal(id, installationId)));
            host.MapPost("/api/license/website/v3/activateLicense", (string id, string installationId) =>
                Results.Json(Error("LicenseActivate", Refusal(id, installationId))));
            host.MapPost("/api/license/website/v4/validateLicense", (string orderId, string installationId) =>
                Results.Json(Error("LicenseActivationValidation", Refusal(orderId, installationId))));

            // Status: an installation has no licence (GlobalLicenseDetails and LicenseController read an empty
            // answer as none) and no custom settings from the vendor (TokenHandler.UpdateProductSettings).
            host.MapPost("/api/license/website/v2/info", () => Results.Text(""));
            host.MapPost("/api/license/update/v2/getCustomSettings", () => Results.Text(""));
            // OnlineSettings: the vendor overrides none of the installation's settings.
            host.MapGet("/api/onlineSettings/getSettings", () => Results.Json(new JsonObject()));

            // Purchase: an order is recorded, unpaid; its order id stays empty until a payment that never comes.
            host.MapPost("/api/license/update/v4/addPurchaseOrder", async (HttpContext c, string installationId) =>
            {
                var id = Guid.NewGuid();
                PurchaseOrders[id] = new JsonObject { ["installationId"] = installationId, ["selection"] = await Body(c) };
                return Results.Json(new JsonObject
                {
                    ["status"] = "Success", ["statusCode"] = 1, ["text"] = "Purchase order added, awaiting payment",
                    ["data"] = new JsonObject { ["purchaseOrderId"] = id.ToString(), ["paid"] = false }
                });
            });
            host.MapGet("/api/license/website/getPurchaseOrder", (string purchaseOrderId) =>
            {
                var known = Guid.TryParse(purchaseOrderId, out var id) && PurchaseOrders.ContainsKey(id);
                return known
                    ? Results.Json(new JsonObject { ["purchaseOrderId"] = id.ToString(), ["orderId"] = Guid.Empty.ToString(), ["category"] = null, ["paid"] = false })
                    : Results.NotFound();
            });
            // Quote: the request is kept (the vendor would mail the quote); "true" is what LicenseController reads as sent.
            host.MapPost("/api/license/update/v3/getQuote", async (HttpContext c) =>
            {
                Keep(c, "quote", await Body(c));
                return Results.Text("true");
            });

            // Telemetry: Tracker.Notify and the installer's InstallStat (productRegistrationUrl), and the installation
            // log entries (installationLogUrl + appStart, machineInfo, officeSetup, setTrialStartDate, ...).
            host.MapGet("/api/product/install", (HttpContext c) => Kept(c, "install", null));
            host.MapPost("/api/product/install", async (HttpRequest r) => Kept(r.HttpContext, "install", await Body(r.HttpContext)));
            host.MapGet("/api/installationLog/{kind}", (HttpContext c, string kind) => Kept(c, kind, null));
            host.MapPost("/api/installationLog/{kind}", async (HttpContext c, string kind) => Kept(c, kind, await Body(c)));
        }

        private static string Refusal(string orderId, string installationId)
        {
            var order = Guid.TryParse(orderId, out var id) && PurchaseOrders.ContainsKey(id) ? "Purchase order " + orderId + " is not paid" : "No paid order " + orderId;
            return order + ": no licence is activated for installation " + installationId + ".";
        }

        private static JsonObject Error(string text, string message)
        {
            return new JsonObject { ["status"] = "Error", ["statusCode"] = 0, ["text"] = text, ["data"] = new JsonObject { ["message"] = message } };
        }

        private static async Task<JsonNode> Body(HttpContext c)
        {
            var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            try
            {
                return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (System.Text.Json.JsonException)
            {
                return JsonValue.Create(text);
            }
        }

        private static JsonObject Keep(HttpContext c, string kind, JsonNode body)
        {
            var query = new JsonObject();
            foreach (var pair in c.Request.Query)
            {
                query[pair.Key] = pair.Value.ToString();
            }
            var entry = new JsonObject { ["time"] = DateTime.UtcNow, ["kind"] = kind, ["query"] = query, ["body"] = body };
            Telemetry.Enqueue(entry);
            Console.WriteLine("licensehost kept " + entry.ToJsonString());
            return entry;
        }

        private static IResult Kept(HttpContext c, string kind, JsonNode body)
        {
            Keep(c, kind, body);
            return Results.Json(true);
        }
    }
}
