// Stands in for Microsoft.SharePoint.Client (SharePoint Online CSOM sharing results: SharingResult, UserSharingResult), which is not served.
// Only the members the callers use; Web.ShareObject fills them from the in-memory sites.
using System;

namespace Microsoft.SharePoint.Client
{
    public class UserSharingResult : ClientObject
    {
        public User User { get; internal set; }
        public bool IsUserKnown { get; internal set; }
        public bool Status { get; internal set; }
        public string Message { get; internal set; }
    }

    public class SharingResult : ClientObject
    {
        public string Url { get; internal set; }
        public int? StatusCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public ClientObjectCollection<UserSharingResult> UniquelyPermissionedUsers { get; } = new ClientObjectCollection<UserSharingResult>();
    }
}
