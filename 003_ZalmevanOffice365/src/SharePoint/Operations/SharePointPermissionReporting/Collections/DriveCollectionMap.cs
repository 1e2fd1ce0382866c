/*
 * Maps the DriveCollection entity to a relational table through NHibernate's by-code mapping, so
 * drive records can be saved and loaded. The constructor does all the work: it names the table,
 * makes driveId the database-generated key, and registers each remaining member as a column.
 */
using Zalmevan.Common.Utils;
using HtmlAgilityPack;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Quartz;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class DriveCollectionMap : ClassMapping<DriveCollection>
    {
        /// <summary>
        /// Built once when the type is first used, by passing the prefix joined with the entity's
        /// type name through the case converter; the constructor reads it to name the table.
        /// </summary>
        public static string tableName = StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + typeof(DriveCollection).Name);

        public DriveCollectionMap()
        {
            Table(tableName);

            // Text columns here get a length of 4001 rather than the mapping default.
            Property(x => x.hexPath, mapping => { mapping.Length(4001); });
            Property(x => x.tenantId);
            Property(x => x.isOneDrive);
            Property(x => x.siteType);
            Property(x => x.siteId);
            Property(x => x.id, mapping => { mapping.Length(4001); });
            // With the Identity generator the database assigns driveId on insert, so any value
            // already set on a new DriveCollection is not written. NHibernate has to run the
            // insert right away to read the new key back.
            Id(x => x.driveId, map => map.Generator(NHibernate.Mapping.ByCode.Generators.Identity));

            // CreatedBy is mapped as its own column next to the flattened display name, email and
            // id columns that follow.
            Property(x => x.CreatedBy);
            Property(x => x.createByDisplayName, mapping => { mapping.Length(4001); });
            Property(x => x.createdByEmail, mapping => { mapping.Length(4001); });
            Property(x => x.createdById, mapping => { mapping.Length(4001); });
            Property(x => x.createdDateTime);
            Property(x => x.driveType, mapping => { mapping.Length(4001); });
            Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.lastModifiedDateTime);
            Property(x => x.name, mapping => { mapping.Length(4001); });
            Property(x => x.createByDisplayName, mapping => { mapping.Length(4001); });
            Property(x => x.createdByEmail, mapping => { mapping.Length(4001); });
            Property(x => x.createdById, mapping => { mapping.Length(4001); });
            // LastModifiedBy and Owner below follow the same pattern: a single column plus
            // separate name, email and id columns.
            Property(x => x.LastModifiedBy);
            Property(x => x.lastModifiedByDisplayName, mapping => { mapping.Length(4001); });
            Property(x => x.lastModifiedByEmail, mapping => { mapping.Length(4001); });
            Property(x => x.lastModifiedById, mapping => { mapping.Length(4001); });
            Property(x => x.Owner);
            Property(x => x.ownerDisplayName, mapping => { mapping.Length(4001); });
            Property(x => x.ownerEmail, mapping => { mapping.Length(4001); });
            Property(x => x.ownerId, mapping => { mapping.Length(4001); });
            Property(x => x.quotaRemaining);
            Property(x => x.quotaState, mapping => { mapping.Length(4001); });
            Property(x => x.quotaTotal);
            Property(x => x.quotaUsed);
            Property(x => x.quotaDeleted);
            Property(x => x.sharepointIdsListId, mapping => { mapping.Length(4001); });
            Property(x => x.sharepointIdsSiteUrl, mapping => { mapping.Length(4001); });
            Property(x => x.sharepointIdsWebId);
            Property(x => x.sharepointIdsSiteId);
            Property(x => x.SystemClasSystem, mapping => { mapping.Length(4001); });
            Property(x => x.webUrl, mapping => { mapping.Length(4001); });
            Property(x => x.deletedState, mapping => { mapping.Length(4001); });
            // Unlike most text columns here, odataDeltaLink has no explicit length, so it takes
            // the mapping default.
            Property(x => x.odataDeltaLink);
            Property(x => x.isDeleted);
            Property(x => x.isRestored);
            Property(x => x.isPersonalCacheLibrary);
            Property(x => x.siteIdString, mapping => { mapping.Length(4001); });
            Property(x => x.uniqueDriveName, mapping => { mapping.Length(4001); });
        }
    }
}
