/*
 * Maps ExtendedReportDetails rows in the productcore_ReportDetails table for NHibernate. Plain
 * scalar fields take default column mappings. Every collection-valued field (rule lists, sort and
 * aggregate dictionaries, group-by names, view columns, filter id lists and group parameters) is
 * stored as a single JSON value through JsonType<T> in a column declared with SQL type json.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class ExtendedReportDetailsMap : ClassMapping<ExtendedReportDetails>
    {
        public ExtendedReportDetailsMap()
        {
            Table("productcore_ReportDetails");
            // The Identity generator leaves Id to the database, which assigns it on insert, so new
            // entities are inserted without an Id and get it back from the database.
            Id(x => x.Id, map => map.Generator(Generators.Identity));
            Property(x => x.reportId);
            Property(x => x.scheduledReportId);
            Property(x => x.filterId);
            Property(x => x.searchStr);
            // Each JSON-typed property repeats the same pair of settings: JsonType<T> turns the
            // whole collection to and from one JSON value, and the json SqlType sets the column
            // type used when NHibernate generates the schema.
            Property(x => x.easyFilterForServer, x =>
            {
                x.Type<JsonType<List<ReportRule>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.sortOptions, x =>
            {
                // Sort options are kept as a string-to-int dictionary, so the whole set of sort
                // keys with their integer values sits in one column.
                x.Type<JsonType<Dictionary<string, int>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.unSavedFilterRules, x =>
            {
                x.Type<JsonType<List<ReportRule>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.globalFilters, x =>
            {
                x.Type<JsonType<List<ReportRule>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.groupBy, x =>
            {
                x.Type<JsonType<List<string>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.intelligentFilterStatus);
            Property(x => x.aggreagateColumns, x =>
            {
                x.Type<JsonType<Dictionary<string, string>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.viewColumns, x =>
            {
                x.Type<JsonType<List<Dictionary<string, object>>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.intelligentFilters, x =>
            {
                x.Type<JsonType<List<ReportRule>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.lastFilterConfigurationModifiedTime);
            Property(x => x.isDefaultFilterOnly);
            Property(x => x.reportViewMode);
            Property(x => x.tempPeristentModel);
            Property(x => x.filterIdList, x =>
            {
                // The list element is int?, so null entries inside the stored array are allowed.
                x.Type<JsonType<List<int?>>>();
                x.Column(col => col.SqlType("json"));
            });
            Property(x => x.reportGroupParams, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
        }

    }
}
