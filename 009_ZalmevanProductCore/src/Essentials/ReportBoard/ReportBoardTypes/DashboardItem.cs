/*
 * Decides whether a user may see a dashboard board item by testing the delegation controls
 * configured on that dashboard. A control grants access when the user has no applied management
 * profile for it, or has one and also holds the delegation. Controls named on the dashboard are
 * tried first, then the controls mapped from its persistent classes.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    public class DashboardItem : ISidebarItem
    {
        public FeatureType GetFeatureType()
        {
            return FeatureType.Dashboard;
        }
        public bool CanAddItem(long userId, BoardItem boardItem)
        {
            if (boardItem.type == (int)GetFeatureType())
            {
                var dashboard = DashboardConfigCache.Get(boardItem.id, boardItem.serviceId);
                // An unknown control name makes delegationControl null; such a name is skipped
                // and grants nothing.
                foreach (var delegationControlName in dashboard.delegationControls ?? new List<string>())
                {
                    var delegationControl = DelegationManager.GetDelegationControl(delegationControlName.ToLower());
                    if (delegationControl == null) continue;
                    // A user with management profiles on this control needs the delegation itself;
                    // with no profiles, the control does not restrict them and access is granted
                    // at once.
                    if (DelegationRuleManager.GetAppliedManagementProfileForUser(userId, delegationControl.id).Any())
                    {
                        if (DelegationRuleManager.UserHasDelegation(userId, delegationControl.id)) return true;
                    }
                    else return true;
                }

                // Persistent classes are turned into control ids through
                // DashboardConfigCache.DelegationMap.
                if (dashboard.persistentClasses != null)
                {
                    foreach (var persistentClass in dashboard.persistentClasses)
                    {
                        foreach (var delegationControlId in DashboardConfigCache.DelegationMap[persistentClass])
                        {
                            // Unlike the named controls, here the first control id reached decides
                            // the result, whether it is true or false.
                            if (DelegationRuleManager.GetAppliedManagementProfileForUser(userId, delegationControlId).Any())
                            {
                                return DelegationRuleManager.UserHasDelegation(userId, delegationControlId);
                            }
                            else
                                return true;
                        }
                    }
                }
                // Reached when no control granted access, which includes a dashboard with no named
                // controls and no persistent classes.
                return false;
            }
            else
            {
                // An item of another type is logged and refused.
                Log.Error($"Type Id Mismatch {boardItem.type}");
                return false;
            }
        }
    }
}
