/*
 * Maps TrendPeriodicColumnDetails with NHibernate's by-code mapping to a table whose name is built
 * from the class name with a "productcore_" prefix. keyName is the identifier. The list and
 * dictionary properties are stored as JSON through JsonType, while startTime has no mapping here
 * and is not persisted. Initialize loads its configurations through this mapping.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq.Expressions;
using NHibernate.SqlTypes;
using NHibernate.Type;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend {
    public class TrendPeriodicColumnDetailsMap : ClassMapping<TrendPeriodicColumnDetails>
    {
        public static new string tableName = "productcore_" + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(TrendPeriodicColumnDetails));
        public TrendPeriodicColumnDetailsMap() : base()
        {
            this.Table(tableName);
            // Saving two configurations with the same keyName targets the same row.
            this.Id(x => x.keyName);

            this.Property(x => x.puRuleTableName);
            this.Property(x => x.tableName);
            this.Property(x => x.toTableName);
            this.Property(x => x.dateColumn);
            this.Property(x => x.periodColumn);
            // Each collection is written to a json-typed column and deserialized back into its
            // declared generic type on load.
            this.Property(x => x.periodTypes, map =>
            {
                map.Type<JsonType<List<PeriodType>>>();
                map.Column(col =>
                {
                    col.SqlType("json");
                });
            });
            this.Property(x => x.projectionProperties, map =>
            {
                map.Type<JsonType<Dictionary<string, ProjectionType>>>();
                map.Column(col =>
                {
                    col.SqlType("json");
                });
            });
            this.Property(x => x.scopeColumn, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col =>
                {
                    col.SqlType("json");
                });
            });
            
            this.Property(x => x.primaryKeysCount);
            this.Property(x => x.entityStartTime, map =>
            {
                map.Type<JsonType<Dictionary<string, DateTime>>>();
                map.Column(col =>
                {
                    col.SqlType("json");
                });
            });
        }
    }
}
