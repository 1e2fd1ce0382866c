/*
 * Result of sending a bot activity; its pass or fail Status is derived from the HTTP status code.
 */
using Zalmevan.ProductCore.Utils;
using System.Net;
using JsonIgnoreAttribute = Newtonsoft.Json.JsonIgnoreAttribute;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class BotResponse
    {
        /// <summary>
        /// Success only for codes 200 through 299, since Ambiguous is 300; the default Forbidden
        /// (403) reads as Failure until a code is set.
        /// </summary>
        public TeamsBotActivityStatus Status => (StatusCode >= HttpStatusCode.OK && StatusCode < HttpStatusCode.Ambiguous) ? TeamsBotActivityStatus.Success : TeamsBotActivityStatus.Failure;
        public string Id { get; set; } = string.Empty;
        public string ActivityId { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.Forbidden;
        [JsonIgnore]
        public bool TrackStatus { get; set; }
        [JsonIgnore]
        public bool IsWelcomeMessageResponse { get; set; }
        public Error Error { get; set; }
    }
}
