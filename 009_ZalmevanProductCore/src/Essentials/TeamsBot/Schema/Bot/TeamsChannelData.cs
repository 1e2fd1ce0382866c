/*
 * Teams channel data with an id, tenant and channel account; Tenant has only a constructor taking
 * its id, so creating one requires that id.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class TeamsChannelData
    {
        public TeamsChannelData() { }
        public TeamsChannelData(string id)
        {
            Id = id;
        }
        public string Id { get; set; }
        public Tenant Tenant { get; set; }
        public ChannelAccountInfo Channel { get; set; }
    }
    public class Tenant
    {
        public string Id { get; set; }

        public Tenant(string id)
        {
            Id = id;
        }
    }
}
