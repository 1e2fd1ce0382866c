/*
 * Maps UserDelegationSettings to an NHibernate table whose name is "productcore_delegation_"
 * followed by the class name run through CamelCaseToUnderscroreCase. The five fields that
 * UserDelegationSettings compares in Equals form the composite key, and delegationType and
 * ruleType are plain columns.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate.Criterion;
using NHibernate.Id;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using NHibernate.Type;
using NHibernate.Mapping;
using NHibernate;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class UserDelegationSettingsMap : ClassMapping<UserDelegationSettings>, ITenant
    {
        /// <summary>
        /// Static and set once when the type initializes, so other code can read the table name
        /// without building a mapping.
        /// </summary>
        public static string tableName = "productcore_delegation_" + StringUtil.CamelCaseToUnderscroreCase(typeof(UserDelegationSettings).Name);

        public UserDelegationSettingsMap()
        {
            Table(tableName);

            // The key fields here must stay the same as the fields used in
            // UserDelegationSettings.Equals and GetHashCode.
            ComposedId(map =>
            {
                map.Property<int>((Expression<Func<UserDelegationSettings, int>>)(x => x.serviceId));
                map.Property<long>(x => x.userProfileId);
                map.Property<Guid>(x => x.containerId);
                map.Property<int>((Expression<Func<UserDelegationSettings, int>>)(x => x.profileType));
                map.Property<int>((Expression<Func<UserDelegationSettings, int>>)(x => x.profileId));

            });

            // managementProfile has no mapping, so it is not persisted and is rebuilt by
            // LoadLinkedProfiles.
            Property<int>((Expression<Func<UserDelegationSettings, int>>)(x => x.delegationType));
            Property<int>((Expression<Func<UserDelegationSettings, int>>)(x => x.ruleType));
        }
    }
}
