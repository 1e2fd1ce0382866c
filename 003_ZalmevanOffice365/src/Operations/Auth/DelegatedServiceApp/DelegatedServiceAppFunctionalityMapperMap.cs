/*
 * Maps the mapper class to a table named "office365_" plus the underscore form of the class name.
 * Its composite key is tenant id, authorizer profile id and module, the same three fields that
 * Equals and GetHashCode use.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Cfg.MappingSchema;
using NHibernate.Criterion;
using NHibernate.Dialect.Schema;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Auth.DelegatedServiceApp
{
    public class DelegatedServiceAppFunctionalityMapperMap : ClassMapping<DelegatedServiceAppFunctionalityMapper>
    {
        public DelegatedServiceAppFunctionalityMapperMap()
        {
            Table("office365_" + StringUtil.CamelCaseToUnderscroreCase(nameof(DelegatedServiceAppFunctionalityMapper)));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.AppAuthorizerProfileId);
                map.Property(x => x.Module);
            });
            Property(x => x.AppAuthorizerId);
            Property(x => x.AppClientId);
            // The scopes list is stored through JsonType in one json-typed column rather than in a
            // separate table.
            Property(x => x.Scopes, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.AuthenticationRequired);
        }
    }
}
