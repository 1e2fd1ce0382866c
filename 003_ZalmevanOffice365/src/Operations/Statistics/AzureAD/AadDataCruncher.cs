/*
 * Exposes a static Prepare call that takes a tenant id and does nothing.
 */
namespace Zalmevan.Office365.Operations.Statistics.AzureAD
{
    public class AadDataCruncher
    {
        public static void Prepare(int tenantId)
        {
        }
    }
    
}
