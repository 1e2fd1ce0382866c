/*
 * Keeps a process-wide table of on/off management settings and also carries the descriptive
 * properties of a management action. The table is keyed by scope type, then tenant or domain id,
 * then setting name. The static constructor seeds it from the cache. UpdateMgmtActionConfig writes
 * a value and stores the whole table back in the cache. GetMgmtActionConfig reads a value using
 * the scope of the current call context. The admin and execution helpers fix the setting name and
 * delegate to these two methods.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Action
{
    public class ActionConfig
    {
        public virtual int actionId { get; set; }

        public virtual string actionName { get; set; }

        public virtual string moduleId { get; set; }

        public virtual string subModuleId { get; set; }

        public virtual string returnObjGlobalType { get; set; }

        public virtual string returnObjPersistentModel { get; set; }

        public virtual string actionClass { get; set; }

        public virtual bool isRevertSupported { get; set; }

        public virtual List<ActionParam> actionParams { get; set; }

        /// <summary>
        /// Lookups go scope type, then tenant or domain id, then setting name; any level that is
        /// absent reads as false in GetMgmtActionConfig.
        /// </summary>
        public static Dictionary<int, Dictionary<int, Dictionary<string, bool>>> MgmtActionConfig = new Dictionary<int, Dictionary<int, Dictionary<string, bool>>>();

        /// <summary>
        ///  Management action config is stored in cache with below key.
        /// </summary>
        public static readonly string MgmtConfigKey = "MgmtActionConfig";

        static ActionConfig()
        {
            // Seeded once when the class is first used: the cached table is reused if the key
            // exists, otherwise the table starts empty.
            MgmtActionConfig = CacheManager.HasKey(MgmtConfigKey) ? CacheManager.Get<Dictionary<int, Dictionary<int, Dictionary<string, bool>>>>(MgmtConfigKey) : new Dictionary<int, Dictionary<int, Dictionary<string, bool>>>();
        }

        public static void UpdateMgmtActionConfig(int scopeType, int tenantOrDomainId, string key, bool status)
        {
            // Missing scope and tenant levels are created on demand, so the first write for a new
            // tenant needs no setup; writing an existing key again just overwrites its status.
            if (!MgmtActionConfig.ContainsKey(scopeType)) MgmtActionConfig[scopeType] = new Dictionary<int, Dictionary<string, bool>>();
            if (!MgmtActionConfig[scopeType].ContainsKey(tenantOrDomainId)) MgmtActionConfig[scopeType][tenantOrDomainId] = new Dictionary<string, bool>();

            MgmtActionConfig[scopeType][tenantOrDomainId][key] = status;

            // The full nested table, not only the changed entry, is written back under
            // MgmtConfigKey.
            CacheManager.Put(MgmtConfigKey, MgmtActionConfig);
        }

        public static bool GetMgmtActionConfig(int tenantOrDomainId,string configName)
        {
            // Unlike the update path, the scope comes from the current product info rather than a
            // parameter, so a value written under scope 2 is seen only by callers whose context
            // scope is 2.
            int scopeType = MicroserviceContext.GetCurrentContext().GetCurrentProductInfo().scopeId;       

            if (MgmtActionConfig.ContainsKey(scopeType))
            {
                if (MgmtActionConfig[scopeType].ContainsKey(tenantOrDomainId))
                {
                    if (MgmtActionConfig[scopeType][tenantOrDomainId].ContainsKey(configName))
                        return MgmtActionConfig[scopeType][tenantOrDomainId][configName];
                }
            }
            return false;
        }

        #region 365 Config

        public static void UpdateMgmtActionsOnGlobalAdminSetting(int scopeType,int tenantId, bool allowMgmtActionsOnGlobalAdmin)
        {
            UpdateMgmtActionConfig(scopeType, tenantId, "AllowMgmtActionsOnGlobalAdmin", allowMgmtActionsOnGlobalAdmin);
        }

        public static bool VerifyMgmtActionsOnGlobalAdmin(int tenantId)
        {
            return GetMgmtActionConfig(tenantId, "AllowMgmtActionsOnGlobalAdmin");
        }

        #endregion

        #region AD Config
        public static void UpdateMgmtActionsOnADAdminSetting(int scopeType,int domainId, string groupName, bool allowMgmtActionsOnADAdmin)
        {
            // The group name becomes the setting key, but VerifyMgmtActionsOnADAdmin reads only
            // the key "Administrator". An update for group "Administrator" is seen there; one for
            // "Operators" is not.
            UpdateMgmtActionConfig(scopeType, domainId, groupName, allowMgmtActionsOnADAdmin);
        }        

        public static bool VerifyMgmtActionsOnADAdmin(int domainId)
        {
            return GetMgmtActionConfig(domainId,"Administrator");
        }
        #endregion
              

        #region Execution Config
        public static void UpdateExecutionConfig(int scopeType,int tenantId, bool isIdBasedExecution)
        {
            UpdateMgmtActionConfig(scopeType, tenantId, "IdBasedExecution", isIdBasedExecution);
        }

        public static bool VerifyIsIdBasedExecution(int tenantId)
        {
            return GetMgmtActionConfig(tenantId, "IdBasedExecution");
        }
        #endregion
    }
}
