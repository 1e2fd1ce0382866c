/*
 * Maps SpoSite to its table with NHibernate mapping-by-code and supplies a separate step that adds
 * an index on the lowercased site title. The constructor declares a composite id of partitionId,
 * siteType, tenantId and id, followed by one column per site property, and widens only the two
 * sharing domain lists. createIndex is a static call that the mapping never runs itself. It runs
 * its single index step through a BatchExecutionTracker, skips all work when the tracker reports
 * nothing pending, and reports failure through its bool result.
 */
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using System.Collections.Generic;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoSiteMap : ClassMapping<SpoSite>
    {

        /// <summary>
        /// Derived from the SpoSite class name with the same prefix as the site group table; the
        /// index name in createIndex is built from it too.
        /// </summary>
        public static string tableName = "o365_" + typeof(SpoSite).Name.CamelCaseToUnderscroreCase();
        public SpoSiteMap()
        {
            Table(tableName);
            // Unlike the site group key there is no web or site id: a site row is identified by
            // partition, site type, tenant and its own id.
            ComposedId(map =>
                   {
                       map.Property(x => x.partitionId);
                       map.Property(x => x.siteType);
                       map.Property(x => x.tenantId);
                       map.Property(x => x.id);
                   });
            Property(x => x.geoLocation);
            Property(x => x.isLocatedAtDefaultGeoLocation);
            Property(x => x.allowCreateDeclarativeWorkflow);
            Property(x => x.allowDesigner);
            Property(x => x.allowMasterPageEditing);
            Property(x => x.allowRevertFromTemplate);
            Property(x => x.allowSaveDeclarativeWorkflowAsTemplate);
            Property(x => x.allowSavePublishDeclarativeWorkflow);
            Property(x => x.allowSelfServiceUpgrade);
            Property(x => x.allowSelfServiceUpgradeEvaluation);
            Property(x => x.audit);
            Property(x => x.auditLogTrimmingRetention);
            Property(x => x.canUpgrade);
            Property(x => x.classification);
            Property(x => x.compatibilityLevel);
            Property(x => x.disableAppViews);
            Property(x => x.disableCompanyWideSharingLinks);
            Property(x => x.disableFlows);
            Property(x => x.externalSharingTipsEnabled);
            Property(x => x.groupId);
            Property(x => x.lockIssue);
            Property(x => x.maxItemsPerThrottledOperation);
            Property(x => x.needsB2BUpgrade);
            Property(x => x.owner);
            Property(x => x.primaryUri);
            Property(x => x.readOnly);
            Property(x => x.requiredDesignerVersion);
            Property(x => x.sandboxedCodeActivationCapability);
            Property(x => x.secondaryContact);
            Property(x => x.serverRelativeUrl);
            Property(x => x.shareByEmailEnabled);
            Property(x => x.shareByLinkEnabled);
            Property(x => x.showPeoplePickerSuggestionsForGuestUsers);
            Property(x => x.showUrlStructure);
            Property(x => x.statusBarLink);
            Property(x => x.statusBarText);
            Property(x => x.trimAuditLog);
            Property(x => x.uIVersionConfigurationEnabled);
            Property(x => x.upgradeReminderDate);
            Property(x => x.upgradeScheduled);
            Property(x => x.upgradeScheduledDate);
            Property(x => x.upgrading);
            Property(x => x.url);
            Property(x => x.child);
            Property(x => x.immediateChild);
            Property(x => x.level);
            Property(x => x.depth);
            Property(x => x.bandwidth);
            Property(x => x.discussionStorage);
            Property(x => x.hits);
            Property(x => x.storage);
            Property(x => x.storagePercentageUsed);
            Property(c => c.storagePercentageUsedInTenant);
            Property(x => x.visits);
            Property(x => x.inactiveDays);
            Property(x => x.averageResourceUsage);
            Property(x => x.currentResourceUsage);
            Property(x => x.denyAddAndCustomizePages);
            Property(x => x.lastContentModifiedDate);
            Property(x => x.lcid);
            Property(x => x.language);
            Property(x => x.lockState);
            Property(x => x.newUrl);
            Property(x => x.pWAEnabled);
            // The allowed and blocked domain lists can be long, so they get length 4001; every
            // other string column here keeps the default length.
            Property(x => x.sharingAllowedDomainList, mapping => mapping.Length(4001));
            Property(x => x.sharingBlockedDomainList, mapping => mapping.Length(4001));
            Property(x => x.sharingCapability);
            Property(x => x.sharingDomainRestrictionMode);
            Property(x => x.status);
            Property(x => x.storageMaximumLevel);
            Property(x => x.storageQuotaType);
            Property(x => x.storageUsage);
            Property(x => x.storageWarningLevel);
            Property(x => x.templateId);
            Property(x => x.template);
            Property(x => x.timeZoneId);
            Property(x => x.title);
            Property(x => x.userCodeMaximumLevel);
            Property(x => x.userCodeWarningLevel);
            Property(x => x.websCount);
            Property(x => x.warningStoragePercentage);
            Property(x => x.isOverWarningQuota);
            Property(x => x.upgradeErrorFile);
            Property(x => x.upgradeErrors);
            Property(x => x.upgradeLastUpdated);
            Property(x => x.upgradeLogFile);
            Property(x => x.upgradeRequestDate);
            Property(x => x.upgradeRetryCount);
            Property(x => x.upgradeStartTime);
            Property(x => x.upgradeStatus);
            Property(x => x.upgradeType);
            Property(x => x.upgradeWarnings);
            Property(x => x.storageUsedPercentFromTenant);
            Property(x => x.externalUserExpirationInDays);
            Property(x => x.sensitivityLabel);
            Property(x => x.sensitivityLabelId);
            Property(x => x.sensitivityLabelInfo);
            Property(x => x.IsOrphanedSite);
            // The mapping adds no where-filter on this flag, so a query returns rows marked
            // deleted unless it excludes them itself.
            Property(x => x.isDeleted);
            Property(x => x.isTeamsConnected);
            Property(x => x.isTeamsChannelConnected);
            Property(x => x.teamsChannelType);
            Property(x => x.sharingCapabilityFriendlyName);
        }

        /// <summary>
        /// Returns true when there is nothing to do or the index step succeeds, and false when the
        /// step reports failure.
        /// </summary>
        public static bool createIndex()
        {
            bool isSuccess = true;
            BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("DBIndex_SpoSite", false);
            // With no pending task the method returns true without touching the database, so
            // repeated calls after a completed run cost only this check.
            if (!batchExecutionTracker.HasAnyPendingTask())
                return isSuccess;

            // The and-assignment keeps isSuccess false once a step fails. One string names both
            // the tracked task and the index. Indexing lower(title) lets lookups that compare
            // lower(title) use the index instead of scanning.
            isSuccess &= batchExecutionTracker.Execute($"{tableName}_lower_title", () =>
                DBService.CreateIndex(tableName, new List<string> { $"lower({nameof(SpoSite.title).CamelCaseToUnderscroreCase()})" },
                $"{tableName}_lower_title"));
            // Called after the step whether or not it succeeded, before the accumulated result is
            // returned.
            batchExecutionTracker.Done();
            return isSuccess;
        }
    }

}
