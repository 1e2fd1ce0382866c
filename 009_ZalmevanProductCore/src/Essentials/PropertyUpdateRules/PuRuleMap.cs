/*
 * Maps the PuRule entity to one database table using NHibernate mapping-by-code. The constructor
 * names the table, declares the id and the plain scalar columns, and stores each list or
 * dictionary property in a single JSON column. NHibernate only uses it once this class is added to
 * the configuration's model mapper.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleMap : ClassMapping<PuRule>
    {
        /// <summary>
        /// Computed once, when the type initializes, from the entity name through the shared string
        /// helper; the constructor reads it, so reassigning it affects only maps built afterwards.
        /// </summary>
        public static string tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase(nameof(PuRule)); 
        public PuRuleMap()
        {
            Table(tableName);
            Id(x => x.id);


            // Plain properties take NHibernate's default column and type, inferred from the
            // property name and its CLR type.
            Property(x => x.versionId);

            Property(x => x.dataSource);

            Property(x => x.module);

            Property(x => x.subModule);

            // Each collection property becomes one JSON column: JsonType<T> converts the value to
            // and from JSON, and SqlType("json") only shapes schema generation.
            Property(x => x.dataRecordingTypes,
                map =>
                {
                    map.Type<JsonType<List<PURecordingTypes>>>();
                    map.Column(col => { col.SqlType("json"); });
                });


            Property(x => x.sourceDataModelIdentifier,
                map =>
                {
                    map.Type<JsonType<List<string>>>();
                    map.Column(col => { col.SqlType("json"); });
                });

            Property(x => x.operationIdentifier_String);
            
            Property(x => x.highLevelConditionKey);

            Property(x => x.highLevelConditionValue);

            Property(x => x.highLevelCondition);

            Property(x => x.matchingConditions,
                map =>
                {
                    map.Type<JsonType<List<QueryRule>>>();
                    map.Column(col => { col.SqlType("json"); });
                });

            Property(x => x.externalConditions,
                map =>
                {
                    map.Type<JsonType<List<QueryRule>>>();
                    map.Column(col => { col.SqlType("json"); });
                });


            // The integers are stored as a JSON array, not as a mapped association, so the
            // database enforces no foreign key on them.
            Property(x => x.associatedPuRules,
                map =>
                {
                    map.Type<JsonType<List<int>>>();
                    map.Column(col => { col.SqlType("json"); });
                });


            Property(x => x.trackingSince);
            

            //Destination data under operations
            Property(x => x.destinationTableIdentifier);
            
            Property(x => x.destinationTableNameManual);

            Property(x => x.advancedAuditDataEntry);
            Property(x => x.advancedAuditDataScopeAttributes,
                map =>
                {
                    map.Type<JsonType<List<String>>>();
                    map.Column(col => { col.SqlType("json"); });
                });


            Property(x => x.subscriberCallbackClass);
            Property(x => x.subscriberCallbackMethod);

            Property(x => x.complexConditionClass);
            Property(x => x.complexConditionMethod);

            Property(x => x.otherSettings,
                map =>
                {
                    // Arbitrary string-keyed settings share one JSON column, so adding a setting
                    // needs no schema change.
                    map.Type<JsonType<Dictionary<string, object>>>();
                    map.Column(col => { col.SqlType("json"); });
                });
        }
    }
}
