/*
 * Maps the SpoWeb persistent object to its database table with NHibernate's mapping-by-code API
 * and can add a case-insensitive index on its title column. The table name is built once from the
 * class name and shared by the mapping and createIndex, so both refer to the same table. Each row
 * is identified by a five-part composite key and the other properties map to columns, with longer
 * text fields widened to a length of 4001. createIndex works through a batch execution tracker: it
 * only issues the index statement when the tracker reports pending work and then marks the batch
 * done.
 */
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Tool.hbm2ddl;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoWebMap : ClassMapping<SpoWeb>
    {
        /// <summary>
        /// Computed once when the type initialises: "o365_" followed by the converter's output for
        /// the class name "SpoWeb". The Table call and createIndex both read this field, so the
        /// index targets the mapped table.
        /// </summary>
        public static string tableName = "o365_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SpoWeb).Name);
        public SpoWebMap()
        {
            Table(tableName);

            // No key generator is involved: a row is identified by the combination of all five
            // values, so every one of them must be set before the object is saved.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.siteType);
                map.Property(x => x.tenantId);
                map.Property(x => x.siteId);
                map.Property(x => x.id);
            });

            // Each remaining property becomes a column, named and typed by the mapper's default
            // conventions.
            Property(x => x.geoLocation);
            Property(x => x.isLocatedAtDefaultGeoLocation);
            Property(x => x.sharingCapability);
            Property(x => x.sharingCapabilityFriendlyName);
            Property(x => x.allowAutomaticASPXPageIndexing);
            Property(x => x.allowCreateDeclarativeWorkflowForCurrentUser);
            Property(x => x.allowDesignerForCurrentUser);
            Property(x => x.allowMasterPageEditingForCurrentUser);
            Property(x => x.allowRevertFromTemplateForCurrentUser);
            Property(x => x.allowRssFeeds);
            Property(x => x.allowSaveDeclarativeWorkflowAsTemplateForCurrentUser);
            Property(x => x.allowSavePublishDeclarativeWorkflowForCurrentUser);
            Property(x => x.alternateCssUrl);
            Property(x => x.appInstanceId);
            // With common dialects, a string length above 4000 makes NHibernate pick an unbounded
            // text column type instead of a bounded one. This applies here to group names, URLs,
            // descriptions and label lists that can exceed that size.
            Property(x => x.associatedOwnerGroup, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.associatedMemberGroupAllowMembersEditMembership);
            Property(x => x.configuration);
            Property(x => x.containsConfidentialInfo);
            Property(x => x.created);
            Property(x => x.currentUserInfo);
            Property(x => x.customMasterUrl, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.description, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.designerDownloadUrlForCurrentUser);
            Property(x => x.disableAppViews);
            Property(x => x.disableFlows);
            Property(x => x.documentLibraryCalloutOfficeWebAppPreviewersDisabled);
            Property(x => x.enableMinimalDownload);
            Property(x => x.excludeFromOfflineClient);
            Property(x => x.isMultilingual);
            Property(x => x.IsSitePublic);
            Property(x => x.language);
            Property(x => x.actualLanguage);
            Property(x => x.lastItemModifiedDate);
            Property(x => x.lastItemUserModifiedDate);
            Property(x => x.masterUrl, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.membersCanShare);
            Property(x => x.noCrawl);
            Property(x => x.notificationsInOneDriveForBusinessEnabled);
            Property(x => x.notificationsInSharePointEnabled);
            Property(x => x.overwriteTranslationsOnChange);
            Property(x => x.previewFeaturesEnabled);
            Property(x => x.quickLaunchEnabled);
            Property(x => x.recycleBinEnabled);
            Property(x => x.requestAccessEmail);
            Property(x => x.saveSiteAsTemplateEnabled);
            Property(x => x.serverRelativeUrl, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.showUrlStructureForCurrentUser);
            Property(x => x.siteLogoDescription, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.siteLogoUrl);
            Property(x => x.supportedUILanguageIds, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.syndicationEnabled);
            Property(x => x.tenantTagPolicyEnabled);
            Property(x => x.themedCssFolderUrl);
            Property(x => x.thirdPartyMdmEnabled);
            Property(x => x.title);
            Property(x => x.urlTitle);
            Property(x => x.treeViewEnabled);
            Property(x => x.uIVersion);
            Property(x => x.uIVersionConfigurationEnabled);
            Property(x => x.url, mapping =>
            {
                mapping.Length(4001);
            });
            // These are mapped as scalar properties, not associations, so whatever they hold is
            // stored as column values on this row.
            Property(x => x.webs);
            Property(x => x.webTemplate);
            Property(x => x.child);
            Property(x => x.immediateChild);
            Property(x => x.level);
            Property(x => x.depth);
            Property(x => x.parentId);
            Property(x => x.parentUrl, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.parentTitle);
            Property(x => x.siteUrl);
            Property(x => x.siteTitle);
            Property(x => x.userCount);
            Property(x => x.groupCount);
            Property(x => x.listCount);
            Property(x => x.documentLibraryCount);
            Property(x => x.hasUniqueRoleAssignments);
            Property(x => x.inactiveDays);
            Property(x => x.rootWeb);
            Property(x => x.availableRetentionLable, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.guestUserCount);
            Property(x => x.guestUserInvititedByMail);
            Property(x => x.annonymousLinkCount);
            Property(x => x.emailAuthenticationGuestUser);
            Property(x => x.useAccessRequestDefault);
            Property(x => x.externalAdminCount);
            Property(x => x.externalMemberCount);
            Property(x => x.externalVisitorCount);
            Property(x => x.externalOwnerCount);
            Property(x => x.externalMembershipCount);
            Property(x => x.ownerCount);
            Property(x => x.memberCount);
            Property(x => x.visitorCount);
            Property(x => x.adminCount);
            Property(x => x.uniqueInternalUserCount);
            Property(x => x.uniqueExternalUserCount);
            Property(x => x.isDeleted);
        }
        /// <summary>
        /// Returns true when the tracker has nothing pending. Otherwise it returns the outcome of
        /// the single index task.
        /// </summary>
        public static bool createIndex()
        {
            bool result = true;

            BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("DBIndex_SpoWeb");
            // This early return also skips Done, which is only reached once pending tasks have
            // been run.
            if (batchExecutionTracker.HasAnyPendingTask() == false)
            {
                return true;
            }

            // The task name doubles as the index name. &= keeps result false once any task reports
            // failure. The indexed expression wraps the title column in lower(). Its column name
            // comes from the same converter used for the table name, so queries that filter on
            // lower(title) can use the index.
            result &= batchExecutionTracker.Execute(tableName + "_lower_title", () =>
            {
                return DBService.CreateIndex(
                    tableName: tableName,
                    columnData: new List<string> { $"lower({StringUtil.CamelCaseToUnderscroreCase(nameof(SpoWeb.title))})" },
                    indexName: tableName + "_lower_title"
                );
            });
            // Called whether or not the task succeeded, so the tracker is closed out even when
            // result is false.
            batchExecutionTracker.Done();
            return result;

        }
    }
}
