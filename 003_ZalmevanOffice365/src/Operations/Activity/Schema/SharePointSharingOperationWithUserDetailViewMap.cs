/*
 * Holds the name string O365Audit_ plus this view's class name passed through
 * StringUtil.CamelCaseToUnderscroreCase; CreateView ignores partitionId and always returns true.
 */
using Zalmevan.Common.Utils;


namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharePointSharingOperationWithUserDetailViewMap
    {
        public static string viewName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointSharingOperationWithUserDetailView).Name)}";

        public static bool CreateView(long partitionId = -1)
        {
            return true;
        }
    }
}
