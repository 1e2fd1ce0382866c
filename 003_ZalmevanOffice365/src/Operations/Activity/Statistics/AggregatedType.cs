/*
 * Names the kinds of event aggregation for activity statistics: all or failed events, per-workload
 * counts, and all or failed admin events.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Constants;
using Nito.AsyncEx;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Activity.Statistics
{
    /// <summary>
    /// Members take the default values 0 to 4 in declaration order, so inserting or reordering
    /// members changes their integer values.
    /// </summary>
    public enum AggregatedType
    {
        FailedEvents,
        AllEvents,
        WorkloadBased,
        AdminAllEvents,
        AdminFailedEvents
    }
}
