/*
 * Maps the WorkflowProfile entity to its database table with NHibernate's mapping-by-code API. A
 * profile row is keyed by the combination of profileId, version and draftId, and the other members
 * each map to one column. Long text fields such as description, notes and the node and input JSON
 * get a length of 4001. Dictionaries and lists are stored through JsonType in columns declared
 * with the SQL type json.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using System.Linq.Expressions;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Persistence.Extensions;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow
{
    public class WorkflowProfileMap : ClassMapping<WorkflowProfile>
    {
        /// <summary>
        /// The table name is derived from the entity's class name through nameof, so renaming
        /// WorkflowProfile also renames the table this mapping points at.
        /// </summary>
        public static string tableName = $"productcore_workflow_{StringUtil.CamelCaseToUnderscroreCase(nameof(WorkflowProfile))}";

        public WorkflowProfileMap()
        {
            Table(tableName);
            // Rows that share a profileId must differ in version or draftId, since only the three
            // values together identify a row.
            ComposedId(map =>
            {
                map.Property(x => x.profileId);
                map.Property(x => x.version);
                map.Property(x => x.draftId);
            });
            Property(x => x.profileType);
            Property(x => x.name);
            Property(x => x.draftName);
            Property(x => x.description, mapping =>
            {
                // NHibernate's string mappings usually switch to a large text column type for
                // lengths above 4000, which is what 4001 selects.
                mapping.Length(4001);
            });
            Property(x => x.notes, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.version);
            Property(x => x.isDefault);
            Property(x => x.isInternal);
            Property(x => x.createdBy);
            Property(x => x.creationTime);
            Property(x => x.updateTime);
            Property(x => x.layoutId);
            Property(x => x.entryPointId);
            Property(x => x.nodes_json, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.inputs_json, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.explainerText, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.numberOfWorkflowUnits);
            Property(x => x.numberOfWorkflowHierarchy);
            Property(x => x.totalTimeSaved);
            Property(x => x.executedItemCount);
            Property(x => x.persistentModel);
            Property(x => x.tableName);
            Property(x => x.inputReportId);
            Property(x => x.outputReportId);
            Property(x => x.hasDraft);
            Property(x => x.isDraft);
            Property(x => x.isVersionNeeded);
            Property(x => x.isPrivate);
            Property(x => x.isPublic);
            Property(x => x.isActive);
            Property(x => x.isSelective);
            Property(x => x.accessRule);
            Property(x => x.grantAccessToAll);
            Property(x => x.reportBoardId);
            Property(x => x.isLatestVersion);
            Property(x => x.userBasedIntraRole, map =>
            {
                // JsonType serializes the map, keyed by long with lists of int as values, into a
                // single column; SqlType sets the json type used when the schema is generated.
                map.Type<JsonType<Dictionary<long, List<int>>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.relatedViews, map =>
            {
                map.Type<JsonType<Dictionary<string, int>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.color);
            Property(x => x.iconClassName);
            // Stores the report ids as one JSON array column rather than a separate table.
            Property(l => l.batchReportIds,
            map =>
            {
                map.Type<JsonType<List<int>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.thumbnail, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.mainPurposeOfWorkflow, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.mainContextNodeId, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.LicenseUsageData, map =>
            {
                // Keeps the license feature details as one JSON list inside the profile row.
                map.Type<JsonType<List<License.FeatureDetail>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.DefaultLicenseInfo);
            Property(x => x.licenseMask);
            Property(x => x.featureMask);
            // Item types are stored the same way, as a JSON array of strings.
            Property(l => l.itemTypes,
            map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
        }
    }
}
