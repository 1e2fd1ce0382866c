using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Queue;

namespace Zalmevan.ProductCore.Essentials.Approval
{
    /// <summary>
    /// Low level approval mechanism
    /// </summary>
    public class ApprovalEngine
    {
        /// <summary>
        /// CallbackHooks registered by solutions using this framework
        /// </summary>
        private static Dictionary<string, System.Action<ApprovalStatus, string, int>> callbackHooks = new Dictionary<string, System.Action<ApprovalStatus, string, int>>();

        /// <summary>
        /// Initialize Persistent queue
        /// </summary>
        public static void Initialize()
        {
            // Must run before any Callback call, otherwise queued callback items have no handler
            // to run them.
            PersistentQueue.RegisterCallback<ApprovalEngine>(Process);
        }

        /// <summary>
        /// Register approval callback to hook given callback named action
        /// </summary>
        /// <param name="callbackHook">Must be a unique name identifying your callback</param>
        /// <param name="callbackAction"></param>
        public static void Register(string callbackHook, System.Action<ApprovalStatus, string, int> callbackAction)
        {
            // The first registration wins; a duplicate name is logged and ignored rather than
            // replacing the existing action.
            if (callbackHooks.ContainsKey(callbackHook))
            {
                Log.Error("Already the callbackHook name '" + callbackHook + "' is registered!");
                return;
            }
            callbackHooks[callbackHook] = callbackAction;
        }

        /// <summary>
        /// Invoke registered callback action by callbackHook as passed
        /// </summary>
        /// <param name="approvalStatus"></param>
        /// <param name="callbackHook"></param>
        /// <param name="callbackData"></param>
        /// <param name="response"></param>
        public static void Callback(ApprovalStatus approvalStatus, string callbackHook, string callbackData, int response)
        {
            // Checked before queuing so that an unknown hook is dropped at once instead of failing
            // later in Process.
            if (callbackHooks.NotContainsKey(callbackHook))
            {
                Log.Error("CallbackHook '" + callbackHook + "' not registered.");
                return;
            }

            // Queuing runs on a separate task, so the responding request does not wait for it and
            // any failure while enqueuing is not seen by the caller.
            Task T = new Task(() =>
            {
                Dictionary<string, string> callbackDetails = new Dictionary<string, string>();
                // The status is serialized now, so the callback receives the state as it was at
                // response time, not when the queue item runs.
                callbackDetails["approvalStatus"] = approvalStatus.ToJsonString();
                callbackDetails["callbackHook"] = callbackHook;
                callbackDetails["callbackData"] = callbackData;
                callbackDetails["response"] = response.ToString();
                 PersistentQueue.Process<ApprovalEngine>(callbackDetails.ToJsonString());
            });
            T.Start();
        }

        /// <summary>
        /// Register approval callback to given action hook
        /// </summary>
        public static bool Process(string info)
        {
            // Every value is stored as a string, so response is parsed back to an int and the
            // status is deserialized again.
            Dictionary<string, string> callbackDetails = info.DeserializeFromJson<Dictionary<string, string>>(true);
            ApprovalStatus approvalStatus = callbackDetails["approvalStatus"].DeserializeFromJson<ApprovalStatus>(true);
            string callbackHook = callbackDetails["callbackHook"];
            string callbackData = callbackDetails["callbackData"];
            int response = int.Parse(callbackDetails["response"]);
            // The indexer throws if the hook is no longer registered in this process, for example
            // after a restart before registration.
            System.Action<ApprovalStatus, string, int> callbackAction = callbackHooks[callbackHook];
            callbackAction(approvalStatus, callbackData, response);
            return true;
        }

    }
}
