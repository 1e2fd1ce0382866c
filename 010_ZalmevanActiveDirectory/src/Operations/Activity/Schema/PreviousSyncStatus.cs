/*
 * Sync states with implicit values 0 to 5; None is the default.
 */
using Newtonsoft.Json;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public enum PreviousSyncStatus
    {
        None,
        InQueue,
        OnProgress,
        Finished,
        Failed,
        Skipped,
    }

   
}
