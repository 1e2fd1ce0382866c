using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationControlRedirection.Models;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;

namespace Zalmevan.ProductCore.Essentials.Delegation.DelegationControlRedirection
{
    /// <summary>
    /// Loads from the plugin xls file which passive delegation controls redirect to which
    /// associated controls, and derives rules for them.
    /// </summary>
    public class DelegationControlRedirectionManager
    {
        /// <summary>
        /// Map of passive delegationId to a the associated delegation control
        /// 
        /// Passive delegation control get associated with active delegation controls
        /// based on predefined, xls file defined association rules
        /// </summary>
        private static Dictionary<int, List<DelegationControl>> passiveDelegationControlLinks = new Dictionary<int, List<DelegationControl>>();

        /// <summary>
        /// Keys and values are lower-cased when loaded, so lookups need lower-case keys.
        /// </summary>
        private static Dictionary<string, HashSet<string>> delegationPropsMap = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Adds to static maps without clearing them, so each plugin adds its own rules and running
        /// it twice adds duplicates to the lists.
        /// </summary>
        public static void Initialize(Plugin plugin)
        {
            Log.Info($"Initializing DelegationControlRedirectionManager [{plugin.name}]...");

            string excelPath = $"{plugin.configDirectory}/DelegationControlRedirectionConfig.xls";

            ExcelLoader.LoadExcelSheet1<DelegationControlAssociationsXlsModel>(
                excelPath,
                "DelegationControlAssociations",
                (DelegationControlAssociationsXlsModel association) =>
                {
                    var passiveDelegationControl = DelegationManager.GetDelegationControl(association.PassiveDelegationControl);

                    if (!passiveDelegationControlLinks.ContainsKey(passiveDelegationControl.id))
                        passiveDelegationControlLinks[passiveDelegationControl.id] = new List<DelegationControl>();

                    passiveDelegationControlLinks[passiveDelegationControl.id].Add(DelegationManager.GetDelegationControl(association.AssociationDelegationControl));

                    return true;
                });

            ExcelLoader.LoadExcelSheet1<DelegationControlAssociationsXlsModel.DelegationPropsMapping>(
                excelPath,
                "DelegationPropsMapping",
                (DelegationControlAssociationsXlsModel.DelegationPropsMapping propsMapping) =>
                {
                    // A prop is written as "control:prop"; the part before the first ':' names the
                    // delegation control.
                    if (!delegationPropsMap.ContainsKey(propsMapping.PassiveDelegationControlProp.ToLower()))
                        delegationPropsMap[propsMapping.PassiveDelegationControlProp.ToLower()] = new HashSet<string>();

                    delegationPropsMap[propsMapping.PassiveDelegationControlProp.ToLower()].Add(propsMapping.AssociationDelegationControlProp.ToLower());

                    var associationDelegationControl = DelegationManager.GetDelegationControl(propsMapping.AssociationDelegationControlProp.Split(':')[0]);
                    var passiveDelegationControl = DelegationManager.GetDelegationControl(propsMapping.PassiveDelegationControlProp.Split(':')[0]);
                    // Registers the passive prop, unchanged in case, under the associated
                    // control's data source with the attribute id.
                    GlobalAttributeReference.Add(associationDelegationControl.dataSource, propsMapping.PassiveDelegationControlProp, propsMapping.AssociatedAttributeId);

                    return true;
                });
        }

        public static bool IsPassiveDelegationControl(int delegationId)
        {
            return passiveDelegationControlLinks.ContainsKey(delegationId);
        }

        public static List<int> GetAssociatedDelegationControlIds(int passiveDelegationId)
        {
            // Throws for ids that are not passive controls; use IsAssociated or
            // IsPassiveDelegationControl first.
            return passiveDelegationControlLinks[passiveDelegationId].Select(x => x.id).ToList();
        }

        public static bool IsAssociatedDelegationControlAlreadyExists(Type targetType, int passiveDelegationControlId)
        {
            // assocaition delegation controls
            List<int> associatedDelegationControlIds = GetAssociatedDelegationControlIds(passiveDelegationControlId);

            // get the all the filters
            List<DelegationControl> applicableDelegationControls = DelegationMapping.GetApplicableDelegationControlsForType(targetType).ToList();

            // if any of the all the filters found
            foreach (var control in applicableDelegationControls)
            {
                if (associatedDelegationControlIds.Contains(control.id))
                    return true;
            }

            return false;
        }

        public static bool IsAssociated(int passiveDelegationId, int delegationControlId)
        {
            if(!IsPassiveDelegationControl(passiveDelegationId))
            {
                Log.Error($"{passiveDelegationId} is not PassiveDelegationId");
                return false;
            }
            return GetAssociatedDelegationControlIds(passiveDelegationId).Contains(delegationControlId);
        }

        /// <summary>
        /// Yields copies of the rules of each control linked to the passive control, each copy
        /// retargeted to the passive control. Nothing is returned if the model type is null or a
        /// linked control already applies to it.
        /// </summary>
        public static IEnumerable<ManagementProfileDetail> GetAssociatedRules(int passiveDelegationId, DelegationProfileDetailServiceProvider rulesProvider)
        {
            Type targetClassType = rulesProvider.persistentModelType;

            // check if the delegation control is already using by this resource, for eg. 
            // we have 
            // Active Directory Users -> Licenses & 
            // Active Directory Users -> Azure AD Licenses,
            // here, Active Directory Users -> License is already exists for AD Resource so creating a rule 
            // for Active Directory Users -> Azure AD Licenses will generate two same filter types in the UI, 
            // so avoiding this behavior.
            if (targetClassType == null || IsAssociatedDelegationControlAlreadyExists(targetClassType, passiveDelegationId))
            {
                yield break;
            }

            // information about how to find the associated rules
            //   [delegation id => ManagamentProfileDetails (list of rules)]
            foreach (var (delegationId, rules) in rulesProvider.GetRulesByDelegationId())
            {
                // find all the other delegation control that has this resource's assocaition
                Type associatedDelegationControl = DelegationManager.GetDelegationControl(delegationId).dataSource;

                if (IsAssociated(passiveDelegationId, delegationId))
                {
                    foreach (ManagementProfileDetail rule in rules)
                    {
                        // fork the rule, cause we don't want to manipulate the original one, 
                        // it might be used for its actual delegation control (or for another rules creation)
                        ManagementProfileDetail derivedRule = rule.DeepCopy();

                        // now change the delegation control, and the filter persistent model accordingly
                        derivedRule.delegationId = passiveDelegationId;
                        // The filter model becomes the data source of the control the rule came
                        // from, so the copied filter still queries that control's data.
                        derivedRule.filterPersistentModel = associatedDelegationControl.AssemblyQualifiedName;
                        derivedRule._filterClassType = associatedDelegationControl;

                        yield return derivedRule;
                    }
                }
            }
        }
    }
}
