/*
 * Models an email step of a workflow whose inputs are a map from field names to input field
 * definitions. It also carries the notification settings that INotify requires. Parse fills
 * emailInput only when the key exists with a non-null value.
 */
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Notification.Config;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    public class EmailUnit : IWorkflowUnit, INotify
    {
        public static readonly int timeSaved = 180;

        public virtual Dictionary<string, InputFieldInfo> emailInput { get; set; }

        public static EmailUnit Parse(Dictionary<string, object> props)
        {
            EmailUnit parsedObject = new EmailUnit();
            if (props.ContainsKey("emailInput") && props["emailInput"] != null)
                parsedObject.emailInput = props["emailInput"]
                                .ToString()
                                .DeserializeFromJson<Dictionary<string, InputFieldInfo>>();
            return parsedObject;
        }

        public virtual int GetTimeToBeSaved()
        {
            // Adds 20 per input field to 180: four fields give 180 + 4 × 20 = 260, and a null map
            // gives 180.
            return timeSaved + ((emailInput?.Count ?? 0) * 20);
        }
        public bool IsNotifyEnabled { get; set; }
        public int NotifyId { get; set; }
        public int NotifyVersion { get; set; }
        /// <summary>
        /// Starts empty so callers can add entries without a null check.
        /// </summary>
        public Dictionary<NotifyType, List<object>> NotifyStatusAndRecipientsInfo { get; set; } = new Dictionary<NotifyType, List<object>>();
        public string RecipientsString { get; set; } = string.Empty;
    }
}
