/*
 * Lists the outcomes a mail message can have: not yet sent, sent, or failed.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Tracking;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Zalmevan.Office365.PersistentObjects;
using Polly;
using Zalmevan.ProductCore.Essentials.Scheduler;

namespace Zalmevan.Office365.Operations.Mailing
{
    /// <summary>
    /// NotSent is the first member, so it is the default value 0 for any unset field of this type.
    /// </summary>
    public enum SendMessageStatusEnum
    {
        NotSent,
        Sent,
        Fail
    }
}
