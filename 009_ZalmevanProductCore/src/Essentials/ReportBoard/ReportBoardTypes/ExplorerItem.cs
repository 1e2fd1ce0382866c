/*
 * Decides whether a user may see an explorer board item. It looks up the explorer by the item's id
 * and tests its delegation controls: a control with no applied management profile for the user, or
 * one with a profile plus the delegation, grants access.
 */
using System.Linq;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Explorer;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    public class ExplorerItem : ISidebarItem
    {
        public FeatureType GetFeatureType()
        {
            return FeatureType.Explorer;
        }
        public bool CanAddItem(long userId, BoardItem boardItem)
        {
            try
            {
                if (boardItem.type == (int)GetFeatureType())
                {
                    var explorer = Explorer.Explorer.GetExplorer(boardItem.id);
                    // An item id with no explorer config is logged and refused.
                    if (explorer == null)
                    {
                        Log.Error($"BoardItemId:{boardItem.id} liked explorer config not exists.");
                        return false;
                    }
                    // Controls are tried in order, and the first one that grants access returns
                    // true; an empty list falls through to false.
                    foreach (var setDelegationControl in explorer.delegationControls)
                    {
                        var delegationControl =
                            DelegationManager.GetDelegationControl(setDelegationControl.ToLower());
                        if (DelegationRuleManager.GetAppliedManagementProfileForUser(userId, delegationControl.id).Any())
                        {
                            if (DelegationRuleManager.UserHasDelegation(userId, delegationControl.id)) return true;
                        }
                        else return true;
                    }
                    return false;
                }
                else
                {
                    Log.Error($"Type Id Mismatch {boardItem.type}");
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception raised by the lookups is logged and turned into false, so callers
                // never receive it.
                Log.Exception(ex);
                return false;
            }
        }
    }
}
