/*
 * Result of running an action: a status and an optional message, with shared Success and Failure
 * instances that carry no message.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Action
{
    public class ActionExecutionResponse
    {
        public static ActionExecutionResponse Success = new ActionExecutionResponse(true);
        public static ActionExecutionResponse Failure = new ActionExecutionResponse(false);

        public bool? status;
        public String? message;

        public ActionExecutionResponse(bool status, String? message = null)
        {
            this.status = status;
            this.message = message;
        }
    }
}
