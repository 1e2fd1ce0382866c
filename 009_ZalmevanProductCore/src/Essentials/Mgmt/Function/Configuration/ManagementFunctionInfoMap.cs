/*
 * Maps ManagementFunctionInfo to a table through NHibernate's mapping by code. Rows are keyed by
 * module, function and service ids together. Most members map with default column settings. List
 * and dictionary members go through JsonType into columns declared with SQL type json. Two text
 * members get an explicit length of 4001.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration
{
    public class ManagementFunctionInfoMap : ClassMapping<ManagementFunctionInfo>
    { 
        public ManagementFunctionInfoMap()
        {
            // A row is identified only by all three values together, so the same functionId may
            // repeat under another moduleId or ServiceId.
            ComposedId(map =>
            {
                map.Property(x => x.moduleId);
                map.Property(x => x.functionId);
                map.Property(x => x.ServiceId);
            });
            
            Property(x => x.className);
            Property(x => x.functionName);
            Property(x => x.isMultiPropertySupported);
            Property(x => x.sourceRefNotRequired);
            
            
            // JsonType turns the List<string> into JSON text and back. SqlType only sets the
            // column type used when the schema is generated.
            Property(x => x.requiredParams, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.dependencyToBeGenerated);

            // Mapped the same way as requiredParams.
            Property(x => x.dependencyToBeAvoided, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });

            // The explicit length of 4001 replaces the default string length NHibernate would
            // otherwise use for this column.
            Property(x => x.methodInfoString, map => map.Length(4001));

            Property(x => x.functionType);

            Property(x => x.revertFunction);
            Property(x => x.useNewValueForRevert);
            Property(x => x.backLinkFunction);

            // Uses the same JSON list mapping as requiredParams.
            Property(x => x.outputParams, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.icon);
            Property(x => x.displayName);
            Property(x => x.description);
            Property(x => x.searchKeywords);
            Property(x => x.timeSaved);
            Property(x => x.functionBehavior);
            Property(x => x.warningMessage);
            Property(x => x.executionMessage);
            Property(x => x.executeSynchronously);
            Property(x => x.note);
            Property(x => x._defaultClassRequiredParam);

            // Uses the same JSON list mapping as requiredParams.
            Property(x => x.propsToHide, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });

            // Stored as a JSON object whose values are string lists, for example a key mapped to
            // ["a","b"].
            Property(x => x.clientValueGetter, map =>
            {
                map.Type<JsonType<Dictionary<string, List<string>>>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.boardCategoryId );

            // Gets the same 4001 length as methodInfoString.
            Property(x => x.descriptionFromAi, map =>
            {
                map.Length(4001);
            });

            Property(x => x.synonyms, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });

            Property(x => x.isVerified);

            Property(x => x.noteLocation);

            Property(x => x.clientCallbackMethod);
            Property(x => x.seqId);
            Property(x => x.hasBulkSupport);

            // Unlike the other JSON members, the dictionary values here are typed object rather
            // than string lists.
            Property(x => x.attributeSettings, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });

        }
    }

}
