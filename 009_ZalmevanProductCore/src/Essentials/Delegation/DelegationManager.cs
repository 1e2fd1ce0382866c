/*
 * Keeps the process-wide registry of delegation controls in static dictionaries, filled while
 * configuration loads and read by lookups afterwards. Registration lowercases names and property
 * ids, validates the control, then indexes it by id, by name and by group; dependent keys and
 * high-level to low-level control links sit alongside. Name lookups lowercase their argument, so
 * any casing finds a control, and most return null or false instead of throwing.
 * GetMatchingProperty joins these maps with DelegationMapping to pair a control's data-source
 * attributes with a type's attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class DelegationManager
    {
        /// <summary>
        /// Control id to control; MapByName holds the same controls under their lowercased names.
        /// </summary>
        public static Dictionary<int, DelegationControl> MapById = new Dictionary<int, DelegationControl>();
        private static Dictionary<string, DelegationControl> MapByName = new Dictionary<string, DelegationControl>();
        /// <summary>
        /// Lowercased delegation key to its lowercased dependent keys; the first list registered
        /// for a key is kept.
        /// </summary>
        private static Dictionary<string, List<string>> DependentKeys = new Dictionary<string, List<string>>();
        /// <summary>
        /// Group id to the ids of controls registered with hasGrouping.
        /// </summary>
        public static Dictionary<int, HashSet<int>> DelegationGrouping = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// High-level control to the low-level controls checked with it in
        /// DelegationMapping.HasAccess; keyed by the control object, not by name.
        /// </summary>
        public static Dictionary<DelegationControl, List<DelegationControl>> LowLevelDelegationControlMapping = new Dictionary<DelegationControl, List<DelegationControl>>();

        /// <summary>
        /// Returns the registered control, or null when it is rejected and placed in none of the
        /// maps.
        /// </summary>
        public static DelegationControl RegisterDelegationControl(DelegationControl delegationControl,
            ModulesEnum module, bool mapWithMicroservice = false)
        {
            if (mapWithMicroservice)
            {
                MicroserviceContext currentContext = MicroserviceContext.GetCurrentContext();
                if (currentContext.IsSet)
                {
                    // Reads the id list stored for the current product (a new list when none is
                    // stored), appends this control's id and writes it back; nothing is recorded
                    // when the microservice context is not set.
                    List<int> existingDelegationIdList =
                        (List<int>)(MicroserviceLogicalData.Get(DelegationControl.logicalDataKey,
                            currentContext.GetCurrentProductId()) ?? new List<int>());
                    existingDelegationIdList.Add(delegationControl.id);
                    MicroserviceLogicalData.Set(DelegationControl.logicalDataKey,
                        currentContext.GetCurrentProductId(),
                        existingDelegationIdList);
                }
            }

            // Stored lowercased because every name lookup lowercases its argument; e.g. a control
            // named Users is stored as users and found by GetDelegationControl("USERS").
            delegationControl.name = delegationControl.name.ToLower();
            delegationControl.module = module;
            // The property id set is rebuilt rather than edited in place, since a set cannot be
            // changed while it is being iterated.
            HashSet<string> tmpHashSet = delegationControl.delegationPropIds;
            delegationControl.delegationPropIds = new HashSet<string>();
            foreach (string delegationProp in tmpHashSet)
            {
                delegationControl.delegationPropIds.Add(delegationProp.ToLower());
            }

            // The JSON filter rule text is parsed into a list of report rules kept in _filterRule.
            if (delegationControl.filterRule != null)
                delegationControl._filterRule = delegationControl.filterRule.DeserializeFromJson<List<ReportRule>>(true);
            // A grouped control that denies access on empty rules must carry a default filter
            // rule; without one it is logged and rejected before any map is touched.
            if (delegationControl.DenyAccessIfRulesAreEmpty && delegationControl.hasGrouping &&
                delegationControl.filterRule.IsNullOrEmpty())
            {
                Log.Error("DelegationControl: " + delegationControl.name +
                          " - When 'DenyAccessIfRulesAreEmpty = true' and 'HasGrouping = true', you must specify a default filter rule for this delegationControl to exclude items when rules are empty.");
                return null;
            }

            // Duplicate id or name: the first registration wins and the later one is dropped
            // without a log entry.
            if (MapById.ContainsKey(delegationControl.id))
            {
                return null;
            }

            if (MapByName.ContainsKey(delegationControl.name))
            {
                return null;
            }


            // Item expansion is only accepted with BoardItemsByRoles as the expanded data source;
            // any other source is logged and rejected.
            if (delegationControl.expandDelegationItems &&
                delegationControl.expandedDelegationItemsDataSource != typeof(BoardItemsByRoles))
            {
                Log.Error(
                    "The RoleExpand code is currently not fully compatible. At this time, only the BoardItemsByRoles table is supported. A hardcoded approach is used in the RoleExpand class to delete existing data from this table. To enable support for multiple expand tables, the code must first be made compatible with a generalized approach.");
                Log.Error("RoleExpand framework - HardCoded logic to delete existing data - BoardItemsByRoles used");
                return null;
            }


            // Both maps are written together here so id and name lookups see the same controls.
            MapById[delegationControl.id] = delegationControl;
            MapByName[delegationControl.name] = delegationControl;
            if (delegationControl.hasGrouping)
            {
                if (!DelegationGrouping.ContainsKey(delegationControl.groupId))
                    DelegationGrouping[delegationControl.groupId] = new HashSet<int>();
                DelegationGrouping[delegationControl.groupId].Add(delegationControl.id);
            }

            return delegationControl;
        }

        /// <summary>
        /// Replaces any earlier low-level list for the same high-level control.
        /// </summary>
        public static void RegisterLowLevelDelegationControl(DelegationControl highLevelDelegationControl, List<DelegationControl> lowLevelDelegationControls)
        {
            LowLevelDelegationControlMapping[highLevelDelegationControl] = lowLevelDelegationControls;
        }

        public static void RegisterDependentKeys(string delegationKey, List<string> dependentKeys)
        {
            // Key and dependent keys are lowercased so later matching ignores input case; a key
            // already present keeps its first list and the new one is ignored.
            delegationKey = delegationKey.ToLower();
            if (!DependentKeys.Keys.Contains(delegationKey))
            {
                DependentKeys.Add(delegationKey,dependentKeys.Select(item => item.ToLower()).ToList());
            }
            
        }

        public static bool HasDelegationControl(string delegationControlName)
        {
            try
            {
                // A null name throws on ToLower; the exception is logged and the result is false.
                return MapByName.ContainsKey(delegationControlName.ToLower());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        public static bool HasDependentKey(string delegationKey, string dependentKey)
        {
            delegationKey = delegationKey.ToLower();
            dependentKey = dependentKey.ToLower();
            return DependentKeys.ContainsKey(delegationKey) && DependentKeys[delegationKey].Contains(dependentKey);
        }

        public static DelegationControl GetDelegationControl(string delegationControlName)
        {
            try
            {
                // A missing name is logged and gives null; a null name falls to the general catch
                // and also gives null.
                return MapByName[delegationControlName.ToLower()];
            }
            catch (KeyNotFoundException)
            {
                Log.Error("Key not found: " + delegationControlName);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static DelegationControl GetDelegationControl(int delegationControlId)
        {
            try
            {
                return MapById[delegationControlId];
            }
            catch (KeyNotFoundException)
            {
                Log.Error($"Key not found: {delegationControlId}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static IEnumerable<DelegationControl> GetMatchingDelegationControls(string delegationControlName)
        {
            return MapByName.PartialMatch(delegationControlName.ToLower());
        }

        /// <summary>
        /// Returns a set of Delegation master and detail attribute mapping for a given Delegation Control and type information.
        /// </summary>
        /// <param name="delegationControl"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetMatchingProperty(DelegationControl delegationControl, Type type, Type filterDataSource = null)
        {
            try
            {
                // we require name like "users:objectId"
                List<string> availableDelegationAttributeNames =
                    DelegationMapping.GetAvailableDelegationAttributeNames(delegationControl, type);

                // No attribute of this type belongs to the control, so there is nothing to pair.
                if (!availableDelegationAttributeNames.Any())
                {
                    return null;
                }
                // Walks the control's attribute names in order and returns at the first one the
                // type also carries; later matches are not considered.
                foreach (string attribute in delegationControl.GetDelegationAttributeNames(filterDataSource))
                {

                    if (availableDelegationAttributeNames.Contains(attribute))
                    {
                        Dictionary<string, string> delegationPropertyMapping = new Dictionary<string, string>();
                        // Dependent keys of the matched attribute are added first as data-source
                        // name to type name, stopping at the first one the type lacks; pairs added
                        // before that point stay.
                        if (DependentKeys.ContainsKey(attribute))
                        {
                            foreach (string dependentKey in DependentKeys[attribute])
                            {
                                IEnumerable<string> availableDelegationPropsForType = DelegationMapping.GetAvailableDelegationPropsForType(type);
                                if (availableDelegationPropsForType.Contains(dependentKey))
                                {
                                    delegationPropertyMapping.Add(
                          GlobalAttributeReference.Get(filterDataSource ?? delegationControl.dataSource, dependentKey).attributeName,
                        GlobalAttributeReference.Get(type, dependentKey).attributeName);
                                } else
                                {
                                    break;
                                }

                            }
                        }
                        // The data-source side comes from filterDataSource when given, otherwise
                        // from the control's own dataSource; the matched attribute's pair is added
                        // last.
                        string dataSourceAttribute = GlobalAttributeReference.Get(filterDataSource ?? delegationControl.dataSource, attribute).attributeName;
                        string typeAttributesName = GlobalAttributeReference.Get(type, attribute).attributeName;
                        delegationPropertyMapping.Add(
                   dataSourceAttribute,
                    typeAttributesName);
                        return delegationPropertyMapping;
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure, such as a duplicate key added to the mapping, is logged with the
                // control and type and ends in null.
                Log.Exception(e,
                    $"DelegationControl:{delegationControl.name} Type:{type.FullName} hasFilterDataSource:{filterDataSource != null}");
            }

            return null;
        }

        public static Dictionary<string, string> GetGlobalReferences()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (KeyValuePair<string, DelegationControl> kvp in MapByName)
            {
                result.Add(kvp.Key,kvp.Value.dataSource?.Name);
            }

            return result;
        }

        public static Dictionary<string, List<string>> getDependentKeys()
        {
            // Returns the live dictionary, so changes made by the caller change dependent-key
            // lookups.
            return DependentKeys;
        }

        public static void Print()
        {
        }

        public static DelegationControl GetGlobalRefrenceByIdentifier(string identifier)
        {
            
            // Unlike the other name lookups this does not lowercase, so the identifier must
            // already be lowercase to match.
            if (MapByName.ContainsKey(identifier))
            {
                return MapByName[identifier];
            }
            return null;
        }

        public static DelegationControl GetHighLevelDelegationControl(string name)
        {
           // Exact, case-sensitive comparison against registered names, which are stored
           // lowercase; null when no high-level control has that name.
           var highLevelDC = LowLevelDelegationControlMapping.Keys.FirstOrDefault(dc => dc.name == name);
            return highLevelDC;
        }

        public class EntityTracking
        {
            public class EntityTrackingDelegationManager
            {
                public enum BuiltinProfilesFlag
                {
                    LimitedUserTracking
                }
            }
        }
    }
}
