/*
 * Live ID instance kind: Consumer is 0 and the default; Business is 1.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum LiveIdInstanceType
    {
        Consumer = 0,
        Business = 1
    }
}
