/*
 * Invoke reply: a status code, an untyped value, and Type written under the JSON key "type".
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class InvokeResponse
    {
        public int StatusCode { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        public object Value { get; set; }
    }
}
