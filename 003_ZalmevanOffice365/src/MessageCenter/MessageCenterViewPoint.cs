
/*
 * Holds read, archived and favorited flags; each is nullable, so null differs from false.
 */
namespace Zalmevan.Office365.MessageCenter
{
    public class MessageCenterViewPoint 
    {
        public virtual bool? IsRead { get; set; }
        public virtual bool? IsArchived { get; set; }
        public virtual bool? IsFavorited { get; set; }
    }
}
