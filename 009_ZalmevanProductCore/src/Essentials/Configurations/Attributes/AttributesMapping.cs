/*
 * Maps an attribute-definition entity onto a database table with NHibernate's mapping-by-code API.
 * The generic mapping registers every column in its constructor, so a mapping for a derived type
 * gets the full column set by calling that constructor. Scalar members use NHibernate's default
 * type inference, while list and dictionary members go through JsonType with a json column SQL
 * type. A constructor flag decides whether attributeId is the table identifier or an ordinary
 * column.
 */
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;


namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    /// <summary>
    /// The constraint to Attributes lets the lambdas below reach its members, and a subtype's
    /// mapping can derive from this class with that subtype as T.
    /// </summary>
    public class AttributesMapping<T> : ClassMapping<T> where T : Attributes
    {
        /// <summary>
        /// The default of false keeps attributeId as the identifier, so callers passing no argument
        /// get the standard keyed table.
        /// </summary>
        public AttributesMapping(bool useCustomPrimaryKeys = false)
        {
            if (useCustomPrimaryKeys == false)
            {
                // Makes attributeId the identifier column; no generator is chosen here, so
                // NHibernate's default for the id applies.
                Id(x => x.attributeId);
            }
            else
            {
                // With custom keys, attributeId is only a plain column and no Id is declared, yet
                // NHibernate needs an identifier per class mapping, so a deriving mapping that
                // passes true has to declare one.
                Property(x => x.attributeId);
            }
            Property(x => x.attributeName);
            Property(x => x.attributeDisplayName);
            Property(x => x.displayPriority);
            Property(x => x.dataTransformationTypeString);
            Property(x => x.dataTransformationType, map =>
            {
                // Uses the JsonType custom type, parameterized by the member's CLR type; each list
                // and dictionary member below repeats this pattern.
                map.Type<JsonType<DataTransformationType>>();
                // SqlType sets the column type NHibernate emits during schema generation, so the
                // target database must accept a json column type.
                map.Column(col => col.SqlType("json"));
            });
            // Members without a map action, like this one, get the column type NHibernate infers
            // from the property's CLR type.
            Property(x => x.showOrder);
            Property(x => x.dataType);
            Property(x => x.inputType);
            Property(x => x.clientTransformer);
            Property(x => x.width);
            Property(x => x.defaultStaticOptionsPropertyName);
            Property(x => x.isMultiSelection);
            Property(x => x.isNullable);
            Property(x => x.intelligentFilterColumnPriority);
            Property(x => x.attributeDetailFlag);
            Property(x => x.propAssoc, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.operators);
            // A length above 4000 lets dialects whose bounded string type stops at 4000 characters
            // choose an unbounded text column instead.
            Property(x => x.attributeDescription, mapping => mapping.Length(4001));
            Property(x => x.icon);
            Property(x => x.shortName);
            Property(x => x.allowedPlaceholderStyles, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.deniedPlaceholderStyles, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.globalIdentifier, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.interLinks, map =>
            {
                // Each list element maps strings to arbitrary objects, so which values round-trip
                // is decided by how JsonType serializes object values.
                map.Type<JsonType<List<Dictionary<string, object>>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.color);
            Property(x => x.persistentModel);
            Property(x => x.groupName, map =>
            {
                // The keys are GroupClassificationType enum values, and how those keys appear in
                // the stored json is decided by JsonType.
                map.Type<JsonType<Dictionary<GroupClassificationType, string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.detailedViewType);
            Property(x => x.sampleInputValueAsString);
            Property(x => x.valueInfo);
            Property(x => x.notificationTypes, map =>
            {
                map.Type<JsonType<List<NotificationType>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.attributeTag);
            Property(x => x.notificationFriendlyName);
            Property(x => x.defaultValue);
            Property(x => x.changeType);
            Property(x => x.changeTrack);
            Property(x => x.changeTrackCallbackClass);
            Property(x => x.changeTrackCallbackFunction, map =>
            {
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.AttributeCallBackFunction, map =>
            {
                map.Type<JsonType<Dictionary<string, string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.roleFlag);
            Property(x => x.attributeInfo);
            Property(x => x.isMsGraphAttribute);
            Property(x => x.managementDataSource);
            Property(x => x.managementAttributeName);
            // Uses the same 4001 length as attributeDescription, so this text can also exceed a
            // 4000-character bounded column.
            Property(x => x.managementDataTypeAsString, mapping => mapping.Length(4001));
            Property(x => x.managementGlobalIdentifier);
            Property(x => x.managementFunction);
            Property(x => x.managementCanUpdate);
            Property(x => x.managementAttributeDataType);
            Property(x => x.managementInputType);
            Property(x => x.managementInputTypeConfig, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.managementDefaultStaticOptionsPropertyName);
            Property(x => x.managementSourceId);
            Property(x => x.managementSourceModel);
            Property(x => x.managementFunctionId);
            Property(x => x.managementValueGetterFunction);
            Property(x => x.managementServerSideValidationFunction);
            Property(x => x.managementRuntimeGenerator);
            Property(x => x.managementIntensiveServerSideValidationFunction);
            Property(x => x.managementAvoidAttributeInCSV);
            Property(x => x.managementIsPropertyGettable);
            Property(x => x.isGlobalDateSourceColumn);
            Property(x => x.attributeSettings, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.isDeprecated);
            Property(x => x.isRetiring);
            Property(x => x.sourceDependent);
            Property(x => x.managementClientTransformer);
            Property(x => x.columnType);
            // isDataStoredAsJson and jsonStoredType are ordinary columns; nothing in this mapping
            // reads them to change how any member is stored.
            Property(x => x.isDataStoredAsJson);
            Property(x => x.isSortingDisabled);
            Property(x => x.jsonStoredType);
        }
    }
}
