/*
 * Identifies an account on a channel by id, name, role and directory object id, with constructors
 * for an empty, id-only or fully set account.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class ChannelAccountInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string AadObjectId { get; set; }

        public ChannelAccountInfo()
        {
            
        }
        /// <summary>
        /// Leaves Name, Role and AadObjectId null.
        /// </summary>
        public ChannelAccountInfo(string id)
        {
            Id = id;
        }
        public ChannelAccountInfo(string id, string name, string role, string aadObjectId)
        {
            Id = id;
            Name = name;
            Role = role;
            AadObjectId = aadObjectId;
        }
    }
}
