/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Zalmevan.Office365.Operations.Reporting.Scheduler
{
    public class SchedulerOperations
    {
        public SchedulerOperations()
        {
        }
    }
}
