/*
 * Maps ConfigurationProfileDelegation rows with NHibernate to a table named
 * "productcore_delegation_" plus the type name converted by StringUtil.CamelCaseToUnderscroreCase.
 * The key is made of four properties together, and intraRole is stored in a json column.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Delegation;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class ConfigurationProfileDelegationMap : ClassMapping<ConfigurationProfileDelegation>
    {
        public static string tableName = "productcore_delegation_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ConfigurationProfileDelegation).Name);
        public ConfigurationProfileDelegationMap()
        {
            Table(tableName);
            // The four properties together form the key, so two rows may share an id when isUser,
            // profileType or profileId differ.
            ComposedId(Map =>
            {
                Map.Property(x => x.isUser);
                Map.Property(x => x.id);
                Map.Property(x => x.profileType);
                Map.Property(x => x.profileId);
            });
            Property(x => x.delegationControlId);
            Property(x => x.roleSource);
            // The list of ints goes through JsonType, so it is read from and written to the json
            // column as one value.
            Property(x => x.intraRole, map => { map.Type<JsonType<List<int>>>(); map.Column(col => col.SqlType("json")); });
            Property(x => x.accessRule);
        }
    }
}
