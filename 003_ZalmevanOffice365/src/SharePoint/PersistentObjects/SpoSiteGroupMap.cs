/*
 * Maps SpoSiteGroup to its table with NHibernate mapping-by-code, using a six-field composite id
 * that matches the fields the class compares in Equals and GetHashCode. All other properties
 * except the capitalised GeoLocation are mapped as plain columns.
 */
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoSiteGroupMap : ClassMapping<SpoSiteGroup>
    {

        /// <summary>
        /// Built from the class name, so renaming SpoSiteGroup renames the table;
        /// SpoSiteGroup.GetTableName returns this value.
        /// </summary>
        public static string tableName = "o365_" + typeof(SpoSiteGroup).Name.CamelCaseToUnderscroreCase();
        public SpoSiteGroupMap()
        {
            Table(tableName);
            // NHibernate identifies composite-keyed entities through Equals and GetHashCode, so
            // changing these key properties calls for the same change in SpoSiteGroup.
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
            // Length 4001 goes only to the long free-text columns webUrl, description and
            // requestToJoinLeaveEmailSetting; the other strings keep the default length.
            Property(x => x.webUrl, mapping => mapping.Length(4001));
            Property(x => x.siteTitle);
            Property(x => x.siteUrl);
            Property(x => x.allowMembersEditMembership);
            Property(x => x.allowRequestToJoinLeave);
            Property(x => x.autoAcceptRequestToJoinLeave);
            Property(x => x.canCurrentUserEditMembership);
            Property(x => x.canCurrentUserManageGroup);
            Property(x => x.canCurrentUserViewMembership);
            Property(x => x.description, mapping => mapping.Length(4001));
            Property(x => x.onlyAllowMembersViewMembership);
            Property(x => x.ownerTitle);
            Property(x => x.requestToJoinLeaveEmailSetting, mapping => mapping.Length(4001));
            Property(x => x.memberCount);
            Property(x => x.isHiddenInUI);
            Property(x => x.loginName);
            Property(x => x.title);
            Property(x => x.principalType);
            Property(x => x.isDeleted);
        }
    }
}
