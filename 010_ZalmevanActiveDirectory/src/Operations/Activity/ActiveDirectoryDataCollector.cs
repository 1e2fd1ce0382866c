/*
 * Runs audit collection for one computer by delegating event fetching to the Active Directory
 * activity client.
 */
using Zalmevan.ActiveDirectory.ADEntities;

namespace Zalmevan.ActiveDirectory.Operations.Activity
{
    public class ActiveDirectoryDataCollector
    {        
        public static void Collect(ADComputersEntity entity)
        {
            ActiveDirectoryActivityClient.FetchEvents(entity, false);
        }
    }
}
