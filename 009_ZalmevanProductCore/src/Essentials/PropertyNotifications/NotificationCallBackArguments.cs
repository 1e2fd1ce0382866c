/*
 * Bundles a NotificationRule, a list of NotificationInfo items, a FollowupInfo and three flags
 * (status update, resolved, trigger changed) into one object so they travel together; every member
 * is a plain virtual auto-property with no logic.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Net.Mail;
using DotLiquid;
using Zalmevan.ProductCore.Essentials.Followups;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    public class NotificationCallBackArguments
    {
        public virtual NotificationRule rule { get; set; }
        public virtual List<NotificationInfo> notifications { get; set; }
        public virtual FollowupInfo followupInfo { get; set; }
        public virtual bool isStatusUpdate { get; set; }
        public virtual bool isResolved { get; set; }
        public virtual bool isTriggerChanged { get; set; }
    }
}
