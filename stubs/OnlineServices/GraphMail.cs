// Stand-in for Microsoft Graph's mail (graph.microsoft.com users/{id} and me, v1.0 and beta) and the Outlook upload
// session URL it hands out (outlook.office.com): sendMail; drafts (POST messages), their send; createReply,
// createReplyAll, createForward and the one-step reply, replyAll and forward; attachments/createUploadSession and the
// byte ranges PUT to its upload URL. A sent message is kept in the sender's sent items and delivered to the inbox of
// each recipient that is a user of the directory (in whichever tenant), so a client reads back what arrived through
// users/{id}/messages (and messages/{id}, messages/{id}/attachments). Messages live in the tenant's "messages"
// collection, each marked with the mailbox (user id) and folder it is in.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OnlineServices
{
    public static class GraphMail
    {
        public const string UploadHost = "outlook.office.com";

        private class UploadSession
        {
            public Tenant Tenant;
            public string MessageId;
            public string Name;
            public byte[] Data;
            public int Received;
        }

        private static readonly ConcurrentDictionary<string, UploadSession> Uploads = new ConcurrentDictionary<string, UploadSession>();

        public static void Map(WebApplication app, Directory directory)
        {
            var graph = Graph.Group(app);
            foreach (var version in new[] { "v1.0", "beta" })
            {
                foreach (var owner in new[] { "users/{user}", "me" })
                {
                    var root = "/" + version + "/" + owner;
                    graph.MapPost(root + "/sendMail", Route(directory, c => "sendMail"));
                    graph.MapPost(root + "/microsoft.graph.sendMail", Route(directory, c => "sendMail"));
                    graph.MapGet(root + "/messages", Route(directory, c => "list"));
                    graph.MapPost(root + "/messages", Route(directory, c => "draft"));
                    graph.MapGet(root + "/messages/{id}", Route(directory, c => "get"));
                    graph.MapGet(root + "/messages/{id}/attachments", Route(directory, c => "attachments"));
                    graph.MapPost(root + "/messages/{id}/attachments/createUploadSession", Route(directory, c => "upload"));
                    graph.MapPost(root + "/messages/{id}/{action:regex(^(send|createReply|createReplyAll|createForward|reply|replyAll|forward)$)}", Route(directory, c => ((string)c.Request.RouteValues["action"]).ToLowerInvariant()));
                }
            }
            Served.Group(app, UploadHost).MapPut("/api/v2.0/Users('{user}')/Messages('{id}')/AttachmentSessions('{session}')", (HttpContext c, string session) => Upload(c, directory, session));
        }

        // A Delegate, so that the answer (an IResult) is written: a bare HttpContext-to-Task lambda would be taken for a RequestDelegate.
        private static Delegate Route(Directory directory, Func<HttpContext, string> action)
        {
            return (Func<HttpContext, Task<IResult>>)(c => Handle(c, directory, action(c)));
        }

        private static async Task<IResult> Handle(HttpContext context, Directory directory, string action)
        {
            var user = context.Request.RouteValues["user"] as string;
            var id = context.Request.RouteValues["id"] as string;
            var tenant = Graph.TenantOf(context, directory);
            if (tenant == null)
            {
                return Graph.Unauthorized();
            }
            var body = await Graph.Body(context.Request) as JsonObject;
            lock (directory.Sync)
            {
                var mailbox = tenant.Find("users", user ?? (string)Tokens.Bearer(context)["oid"]);
                if (mailbox == null)
                {
                    return Graph.Error(404, "ErrorInvalidUser", "The requested user '" + user + "' is invalid.");
                }
                var mine = tenant["messages"].OfType<JsonObject>().Where(m => (string)m["mailbox"] == (string)mailbox["id"]);
                switch (action)
                {
                    case "sendMail":
                        if (body?["message"] is not JsonObject sent)
                        {
                            return Graph.Error(400, "ErrorInvalidRequest", "The message is missing.");
                        }
                        var message = New(tenant, mailbox, sent, "drafts");
                        Send(directory, tenant, mailbox, message, (bool?)body["saveToSentItems"] != false);
                        return Results.Accepted();
                    case "list":
                        return Graph.List(context, null, mine.Where(m => (string)m["parentFolderId"] != "drafts").OrderByDescending(m => (string)m["receivedDateTime"]).Select(Shape));
                    case "draft":
                        return body == null ? Graph.Error(400, "ErrorInvalidRequest", "Empty Payload. JSON content expected.") : Results.Json(Shape(New(tenant, mailbox, body, "drafts")), statusCode: 201);
                }
                var original = mine.FirstOrDefault(m => (string)m["id"] == id);
                if (original == null)
                {
                    return Graph.Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                }
                switch (action)
                {
                    case "get":
                        return Results.Json(Graph.Select(Shape(original), context.Request.Query["$select"]));
                    case "attachments":
                        return Graph.List(context, null, (original["attachments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>());
                    case "upload":
                        var item = body?["AttachmentItem"] as JsonObject ?? body?["attachmentItem"] as JsonObject;
                        var size = (long?)item?["size"] ?? 0;
                        if (item == null || string.IsNullOrEmpty((string)item["name"]) || size <= 0)
                        {
                            return Graph.Error(400, "ErrorInvalidRequest", "The attachment item is missing its name or size.");
                        }
                        var sessionId = Guid.NewGuid().ToString("N");
                        Uploads[sessionId] = new UploadSession { Tenant = tenant, MessageId = id, Name = (string)item["name"], Data = new byte[size] };
                        return Results.Json(new JsonObject
                        {
                            ["@odata.context"] = "https://" + Graph.Host + "/" + context.Request.Path.Value.Split('/')[1] + "/$metadata#microsoft.graph.uploadSession",
                            ["uploadUrl"] = "https://" + UploadHost + "/api/v2.0/Users('" + mailbox["id"] + "')/Messages('" + id + "')/AttachmentSessions('" + sessionId + "')?authtoken=" + sessionId,
                            ["expirationDateTime"] = DateTime.UtcNow.AddHours(6).ToString("o"),
                            ["nextExpectedRanges"] = new JsonArray("0-")
                        }, statusCode: 201);
                    case "send":
                        if ((bool?)original["isDraft"] != true)
                        {
                            return Graph.Error(400, "ErrorInvalidRequest", "Only a draft can be sent.");
                        }
                        Send(directory, tenant, mailbox, original, true);
                        return Results.Accepted();
                }
                var draft = Respond(tenant, mailbox, original, action.Replace("create", ""), body);
                if (action.StartsWith("create"))
                {
                    return Results.Json(Shape(draft), statusCode: 201);
                }
                Send(directory, tenant, mailbox, draft, true);
                return Results.Accepted();
            }
        }

        /// <summary>A byte range of an upload session; the last one attaches the file to its message.</summary>
        private static async Task<IResult> Upload(HttpContext context, Directory directory, string sessionId)
        {
            if (context.Request.Query["authtoken"] != sessionId || !Uploads.TryGetValue(sessionId, out var session))
            {
                return Graph.Error(404, "ErrorItemNotFound", "The upload session was not found or has expired.");
            }
            var range = Regex.Match(context.Request.Headers.ContentRange.ToString(), "^bytes (\\d+)-(\\d+)/(\\d+)$");
            var bytes = new MemoryStream();
            await context.Request.Body.CopyToAsync(bytes);
            if (!range.Success || long.Parse(range.Groups[3].Value) != session.Data.Length || int.Parse(range.Groups[1].Value) != session.Received
                || int.Parse(range.Groups[2].Value) - session.Received + 1 != bytes.Length || session.Received + bytes.Length > session.Data.Length)
            {
                return Graph.Error(416, "InvalidRange", "The Content-Range header does not match the next expected range " + session.Received + "-.");
            }
            bytes.ToArray().CopyTo(session.Data, session.Received);
            session.Received += (int)bytes.Length;
            if (session.Received < session.Data.Length)
            {
                return Results.Json(new JsonObject
                {
                    ["expirationDateTime"] = DateTime.UtcNow.AddHours(6).ToString("o"),
                    ["nextExpectedRanges"] = new JsonArray(session.Received + "-")
                });
            }
            Uploads.TryRemove(sessionId, out _);
            lock (directory.Sync)
            {
                var message = session.Tenant["messages"].OfType<JsonObject>().FirstOrDefault(m => (string)m["id"] == session.MessageId);
                if (message == null)
                {
                    return Graph.Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                }
                Attachments(message).Add(new JsonObject
                {
                    ["@odata.type"] = "#microsoft.graph.fileAttachment", ["id"] = Guid.NewGuid().ToString(), ["name"] = session.Name,
                    ["contentType"] = "application/octet-stream", ["size"] = session.Data.Length, ["isInline"] = false,
                    ["contentBytes"] = Convert.ToBase64String(session.Data)
                });
                message["hasAttachments"] = true;
            }
            return Results.Created(context.Request.Path.Value, null);
        }

        /// <summary>A new message in a mailbox's folder, from what the client sent (Graph's message shape).</summary>
        private static JsonObject New(Tenant tenant, JsonObject mailbox, JsonObject sent, string folder)
        {
            var message = (JsonObject)sent.DeepClone();
            var now = DateTime.UtcNow.ToString("o");
            message["id"] = Guid.NewGuid().ToString();
            message["mailbox"] = (string)mailbox["id"];
            message["parentFolderId"] = folder;
            message["isDraft"] = folder == "drafts";
            message["isRead"] = true;
            message["createdDateTime"] = now;
            message["lastModifiedDateTime"] = now;
            message["receivedDateTime"] = now;
            message["conversationId"] ??= Guid.NewGuid().ToString();
            message["from"] ??= Address(mailbox);
            message["sender"] ??= Address(mailbox);
            foreach (var list in new[] { "toRecipients", "ccRecipients", "bccRecipients", "replyTo" })
            {
                message[list] ??= new JsonArray();
            }
            message["body"] ??= new JsonObject { ["contentType"] = "text", ["content"] = "" };
            foreach (var attachment in Attachments(message).OfType<JsonObject>())
            {
                attachment["id"] ??= Guid.NewGuid().ToString();
                attachment["size"] ??= (attachment["contentBytes"] == null ? 0 : Convert.FromBase64String((string)attachment["contentBytes"]).Length);
            }
            message["hasAttachments"] = Attachments(message).Count > 0;
            tenant["messages"].Add(message);
            return message;
        }

        private static JsonArray Attachments(JsonObject message)
        {
            if (message["attachments"] is not JsonArray attachments)
            {
                attachments = new JsonArray();
                message["attachments"] = attachments;
            }
            return attachments;
        }

        private static JsonObject Address(JsonObject user)
        {
            return new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = (string)user["displayName"], ["address"] = (string)user["mail"] ?? (string)user["userPrincipalName"] } };
        }

        /// <summary>
        /// Sends a message of a mailbox: it goes to the sent items (or away) and a copy to the inbox of each recipient
        /// that is a user of the directory; recipients outside it are not delivered anywhere that can be read.
        /// </summary>
        private static void Send(Directory directory, Tenant tenant, JsonObject mailbox, JsonObject message, bool keep)
        {
            var now = DateTime.UtcNow.ToString("o");
            message["isDraft"] = false;
            message["sentDateTime"] = now;
            message["parentFolderId"] = "sentitems";
            message["internetMessageId"] = "<" + message["id"] + "@" + tenant.DefaultDomain + ">";
            if (!keep)
            {
                tenant["messages"].Remove(message);
            }
            var recipients = new[] { "toRecipients", "ccRecipients", "bccRecipients" }
                .SelectMany(list => (message[list] as JsonArray ?? new JsonArray()).Select(r => (string)r?["emailAddress"]?["address"]))
                .Where(a => !string.IsNullOrEmpty(a)).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var address in recipients)
            {
                var (home, user) = directory.FindUser(address);
                if (user == null)
                {
                    continue;
                }
                var copy = (JsonObject)message.DeepClone();
                copy["id"] = Guid.NewGuid().ToString();
                copy["mailbox"] = (string)user["id"];
                copy["parentFolderId"] = "inbox";
                copy["isRead"] = false;
                copy["receivedDateTime"] = now;
                copy["bccRecipients"] = new JsonArray();
                home["messages"].Add(copy);
            }
        }

        /// <summary>A reply, reply-all or forward draft of a message, with the comment above the original text.</summary>
        private static JsonObject Respond(Tenant tenant, JsonObject mailbox, JsonObject original, string kind, JsonObject body)
        {
            var given = body?["message"] as JsonObject ?? new JsonObject();
            var self = (string)mailbox["mail"] ?? (string)mailbox["userPrincipalName"];
            var draft = new JsonObject
            {
                ["subject"] = (kind == "forward" ? "FW: " : "RE: ") + original["subject"],
                ["conversationId"] = (string)original["conversationId"],
                ["body"] = new JsonObject
                {
                    ["contentType"] = "html",
                    ["content"] = ((string)body?["comment"] ?? "") + "<hr><b>From:</b> " + original["from"]?["emailAddress"]?["address"] + "<br><b>Subject:</b> " + original["subject"] + "<br>" + original["body"]?["content"]
                }
            };
            if (kind == "forward")
            {
                draft["attachments"] = original["attachments"]?.DeepClone();
            }
            else
            {
                var to = new JsonArray(original["from"]?.DeepClone());
                if (kind == "replyall")
                {
                    foreach (var r in (original["toRecipients"] as JsonArray ?? new JsonArray()).Where(r => !string.Equals((string)r?["emailAddress"]?["address"], self, StringComparison.OrdinalIgnoreCase)))
                    {
                        to.Add(r.DeepClone());
                    }
                    draft["ccRecipients"] = original["ccRecipients"]?.DeepClone();
                }
                draft["toRecipients"] = to;
            }
            foreach (var property in given)
            {
                if (property.Value != null && !(property.Value is JsonArray list && list.Count == 0))
                {
                    draft[property.Key] = property.Value.DeepClone();
                }
            }
            return New(tenant, mailbox, draft, "drafts");
        }

        /// <summary>A message as Graph answers it: without the mailbox mark this program keeps, the attachments listed apart.</summary>
        private static JsonObject Shape(JsonObject message)
        {
            var copy = (JsonObject)message.DeepClone();
            copy.Remove("mailbox");
            copy.Remove("attachments");
            copy["@odata.type"] = "#microsoft.graph.message";
            var text = Regex.Replace((string)copy["body"]?["content"] ?? "", "<[^>]*>", " ");
            copy["bodyPreview"] = Regex.Replace(text, "\\s+", " ").Trim() is var preview && preview.Length > 255 ? preview.Substring(0, 255) : preview;
            return copy;
        }
    }
}
