/*
 * Describes a report (its names, descriptions, model, properties, conditions, suggested actions
 * and queries, and flags) and maps it to a prefixed table keyed by reportId. The managementActions
 * column holds the JSON object whose integer keys PrepareActionTable in MgmtActionConfiguration
 * reads to decide which action rows to build. painPoints and labels are string lists stored
 * through JsonType in columns declared as SQL type json.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.AI
{
    public class ReportConfiguration
    {
        public virtual int reportId { get; set; }
        public virtual string reportName { get; set; }
        public virtual string reportDescription { get; set; }
        public virtual string reportDescriptionFromAi { get; set; }
        public virtual string persistentModel { get; set; }
        public virtual string category { get; set; }
        public virtual string propertyList { get; set; }
        public virtual bool allowColumnMerge { get; set; }
        public virtual string propertiesInCondition { get; set; }
        public virtual string managementActions { get; set; }
        public virtual string aiSuggestedActions { get; set; }
        public virtual string aiSuggestedQueries { get; set; }
        public virtual string sampleQueries { get; set; }
        public virtual bool isActionVerified { get; set; }
        public virtual List<string> painPoints { get; set; }
        public virtual List<string> labels { get; set; }

        /// <summary>
        /// Two reports are equal only when both reportId and reportName match, even though the
        /// table key is reportId alone.
        /// </summary>
        public override bool Equals(object obj)
        {
            // An argument of any other type gives null and compares unequal.
            ReportConfiguration that = obj as ReportConfiguration;

            // For a null argument, that?.reportId is null and cannot equal an int, so the method
            // returns false.
            if (that?.reportId == reportId && that?.reportName == reportName)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the joined id and name, for example 7 and "Sales" give "7|Sales". string.Join
        /// writes a null name as empty text, so the hash does not throw on null.
        /// </summary>
        public override int GetHashCode() => string.Join("|", new List<object>() { reportId, reportName }).GetHashCode();

    }

    public class ReportConfigurationMap : ClassMapping<ReportConfiguration>
    {
        /// <summary>
        /// Computed once from IntelligentSqlComposer.tablePrefix and the type name after
        /// CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = IntelligentSqlComposer.tablePrefix + typeof(ReportConfiguration).Name.CamelCaseToUnderscroreCase();

        public ReportConfigurationMap()
        {
            Table(tableName);
            // No generator is set, so reportId must be assigned before a row is saved.
            Id(x => x.reportId);
            Property(x => x.reportName);
            Property(x => x.reportDescription, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.reportDescriptionFromAi, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.persistentModel);
            Property(x => x.category);
            Property(x => x.propertyList);
            Property(x => x.allowColumnMerge);
            Property(x => x.propertiesInCondition);
            // This text is parsed by PrepareActionTable as a JSON object with integer keys. A
            // value of any other shape makes that method's deserialization fail.
            Property(x => x.managementActions, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.aiSuggestedActions, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.aiSuggestedQueries, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.sampleQueries, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.isActionVerified);

            // The list is not a separate table. JsonType stores the whole list in a single column
            // whose SQL type is declared as json.
            Property(x => x.painPoints, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.labels, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
        }
    }
}
