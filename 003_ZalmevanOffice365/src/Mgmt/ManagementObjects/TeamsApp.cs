using Microsoft.Graph.Models;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class TeamsApp
    {
        [JsonProperty("teamsApp@odata.bind")]
        public string Data { get; set; }
        public string Id { get; set; }
        public TeamsAppDefinition TeamsAppDefinition { get; set; }
        /// <summary>
        /// Permissions consented for this app installation.
        /// </summary>
        public ConsentedPermissionSet ConsentedPermissionSet { get; set; }
    }
}
