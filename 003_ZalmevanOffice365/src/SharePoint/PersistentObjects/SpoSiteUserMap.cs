/*
 * Maps SpoSiteUser to a table named "o365_" followed by the converted class name. A row's identity
 * is the composed key of partitionId, siteType, tenantId, siteId, webId and id, so the same user
 * id can appear once for each such combination. Every other field is a plain column.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoSiteUserMap : ClassMapping<SpoSiteUser>
    {
        public static string tableName = "o365_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SpoSiteUser).Name);
        public SpoSiteUserMap()
        {
            Table(tableName);
            // tenantId and id here are the fields the aggregation projection scopes and groups by.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.siteType);
                map.Property(x => x.tenantId);
                map.Property(x => x.siteId);
                map.Property(x => x.webId);
                map.Property(x => x.id);
            });
            Property(x => x.geoLocation);
            Property(x => x.isLocatedAtDefaultGeoLocation);
            Property(x => x.webTitle);
            // webUrl and groups are the only columns given an explicit length, 4001; the rest keep
            // NHibernate's default length for their type.
            Property(x => x.webUrl, mapping => { mapping.Length(4001); });
            Property(x => x.siteUrl);
            Property(x => x.siteTitle);
            Property(x => x.email);
            Property(x => x.groups, mapping => { mapping.Length(4001); });
            Property(x => x.isShareByEmailGuestUser);
            Property(x => x.isSiteAdmin);
            Property(x => x.isExternalUser);
            Property(x => x.isSiteOwner);
            Property(x => x.userId_nameId);
            Property(x => x.userId_nameIdUser);
            Property(x => x.userId_typeId);
            Property(x => x.isHiddenInUI);
            Property(x => x.loginName);
            Property(x => x.title);
            Property(x => x.principalType);
            Property(x => x.userRoleType);
            Property(x => x.objectVersion);
           }
    }
}
