/*
 * Display name and mail address of one sender or recipient.
 */
namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public class UserInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
