/*
 * Declares an empty class that has only a parameterless constructor.
 */
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class UserBasedDailySummary
    {
        public UserBasedDailySummary()
        {

        }

    }
}
