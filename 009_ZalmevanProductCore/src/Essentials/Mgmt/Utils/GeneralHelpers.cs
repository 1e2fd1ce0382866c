/*
 * Builds nested maps from cmdlet name to parameter name to value, and records the current
 * management task's "sequenceId|subSequenceId" string. AddRequiredParamsWithExisting merges a new
 * Hashtable value into an existing parameter by unioning the string collections under matching
 * keys. The sequence helpers read ManagementTaskContext and do nothing when no context is set.
 */
using System.Collections;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Utils
{
    public class GeneralHelpers
    {
        /// <summary>
        /// Creates the cmdlet entry on first use (empty when no parameter is named); otherwise
        /// overwrites any earlier value of the parameter.
        /// </summary>
        public static void AddRequiredParams(Dictionary<string, Dictionary<string, object>> cmdletprop, string cmdlet, string param, object value)
        {
            if (!cmdletprop.ContainsKey(cmdlet))
                cmdletprop[cmdlet] = param != null ? new Dictionary<string, object> { { param, value} } : new Dictionary<string, object>();
            else if (param != null)
                cmdletprop[cmdlet][param] = value;
        }
        /// <summary>
        /// The first value for a cmdlet is stored unchanged. Later values for an existing parameter
        /// must be Hashtables, since the cast throws otherwise. An existing value that is not a
        /// Hashtable is wrapped under the action key first. Example: an existing ["a"] with action
        /// "Add", merged with {"Add": ["b"], "Remove": ["c"]}, gives {"Add": {a, b}, "Remove":
        /// ["c"]}.
        /// </summary>
        public static void AddRequiredParamsWithExisting(Dictionary<string, Dictionary<string, object>> cmdletprop, string cmdlet, string param, object value, string action = "Add")
        {
            if (!cmdletprop.ContainsKey(cmdlet))
            {
                cmdletprop[cmdlet] = new Dictionary<string, object> { { param, value } };
                return;
            }
            if (cmdletprop.ContainsKey(cmdlet) && cmdletprop[cmdlet].ContainsKey(param))
            {
                var newNotification = (Hashtable)value;
                var notificationInfo = cmdletprop[cmdlet][param] as Hashtable;
                if (notificationInfo == null)
                {
                    notificationInfo = new Hashtable();
                    notificationInfo.Add(action, cmdletprop[cmdlet][param]);
                }

                foreach (var key in newNotification.Keys)
                {
                    if (notificationInfo.ContainsKey(key))
                    {
                        // Each side must be a HashSet<string> or a List<string>; any other type
                        // throws InvalidCastException.
                        HashSet<string> localSet = notificationInfo[key] is HashSet<string> localHashSet ? localHashSet : new HashSet<string>((List<string>)notificationInfo[key]);
                        HashSet<string> basicsSet = newNotification[key] is HashSet<string> basicHashSet ? basicHashSet : new HashSet<string>((List<string>)newNotification[key]);

                        localSet?.UnionWith(basicsSet);

                        // A fresh copy is stored, so the result does not share a set instance with
                        // the caller's new value.
                        if (localSet != null)
                            notificationInfo[key] = new HashSet<string>(localSet);
                    }
                    else
                    {
                        // Keys seen for the first time are stored as given and are not converted
                        // into sets.
                        notificationInfo[key] = newNotification[key];
                    }
                }
                cmdletprop[cmdlet][param] = notificationInfo;
            }
            else cmdletprop[cmdlet][param] = value;
        }

        /// <summary>
        /// Entries are appended, so repeated calls for one action keep duplicate sequence strings.
        /// </summary>
        public static void FormActionSequenceIdLink(string action, Dictionary<string, List<string>> actionSequenceIdLink)
        {
            var context = Execution.ManagementTaskContext.GetCurrentContext();
            if (context != null)
            {
                if (!actionSequenceIdLink.ContainsKey(action))
                    actionSequenceIdLink[action] = new List<string>() { $"{context.sequenceId}|{context.subSequenceId}" };
                else
                    actionSequenceIdLink[action].Add($"{context.sequenceId}|{context.subSequenceId}");
            }
        }
        public static void AddSequenceId(List<string> sequenceIds)
        {
            var context = Execution.ManagementTaskContext.GetCurrentContext();
            if (context != null)
                sequenceIds.Add($"{context.sequenceId}|{context.subSequenceId}");
        }
    }
}
