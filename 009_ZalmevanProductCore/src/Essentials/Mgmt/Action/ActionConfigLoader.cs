/*
 * Loads action definitions from the ActionConfig sheet of an Excel workbook into two static
 * lookups. Each action's parameters come from a sheet named after the action. Entries are indexed
 * by action id and also grouped by module and then by sub-module.
 */
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Action
{
    public class ActionConfigLoader
    {

        public static Dictionary<int, ActionConfig> ItemsById = new Dictionary<int, ActionConfig>();
        public static Dictionary<string, Dictionary<string, List<ActionConfig>>> ItemsByModule = new Dictionary<string, Dictionary<string, List<ActionConfig>>>();

        public static void Load(string path)
        {
            ExcelLoader.LoadExcelSheet1<ActionConfig>(path, "ActionConfig", actionConfig =>
               {
                   actionConfig.actionParams = new List<ActionParam>();
                   ExcelLoader.LoadExcelSheet1<ActionParam>(path, actionConfig.actionName, actionParam =>
                       {
                           actionConfig.actionParams.Add(actionParam);
                           return true;
                       });

                   // Missing module and sub-module levels are created the first time an action
                   // names them.
                   if (ItemsByModule.NotContainsKey(actionConfig.moduleId)) ItemsByModule[actionConfig.moduleId] = new Dictionary<string, List<ActionConfig>>();

                   if (ItemsByModule[actionConfig.moduleId].NotContainsKey(actionConfig.subModuleId)) ItemsByModule[actionConfig.moduleId][actionConfig.subModuleId] = new List<ActionConfig>();


                   ItemsByModule[actionConfig.moduleId][actionConfig.subModuleId].Add(actionConfig);
                   // A repeated actionId replaces the earlier entry here, while both actions stay
                   // in the module grouping above.
                   ItemsById[actionConfig.actionId] = actionConfig;

                   return true;
               });
        }

    }
}
