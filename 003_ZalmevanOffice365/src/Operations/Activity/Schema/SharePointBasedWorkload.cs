/*
 * Workload codes are 3 and 4; no member has 0, the default value.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SharePointBasedWorkload
    {
        SharePoint = 3,
        OneDrive = 4
    }
}
