/*
 * Creates and registers property-update rules. The two-argument PreparePuRule checks that an
 * attribute exists in a persistent model, picks source, destination, identifier and column-mapping
 * settings for the user-related models, and passes them to the long PreparePuRule overload. That
 * overload fills a PuRule, inserts it, attaches its table attributes and inserts derived
 * attributes. The resulting rule is then given to PuRule.AfterInitialize in a dictionary keyed by
 * rule id. AddPuRule runs the same initialization for a given rule, optionally together with
 * cached rules on the same table, and PreparePuRuleTableConfig builds a change-track table config
 * from plain strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRuleApi
{
    public class PuRuleApi
    {
        /// <summary>
        /// Builds a basic rule that tracks value changes of one attribute. It stops early only when
        /// the attribute is unknown in the given model; otherwise a rule is always prepared, even
        /// when no branch below fills the inputs.
        /// </summary>
        public static void PreparePuRule(string attributeName, string persistentModel)
        {
            try
            {
                // The attribute must exist in the caller's model; the branches below then look it
                // up again in specific user models to choose the source.
                var attributeInfo = AttributesCache.GetAttributeInfo(persistentModel, attributeName);
                if (attributeInfo == null)
                {
                    Log.PuruleError("No matching attributeName:" + attributeName + " found in persistentModel: " + persistentModel);
                    return;
                }

                // Only these three models get sources, identifiers and column mappings; any other
                // model keeps the defaults below.
                List<String> userModelRelevantPersistentModels = new List<string>() { "User", "MsolUser", "MsolUserView" };


                // A model outside the user list leaves dataSource empty and the recording types,
                // identifiers and mappings null. These values go into the rule unchanged.
                string dataSource = "";
                AuditDataModule module = AuditDataModule.M365;
                AuditDataSubModule subModule = AuditDataSubModule.AzureAD;

                List<PURecordingTypes> dataRecordingTypes = null;

                //input initializations
                List<string> sourceDataModelIdentifier = null;
                List<string> identifiers = null;
                string destinationTableIdentifier = null;
                List<PuRuleTableAttributes> puRuleTableAttributesWithoutPuRuleIdList = null;



                if (userModelRelevantPersistentModels.Contains(persistentModel))
                {
                    //Default   
                    module = AuditDataModule.M365;
                    subModule = AuditDataSubModule.AzureAD;
                    dataRecordingTypes = new List<PURecordingTypes>() { PURecordingTypes.History, PURecordingTypes.Publish };

                    // Created empty here so that an attribute found in none of the user models
                    // still passes an empty list rather than null.
                    puRuleTableAttributesWithoutPuRuleIdList = new List<PuRuleTableAttributes>();


                    // User is checked first, so an attribute that exists in both User and MsolUser
                    // is recorded from the User source.
                    if (AttributesCache.GetAttributeInfo("User", attributeName) != null)
                    {
                        dataSource = AuditDataSource.AzureSyncJobForUser.ToString();
                        sourceDataModelIdentifier = new List<string>() { "User" };
                        destinationTableIdentifier = "User";

                        // The identifier order is tenant, object, insertion time, then the tracked
                        // attribute. For attributeName "department" this gives tenantId, objectId,
                        // TABLE_INSERTION_TIME, department.
                        identifiers = new List<string>() { "tenantId", "objectId" };
                        identifiers.Add(PuRuleTableCreator.TABLE_INSERTION_TIME);

                        identifiers.Add(attributeName);


                        // Maps the rule table's key columns to the same-named columns of
                        // MsolUserView, copied as-is with the Same aggregation.
                        PuRuleTableAttributes puRuleTableAttributes = new PuRuleTableAttributes();
                        puRuleTableAttributes.attributeName = "tenantId";
                        puRuleTableAttributes.mappedSourceDataModelIdentifier = "MsolUserView";
                        puRuleTableAttributes.sourceAttributeName = "tenantId";
                        puRuleTableAttributes.aggregation = AggregationOperation.Same;
                        puRuleTableAttributesWithoutPuRuleIdList.Add(puRuleTableAttributes);

                        puRuleTableAttributes = new PuRuleTableAttributes();
                        puRuleTableAttributes.attributeName = "objectId";
                        puRuleTableAttributes.mappedSourceDataModelIdentifier = "MsolUserView";
                        puRuleTableAttributes.sourceAttributeName = "objectId";
                        puRuleTableAttributes.aggregation = AggregationOperation.Same;
                        puRuleTableAttributesWithoutPuRuleIdList.Add(puRuleTableAttributes);
                    }
                    else if (AttributesCache.GetAttributeInfo("MsolUser", attributeName) != null || AttributesCache.GetAttributeInfo("MsolUserView", attributeName) != null)
                    {
                        dataSource = AuditDataSource.AzureSyncJobForMsolUser.ToString();
                        sourceDataModelIdentifier = new List<string>() { "MsolUser" };
                        destinationTableIdentifier = "MsolUser";

                        // The MsolUser destination uses capitalized key names, while the source
                        // columns in MsolUserView stay lowercase, as the mappings below show.
                        identifiers = new List<string>() { "TenantId", "ObjectId" };
                        identifiers.Add(PuRuleTableCreator.TABLE_INSERTION_TIME);
                        identifiers.Add(attributeName);

                        PuRuleTableAttributes puRuleTableAttributes = new PuRuleTableAttributes();
                        puRuleTableAttributes.attributeName = "TenantId";
                        puRuleTableAttributes.mappedSourceDataModelIdentifier = "MsolUserView";
                        puRuleTableAttributes.sourceAttributeName = "tenantId";
                        puRuleTableAttributes.aggregation = AggregationOperation.Same;
                        puRuleTableAttributesWithoutPuRuleIdList.Add(puRuleTableAttributes);

                        puRuleTableAttributes = new PuRuleTableAttributes();
                        puRuleTableAttributes.attributeName = "ObjectId";
                        puRuleTableAttributes.mappedSourceDataModelIdentifier = "MsolUserView";
                        puRuleTableAttributes.sourceAttributeName = "objectId";
                        puRuleTableAttributes.aggregation = AggregationOperation.Same;
                        puRuleTableAttributesWithoutPuRuleIdList.Add(puRuleTableAttributes);
                    }
                    else
                    {
                        // Only logged. Execution continues, and the rule is still created with an
                        // empty dataSource, null identifiers and an empty mapping list.
                        Log.PuruleError("ConfigERROR "+attributeName + " was not found in User,MsolUser,MsolUserView ");
                    }




                }


                //input configurations

                var updatePropertyConfigAutomatic = new List<UpdatePropertyConfig>() { new UpdatePropertyConfig(attributeName, new List<AggregationOperation>() { AggregationOperation.ValueChange }) };

                // An assembly-qualified type name in "Type, Assembly" form. Together with the
                // method name it is stored on the rule as the subscriber callback.
                string subscriberCallbackClass = "Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRuleSubscriberCallback, Zalmevan.ProductCore";
                string subscriberCallbackMethod = "PuRuleCallback";


                // An empty advanced entry together with the all-operations key marks a basic rule
                // that applies to every operation.
                string advancedAuditDataEntry = ""; //Basic Rule
                string operationIdentifier_String = PuRulesCache.ALL_OPERATION_STRING;
                string highLevelConditionKey = PuRulesCache.ALL_OPERATION_STRING;
                string highLevelConditionValue = "";
                string destinationTableNameManual = "";

                // Hands every value built above to the overload, including the ValueChange config
                // for the single attribute.
                var newPuRule = PreparePuRule(dataSource, module, subModule, dataRecordingTypes, sourceDataModelIdentifier, identifiers, updatePropertyConfigAutomatic, operationIdentifier_String, highLevelConditionKey, highLevelConditionValue, destinationTableNameManual, destinationTableIdentifier, advancedAuditDataEntry, subscriberCallbackClass, subscriberCallbackMethod, puRuleTableAttributesWithoutPuRuleIdList);

                // The overload returns null only if constructing the PuRule itself throws. A
                // non-null rule does not prove that its inserts succeeded.
                if (newPuRule != null)
                {
                    var dict = new Dictionary<Int32, PuRule> { { newPuRule.id, newPuRule } };
                    // Initializes just this new rule under the module chosen above.
                    PuRule.AfterInitialize(module, dict);
                }
                Log.PuruleInfo("Post Initialization over.");

            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }


        /// <summary>
        /// Fills a new PuRule, stores it, then stores each table attribute and the derived
        /// attributes. Any exception is logged and the object built so far is still returned.
        /// </summary>
        public static PuRule PreparePuRule(string dataSource, AuditDataModule module, AuditDataSubModule subModule, List<PURecordingTypes> dataRecordingTypes,
            List<string> sourceDataModelIdentifier, List<string> identifiers, List<UpdatePropertyConfig> updatePropertyConfigAutomatic, string operationIdentifier_String = "0", string highLevelConditionKey = "0", string highLevelConditionValue = "0",
            string destinationTableNameManual = null, string destinationTableIdentifier = null, string advancedAuditDataEntry = null, string subscriberCallbackClass = null, string subscriberCallbackMethod = null, List<PuRuleTableAttributes> puRuleTableAttributesWithoutPuRuleIdList = null,
            Dictionary<string, int> existingAttributeIds = null)
        {
            PuRule newPuRule = null;
            try
            {
                //object instance initialization
                newPuRule = new PuRule();

                newPuRule.dataSource = dataSource;
                newPuRule.module = module;
                // The sub-module is stored as its enum name string, while module stays an enum.
                newPuRule.subModule = subModule.ToString();
                newPuRule.dataRecordingTypes = dataRecordingTypes;
                newPuRule.sourceDataModelIdentifier = sourceDataModelIdentifier;
                newPuRule.destinationTableIdentifier = destinationTableIdentifier;

                newPuRule.highLevelConditionValue = highLevelConditionValue;
                newPuRule.highLevelConditionKey = highLevelConditionKey;
                newPuRule.operationIdentifier_String = operationIdentifier_String;
                newPuRule.destinationTableNameManual = destinationTableNameManual;
                newPuRule.advancedAuditDataEntry = advancedAuditDataEntry; //For basic rule it would be "";
                newPuRule.subscriberCallbackClass = subscriberCallbackClass;
                newPuRule.subscriberCallbackMethod = subscriberCallbackMethod;

                // Must run before the loop, which reads newPuRule.id and puRuleTableName; this
                // method never sets those fields itself.
                PuRuleCrud.InsertPuRuleAlone(new List<PuRule>() { newPuRule });

                if (puRuleTableAttributesWithoutPuRuleIdList != null)
                {
                    foreach (var puRuleTableAttribute in puRuleTableAttributesWithoutPuRuleIdList)
                    {
                        // Changes the caller's attribute objects in place, tying each one to this
                        // rule's id, table and module before it is inserted.
                        puRuleTableAttribute.applicablePuRules = new List<Int32>() { newPuRule.id };
                        puRuleTableAttribute.puRuleTableName = newPuRule.puRuleTableName;
                        puRuleTableAttribute.module = newPuRule.module;

                        PuRuleTableAttributes.InsertPuRuleAttributesToTable(puRuleTableAttribute);

                    }
                }

                // A null map of existing attribute ids is replaced by an empty one, so the
                // derived-attribute insert always receives a dictionary.
                PuRuleCrud.InsertDerivedAttributesFromPuRule(newPuRule, existingAttributeIds ?? new Dictionary<string, Int32>());


            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }

            return newPuRule;
        }


        /// <summary>
        /// Builds a change-track config. Enum.Parse is case-sensitive and throws on an unknown
        /// module name, and this method does not catch it.
        /// </summary>
        public static PuRuleTableConfig PreparePuRuleTableConfig(string tableName, string persistentModel, List<string> identifiers,string auditDataModule)
        {
            PuRuleTableConfig config = new PuRuleTableConfig();

            config.puRuleTableName = tableName;
            config.dataRecordingType = PURecordingTypes.ChangeTrack;

            config.sourcePersistentModel = persistentModel;
            config.identifiers = identifiers;

            // For example, "M365" parses to AuditDataModule.M365.
            config.module = (AuditDataModule)Enum.Parse(typeof(AuditDataModule), auditDataModule);
            return config;
        }

        /// <summary>
        /// Runs AfterInitialize for a rule. When a table name is given, every cached rule on that
        /// table is included; exceptions are logged.
        /// </summary>
        public static void AddPuRule(PuRule puRule,string tableName = null)
        {
            try
            {
                var puRules = new Dictionary<int, PuRule>();

                if (tableName != null)
                {
                    // Copies the matching cache entries into a new dictionary, so adding the rule
                    // below does not change PuRulesCache.puRules.
                    puRules = PuRulesCache.puRules.Where(rule => rule.Value.puRuleTableName == tableName)
                        .ToDictionary(rule => rule.Key, rule => rule.Value);

                    // An indexer assignment replaces a cached rule with the same id. For example,
                    // cached rules 3 and 5 on table T plus rule 7 give {3, 5, 7}, while rule 5
                    // would replace the cached 5.
                    puRules[puRule.id] = puRule;
                }
                else
                {
                    puRules = new Dictionary<int, PuRule> { { puRule.id, puRule } };
                }

                if (puRule != null)
                {
                    // All rules gathered for the table are initialized under the given rule's
                    // module.
                    PuRule.AfterInitialize(puRule.module, puRules);
                }
                
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

    }
}
