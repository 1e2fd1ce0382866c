/*
 * Wraps one recipient's name and address under EmailAddress.
 */
namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public class Recipient
    {
        public UserInfo EmailAddress { get; set; }
    }
}
