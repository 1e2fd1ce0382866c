/*
 * Base attachment content shared by card types; Schema maps to the JSON key "$schema", which is
 * not a valid C# name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class Content
    {
        public string Type { get; set; }
        [JsonProperty("$schema")]
        public string Schema { get; set; }
        public string Version { get; set; }
        public List<object> Body { get; set; }
        public string UniqueId { get; set; }
        public string FileType { get; set; }
    }
}
