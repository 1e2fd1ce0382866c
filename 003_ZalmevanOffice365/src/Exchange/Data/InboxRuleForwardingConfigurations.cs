/*
 * Forwarding flags that can combine, e.g. ForwardTo plus RedirectTo is 5.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum InboxRuleForwardingConfigurations
    {
        ForwardTo =1,
        ForwardAsAttachmentTo =2,
        RedirectTo =4
    }
}
