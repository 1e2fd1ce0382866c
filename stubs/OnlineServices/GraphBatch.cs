// Stand-in for Microsoft Graph's JSON batching ($batch, v1.0 and beta): each request of the envelope
// ({"requests":[{"id","method","url","headers","body"}]}, url relative to the version) is answered by this program's
// own Graph paths, with the caller's token, and the answers come back in one envelope
// ({"responses":[{"id","status","headers","body"}]}) in the order asked. More than 20 requests are refused as Graph
// refuses them.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace OnlineServices
{
    public static class GraphBatch
    {
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false });

        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                graph.MapPost("/" + version + "/$batch", (Func<HttpContext, Task<IResult>>)(c => Batch(c, app, directory, version)));
            }
        }

        private static async Task<IResult> Batch(HttpContext context, WebApplication app, Directory directory, string version)
        {
            if (Graph.TenantOf(context, directory) == null)
            {
                return Graph.Unauthorized();
            }
            var envelope = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            if (envelope?["requests"] is not JsonArray requests)
            {
                return Graph.Error(400, "BadRequest", "Invalid batch payload format.");
            }
            if (requests.Count > 20)
            {
                return Graph.Error(400, "BadRequest", "The number of batch requests exceeds the limit of 20.");
            }
            // This program's own plain HTTP port answers the Graph paths for the Host name graph.microsoft.com.
            var own = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses
                .Select(a => new Uri(a)).First(u => u.Scheme == "http");
            var responses = new JsonArray();
            foreach (var request in requests.OfType<JsonObject>())
            {
                var message = new HttpRequestMessage(new HttpMethod((string)request["method"] ?? "GET"),
                    new Uri("http://127.0.0.1:" + own.Port + "/" + version + "/" + ((string)request["url"]).TrimStart('/')));
                message.Headers.Host = Graph.Host;
                message.Headers.TryAddWithoutValidation("Authorization", context.Request.Headers.Authorization.ToString());
                foreach (var header in (request["headers"] as JsonObject ?? new JsonObject()).Where(h => !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
                {
                    message.Headers.TryAddWithoutValidation(header.Key, (string)header.Value);
                }
                if (request["body"] is JsonNode body)
                {
                    message.Content = new StringContent(body.ToJsonString(), Encoding.UTF8);
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                var answer = await Client.SendAsync(message);
                var text = await answer.Content.ReadAsStringAsync();
                var headers = new JsonObject();
                foreach (var header in answer.Content.Headers.Where(h => h.Key == "Content-Type"))
                {
                    headers[header.Key] = string.Join(",", header.Value);
                }
                var response = new JsonObject { ["id"] = (string)request["id"], ["status"] = (int)answer.StatusCode, ["headers"] = headers };
                if (text.Length > 0)
                {
                    response["body"] = answer.Content.Headers.ContentType?.MediaType?.Contains("json") == true ? JsonNode.Parse(text) : JsonValue.Create(text);
                }
                responses.Add(response);
            }
            return Results.Json(new JsonObject { ["responses"] = responses });
        }
    }
}
