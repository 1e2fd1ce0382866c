/*
 * Flag set of inbox rule actions on a long, with the actions on bits 0 through 14. Unknown is
 * 2^62, so it never collides with an action bit.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum InboxRuleActionConfigurations : long
    {
        MoveToFolder =1,
        CopyToFolder =2,
        DeleteMessage =4,
        PinMessage =8,
        MarkAsRead =16,
        MarkImportance =32,
        ApplyCategory =64,
        ForwardTo =128,
        ForwardAsAttachmentTo =256,
        RedirectTo =512,
        StopProcessingRules =1024,
        SendTextMessageNotificationTo=2048,
        Force = 4096,
        ApplySystemCategory =8192,
        DeleteSystemCategory =16384,
        Unknown = 4611686018427387904


    }
}
