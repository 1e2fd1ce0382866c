/*
 * Keeps a static registry for each entity type, holding its costable properties and its rule-based
 * token costs keyed by config Id. Registration fills both maps. The token total adds up the
 * RequiredToken of every config whose rule the given entity satisfies.
 * UpdateCostablePropertyRequiredTokens changes costs in place, only for config ids that are
 * already registered.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.Reflection;

namespace Zalmevan.ProductCore.Entity.Costing
{
    public class CostableEntityManager
    {
        private static Dictionary<Type, List<PropertyInfo>> _costableProperties = new Dictionary<Type, List<PropertyInfo>>();
        private static Dictionary<Type, Dictionary<int, CostablePropertyConfig>> _costablePropertyConfigs = new Dictionary<Type, Dictionary<int, CostablePropertyConfig>>();

        /// <summary>
        /// Registering the same PropertyInfo twice does not duplicate it in the list. A config with
        /// an Id already present replaces the earlier one.
        /// </summary>
        public static void RegisterCostablePropertyConfig(Type costableEntityType, PropertyInfo costablePropertyInfo, CostablePropertyConfig costablePropertyConfig)
        {
            if (!_costableProperties.ContainsKey(costableEntityType))
                _costableProperties[costableEntityType] = new List<PropertyInfo> { costablePropertyInfo };
            else if (!_costableProperties[costableEntityType].Contains(costablePropertyInfo))
                _costableProperties[costableEntityType].Add(costablePropertyInfo);

            if (!_costablePropertyConfigs.ContainsKey(costableEntityType))
                _costablePropertyConfigs[costableEntityType] = new Dictionary<int, CostablePropertyConfig> { {costablePropertyConfig.Id, costablePropertyConfig } };
            else _costablePropertyConfigs[costableEntityType][costablePropertyConfig.Id] = costablePropertyConfig;
        }

        public static bool HasCostableProperty(Type costableEntityType) => _costableProperties.ContainsKey(costableEntityType);

        public static int GetRequiredTokensForCostableProperty(object costableEntity)
        {
            if (costableEntity == null)
            {
                Log.Error("Null entity.");
                return 0;
            }

            // The lookup uses the exact runtime type, so configs registered for a base type are
            // not found for a subclass instance, which then gets 0.
            var costablePropertyType = costableEntity.GetType();
            int requiredTokens = 0;

            // Determine the required tokens from all configurations with it's rule satisfied.
            if (_costablePropertyConfigs.ContainsKey(costablePropertyType))
            {
                // With configs costing 2, 3 and 5 where only the first and third rules are
                // satisfied, the total is 7.
                foreach (CostablePropertyConfig reportRuleConfig in _costablePropertyConfigs[costablePropertyType].Values)
                    if (reportRuleConfig.Rule.Satisfies(costableEntity))
                        requiredTokens += reportRuleConfig.RequiredToken;
            }
                
            return requiredTokens;
        }

        /// <summary>
        /// Returns the stored list itself when present, so changes made by callers alter the
        /// registry. Otherwise it returns a new empty list.
        /// </summary>
        public static List<PropertyInfo> GetCostableProperties(Type costableEntityType) => HasCostableProperty(costableEntityType) ? _costableProperties[costableEntityType] : new List<PropertyInfo>();

        internal static void UpdateCostablePropertyRequiredTokens(Type costableEntityType, Dictionary<int, int> costablePropertyCosts)
        {
            // A null or unregistered type changes nothing, and cost entries whose id has no config
            // are skipped.
            if (costableEntityType == null || !_costablePropertyConfigs.ContainsKey(costableEntityType)) return;

            foreach (var costablePropertyCost in costablePropertyCosts)
            {
                if (_costablePropertyConfigs[costableEntityType].ContainsKey(costablePropertyCost.Key))
                    _costablePropertyConfigs[costableEntityType][costablePropertyCost.Key].RequiredToken = costablePropertyCost.Value;
            }
        }
    }
}
