/*
 * Turns a SharePoint Online list, read through the client object model, into a flat record that
 * NHibernate stores in one table described by SpoListMap. The SpoList constructor copies site and
 * web details from an SpoWeb and about sixty list properties from a loaded List, and it normalizes
 * a few of those values as it goes. The static expression arrays describe which list properties
 * are requested when lists are loaded. Six key fields identify a record: the composite id mapping
 * and Equals/GetHashCode both use them. SpoListMap also names the table and, through a batch
 * tracker, builds a lower-case title index when the tracker reports pending work.
 */
using Microsoft.SharePoint.Client;

using System;
using System.Linq;
using System.Linq.Expressions;

using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    /// <summary>
    /// One persisted row per SharePoint list, with its site and web context stored beside it. Every
    /// member is virtual, which lets NHibernate build proxies for it.
    /// </summary>
    public class SpoList : IPartitionRecord
    {
        /// <summary>
        /// Client object model retrieval for a ListCollection: Include limits what is loaded for
        /// each list, and IncludeWithDefaultProperties loads the default list properties plus the
        /// two resource properties named here.
        /// </summary>
        public static Expression<Func<ListCollection, object>>[] Properties = new Expression<Func<ListCollection, object>>[]
        {
            s => s.Include(
                s => s.IncludeWithDefaultProperties(col => col.TitleResource,
                                                    col => col.DescriptionResource)
            )
        };

        /// <summary>
        /// Same retrieval as Properties, with EffectiveBasePermissions also loaded for each list.
        /// </summary>
        public static Expression<Func<ListCollection, object>>[] PropertiesForReadOnlySite = new Expression<Func<ListCollection, object>>[]
        {
            s => s.Include(
                s => s.IncludeWithDefaultProperties(
                    col => col.TitleResource,
                    col => col.DescriptionResource,
                    col => col.EffectiveBasePermissions
                )
            )
        };

        /// <summary>
        /// List properties that getListCollectionPropertiesForReadOnly filters out of
        /// ListProperties; the match is made on the printed text of each expression.
        /// </summary>
        public static Expression<Func<Microsoft.SharePoint.Client.List, object>>[] ExcludedListProperties = new Expression<Func<Microsoft.SharePoint.Client.List, object>>[]
        {
            s => s.TitleResource,
            s => s.DescriptionResource,
            s => s.EnforceDataValidation,
            s => s.SendToLocation,
            s => s.DefaultItemOpenUseListSetting,
            s => s.VersionPolicies,
            s => s.ForceCheckout,
            s => s.TemplateFeatureId,
            s => s.WebId
        };

        /// <summary>
        /// Extra per-list properties to load; the read-only variant is derived from this array by
        /// getListCollectionPropertiesForReadOnly.
        /// </summary>
        public static Expression<Func<Microsoft.SharePoint.Client.List, object>>[] ListProperties = new Expression<Func<Microsoft.SharePoint.Client.List, object>>[]
        {
            prop => prop.SchemaXmlWithResourceTokens
        };

        /// <summary>
        /// partitionId, siteType, tenantId, siteId, webId and id together make up the composite
        /// key; Equals, GetHashCode and the ComposedId mapping all use exactly these six.
        /// </summary>
        public virtual long partitionId { get; set; }
        public virtual int siteType { get; set; }

        /// <summary>
        /// tenantId is the only member tagged SubPartitionId.
        /// </summary>
        [SubPartitionId]
        public virtual int tenantId { get; set; }

        public virtual Guid siteId { get; set; }

        public virtual Guid webId { get; set; }
        public virtual string geoLocation { get; set; }
        public virtual bool isLocatedAtDefaultGeoLocation { get; set; }

        /// <summary>
        /// The SharePoint list Guid. It is unique only together with the other key fields, not
        /// across the whole table.
        /// </summary>
        public virtual Guid id { get; set; }
        public virtual bool allowContentTypes { get; set; }
        public virtual bool allowDeletion { get; set; }
        public virtual int baseTemplate { get; set; }
        public virtual int baseType { get; set; }
        public virtual int browserFileHandling { get; set; }
        public virtual bool contentTypesEnabled { get; set; }
        public virtual bool crawlNonDefaultViews { get; set; }
        public virtual DateTime created { get; set; }
        public virtual Guid defaultContentApprovalWorkflowId { get; set; }
        public virtual string defaultDisplayFormUrl { get; set; }
        public virtual string defaultEditFormUrl { get; set; }
        public virtual string defaultNewFormUrl { get; set; }
        public virtual string defaultViewUrl { get; set; }
        public virtual string description { get; set; }
        public virtual string direction { get; set; }
        public virtual string documentTemplateUrl { get; set; }
        public virtual int draftVersionVisibility { get; set; }
        public virtual bool enableAssignToEmail { get; set; }
        public virtual bool enableAttachments { get; set; }
        public virtual bool enableFolderCreation { get; set; }
        public virtual bool enableMinorVersions { get; set; }
        public virtual bool enableModeration { get; set; }
        public virtual bool enableVersioning { get; set; }
        public virtual string entityTypeName { get; set; }
        public virtual bool excludeFromOfflineClient { get; set; }
        public virtual bool exemptFromBlockDownloadOfNonViewableFiles { get; set; }
        public virtual bool fileSavePostProcessingEnabled { get; set; }
        public virtual bool forceCheckout { get; set; }
        public virtual bool hasExternalDataSource { get; set; }
        public virtual bool hidden { get; set; }
        public virtual string imageUrl { get; set; }
        public virtual bool irmEnabled { get; set; }
        public virtual bool irmExpire { get; set; }
        public virtual bool irmReject { get; set; }
        public virtual bool isApplicationList { get; set; }
        public virtual bool isCatalog { get; set; }
        public virtual bool isPrivate { get; set; }
        public virtual bool isSiteAssetsLibrary { get; set; }
        public virtual bool isSystemList { get; set; }
        public virtual int itemCount { get; set; }
        public virtual DateTime lastItemDeletedDate { get; set; }
        public virtual DateTime lastItemModifiedDate { get; set; }
        public virtual DateTime lastItemUserModifiedDate { get; set; }
        public virtual int listExperienceOptions { get; set; }
        public virtual string listItemEntityTypeFullName { get; set; }
        public virtual int majorVersionLimit { get; set; }
        public virtual int majorWithMinorVersionsLimit { get; set; }
        public virtual bool multipleDataList { get; set; }
        public virtual bool noCrawl { get; set; }
        public virtual bool onQuickLaunch { get; set; }
        public virtual string parentWebUrl { get; set; }
        public virtual bool parserDisabled { get; set; }
        public virtual int readSecurity { get; set; }
        public virtual bool serverTemplateCanCreateFolders { get; set; }
        public virtual Guid templateFeatureId { get; set; }
        public virtual string title { get; set; }
        public virtual string validationFormula { get; set; }
        public virtual string validationMessage { get; set; }
        public virtual int writeSecurity { get; set; }
        public virtual bool hasUniqueRoleAssignments { get; set; }

        /// <summary>
        /// The fields from here on are not read from the List. They come from the constructor
        /// arguments or from SpoWeb, or are computed, or are left at their defaults.
        /// </summary>
        public virtual string webUrl { get; set; }
        public virtual string webTitle { get; set; }
        public virtual string siteUrl { get; set; }
        /// <summary>
        /// Whole days from the last item modification to today; the constructor computes it once
        /// and does not update it later.
        /// </summary>
        public virtual int inactiveDays { get; set; }
        public virtual string siteTitle { get; set; }
        public virtual string GeoLocation { get; set; }
        /// <summary>
        /// Mapped and persisted, but the constructor never sets it, so a newly built record starts
        /// as false.
        /// </summary>
        public virtual bool isDeleted { get; set; }

        /// <summary>
        /// Parameterless constructor that NHibernate uses to materialize rows loaded from the
        /// table.
        /// </summary>
        public SpoList()
        {

        }

        /// <summary>
        /// Builds a record from an already loaded List. spoWebInfo, source and siteUrl must be
        /// non-null, because they are dereferenced directly. Every List property read here must
        /// have been loaded beforehand, or the client object model throws when it is accessed.
        /// </summary>
        public SpoList(int tenantId, Guid siteId, string siteUrl, SpoWeb spoWebInfo, Microsoft.SharePoint.Client.List source, string geoLocation)
        {
            // The tenantId parameter hides the property of the same name, so the property must be
            // qualified with this.
            this.tenantId = tenantId;

            //web info
            webId = spoWebInfo.id;
            // Web identity and naming are taken from SpoWeb, not from the List, so each list
            // record carries its parent web's context.
            webUrl = spoWebInfo.url;
            webTitle = spoWebInfo.title;

            this.siteId = siteId;
            this.siteUrl = siteUrl;
            siteTitle = spoWebInfo.siteTitle;

            this.geoLocation = spoWebInfo.geoLocation;
            isLocatedAtDefaultGeoLocation = spoWebInfo.isLocatedAtDefaultGeoLocation;
            if (this.siteUrl.ToLower().Contains("-my.sharepoint.com/personal/"))
            {
                siteType = 1;
            }
            else
            {
                siteType = 2;
            }
            siteType = spoWebInfo.siteType;
            allowContentTypes = source.AllowContentTypes;
            allowDeletion = source.AllowDeletion;
            // The raw template number is stored first and checked two lines below, so any value
            // the enum does not define is replaced there.
            baseTemplate = source.BaseTemplate;
            baseType = (int)source.BaseType;
            // Enum.IsDefined only accepts values that ListTemplateType declares. A list made from
            // a custom template whose number is not in the enum is stored as NoListTemplate, so
            // reports see one bucket for unknown templates.
            if (!Enum.IsDefined(typeof(ListTemplateType), (ListTemplateType)baseTemplate))
            {
                baseTemplate = (int)ListTemplateType.NoListTemplate;
            }
            // SharePoint enum values are stored as their int values, so the table has numeric
            // columns instead of enum names.
            browserFileHandling = (int)source.BrowserFileHandling;
            contentTypesEnabled = source.ContentTypesEnabled;
            crawlNonDefaultViews = source.CrawlNonDefaultViews;
            created = source.Created;
            defaultContentApprovalWorkflowId = source.DefaultContentApprovalWorkflowId;
            defaultDisplayFormUrl = source.DefaultDisplayFormUrl;
            defaultEditFormUrl = source.DefaultEditFormUrl;
            defaultNewFormUrl = source.DefaultNewFormUrl;
            defaultViewUrl = source.DefaultViewUrl;
            description = source.Description;
            direction = source.Direction;
            documentTemplateUrl = source.DocumentTemplateUrl;
            draftVersionVisibility = (int)source.DraftVersionVisibility;
            enableAssignToEmail = source.EnableAssignToEmail;
            enableAttachments = source.EnableAttachments;
            enableFolderCreation = source.EnableFolderCreation;
            enableMinorVersions = source.EnableMinorVersions;
            enableModeration = source.EnableModeration;
            enableVersioning = source.EnableVersioning;
            entityTypeName = source.EntityTypeName;
            excludeFromOfflineClient = source.ExcludeFromOfflineClient;
            exemptFromBlockDownloadOfNonViewableFiles = source.ExemptFromBlockDownloadOfNonViewableFiles;
            fileSavePostProcessingEnabled = source.FileSavePostProcessingEnabled;
            forceCheckout = source.ForceCheckout;
            hasExternalDataSource = source.HasExternalDataSource;
            hidden = source.Hidden;
            id = source.Id;
            imageUrl = source.ImageUrl;
            irmEnabled = source.IrmEnabled;
            irmExpire = source.IrmExpire;
            irmReject = source.IrmReject;
            isApplicationList = source.IsApplicationList;
            isCatalog = source.IsCatalog;
            isPrivate = source.IsPrivate;
            // The only read wrapped in ExceptionUtil.JustTry, with false passed as the fallback
            // value.
            isSiteAssetsLibrary = ExceptionUtil.JustTry(() => source.IsSiteAssetsLibrary, false);
            isSystemList = source.IsSystemList;
            itemCount = source.ItemCount;
            lastItemDeletedDate = source.LastItemDeletedDate;
            lastItemModifiedDate = source.LastItemModifiedDate;
            lastItemUserModifiedDate = source.LastItemUserModifiedDate;
            listExperienceOptions = (int)source.ListExperienceOptions;
            listItemEntityTypeFullName = source.ListItemEntityTypeFullName;
            majorVersionLimit = source.MajorVersionLimit;
            majorWithMinorVersionsLimit = source.MajorWithMinorVersionsLimit;
            multipleDataList = source.MultipleDataList;
            noCrawl = source.NoCrawl;
            onQuickLaunch = source.OnQuickLaunch;
            parentWebUrl = source.ParentWebUrl;
            parserDisabled = source.ParserDisabled;
            readSecurity = source.ReadSecurity;
            serverTemplateCanCreateFolders = source.ServerTemplateCanCreateFolders;
            templateFeatureId = source.TemplateFeatureId;
            title = source.Title;
            validationFormula = source.ValidationFormula;
            validationMessage = source.ValidationMessage;
            writeSecurity = source.WriteSecurity;
            hasUniqueRoleAssignments = source.HasUniqueRoleAssignments;
            // TimeSpan.Days keeps only the whole days. If the last modification was at 15:00 three
            // calendar days before today, the span is 2 days 9 hours, and the stored value is 2.
            inactiveDays = (int)(DateTime.Today - lastItemModifiedDate).Days;
        }

        /// <summary>
        /// Keeps each expression in ListProperties whose printed lambda text does not contain the
        /// printed text of any expression in ExcludedListProperties. The result is a new array, and
        /// the static arrays are not changed.
        /// </summary>
        public static Expression<Func<Microsoft.SharePoint.Client.List, object>>[] getListCollectionPropertiesForReadOnly()
        {
            return ListProperties
                .Where(prop =>
                    !ExcludedListProperties.Any(
                        exclude => prop.ToString().Contains(exclude.ToString())
                    )
                ).ToArray();
        }

        /// <summary>
        /// Returns the table name computed in SpoListMap, so the entity and its mapping always
        /// agree on it.
        /// </summary>
        public virtual string GetTableName()
        {
            return SpoListMap.tableName;
        }

        /// <summary>
        /// Two records are equal when all six composite-key fields match; the other columns are
        /// ignored. NHibernate relies on this override to compare composite identifiers.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // The type pattern also rejects objects of any other type, which then fall through to
            // the final false.
            if (obj is SpoList other)
                if (this.partitionId == other.partitionId && this.siteType == other.siteType
                    && this.tenantId == other.tenantId && this.siteId == other.siteId
                    && this.webId == other.webId && this.id == other.id)
                    return true;
            return false;
        }

        /// <summary>
        /// Builds the hash from the same six fields that Equals compares, joined with no separator.
        /// Records that are equal therefore produce the same string and the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            string payload = $"{partitionId}{siteType}{tenantId}{siteId}{webId}{id}";
            return payload.GetHashCode();
        }
    }

    /// <summary>
    /// NHibernate by-code mapping for SpoList: the table name, the composite id, and one column per
    /// persisted property.
    /// </summary>
    public class SpoListMap : ClassMapping<SpoList>
    {
        /// <summary>
        /// The table name is the class name converted by StringUtil.CamelCaseToUnderscroreCase,
        /// with an "o365_" prefix. It is computed once, when the type initializes.
        /// </summary>
        public static string tableName = "o365_" + StringUtil.CamelCaseToUnderscroreCase(nameof(SpoList));

        public SpoListMap()
        {
            this.Table(tableName);

            // The order of the key parts matches the fields compared in SpoList.Equals; any change
            // here has to be made there and in GetHashCode too.
            this.ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.siteType);
                map.Property(x => x.tenantId);
                map.Property(x => x.siteId);
                map.Property(x => x.webId);
                map.Property(x => x.id);
            });

            // site info

            this.Property(x => x.geoLocation);
            this.Property(x => x.isLocatedAtDefaultGeoLocation);

            // web info
            this.Property(x => x.webTitle);
            // A length of 4001 is used only for URL and free-text columns, so they are declared
            // longer than the 4000 used as the threshold here.
            this.Property(x => x.webUrl, mapping => { mapping.Length(4001); });

            this.Property(x => x.siteUrl);
            this.Property(x => x.allowContentTypes);
            this.Property(x => x.allowDeletion);
            this.Property(x => x.baseTemplate);
            this.Property(x => x.baseType);
            this.Property(x => x.browserFileHandling);
            this.Property(x => x.contentTypesEnabled);
            this.Property(x => x.crawlNonDefaultViews);
            this.Property(x => x.created);
            this.Property(x => x.defaultContentApprovalWorkflowId);
            this.Property(x => x.defaultDisplayFormUrl, mapping => { mapping.Length(4001); });
            this.Property(x => x.defaultEditFormUrl, mapping => { mapping.Length(4001); });
            this.Property(x => x.defaultNewFormUrl, mapping => { mapping.Length(4001); });
            this.Property(x => x.defaultViewUrl, mapping => { mapping.Length(4001); });
            this.Property(x => x.description, mapping => { mapping.Length(4001); });
            this.Property(x => x.direction);
            this.Property(x => x.documentTemplateUrl, mapping => { mapping.Length(4001); });
            this.Property(x => x.draftVersionVisibility);
            this.Property(x => x.enableAssignToEmail);
            this.Property(x => x.enableAttachments);
            this.Property(x => x.enableFolderCreation);
            this.Property(x => x.enableMinorVersions);
            this.Property(x => x.enableModeration);
            this.Property(x => x.enableVersioning);
            this.Property(x => x.entityTypeName);
            this.Property(x => x.excludeFromOfflineClient);
            this.Property(x => x.exemptFromBlockDownloadOfNonViewableFiles);
            this.Property(x => x.fileSavePostProcessingEnabled);
            this.Property(x => x.forceCheckout);
            this.Property(x => x.hasExternalDataSource);
            this.Property(x => x.hidden);
            this.Property(x => x.imageUrl, mapping => { mapping.Length(4001); });
            this.Property(x => x.irmEnabled);
            this.Property(x => x.irmExpire);
            this.Property(x => x.irmReject);
            this.Property(x => x.isApplicationList);
            this.Property(x => x.isCatalog);
            this.Property(x => x.isPrivate);
            this.Property(x => x.isSiteAssetsLibrary);
            this.Property(x => x.isSystemList);
            this.Property(x => x.itemCount);
            this.Property(x => x.lastItemDeletedDate);
            this.Property(x => x.lastItemModifiedDate);
            this.Property(x => x.lastItemUserModifiedDate);
            this.Property(x => x.listExperienceOptions);
            this.Property(x => x.listItemEntityTypeFullName, mapping => { mapping.Length(4001); });
            this.Property(x => x.majorVersionLimit);
            this.Property(x => x.majorWithMinorVersionsLimit);
            this.Property(x => x.multipleDataList);
            this.Property(x => x.noCrawl);
            this.Property(x => x.onQuickLaunch);
            this.Property(x => x.parentWebUrl, mapping => { mapping.Length(4001); });
            this.Property(x => x.parserDisabled);
            this.Property(x => x.readSecurity);
            this.Property(x => x.serverTemplateCanCreateFolders);
            this.Property(x => x.templateFeatureId);
            this.Property(x => x.title, mapping => { mapping.Length(4001); });
            this.Property(x => x.validationFormula, mapping => { mapping.Length(4001); });
            this.Property(x => x.validationMessage, mapping => { mapping.Length(4001); });
            this.Property(x => x.writeSecurity);
            this.Property(x => x.hasUniqueRoleAssignments);
            this.Property(x => x.inactiveDays);
            this.Property(x => x.siteTitle);
            this.Property(x => x.isDeleted);
        }

        /// <summary>
        /// Creates the table's extra indexes through a BatchExecutionTracker named after the
        /// entity. It returns true when nothing is pending, and otherwise returns the combined
        /// result of each index task.
        /// </summary>
        public static bool createIndex()
        {
            bool isSucceed = true;
            BatchExecutionTracker dbIndexTracker = new BatchExecutionTracker("DBIndex_" + nameof(SpoList));
            // When the tracker has no pending task, this returns early, so the index is not
            // created again and Done is not called.
            if (!dbIndexTracker.HasAnyPendingTask())
            {
                return true;
            }
            // Expression index on lower(title); queries that filter on the lower-cased title can
            // use it. The task name is also the index name. The result is combined with &= so that
            // any failed task makes the method return false.
            isSucceed &= dbIndexTracker.Execute(tableName + "_lower_title",
                () => DBService.CreateIndex(tableName, new() { "lower(" + StringUtil.CamelCaseToUnderscroreCase("title") + ")" }, tableName + "_lower_title", false), 0);
            // Done is called after every Execute call, and only on the path where tasks were
            // pending.
            dbIndexTracker.Done(false, false);
            return isSucceed;
        }
    }
}
