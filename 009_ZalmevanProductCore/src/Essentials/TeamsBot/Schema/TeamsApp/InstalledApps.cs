/*
 * Maps JSON key "id" to Id, and TeamsApp binds by property name.
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp
{
    public class InstalledApps
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        public TeamsApp TeamsApp { get; set; }
    }
}
