/*
 * Lists the five activity feed content type names that ActivityClient subscribes to and fetches;
 * GetEnumerable builds a new list from the current field values on each call.
 */
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Activity
{
    public class ActivityContentType
    {
        public static string AAD ="Audit.AzureActiveDirectory";
        public static string EXO ="Audit.Exchange";
        public static string SPO ="Audit.SharePoint";
        public static string DLP ="DLP.All";
        public static string General = "Audit.General";

        public static IEnumerable<string> GetEnumerable()
        {
            return new List<string> { AAD, EXO, SPO, DLP, General };
        }
    }
}
