using Zalmevan.ProductCore.Essentials.Notification.Config;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Notification.Interfaces
{
    /*
     * Seperating the IsSuccessfullExecution from the StatusMessage object becuase 
     * most of the services return StatusMessage in the respone even in success case depending on the services implementation
     */
    public interface INotifyExecutionResponse
    {
        /// <summary>
        /// Check this flag for success, since StatusMessage may be set even when sending worked.
        /// </summary>
        bool IsSuccessfullExecution { get; }

        string StatusMessage { get; set; }

        /// <summary>
        /// Per-recipient result: successes listed, failures mapped to their status message.
        /// </summary>
        List<string> SuccessfullRecipients { get; set; }

        Dictionary<string, string> FailedRecipientsWithStatusMessage { get; set; }
    }
}
