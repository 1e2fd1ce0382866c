/*
 * Checker for report board items. A report group defers to ReportGroupItem, and any other report
 * passes when ReportAccessVerifier allows its class type. On success the grant is recorded in
 * DelegatedItemCache under the report delegation control, keyed by the acting user or, while a
 * role is being impersonated, by that role.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    public class ReportItem : ISidebarItem
    {
        public FeatureType GetFeatureType()
        {
            return FeatureType.Report;
        }
        public bool CanAddItem(long userId, BoardItem boardItem)
        {
            if (boardItem.type == (int) GetFeatureType())
            {
                bool proceed = true;
                bool result = true;
                var report = ReportConfigCache.Get(boardItem.id);
                // For a group, proceed is cleared so the class check is skipped and the result
                // comes from the member reports.
                if (report.reportType == ProfiledAttributesConfigTypes.ReportGroup)
                {
                    proceed = false;
                    result = ReportGroupItem.CanAddItem(userId, boardItem);

                }
                if (proceed)
                {
                    result = ReportAccessVerifier.VerifyClassAccess(userId, report.classType);
                }

                if (result)
                {
                    // The two conditions below are exact opposites, so each success adds exactly
                    // one entry.
                    var c = DelegationContext.GetCurrentContext();
                    // With no impersonation, or with impersonation carrying role 0, the entry goes
                    // under the real userId.
                    if (!c.impersonation.isSet || c.impersonation.roleId == 0)
                        DelegatedItemCache.AddAccessEntry(true, userId,
                                            EssentialsDelegationControl.Report.id, boardItem.id);
                
                    // Role entries are keyed by the negated role id, so role 5 is stored under -5
                    // and the user's own id is not used.
                    if (c.impersonation.isSet && c.impersonation.roleId != 0)
                        DelegatedItemCache.AddAccessEntry(true, -c.impersonation.roleId,
                                            EssentialsDelegationControl.Report.id, boardItem.id);

                }
                return result;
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
