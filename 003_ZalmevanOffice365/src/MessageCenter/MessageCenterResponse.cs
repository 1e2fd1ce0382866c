/*
 * Models one page of an OData response: its context, the link to the next page, and a list of
 * MessageCenter items.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Zalmevan.Office365.MessageCenter
{
    public class MessageCenterResponse
    {
        [JsonProperty("@odata.context")]
        public virtual string Context { get; set; }
        [JsonProperty("@odata.nextLink")]
        public virtual string NextLink { get; set; }
        
        public virtual List<MessageCenter> Value { get; set; }
    }
}
