/*
 * Access rule for a report that heads a report group: the user may add it if they may add at least
 * one other report in the group. ReportItem calls this when a report's type is ReportGroup, in
 * place of checking the report's own class.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    public class ReportGroupItem
    {
        public static bool CanAddItem(long userId, BoardItem boardItem)
        {
            if (boardItem.type == (int)FeatureType.Report)
            {
                bool alreadyAdded = false;
                // Resolves the group from the report's config, then lists every report id in that
                // group.
                var groupId = ReportConfigCache.GetGroupId(ReportConfigCache.Get(boardItem.id));
                var reports = ReportConfigCache.GetAllReportIdsOfReportGroup(groupId);
                // The group's own report is taken out of the list so that only the other members
                // decide; finding it there is logged as an error.
                if (reports.Remove(boardItem.id))
                {
                    Log.Error(
                        $"*** groupId has reports with group's main report.boarditem id = {boardItem.id}, group Id = {groupId}, reports = {reports.ToJsonString()}****");
                }

                foreach (var reportId in reports)
                {
                    // Each member is checked through a new BoardItem that carries only type and
                    // id, so its other fields stay 0 or null.
                    var reportBoardItem = new BoardItem()
                        {type = (int) FeatureType.Report, id = reportId};
                    if (SidebarLinks.CanAddItem(userId, reportBoardItem))
                    {
                        if (!alreadyAdded)
                        {
                            alreadyAdded = true;
                        }
                    }
                }

                // True when at least one member passed, although the loop still checks every
                // member. For example, members 11, 12 and 13 with only 12 allowed give true, and
                // an empty group gives false.
                return alreadyAdded;
            }
            else
            {
                Log.Error($"Only Report Type is allowd for Report group - {boardItem.type}");
                return false;
            }
        }
    }
}
