// Stand-in for the vendor's AI host (006 WebSiteLink.aiHost, UrlConfig:aiHostUrl), under /aihost: the calls of 009
// IntelligentSqlComposer and ReportsController (api/reports/getReportDetails, updateFeedback). A question is answered
// with the report of the catalogue (vendor.json "reports": id, name, description, persistent model, table and
// columns, as the product's report configuration gives them: essentials reportConfig.xls, reportAttributesConfig.xls)
// whose words it shares most, and SQL over that report's table: the columns the question names, else all of the
// report's columns. A question that shares no word with any report gets report id 0.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OnlineServices
{
    public static class VendorAi
    {
        private static int lastQueryId;

        /// <summary>The questions asked, by query id, with the feedback given on their answers.</summary>
        private static readonly ConcurrentDictionary<int, JsonObject> Queries = new ConcurrentDictionary<int, JsonObject>();

        // Words that say nothing about which report is meant.
        private static readonly HashSet<string> Common = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "and", "for", "with", "show", "list", "all", "which", "what", "who", "are", "was", "were", "that",
            "this", "from", "have", "has", "had", "did", "does", "give", "get", "how", "many", "any", "last", "their"
        };

        public static void Map(WebApplication app, JsonArray reports)
        {
            var host = app.MapGroup("/aihost");
            host.MapPost("/home/api", (JsonObject request) => Results.Json(Answer(reports, request)));
            host.MapPost("/feedback/api", (JsonObject feedback) =>
            {
                var id = (int?)feedback["id"] ?? 0;
                if (!Queries.TryGetValue(id, out var query))
                {
                    return Results.NotFound();
                }
                lock (query)
                {
                    query["feedback"] = feedback.DeepClone();
                }
                return Results.Json(new JsonObject { ["id"] = id, ["kept"] = true });
            });
            // The one row a query found, told in words (IntelligentSqlComposer.PrepareTextResponse): "result" is the
            // row as JSON, display name to value, or null when the query found none.
            host.MapPost("/response/api", (JsonObject request) =>
            {
                var row = (string)request["result"] == null ? null : JsonNode.Parse((string)request["result"]) as JsonObject;
                var text = row == null || row.Count == 0
                    ? "No row matches the question."
                    : "One row matches:\n" + string.Join("\n", row.Select(p => p.Key + ": " + p.Value?.ToString()));
                return Results.Json(text);
            });
        }

        private static JsonObject Answer(JsonArray reports, JsonObject request)
        {
            var question = Words((string)request["input"]);
            var current = (int?)request["report"];
            var best = reports.OfType<JsonObject>()
                .Select(r => (report: r, score: question.Count(w => ReportWords(r).Contains(w))))
                .Where(m => m.score > 0)
                .OrderByDescending(m => m.score)
                .ThenByDescending(m => (int)m.report["reportId"] == current)
                .Select(m => m.report)
                .FirstOrDefault();
            var queryId = Interlocked.Increment(ref lastQueryId);
            Queries[queryId] = new JsonObject { ["input"] = (string)request["input"], ["installationId"] = (string)request["installationId"] };
            if (best == null)
            {
                return new JsonObject
                {
                    ["reportid"] = "0", ["query_id"] = queryId.ToString(), ["persistent_model"] = "", ["sql"] = "",
                    ["reportName"] = "", ["description"] = ""
                };
            }
            var columns = best["columns"].AsObject().Select(c => c.Key).ToList();
            var named = columns.Where(c => Words(c + " " + (string)best["columns"][c]).Any(question.Contains)).ToList();
            return new JsonObject
            {
                ["reportid"] = ((int)best["reportId"]).ToString(), ["query_id"] = queryId.ToString(),
                ["persistent_model"] = (string)best["persistentModel"],
                ["sql"] = "SELECT " + string.Join(", ", named.Count > 0 ? named : columns) + " FROM " + (string)best["table"],
                ["reportName"] = (string)best["reportName"], ["description"] = (string)best["description"]
            };
        }

        private static HashSet<string> ReportWords(JsonObject report)
        {
            return Words((string)report["reportName"] + " " + (string)report["description"] + " "
                + string.Join(" ", report["columns"].AsObject().Select(c => c.Key + " " + (string)c.Value)));
        }

        /// <summary>The words of a text, lower case, singular (a trailing "s" dropped), split at "_" and other non-letters.</summary>
        private static HashSet<string> Words(string text)
        {
            return Regex.Split((text ?? "").ToLowerInvariant(), "[^a-z0-9]+")
                .Where(w => w.Length > 2 && !Common.Contains(w))
                .Select(w => w.Length > 3 && w.EndsWith("s") ? w.Substring(0, w.Length - 1) : w)
                .ToHashSet();
        }
    }
}
