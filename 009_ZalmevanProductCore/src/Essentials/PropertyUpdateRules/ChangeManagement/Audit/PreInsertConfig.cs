/*
 * Keeps a static registry of callbacks, first by module and then by function name. Each callback
 * takes a rule and an audit row and returns a list of objects. RegisterPreInsertFunctions must run
 * for a module and name before InvokeFunction can reach that callback. Otherwise InvokeFunction
 * logs the miss and returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit
{
    public class PreInsertConfig
    {
        /// <summary>
        /// Outer key is the module, inner key the function name. Both levels are created lazily by
        /// RegisterPreInsertFunctions.
        /// </summary>
        private static Dictionary<ModulesEnum, Dictionary<string, Func<PuRule, object, List<object>>>> preInsertFunctions = new Dictionary<ModulesEnum, Dictionary<string, Func<PuRule, object, List<object>>>>();

        /// <summary>
        /// The API registers the func corresponding to modules and function name
        /// </summary>
        /// <param name="modulesEnum"></param>
        /// <param name="functionName"></param>
        /// <param name="func"></param>
        public static void RegisterPreInsertFunctions(ModulesEnum modulesEnum, string functionName, Func<PuRule, object, List<object>> func)
        {

            if (preInsertFunctions.NotContainsKey(modulesEnum))
                preInsertFunctions[modulesEnum] = new Dictionary<string, Func<PuRule, object, List<object>>>();

            // Registering the same module and name again replaces the earlier callback rather than
            // adding a second one.
            preInsertFunctions[modulesEnum][functionName] = func;
        }

        /// <summary>
        /// The Function invokes the specific method registered by the API
        /// </summary>
        /// <param name="modulesEnum"></param>
        /// <param name="functionName"></param>
        /// <param name="puRule"></param>
        /// <param name="auditRow"></param>
        /// <returns></returns>
        public static List<object> InvokeFunction(ModulesEnum modulesEnum, string functionName, PuRule puRule, object auditRow)
        {
            // Checks the module first and then the name, so the log message says which level of
            // the lookup failed.
            if (preInsertFunctions.ContainsKey(modulesEnum))
            {
                if (preInsertFunctions[modulesEnum].ContainsKey(functionName))
                {
                    // ToList copies whatever sequence the callback returns into a new list for the
                    // caller.
                    return preInsertFunctions[modulesEnum][functionName].Invoke(puRule, auditRow).ToList();
                }
                Log.PuruleError($"Function {functionName} is not found in the Pre insert Functions Cache of {modulesEnum}");
            }
            else
            {
                Log.PuruleError($"Pre Insert functions is not initialized for the {modulesEnum}");
            }

            // Both failure paths end here with a fresh empty list, so callers can iterate the
            // result without a null check.
            return new List<object>();
        }
    }
}
