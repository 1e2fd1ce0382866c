/*
 * NHibernate by-code mapping that stores each ManagementProfileDetail row in its own table, keyed
 * so that every profile version and draft keeps a separate set of detail rows.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence
{
    public class ManagementProfileDetailMap : ClassMapping<ManagementProfileDetail>
    {
        /// <summary>
        /// The prefix is joined with the underscore-case form of the class name, so
        /// ManagementProfileDetail would give productcore_delegation_management_profile_detail.
        /// </summary>
        public static string tableName = string.Concat("productcore_delegation_",
            StringUtil.CamelCaseToUnderscroreCase(typeof(ManagementProfileDetail).Name));

        public ManagementProfileDetailMap()
        {
            Table(tableName);

            // A row is identified by profile type, profile, delegation, item, version and draft
            // together. The same item can therefore appear once for each delegation, version and
            // draft.
            ComposedId(map =>
            {
                map.Property(x => x.profileType);
                map.Property(x => x.profileId);
                map.Property(x => x.delegationId);
                map.Property(x => x.itemId);
                map.Property(x => x.version);
                map.Property(x => x.draftId);
            });

            Property(x => x.name);
            // Long text columns get a length of 4001.
            Property(x => x.description, mapping => mapping.Length(4001));
            Property(x => x.delegationId);
            Property(x => x.templateId);
            Property(x => x.filterId);
            Property(x => x.filter, mapping => mapping.Length(4001));
            Property(x => x.filterPersistentModel);
            Property(x => x.toInclude);
            Property(x => x.categoryId);
            Property(x => x.tabId);
            Property(x => x.refId);
            Property(x => x.isPickerMode);
            Property(x => x.isSubDelegation);
            Property(x => x.subDelegationId);
            Property(x => x.additionalDataString, mapping => mapping.Length(4001));
            Property(x => x.accessRule);
            Property(x => x.createdTime);
            Property(x => x.filterType);
        }
    }
}
