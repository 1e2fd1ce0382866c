/*
 * Describes a data table (its names, class name, category, module and submodule) together with
 * lists of included and excluded report ids, and maps it to a prefixed table keyed by id. Both
 * report lists are stored through JsonType in columns declared as SQL type json, so each list is
 * read and written as one value.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.AI
{
    public class TableConfiguration
    {
        public virtual int id { get; set; }
        public virtual string name { get; set; }
        public virtual string fullname { get; set; }
        public virtual string description { get; set; }
        public virtual string className { get; set; }
        public virtual string category { get; set; }
        public virtual string module { get; set; }
        public virtual string subModule { get; set; }
        /// <summary>
        /// The integers are report ids. The pair of lists is kept as plain values and is not joined
        /// to ReportConfiguration through the mapping.
        /// </summary>
        public virtual List<int> includedReports { get; set; }
        public virtual List<int> excludedReports { get; set; }
        public virtual bool isVerified { get; set; }
    }

    public class TableConfigurationMap : ClassMapping<TableConfiguration>
    {
        /// <summary>
        /// Built once from IntelligentSqlComposer.tablePrefix and the type name converted by
        /// CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = IntelligentSqlComposer.tablePrefix + typeof(TableConfiguration).Name.CamelCaseToUnderscroreCase();

        public TableConfigurationMap()
        {
            Table(tableName);
            // No generator is set, so id must be assigned before saving.
            Id(x => x.id);
            Property(x => x.name);
            Property(x => x.description, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.className);
            Property(x => x.fullname);
            Property(x => x.category);
            Property(x => x.module);
            Property(x => x.subModule);
            // Each list is stored by JsonType in one column declared as SQL type json, rather than
            // in a child table.
            Property(x => x.includedReports, map =>
            {
                map.Type<JsonType<List<int>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.excludedReports, map =>
            {
                map.Type<JsonType<List<int>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.isVerified);
        }
    }
}
