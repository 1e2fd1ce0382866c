/*
 * Holds the audit settings for one operation and keeps a static registry of them, keyed first by
 * module and then by operation id. AddAuditInfo creates a module's inner dictionary on first use
 * and stores an entry only if that operation id is not registered yet, so the first registration
 * for a module and id pair wins. GetAuditInfo returns null when either key is missing.
 */
using System.Collections.Generic;
using static Zalmevan.Common.Extensions.DictionaryExtension;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Models;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit
{
    public class AuditInfo
    {
        public int OperationId { get; set; }
        public int revertReportId { get; set; }
        public string revertOperation { get; set; }
        public Dictionary<string, Dictionary<string, Dictionary<string, dynamic>>> objDetail { get; set; }
        public Dictionary<string, Dictionary<string, Dictionary<string, dynamic>>> parseInfo { get; set; }
        public string persistentModel { get; set; }
        public Dictionary<string, dynamic> defaultValueCM { get; set; }
        public string CallBackClassName { get; set; }
        public string CallBackMethodName { get; set; }
        public string PreInsertFunction { get; set; }
        public CollectionType CollectionType { get; set; }
        public bool IsMultiValueProperty { get; set; }

        /// <summary>
        /// Static and shared by every caller; entries are only ever added, never replaced or
        /// removed.
        /// </summary>
        public static Dictionary<ModulesEnum, Dictionary<int, AuditInfo>> itemsbyOperationId = new();
        public static AuditInfo GetAuditInfo(int operationId, ModulesEnum modulesEnum)
        {
            if (itemsbyOperationId.ContainsKey(modulesEnum) && itemsbyOperationId[modulesEnum].ContainsKey(operationId))
                return itemsbyOperationId[modulesEnum][operationId];
            return null;
        }
        public static void AddAuditInfo(ModulesEnum modulesEnum, AuditInfo auditInfo)
        {
            var operationId = auditInfo.OperationId;
            if (itemsbyOperationId.NotContainsKey(modulesEnum))
                itemsbyOperationId[modulesEnum] = new();

            // A second AuditInfo with the same OperationId for the same module is silently
            // ignored, keeping the one stored first.
            if (itemsbyOperationId[modulesEnum].NotContainsKey(operationId))
                itemsbyOperationId[modulesEnum][operationId] = auditInfo;
        }
    }
}
