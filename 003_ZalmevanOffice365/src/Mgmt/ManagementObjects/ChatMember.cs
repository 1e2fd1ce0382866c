/*
 * Defines the nested parts of a Chat: Viewpoint holds hidden and last-read state, and Member holds
 * one participant with roles, identity and tenant.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class Viewpoint
    {
        public bool IsHidden { get; set; }
        public DateTime LastMessageReadDateTime { get; set; }
    }

    public class Member
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
        public string Id { get; set; }
        public List<string> Roles { get; set; }
        [JsonProperty("user@odata.bind")]
        public string UserODataBind { get; set; }
        public DateTime VisibleHistoryStartDateTime { get; set; }
        public string DisplayName { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public string TenantId { get; set; }
    }
}
