/*
 * Maps retention run history records with an identity-generated key. The per-table deletion counts
 * are serialized as JSON into a json-typed column.
 */
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.DataBase.Retention
{
    public class RetentionOperationHistoryMap : ClassMapping<RetentionOperationHistory>
    {
        public RetentionOperationHistoryMap()
        {
            Id(x => x.Id, map =>
            {
                map.Generator(NHibernate.Mapping.ByCode.Generators.Identity);
            });

            Property(x => x.ConfigId);

            Property(x => x.ConfigJson, mapping => { mapping.Length(4001); });

            Property(x => x.StartedTime);

            Property(x => x.FinishedTime);

            Property(x => x.RecordsDeleted);

            // Stores the table-to-count dictionary through JsonType, so it reads back as a
            // dictionary.
            Property(x => x.TableWiseRecordsDeleted, map =>
            {
                map.Type<JsonType<Dictionary<string, long>>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.OverallTiming);

            Property(x => x.PerformedBy);
        }
    }
}
