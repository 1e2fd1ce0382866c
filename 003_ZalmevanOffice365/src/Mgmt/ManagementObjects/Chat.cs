/*
 * Holds a chat as JSON-mapped properties, with its participants in Member objects and the reader's
 * view state in Viewpoint, both defined in the chat member file.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class Chat
    {
        [JsonProperty("@odata.context")]
        public string ODataContext { get; set; }
        public string Id { get; set; }
        public string Topic { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public DateTime LastUpdatedDateTime { get; set; }
        public string ChatType { get; set; }
        public string WebUrl { get; set; }
        public string TenantId { get; set; }
        public object OnlineMeetingInfo { get; set; }
        public List<Member> Members { get; set; }
        public Viewpoint  Viewpoint { get; set; }
    }
}
