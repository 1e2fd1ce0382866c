/*
 * Holds the O365Audit_ name built from SharePointWithUserDetailView via
 * StringUtil.CamelCaseToUnderscroreCase; CreateView ignores partitionId and always returns true.
 */
using Zalmevan.Common.Utils;


namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharePointWithUserDetailViewMap
    {
        public static string viewName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointWithUserDetailView).Name)}";

        public static bool CreateView(long partitionId = -1)
        {
            return true;
        }
    }
}
