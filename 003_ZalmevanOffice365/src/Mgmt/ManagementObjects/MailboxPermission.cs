/*
 * Holds one mailbox permission entry: the user or trustee it applies to, the granted access rights
 * as a string array, and deny, inheritance and validity flags.
 */
using System;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class MailboxPermission
    {
        public bool IsOwner { get; set; }
        public String[] AccessRights { get; set; }
        public bool Deny { get; set; }
        public string InheritanceType { get; set; }
        public string User { get; set; }
        public string Trustee { get; set; }
        public string UserSid { get; set; }
        public string Identity { get; set; }
        public bool IsInherited { get; set; }
        public bool IsValid { get; set; }
        public string ObjectState { get; set; }
    }
}
