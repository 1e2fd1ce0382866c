/*
 * Holds a single client-side transformer string as a plain settable property.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class ClientTransformer
    {
        public virtual string clientTransformer { get; set; }
    }
}
