/*
 * NHibernate by-code mapping for the role header table. The composite key of profileId, version
 * and draftId gives one row per version and draft of a role. The detail list is not mapped here
 * and lives in the separate detail table.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence
{
    public class ManagementProfileInfoMap : ClassMapping<ManagementProfileInfo>
    {
        /// <summary>
        /// Built like the detail table's name, giving
        /// productcore_delegation_management_profile_info.
        /// </summary>
        public static string tableName = string.Concat("productcore_delegation_",
            StringUtil.CamelCaseToUnderscroreCase(typeof(ManagementProfileInfo).Name));

        public ManagementProfileInfoMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.profileId);
                map.Property(x => x.version);
                map.Property(x => x.draftId);
            });

            Property(x => x.profileType);
            Property(x => x.name);
            // The description gets a length of 4001.
            Property(x => x.description, mapping => mapping.Length(4001));
            Property(x => x.version);
            Property(x => x.isDefault);
            Property(x => x.isDraft);
            Property(x => x.isInternal);
            Property(x => x.createdBy);
            Property(x => x.creationTime);
            Property(x => x.updateTime);
            Property(x => x.hasDraft);
            Property(x => x.isLatestVersion);
            Property(x => x.moduleType);
            Property(x => x.isDeprecated);
        }
    }
}
