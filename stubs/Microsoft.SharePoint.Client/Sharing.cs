// Stands in for Microsoft.SharePoint.Client (SharePoint Online CSOM sharing result: SharingResult), which is not served.
// Only the members the callers use; Web.ShareObject fills them from the in-memory sites.
using System;

namespace Microsoft.SharePoint.Client
{
    public class SharingResult : ClientObject
    {
        public string Url { get; internal set; }
        public int? StatusCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }
}
