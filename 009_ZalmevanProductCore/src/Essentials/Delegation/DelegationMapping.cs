/*
 * Indexes which delegation controls and global attribute references each class carries, and
 * answers access and lookup questions from those indexes. Add takes a reference of the form
 * control:property for a type; references to unregistered controls are parked in
 * DelegationControlMissingCache, and known ones are kept only when the control lists the property
 * or has it as a dependent key. Accepted references fill the type-to-controls, type-to-references
 * and control-to-types maps together. HasAccess combines these maps with DelegationManager's
 * low-level links to decide whether a user may see a type.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class DelegationMapping
    {
        private static Dictionary<Type, HashSet<int>> ClassToDelegationControls = new Dictionary<Type, HashSet<int>>();

        //list of Properties that are available for Delegation
        private static Dictionary<Type, HashSet<string>> ClassToDelegationAttributes = new Dictionary<Type, HashSet<string>>();
        /// <summary>
        /// Control id to the types that carry it; DelegationControlToClassName holds the matching
        /// type names in the same order.
        /// </summary>
        private static Dictionary<int, List<Type>> DelegationControlToClass = new Dictionary<int, List<Type>>();

        /// <summary>
        /// Types for which HasAccess skips the low-level control checks.
        /// </summary>
        private static HashSet<Type> DisallowLowLevelDelegationCheck = new HashSet<Type>();
        public static Dictionary<int, List<string>> DelegationControlToClassName = new Dictionary<int, List<string>>();

        /// <summary>
        /// Control name to type to the references that named that control before it was registered.
        /// </summary>
        public static Dictionary<string, Dictionary<Type, List<string>>> DelegationControlMissingCache = new Dictionary<string, Dictionary<Type, List<string>>>();

        public static void Add(Type type, string globalReferenceName)
        {
            // A reference without a colon names no control and is ignored; e.g. users:objectid
            // yields control name users.
            if (!globalReferenceName.Contains(":"))
            {
                return;
            }
            string[] dataSourceNames = globalReferenceName.Split(':');
            string delegationControlName = dataSourceNames[0];
            if (!DelegationManager.HasDelegationControl(delegationControlName))
            {
                // Unknown control: the reference is kept under its control name and type, and
                // nothing else is indexed.
                if (DelegationControlMissingCache.NotContainsKey(delegationControlName))
                    DelegationControlMissingCache[delegationControlName] =
                        new Dictionary<Type, List<string>>();
                if (DelegationControlMissingCache[delegationControlName].NotContainsKey(type))
                    DelegationControlMissingCache[delegationControlName][type] = new List<string>();

                DelegationControlMissingCache[delegationControlName][type].Add(globalReferenceName);
                return;
            }

            DelegationControl dc = DelegationManager.GetDelegationControl(delegationControlName);
            // A reference not in the control's property ids is still accepted when it is a
            // dependent key of any of them; otherwise it is dropped.
            if (!dc.delegationPropIds.Contains(globalReferenceName))
            {
                bool skipAdding = true;
                foreach (string dcp in dc.delegationPropIds)
                {
                    if(DelegationManager.HasDependentKey(dcp,globalReferenceName))
                    {
                        skipAdding = false;
                        break;
                    }
                }
                if (skipAdding)
                    return;
            }

            int delegationControlId = dc.id;

            if (!ClassToDelegationControls.ContainsKey(type))
            {
                ClassToDelegationControls[type] = new HashSet<int>();
                ClassToDelegationAttributes[type] = new HashSet<string>();
            }

            ClassToDelegationControls[type].Add(delegationControlId);
            ClassToDelegationAttributes[type].Add(globalReferenceName);

            if (!DelegationControlToClass.ContainsKey(delegationControlId))
            {
                DelegationControlToClass[delegationControlId] = new List<Type>();
                DelegationControlToClassName[delegationControlId] = new List<string>();
            }
            
            DelegationControlToClass[delegationControlId].Add(type);
            DelegationControlToClassName[delegationControlId].Add(type.Name);

        }

        public static void clearDelegationControlMissingCache()
        {
            // Swaps in a fresh dictionary rather than clearing, so code holding the old one still
            // sees its contents.
            DelegationControlMissingCache = new Dictionary<string, Dictionary<Type, List<string>>>();
        }

        public static void AddLowLevelDelegationExclusion(Type type)
        {
            DisallowLowLevelDelegationCheck.Add(type);
        }

       

        public static IEnumerable<DelegationControl> GetApplicableDelegationControlsForType(Type type)
        {
            if (ClassToDelegationControls.ContainsKey(type))
            {
                var items = ClassToDelegationControls[type];
                foreach (var item in items)
                {
                    var controlForSource = DelegationManager.GetDelegationControl(item);
                    // Controls whose data source is an interface are replaced by the control
                    // GetDelegationControlForChild returns for this type; lookups run lazily as
                    // the result is enumerated.
                    yield return (controlForSource.dataSource == null || !controlForSource.dataSource.IsInterface) ? controlForSource : controlForSource.GetDelegationControlForChild(type);
                }
            }
        }


        public static bool DoesTypeHasDelegationControl(Type type, DelegationControl delegationControl)
        {
            if (ClassToDelegationControls.ContainsKey(type))
            {
                return ClassToDelegationControls[type].Contains(delegationControl.id);
            }

            return false;
        }

        public static bool HasAccess(Type type, long userId)
        {
            var delegationContext = DelegationContext.GetCurrentContext();
            // isSet is read through JustTry with false as the fallback value.
            var isSet = ExceptionUtil.JustTry(() => delegationContext.impersonation.isSet, false);
            // Full access when no user id is given, when a super admin is not impersonating, or
            // when the type is excluded from low-level checks.
            if (userId == 0 || (!isSet && AccountManager.GetTechnicianById(userId).isSuperAdmin)) //No userId set, no control
            return true;
            else if (DisallowLowLevelDelegationCheck.Contains(type))
                return true;
            // Only high-level controls the type carries are checked; each can deny, and no denial
            // means access.
            foreach (var kvp in DelegationManager.LowLevelDelegationControlMapping)
            {
                var highLevelDC = kvp.Key;
                var lowLevelDCs = kvp.Value;

                bool hasHighLevelDC = DoesTypeHasDelegationControl(type, highLevelDC);

                if (hasHighLevelDC)
                {
                    bool hasAccessToBothLowLevelDCs = false;
                    bool hasLowLevelDC = false;
                    bool hasLowLevelDCDelegation = false;

                    foreach (var lowLevelDC in lowLevelDCs)
                    {
                        if (DoesTypeHasDelegationControl(type, lowLevelDC))
                        {
                            hasLowLevelDC = true;
                        }

                        if (DelegationRuleManager.UserHasDelegation(userId, lowLevelDC.id))
                        {
                            hasLowLevelDCDelegation = true;
                            if (DoesTypeHasDelegationControl(type, lowLevelDC))
                            {
                                hasAccessToBothLowLevelDCs = true;
                            }
                        }
                    }

                    // Denies when the user holds delegation on some low-level control but the type
                    // carries none of those delegated low-level controls. E.g. high-level H with
                    // low-level L1 and L2, user delegated on L1: a type with H and L2 is denied, a
                    // type with H and L1 is allowed, and a user delegated on neither is allowed.
                    if (hasLowLevelDCDelegation && (!hasLowLevelDC || !hasAccessToBothLowLevelDCs))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns all available delegation properties (someId, UserDomain) for given type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static IEnumerable<string> GetAvailableDelegationPropsForType(Type type)
        {
            if (ClassToDelegationAttributes.ContainsKey(type))
            {
                var items = ClassToDelegationAttributes[type];
                foreach (var item in items)
                {
                    yield return item;
                }
            }
        }
        /// <summary>
        /// Returns All available delegation property names (UserDomain) for given delegation control
        /// </summary>
        public static List<string> GetAvailableDelegationAttributeNames(DelegationControl delegationControl, Type type)
        {
            var result = new List<string>();
            if (!ClassToDelegationAttributes.ContainsKey(type))
            {
                return result;
            }
            var items = ClassToDelegationAttributes[type];
            foreach (var item in items)
            {   
                // The colon is part of the prefix, so control users matches users:objectid but not
                // usersgroup:objectid.
                if (item.StartsWith(delegationControl.name + ":"))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        public static void Print()
        {
        }

        public static HashSet<int> getAvaibleDelegationControlsForType(Type type)
        {
            // Returns the stored set itself, or null when the type has no controls.
            if (ClassToDelegationControls.ContainsKey(type)) return ClassToDelegationControls[type];
            return null;
        }

        public static void addDelegationForClass(Type type, HashSet<int> delegation)
        {
            // Stores the given set as is, replacing any earlier one; the type then shares that set
            // object with anyone else holding it.
            ClassToDelegationControls[type] = delegation;
        }

        public static void addDelegationAttriubuteForType(Type type , Type baseClassType)
        {
            // The type gets the base type's own reference set, so later additions for either show
            // up for both; throws KeyNotFoundException when the base type has no entry.
            ClassToDelegationAttributes[type] = ClassToDelegationAttributes[baseClassType];
        }

        public static bool DoesTypeHasProductLevelDelegationControl(Type type)
        {
            if (!ClassToDelegationControls.ContainsKey(type))
                return false;
            foreach (var dcId in ClassToDelegationControls[type]) {
                // True when any control on the type has a module other than the enum's zero value;
                // an id missing from MapById throws.
                var dc = DelegationManager.MapById[dcId];
                if(dc.module != 0)
                    return true;
            }
            return false;
        }
    }
}
