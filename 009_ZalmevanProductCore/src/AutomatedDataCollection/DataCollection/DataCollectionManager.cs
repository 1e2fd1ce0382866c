/*
 * Builds and maintains the dynamic database models, tables, reports and views behind a workflow,
 * plus helpers that fill rows of those models by reflection. SchemaFinding drives the main path
 * under a global lock. InputTableCreation assembles the input model from fixed ETL columns and the
 * layout's input nodes, and prepareEtlPersistentModel compiles it when its schema changed and
 * rewrites its attribute rows through FillFreshDummyAttributes. OutputTableCreation and
 * ViewDPMCreation then build the output model and a merged view over output, input, subtask and
 * schedule data, and ReportAndViewCreationForWorkflow and BatchReportCreation register reports,
 * column selections and filtered views on top. An instance carries state between these calls:
 * schemaChanged decides whether later model preparation compiles, inputReportSelectedColumnOrder
 * fixes the input report's column order, and persistentModelOfViews must name the merged view
 * before view or batch report creation reads it.
 */
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources;
using Zalmevan.ProductCore.AutomatedDataCollection.ReportBuildingBlocks;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    /// <summary>
    /// One instance is tied to one workflow profile, and its instance methods are meant to run in
    /// the order SchemaFinding uses, because each leaves state in fields that the next one reads.
    /// </summary>
    public class DataCollectionManager
    {
        public static int randomAttributeId = 999990000;
        /// <summary>
        /// Maps the last segment of a custom input node's componentName to the CLR type used for
        /// its column when the management catalogue has no type for it. Any other custom component
        /// name falls back to string in InputTableCreation.
        /// </summary>
        public static Dictionary<string, Type> dotNetEquivalentForCustomAttributes = new Dictionary<string, Type>()
        {
            { "number-input",typeof(long)},
            { "boolean-button",typeof(bool)},
            { "date-time",typeof(DateTime)}
        };
        /// <summary>
        /// Full name of the merged view model over output, input, subtask and schedule data.
        /// ViewDPMCreation sets it, or callers copy it from an existing related view. The
        /// view-building code and the sync links in BatchReportCreation read it, so it must be set
        /// before they run.
        /// </summary>
        public string persistentModelOfViews;
        //this is based input report creation admin/f2eapp/index.js.gulp we hardcode inputReportId as 4,categoryId as 4 (inputs)
        private const int inputReportTabId = 4, inputReportCategoryId = 4;
        /// <summary>
        /// Global references of the input columns in layout order, filled by InputTableCreation.
        /// ReportAndViewCreationForWorkflow turns them into the input report's column order. It
        /// must be non-null before InputTableCreation runs with a layout, which is why
        /// SchemaFinding assigns an empty list first.
        /// </summary>
        public List<string> inputReportSelectedColumnOrder;

        /// <summary>
        /// The profile being built. Methods here write persistentModel, tableName and relatedViews
        /// back onto it.
        /// </summary>
        private WorkflowProfile workflowProfile;
        /// <summary>
        /// True when the profile already has a table, so stored metadata is loaded and extended
        /// instead of starting from an empty ViewInfo.
        /// </summary>
        bool updateMode;
        /// <summary>
        /// Set by InputTableCreation and read by every later prepareEtlPersistentModel call,
        /// including the one in OutputTableCreation. A false value there skips compilation and
        /// reuses the already loaded type.
        /// </summary>
        private bool schemaChanged = false;

        /// <summary>
        /// Returns a model object whose properties are set from string values, with per-field
        /// conversion and validation errors collected into errorInfoOfCurrentRecord and summarised
        /// in doesRowHasError. With freshObjectPreparation false, the row is looked up in the
        /// database by idProperties. With it true, a new instance with an empty error map is built.
        /// Every key in both dictionaries must name a public property of the model type, because
        /// GetProperty returns null otherwise and the next access throws.
        /// </summary>
        public static object GetToBeUpdatedRecords(string persistentModel, Dictionary<string, string> idProperties, Dictionary<string, object> toBeUpdateProps, bool freshObjectPreparation = false)
        {
            Type persistentModelType = ReportConfigCache.GetPersistentModelType(persistentModel);
            object toBeUpdatedObj;

            if (!freshObjectPreparation)
            {
                // Each id property becomes an equality restriction with its string value converted
                // to the property's type, so a composite key such as {"id":"7","batchId":"3"}
                // yields id = 7 AND batchId = 3.
                var conjunction = Restrictions.Conjunction();

                foreach (var primPair in idProperties)
                {
                    PropertyInfo property = persistentModelType.GetProperty(primPair.Key);

                    conjunction.Add(Restrictions.Eq(primPair.Key, BaseSource.ConvertStringToParticularType(primPair.Value, property.PropertyType.FullName)));
                }

                // The lookup runs inside the application delegation context. The first fetched row
                // is used, so a key that matches nothing makes ElementAt(0) throw.
                using (DelegationContext.App)
                {
                    toBeUpdatedObj = DBService.FetchDatabaseItemsForType(persistentModelType, conjunction, null, 1000).ElementAt(0);
                }
            }
            else
            {
                toBeUpdatedObj = Activator.CreateInstance(persistentModelType);

                // A fresh object starts with the empty error map of a new SyncResult, so the cast
                // and wrap below always receive a dictionary.
                persistentModelType.GetProperty("errorInfoOfCurrentRecord").SetValue(toBeUpdatedObj, new SyncResult().errors);
            }
            Log.Info("Type of prop is : " + persistentModelType.GetProperty("errorInfoOfCurrentRecord").PropertyType.FullName);
            // Existing errors on the row are wrapped, so fields not touched in this call keep the
            // errors they already had.
            SyncResult sync = new SyncResult((Dictionary<string, SyncErrorDetail>)persistentModelType.GetProperty("errorInfoOfCurrentRecord").GetValue(toBeUpdatedObj));

            foreach (var toUpdatePair in toBeUpdateProps)
            {
                PropertyInfo property = persistentModelType.GetProperty(toUpdatePair.Key);

                // Conversion reports failure by returning an Exception object instead of throwing,
                // which the type test below relies on.
                object convValue = BaseSource.ConvertStringToParticularType(toUpdatePair.Value, property.PropertyType);

                // A failed conversion records its message as the field's error and leaves the
                // property's current value unchanged.
                if (typeof(Exception).IsAssignableFrom(convValue?.GetType()))
                {
                    Exception convException = (Exception)convValue;

                    sync.UpdateError(new SyncErrorDetail(StatusCode.error, convException.Message), persistentModel, toUpdatePair.Key);
                }
                else
                {
                    // A successful conversion is checked by the validator of the attribute's first
                    // global identifier. Attributes without one get a default SyncErrorDetail,
                    // which is still passed to UpdateError for that field.
                    List<string> globalIdentifier = AttributesCache.GetAttributeInfo(persistentModel, toUpdatePair.Key).globalIdentifier;

                    SyncErrorDetail errorDetail = new SyncErrorDetail();

                    if (globalIdentifier.Count > 0)
                    {
                        errorDetail = GenericValidator.isValidValue(globalIdentifier[0], convValue, persistentModel);
                    }

                    sync.UpdateError(errorDetail, persistentModel, toUpdatePair.Key);

                    property.SetValue(toBeUpdatedObj, convValue);
                }
            }

            var errorInfoProp = persistentModelType.GetProperty("errorInfoOfCurrentRecord");

            // The merged error map is written back, and doesRowHasError becomes true when at least
            // one error entry remains. For example, one unparsable date field leaves one entry and
            // the flag set to true.
            errorInfoProp.SetValue(toBeUpdatedObj, sync.errors);

            var doesRowHasErrorProp = persistentModelType.GetProperty("doesRowHasError");

            doesRowHasErrorProp.SetValue(toBeUpdatedObj, !sync.errors.IsNullOrEmpty());

            return toBeUpdatedObj;
        }


        /// <summary>
        /// Returns the management global identifier of the Microsoft Graph User attribute named
        /// propertyName, or null when that user type has no attribute of that name.
        /// </summary>
        public static string findPossibleO365GlobalRefernce(string propertyName)
        {
            string possibleGlobal = null;

            if (ManagementObjectManager.ItemsByAttributeName["Microsoft.Graph.Models.User"].ContainsKey(propertyName))
                possibleGlobal = ManagementObjectManager.ItemsByAttributeName["Microsoft.Graph.Models.User"][propertyName].managementGlobalIdentifier;

            return possibleGlobal;
        }
        /// <summary>
        /// Rebuilds all attribute rows of a dynamic model from viewInfo. Rows are deleted first and
        /// then inserted again. A preference entry for a property wins. Otherwise a property that
        /// already had a row gets that row back hidden with showOrder -1. A property with neither
        /// gets a new default row. Rows for properties no longer present are not reinserted. After
        /// the inserts, the model is registered and its attribute cache reloaded. The return value
        /// is always 1.
        /// </summary>
        public static int FillFreshDummyAttributes(ViewInfo viewInfo, Dictionary<string, Essentials.Configurations.Attributes.Attributes> propertyNameToDisplayName = null)
        {
            // The cached attributes for this model are dropped first, so the reload at the end
            // reads only the rows written here.
            AttributesCache.RemoveCachesForDynamicPersistentModel(viewInfo.persistentModelName);

            Dictionary<string, Essentials.Configurations.Attributes.Attributes> existingAttributes = new Dictionary<string, Essentials.Configurations.Attributes.Attributes>();

            var attributes = DBService.FetchDatabaseItems<Essentials.Configurations.Attributes.Attributes>(Restrictions.Eq("persistentModel", viewInfo.persistentModelName));

            foreach (var att in attributes)
            {
                // Keyed by attributeName with Add, so two stored rows with the same name for this
                // model make this throw.
                existingAttributes.Add(att.attributeName, att);
            }

            // Every stored row of this model is removed before the loop, so each row written below
            // is a fresh insert rather than an update.
            DBService.DeleteDatabaseItems<Essentials.Configurations.Attributes.Attributes>(Restrictions.Eq("persistentModel", viewInfo.persistentModelName));

            List<PropertyDetails> properties = new List<PropertyDetails>();
            // Normal properties come before id properties, so the Primary:N numbering below
            // follows the order of idPropertiesDetails only.
            properties.AddRange(viewInfo.normalPropertiesDetails.Values);
            properties.AddRange(viewInfo.idPropertiesDetails.Values);

            int primaryKeyCount = 1;

            foreach (var property in properties)
            {
                Essentials.Configurations.Attributes.Attributes attributeInfo = new Essentials.Configurations.Attributes.Attributes();

                if (propertyNameToDisplayName != null && propertyNameToDisplayName.ContainsKey(property.propertyName))
                    attributeInfo = propertyNameToDisplayName[property.propertyName];
                else if (existingAttributes.ContainsKey(property.propertyName))
                {
                    //existing attribute so react it
                    existingAttributes[property.propertyName].showOrder = -1;
                    // A known property without a preference keeps its old row but is hidden with
                    // showOrder -1. Report and view column builders skip attributes with that show
                    // order.
                    DBService.Insert(existingAttributes[property.propertyName], false);

                    continue;
                }

                if (attributeInfo.attributeName.IsNullOrEmpty())
                    attributeInfo.attributeName = property.propertyName;

                // The id comes from AttributeAssigner for this model and attribute name, so the
                // same name is expected to get the same id again on a rebuild.
                attributeInfo.attributeId = (int)AttributeAssigner.getAttributeId(viewInfo.persistentModelName, attributeInfo.attributeName);

                if (attributeInfo.attributeDisplayName.IsNullOrEmpty())
                {
                    attributeInfo.attributeDisplayName = property.propertyName;
                }

                if (!attributeInfo.showOrder.HasValue)
                    attributeInfo.showOrder = 1;

                // Input and data type and the static options name are filled together from the
                // property type only when the preference gave no input type. A preference that
                // sets inputType must therefore supply the other two itself.
                if (attributeInfo.inputType.IsNullOrEmpty())
                {
                    Dictionary<string, string> attributeTypeInfo = AttributesCache.GetAttributeType(property.propertyType, "");

                    attributeInfo.inputType = attributeTypeInfo["inputType"];
                    attributeInfo.dataType = attributeTypeInfo["dataType"];
                    attributeInfo.defaultStaticOptionsPropertyName = attributeTypeInfo["defaultStaticOptionsPropertyName"];
                }


                attributeInfo.persistentModel = viewInfo.persistentModelName;

                if (attributeInfo.globalIdentifier.IsNullOrEmpty())
                {
                    attributeInfo.globalIdentifier = new List<string>();

                    String? possibleO365GlobalRef = null;

                    if (possibleO365GlobalRef != null)
                    {
                        attributeInfo.globalIdentifier.Add(possibleO365GlobalRef);
                    }
                    else
                    {
                        // Attributes without any global identifier get a lowercased placeholder
                        // reference. For model A.B and attribute batchId, that is
                        // droid.dummygr:a.b_batchid. The droid.dummygr: prefix is what
                        // calculatePersistentModelInfoForWorkflowPersistentModels and the view
                        // column builder skip.
                        attributeInfo.globalIdentifier.Add(($"Droid.DummyGR:{attributeInfo.persistentModel}_{attributeInfo.attributeName}").ToLower());
                    }
                }

                // Id properties are labelled Primary:1, Primary:2 and so on in the order they are
                // met. Only new or preference-based rows get the label, because reinserted rows
                // skip this code.
                if (viewInfo.idPropertiesDetails.Values.Any(s => s.propertyName == property.propertyName))
                {
                    attributeInfo.attributeInfo = $"Primary:{primaryKeyCount++}";
                }


                attributeInfo.isMsGraphAttribute = false;

                // A width of zero means none was given, and the default column width of 300 is
                // used instead.
                if (attributeInfo.width == 0)
                    attributeInfo.width = 300;

                DBService.Insert(attributeInfo, false);
            }

            // Registers the model under a display name made from the CLR type name. For example, a
            // type DynamicWorkflowIn12 becomes the spaced form of that camel-cased name. The true
            // argument is passed to Add along with it.
            PersistentModelInfo.Add(new PersistentModelInfo()
            {
                name = viewInfo.persistentModelName,
                displayName = StringUtil.CamelCaseToSpaceSeparated(viewInfo.persistentModelType.Name)
            }, true);


            AttributesCache.LoadAttributeFromDb(viewInfo.persistentModelName, viewInfo.persistentModelType);

            // Runs after the cache reload, because it resolves attribute ids by global identifier
            // from the freshly loaded attributes.
            calculatePersistentModelInfoForWorkflowPersistentModels(viewInfo.persistentModelName);

            return 1;
        }


        /// <summary>
        /// Registers PersistentModelInfo for a workflow model. For input models, it also names the
        /// scope and id columns. Any failure is logged and swallowed, so callers such as
        /// FillFreshDummyAttributes continue.
        /// </summary>
        public static void calculatePersistentModelInfoForWorkflowPersistentModels(string persistentModelName)
        {
            try
            {
                HashSet<string> referredDpms = new HashSet<string>();

                foreach (var globalIdentifier in GlobalAttributeReference.GetAll(persistentModelName).Keys)
                {
                    if (globalIdentifier.StartsWith("droid.etl:") || globalIdentifier.StartsWith("droid.dummygr:"))
                        continue;

                    ManagementGlobalReference managementGlobalReference = new ManagementGlobalReference(globalIdentifier);

                    Essentials.Configurations.Attributes.Attributes attribute = ManagementObjectManager.GetInfo(managementGlobalReference.normalGlobalReference);

                    if (attribute?.persistentModel != null)
                    {
                        referredDpms.Add(attribute.persistentModel);
                    }
                }

                PersistentModelInfo persistentModelInfo = new PersistentModelInfo()
                {
                    name = persistentModelName,
                    displayName = StringUtil.CamelCaseToSpaceSeparated(ReportConfigCache.GetPersistentModelType(persistentModelName).Name)
                };

                // Only workflow input models get scope and id columns. They are the attributes
                // whose global identifiers are droid.etl:batchid and droid.etl:id, which
                // InputTableCreation adds as the batchId and id columns.
                if (persistentModelName.StartsWith(Constants.DynamicClassesNamespace + ".DynamicWorkflowIn"))
                {
                    persistentModelInfo.scopeColumn = AttributesCache.GetAttributeInfo(persistentModelName, GlobalAttributeReference.GetAttributeId(persistentModelName, "droid.etl:batchid")).attributeName;
                    persistentModelInfo.idColumn = AttributesCache.GetAttributeInfo(persistentModelName, GlobalAttributeReference.GetAttributeId(persistentModelName, "droid.etl:id")).attributeName;
                }

                PersistentModelInfo.Add(persistentModelInfo, true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while calculating persistentModelInfo");
            }
        }


        /// <summary>
        /// Creates an instance of the model, or fills the given obj, by converting each value to
        /// its property's type by full type name. Any failure, including an unknown property name,
        /// is logged and turns the result into null. A passed obj may already be partly updated by
        /// then.
        /// </summary>
        public static object prepareObjectsFromValues(string persistentModel, Dictionary<string, object> propertyNameToValues, object obj = null)
        {
            try
            {
                Type persistentModelType = ReportConfigCache.GetPersistentModelType(persistentModel);

                if (obj == null)
                {
                    obj = Activator.CreateInstance(persistentModelType);
                }
                foreach (var pair in propertyNameToValues)
                {
                    PropertyInfo property = persistentModelType.GetProperty(pair.Key);

                    object convValue = BaseSource.ConvertStringToParticularType(pair.Value, property.PropertyType.FullName);

                    property.SetValue(obj, convValue);
                }

                return obj;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error in prepareObjectsFromValues");
                return null;
            }
        }

        /// <summary>
        /// Removes the stored metadata of a workflow's input model, output model and merged view,
        /// and optionally drops their database objects. The merged view is taken as the first model
        /// that lists the input model as a parent, so a workflow without one makes the [0] index
        /// throw.
        /// </summary>
        public static void DeleteDpmTiedtoWorkflow(WorkflowProfile workflowProfile, bool deleteDBTablesAndViews = false)
        {

            var inputType = ReportConfigCache.Get(workflowProfile.inputReportId).classType;
            var outputType = ReportConfigCache.Get(workflowProfile.outputReportId).classType;

            var persistentModelOfViews = PersistentModelRelationCache.GetAllPersistentModelsContainingParent(inputType.FullName!)[0];

            // The view's parent relations are dropped from the relation cache before its metadata
            // rows are deleted.
            PersistentModelRelationCache.Remove(new() { { persistentModelOfViews, -1 } });

            DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.In("persistentModel",
                new object[] { inputType.FullName!, outputType.FullName!, persistentModelOfViews })
            );

            if (deleteDBTablesAndViews)
            {
                // The view is dropped before the two tables it reads from, and the output table
                // before the input table.
                DBService.DropView(PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(persistentModelOfViews)));
                DBService.DropTable(PersistentManager.NHibernatePersistentManager.GetTableName(outputType));
                DBService.DropTable(PersistentManager.NHibernatePersistentManager.GetTableName(inputType));
            }
        }

        /// <summary>
        /// Allocates two fresh custom report ids, one per GetCustomReportId call.
        /// </summary>
        public static List<int> AllocateDefaultReportIdsForWorkflow()
        {
            return new List<int>()
            {
                ReportConfig.GetCustomReportId(),
                ReportConfig.GetCustomReportId(),
            };
        }

        /// <summary>
        /// Allocates three fresh custom report ids. BatchReportCreation reads the first two by
        /// position from batchReportIds.
        /// </summary>
        public static List<int> AllocateBatchReportIdsForWorkflow()
        {
            return new List<int>()
            {
                ReportConfig.GetCustomReportId(),
                ReportConfig.GetCustomReportId(),
                ReportConfig.GetCustomReportId(),
            };
        }

        /// <summary>
        /// Re-registers batch report configs for every non-draft, latest-version workflow,
        /// typically after a process restart. A failure in one workflow is logged with its profile
        /// id and does not stop the others.
        /// </summary>
        public static void BatchReportCreationOnRestart()
        {
            Log.Info("batch level reports init on restart started");

            var workflows = DBService.FetchDatabaseItems<WorkflowProfile>(Restrictions.And(Restrictions.Eq("isDraft", false), Restrictions.Eq("isLatestVersion", true)));

            foreach (var workflowProfile in workflows)
            {
                try
                {
                    DataCollectionManager dataCollectionManager = new DataCollectionManager(workflowProfile);
                    if (!workflowProfile.relatedViews.IsNullOrEmpty())
                    {
                        int relatedViewId = workflowProfile.relatedViews.Values.First();
                        // The merged view name is copied from the first related view's filter,
                        // because the sync branch of BatchReportCreation needs
                        // persistentModelOfViews. Workflows without related views leave it null.
                        dataCollectionManager.persistentModelOfViews = ReportHelper.GetFilter(relatedViewId).persistentModel;
                    }
                    // Restart mode rebuilds configs, display names and interlinks but does not
                    // copy default column selections again.
                    dataCollectionManager.BatchReportCreation(workflowProfile, true);
                }
                catch (Exception)
                {
                    Log.Info($"batch report on restart failed for {workflowProfile.profileId}");
                }
            }
        }

        /// <summary>
        /// Builds one report config per template view id in batchTypeViewIds, filtered to this
        /// workflow's bulk-flow rows. Each report takes its id from batchReportIds at the same
        /// position. It then sets display names and interlinks for the new report. The lists
        /// batchReportIds, itemTypes and relatedViews on the profile must already be filled.
        /// </summary>
        public void BatchReportCreation(WorkflowProfile workflowProfile, bool restartMode = false)
        {
            List<int> batchTypeViewIds = new List<int>()
            {
                110071,
                110073
            };

            var cnt = 0;
            foreach (var reportViewTypeId in batchTypeViewIds)
            {
                // The cached template is cloned through JSON, so the changes below do not touch
                // the template config itself.
                var reportConfig = ReportConfigCache.Get(reportViewTypeId).CloneByJson();

                reportConfig.reportId = workflowProfile.batchReportIds.ElementAt(cnt);
                reportConfig.createFromConfigurationProfileType = ConfigurationProfile.ConfigurationProfileType.WorkflowProfile;
                // Each filter value is a list of comparison operator followed by operand. This one
                // restricts rows to workFlowId equal to this profile's id.
                reportConfig.filters.Add("workFlowId", new List<object>() { Common.Constants.ComparisonOperator.Equal, workflowProfile.profileId});
                reportConfig.filters.Add("isFromBulkFlow", new List<object>() { Common.Constants.ComparisonOperator.Equal, true });

                ReportConfigCache.Put(reportConfig);

                if (!restartMode)
                {
                    // On a first build, the template's default selected columns are copied to the
                    // new report. They get profile 0, config type 10 with the new report id, and
                    // width 300.
                    var selectedColumnsList =
                        ProfiledReportAttributesCache.GetDefaultSelectedColumnsList(1, ProfiledAttributesConfigTypes.Report, reportViewTypeId);

                    //note: profiled_report_attributes can be done in one request rather than putting per attribute(P3)
                    if (selectedColumnsList != null)
                    {
                        foreach (var attribute in selectedColumnsList)
                        {
                            var newAttribute = attribute.DeepCopy();
                            newAttribute.profileId = 0;
                            newAttribute.configType = 10;
                            newAttribute.configTypeId = reportConfig.reportId;
                            newAttribute.width = 300;

                            ProfiledReportAttributesCache.Put(newAttribute);
                        }
                    }
                }
                if (ReportsAttributesCache.reportBasedAttributesConfig[10].ContainsKey(reportViewTypeId))
                {
                    foreach (var attributeConfigs in ReportsAttributesCache.reportBasedAttributesConfig[10][reportViewTypeId])
                    {
                        // Display names containing a {0} placeholder are filled with the
                        // workflow's item type word and stored for the new report. For example, a
                        // template "Total {0}" becomes "Total Items" when itemTypes has no second
                        // entry.
                        if (attributeConfigs.Value.ContainsKey("attributeDisplayName") && attributeConfigs.Value["attributeDisplayName"].ToString()!.Contains("{0}"))
                        {
                            string itemsType = "Items";
                            // Indexing itemTypes[1] assumes the list has at least two entries
                            // whenever it is non-null.
                            if (workflowProfile.itemTypes != null && workflowProfile.itemTypes[1].IsNotNullOrEmpty())
                            {
                                itemsType = workflowProfile.itemTypes[1];
                            }
                            var displayName = attributeConfigs.Value["attributeDisplayName"].ToString()!.FormatWith(itemsType);
                            ReportsAttributesCache.AddReportBasedAttributesConfig(10, reportConfig.reportId, attributeConfigs.Key, "attributeDisplayName", displayName);
                        }
                    }
                }
                if (reportViewTypeId == 110071 || reportViewTypeId == 110072)
                {
                    var filterIdToRuleList = new Dictionary<string, object>();
                    var filterIdToRuleType = new Dictionary<string, object>();
                    // Links the input report's batchId attribute id to this report's batchId
                    // attribute id. The link is keyed by the input report id and attached to this
                    // report's totalItems attribute, so the link carries the batch id between the
                    // two reports.
                    filterIdToRuleType.Add(AttributesCache.GetAttributeId("batchId", workflowProfile.inputReportId).ToString(), AttributesCache.GetAttributeId("batchId", reportConfig.reportId).ToString());
                    filterIdToRuleList.Add((workflowProfile.inputReportId).ToString(), filterIdToRuleType);
                    ReportsAttributesCache.AddReportBasedAttributesConfig(10, reportConfig.reportId, AttributesCache.GetAttributeId("totalItems", reportConfig.reportId), "interLinks", new List<object> { filterIdToRuleList });
                }
                else if (reportViewTypeId == 110073)
                {
                    // sync
                    List<string> filterNames = new List<string> { "All", "Succeeded", "Error", "Error", "Ongoing", "Ongoing" };
                    // Each position ties a fixed attribute id to a related view name and an
                    // optional status filter. Positions 2 and 3 both link to the Error view,
                    // narrowed to PartiallySucceeded and Failed respectively. Positions 4 and 5
                    // both link to the Ongoing view, narrowed to the two waiting statuses.
                    // Positions 0 and 1 carry Unknown, so they add no status filter.
                    List<int> filterUniqueIds = new List<int>
                    {
                        819002,
                        819013,
                        819014,
                        819004,
                        819005,
                        819006,
                    };
                    List<SubTaskStatus> statusList = new List<SubTaskStatus> { SubTaskStatus.Unknown, SubTaskStatus.Unknown, SubTaskStatus.PartiallySucceeded, SubTaskStatus.Failed, SubTaskStatus.waitingForApproval, SubTaskStatus.waitingForDependency };

                    for (var index = 0; index < filterUniqueIds.Count; index++)
                    {
                        var filterIdToRuleList = new Dictionary<string, object>();
                        var filterIdToRuleType = new Dictionary<string, object>();
                        // relatedViews must hold the view names used here, which
                        // ReportAndViewCreationForWorkflow stores by filter name on a first build.
                        filterIdToRuleType.Add("filterId", workflowProfile.relatedViews[filterNames.ElementAt(index)]);
                        // The batch id attribute of the merged view model is mapped to a fixed
                        // value, so persistentModelOfViews must already name that model.
                        filterIdToRuleType.Add(EtlTableMetaDataInfo.FindAttributeIdofBatchID(persistentModelOfViews).ToString(), "819008");
                        if (statusList.ElementAt(index) != SubTaskStatus.Unknown)
                        {
                            filterIdToRuleType.Add("filters", new List<ReportRule>() { ReportRule.CreateWithType(ReportConfigCache.GetPersistentModelType(persistentModelOfViews), "status", ComparisonOperator.Equal, statusList.ElementAt(index)) });
                        }
                        filterIdToRuleList.Add(workflowProfile.outputReportId.ToString(), filterIdToRuleType);
                        ReportsAttributesCache.AddReportBasedAttributesConfig(10, reportConfig.reportId, filterUniqueIds.ElementAt(index), "interLinks", new List<object> { filterIdToRuleList });
                    }
                }
                ++cnt;
            }
        }

        /// <summary>
        /// Creates or updates every table, model, report and view of a workflow. The whole sequence
        /// runs under one shared lock object, so two workflows never compile models or rebuild the
        /// session factory at the same time. Any exception is logged with the workflow name and not
        /// rethrown, which can leave a partial build.
        /// </summary>
        public static void SchemaFinding(WorkflowProfile workflowProfile)
        {
            lock (LockUtil.GetLockObject("columnMergingCorePartLockKey"))
            {
                try
                {
                    Log.Info($"Schemafinding started for workflow {workflowProfile.profileId}");

                    if (!workflowProfile.mainContextNodeId.IsNullOrEmpty() && workflowProfile.nodes.ContainsKey(workflowProfile.mainContextNodeId))
                    {
                        WorkflowNode mainNode = workflowProfile.nodes[workflowProfile.mainContextNodeId];
                        if (mainNode.actionUnit != null)
                            workflowProfile.itemTypes = ManagementFunctionInfo.FindSingularPlural(mainNode.actionUnit.actionId);
                    }

                    // Must be read before InputTableCreation, which assigns tableName. A first
                    // build therefore still sees an empty name here and creates batch reports at
                    // the end.
                    bool updateMode = workflowProfile.tableName.IsNotNullOrEmpty();

                    DataCollectionManager dataCollectionManager = new DataCollectionManager(workflowProfile);
                    dataCollectionManager.inputReportSelectedColumnOrder = new List<string>();

                    // Returns true when the input model was built or its schema changed. It
                    // returns false on an unchanged update or when compilation failed.
                    var doesWorkflowInputTableHaveChange = dataCollectionManager.InputTableCreation();

                    if (doesWorkflowInputTableHaveChange)
                    {
                        dataCollectionManager.OutputTableCreation(workflowProfile);

                        // The session factory is rebuilt after both tables are prepared, so the
                        // newly compiled types are mapped before the merged view is created over
                        // them.
                        PersistentManager.NHibernatePersistentManager.InitializeSessionFactory(true);

                        dataCollectionManager.ViewDPMCreation(new List<string>() { WorkflowProfile.GetOutputDPM(workflowProfile.profileId), WorkflowProfile.GetInputDPM(workflowProfile.profileId), typeof(ManagementSubTask).FullName!, typeof(JobScheduleInfo).FullName! });
                    }
                    else if (!workflowProfile.relatedViews.IsNullOrEmpty())
                    {
                        int viewId = workflowProfile.relatedViews.Values.First();
                        // With no schema change, the existing merged view is reused, taking its
                        // model name from the filter of the first related view.
                        dataCollectionManager.persistentModelOfViews = DBService.FetchDatabaseFirstItem<ReportsFilter>(Restrictions.Eq("filterId", viewId)).persistentModel;
                    }

                    // The model list order matters. Index 0 is the output model, used as the
                    // view's primary parent, and index 1 is the input model. ViewDPMCreation and
                    // the view builder rely on these positions.
                    dataCollectionManager.ReportAndViewCreationForWorkflow(new List<string>() { WorkflowProfile.GetOutputDPM(workflowProfile.profileId), WorkflowProfile.GetInputDPM(workflowProfile.profileId), typeof(ManagementSubTask).FullName!, typeof(JobScheduleInfo).FullName! }, updateMode);

                    if (!updateMode)
                        dataCollectionManager.BatchReportCreation(workflowProfile);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Error while tables creation for workflow " + workflowProfile.name);
                }
            }
        }

        /// <summary>
        /// Update mode is inferred from the profile already having a table name.
        /// </summary>
        public DataCollectionManager(WorkflowProfile workflowProfile)
        {
            this.workflowProfile = workflowProfile;

            updateMode = workflowProfile.tableName.IsNotNullOrEmpty();
        }

        /// <summary>
        /// Lets the caller choose update mode regardless of the profile's table name.
        /// </summary>
        public DataCollectionManager(WorkflowProfile workflowProfile, bool updateMode)
        {
            this.workflowProfile = workflowProfile;

            this.updateMode = updateMode;
        }

        /// <summary>
        /// Builds the ViewInfo of the workflow input model and its attribute preferences, then
        /// compiles and registers it. It stores the model and table name on the profile and saves
        /// the metadata row. In update mode the stored ViewInfo is extended and its version raised.
        /// The return value says whether the schema changed, or false when preparation failed.
        /// </summary>
        public bool InputTableCreation()
        {
            // Starts as true so a first build always compiles. Update mode recomputes it below
            // from the changed ViewInfo.
            schemaChanged = true;

            ViewInfo viewInfo = updateMode ? DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", workflowProfile.persistentModel)).viewInfo : new ViewInfo();

            viewInfo.persistentModelName = WorkflowProfile.GetInputDPM(workflowProfile.profileId);
            // The table name comes from the last dotted segment of the model name converted to
            // underscore case, for example ...DynamicWorkflowIn12 becomes a snake-case table name
            // for DynamicWorkflowIn12.
            viewInfo.tableName = StringUtil.CamelCaseToUnderscroreCase(viewInfo.persistentModelName.Split('.').Last());
            viewInfo.useGeneratorForIdProperty = true;

            if (updateMode)
            {
                viewInfo.version++;
                workflowProfile.refreshLayoutInfo();
            }

            Dictionary<string, Essentials.Configurations.Attributes.Attributes> attributePreferences = new Dictionary<string, Essentials.Configurations.Attributes.Attributes>();

            // Added by sync:
            {
                // The fixed ETL columns id, batchId, errorInfoOfCurrentRecord and doesRowHasError
                // are always set. The first three are hidden with showOrder -1 and carry
                // droid.etl: identifiers, which report builders and the model info step rely on.
                viewInfo.idPropertiesDetails["id"] = new PropertyDetails() { propertyName = "id", propertyType = "System.Int32" };

                attributePreferences.Add("id", new Essentials.Configurations.Attributes.Attributes()
                {
                    showOrder = -1,
                    attributeName = "id",
                    globalIdentifier = new List<string>() {"droid.etl:id"}
                });

                viewInfo.normalPropertiesDetails["batchId"] = new PropertyDetails() { propertyName = "batchId", propertyType = "System.Int64" };

                attributePreferences.Add("batchId", new Essentials.Configurations.Attributes.Attributes()
                {
                    showOrder = -1,
                    attributeName = "batchId",
                    globalIdentifier = new List<string>() {"droid.etl:batchid"}
                });

                // The error column uses the same property type as
                // DatabaseRecord.errorInfoOfCurrentRecord, so GetToBeUpdatedRecords can cast it to
                // a dictionary of SyncErrorDetail.
                Type type = typeof(DatabaseRecord).GetProperty("errorInfoOfCurrentRecord").PropertyType;
                viewInfo.normalPropertiesDetails["errorInfoOfCurrentRecord"] = new PropertyDetails("errorInfoOfCurrentRecord", type);

                attributePreferences.Add("errorInfoOfCurrentRecord", new Essentials.Configurations.Attributes.Attributes()
                {
                    showOrder = -1,
                    attributeName = "errorInfoOfCurrentRecord",
                    globalIdentifier = new List<string>() {"droid.etl:errorinfo"}
                });

                viewInfo.normalPropertiesDetails["doesRowHasError"] = new PropertyDetails("doesRowHasError", typeof(DatabaseRecord).GetProperty("doesRowHasError").PropertyType);

                // The row-error flag is the one visible ETL column, shown as a boolean enum. The
                // input report uses it as its easy filter.
                attributePreferences.Add("doesRowHasError", new Essentials.Configurations.Attributes.Attributes()
                {
                    showOrder = 1,
                    attributeName = "doesRowHasError",
                    attributeDisplayName = "Rows Error Info",
                    inputType = "ps-enums",
                    dataType = "bool",
                    defaultStaticOptionsPropertyName = "BooleanTransformer_Type:RowsWithErrors",
                    clientTransformer = "BooleanTransformer_Type:RowsWithErrors",
                    globalIdentifier = new List<string>() {"droid.etl:doesrowhaserror"}
                });
            }

            // Add attributes and overrides from WF layout as below:
            if (workflowProfile.layoutId > 0)
            {
                // Stays true only while every input node's global reference starts with virtual.;
                // a layout with no input nodes also leaves it true.
                bool allNodesHaveSource = true;

                List<BoardItem>? inputNodes = WorkflowManager.GetRequiredInputDetailsForWorkflow(workflowProfile)?.ToList();

                // Check if all inputs start with virtual
                foreach (var input in inputNodes)
                {
                    // Get Config type that we got from input nodes in frontend (Layout)
                    Essentials.Configurations.Attributes.Attributes attributeConfig = new Essentials.Configurations.Attributes.Attributes();

                    Dictionary<string, object> attributeInfo = input.data_json.DeserializeFromJson<Dictionary<string, object>>();

                    // contextUniqueId is lowercased before use. The lowercased value becomes both
                    // the column's global identifier and its entry in the input column order.
                    string universalComplexRefrence = attributeInfo["contextUniqueId"].ToString().ToLower();

                    ManagementGlobalReference mgbl = ManagementGlobalReference.Get(universalComplexRefrence);

                    string propertyName = mgbl.propertyName;
                    string globalReference = mgbl.normalGlobalReference;

                    if (ManagementObjectManager.GetInfo(globalReference) != null)
                    {
                        // Known management attributes are cloned through JSON so the catalogue
                        // entry is not mutated. Their management transformer and static options
                        // name, when set, replace the client-side ones.
                        attributeConfig = ManagementObjectManager.GetInfo(globalReference).CloneByJson()!;

                        if (!attributeConfig.managementClientTransformer.IsNullOrEmpty())
                        {
                            attributeConfig.clientTransformer = attributeConfig.managementClientTransformer;
                        }

                        if (!attributeConfig.managementDefaultStaticOptionsPropertyName.IsNullOrEmpty())
                        {
                            attributeConfig.defaultStaticOptionsPropertyName = attributeConfig.managementDefaultStaticOptionsPropertyName;
                        }

                        //The other properties like inputType,dataType,defaultStaticOptionsPropertyName,defaultPersistentModelName,clientTransformer are handle below via custom code in bather
                    }
                    else if ((bool)attributeInfo["isCustomAttribute"])
                    {
                        // Custom attributes take their input type from the last path segment of
                        // componentName, for example a/b/number-input gives number-input. That
                        // value also selects the CLR type later.
                        attributeConfig.managementInputType = attributeInfo["componentName"].ToString().Split('/').Last();
                        attributeConfig.managementCanUpdate = true;

                        // several assumptions are made for boolean-button as below
                        // All boolean-button have OFF as false value and ON/ADDED etc. as true values
                        // For such global refs inputType is ps-enums, with variables defaultStaticOptionsPropertyName which is BooleanTransformer_Type:* , dataType is bool and clientTransformer is defaultStaticOptionsPropertyName
                        if (attributeConfig.managementInputType == "boolean-button" && attributeInfo.ContainsKey("attributeSettings") && attributeInfo["attributeSettings"] != null)
                        {
                            var attrSettings = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(attributeInfo["attributeSettings"].ToJsonString());

                            if (attrSettings["booleanBtnSettings"] != null && attrSettings["booleanBtnSettings"]["defaultStaticOptionsPropertyName"] != null)
                            {
                                attributeConfig.inputType = "ps-enums";
                                attributeConfig.dataType = "bool";
                                // A boolean-button with settings naming static options becomes a
                                // bool enum column. The same options name is used for the static
                                // options and the client transformer, on both the management and
                                // client fields.
                                attributeConfig.managementDefaultStaticOptionsPropertyName = attributeConfig.defaultStaticOptionsPropertyName = attrSettings["booleanBtnSettings"]["defaultStaticOptionsPropertyName"].ToString();
                                attributeConfig.managementClientTransformer = attributeConfig.clientTransformer = attributeConfig.defaultStaticOptionsPropertyName;
                            }
                        }

                        if (attributeConfig.clientTransformer.IsNullOrEmpty())
                        {
                            attributeConfig.clientTransformer = "EmptyStringTransformer";
                        }
                    }

                    // These columns belong to existing types
                    attributeConfig.attributeName = propertyName;
                    attributeConfig.globalIdentifier = new List<string>() { universalComplexRefrence };
                    attributeConfig.attributeDisplayName = input.name;
                    attributeConfig.showOrder = 1;

                    attributeConfig.attributeSettings = new Dictionary<string, object>();
                    if (attributeInfo.ContainsKey("attributeSettings"))
                    {
                        attributeConfig.attributeSettings["attributeSettings"] = attributeInfo["attributeSettings"];
                    }

                    if (attributeInfo.ContainsKey("defaultSettings"))
                    {
                        attributeConfig.attributeSettings["defaultSettings"] = attributeInfo["defaultSettings"];

                        var defaultSettings = attributeInfo["defaultSettings"]?.ToJsonString().DeserializeFromJson<Dictionary<string, object>>();

                        // If isExclude default setting is set false, then we skip adding the property in workflow input table.
                        if (defaultSettings != null && defaultSettings.ContainsKey("isExclude") && (bool?)defaultSettings["isExclude"] == false)
                        {
                            // An explicit isExclude of false drops the node from the table: it
                            // gets no column, preference or column order entry. A missing or true
                            // value keeps the node.
                            continue;
                        }
                    }

                    inputReportSelectedColumnOrder.Add(universalComplexRefrence);

                    if (attributeInfo.ContainsKey("sourceDependent"))
                    {
                        attributeConfig.sourceDependent = attributeInfo["sourceDependent"]?.ToString();
                    }

                    Type? propertyType = null;

                    if (ManagementObjectManager.GetInfo(globalReference) != null)
                    {
                        // The catalogue's management data type wins. Custom attributes are only
                        // consulted when it is missing, and anything still unresolved becomes
                        // string after an error log.
                        propertyType = ManagementObjectManager.GetInfo(globalReference).managementDataType;
                    }

                    if (propertyType == null && (bool)attributeInfo["isCustomAttribute"])
                    {
                        if (dotNetEquivalentForCustomAttributes.ContainsKey(attributeConfig.managementInputType))
                        {
                            propertyType = dotNetEquivalentForCustomAttributes[attributeConfig.managementInputType];
                        }
                    }

                    if (propertyType == null)
                    {
                        Log.Error("unable to find managmentDataType for mgmtGlobalRef " + globalReference);
                        propertyType = typeof(string);
                    }

                    // Must run before the virtual check below. For virtual references, that check
                    // replaces any client transformer this call set, such as the date transformer.
                    var refinedType = FindETLCompatibleDataType(propertyType, attributeConfig);

                    if (globalReference.StartsWith("virtual."))
                    {
                        // The transformer names the last comma-separated entry of
                        // managementDataSource. For example, "x, y" gives
                        // backlinkingAttributeTransformer:y.
                        string mSourceName = attributeConfig.managementDataSource.Split(',').Last().Trim();
                        attributeConfig.clientTransformer = "backlinkingAttributeTransformer:" + mSourceName;
                    }
                    else
                    {
                        allNodesHaveSource = false;
                    }

                    // Existing columns keep their stored type, which matters in update mode where
                    // the ViewInfo comes from the database.
                    if (viewInfo.normalPropertiesDetails.NotContainsKey(propertyName))
                    {
                        viewInfo.normalPropertiesDetails[propertyName] = new PropertyDetails()
                        {
                            propertyName = propertyName,
                            propertyType = refinedType
                        };
                    }

                    // Add throws when two input nodes map to the same property name. The exception
                    // propagates out of SchemaFinding's try and is logged there.
                    attributePreferences.Add(attributeConfig.attributeName, attributeConfig);
                }

                // The input report on the board is hidden exactly when every input came from a
                // virtual reference.
                HideInputReport(allNodesHaveSource, workflowProfile.reportBoardId);
            }

            if (updateMode)
            {
                schemaChanged = false;

                // In update mode the schema counts as changed only when the ViewInfo reports a
                // model change. Otherwise compilation is skipped and the existing type reused.
                if (viewInfo.hasDpmChanged())
                {
                    schemaChanged = true;
                }
            }

            // A result of -1 means compilation failed. Profile fields and metadata are then left
            // untouched.
            int res = prepareEtlPersistentModel(viewInfo, attributePreferences);

            if (res == -1)
            {
                Log.Error("Error in table creation/updation for workflow input. Hence skipping other steps");

                return false;
            }

            workflowProfile.persistentModel = viewInfo.persistentModelName;
            workflowProfile.tableName = viewInfo.tableName;

            DynamicTableMetaDataInfo dynamicTableMetaDataInfo = new DynamicTableMetaDataInfo()
            {
                createdTime = DateTime.UtcNow,
                persistentModel = viewInfo.persistentModelName,
                viewInfo = viewInfo,
                usageInfo = new Dictionary<string, List<string>>()
                {
                    {
                        "workflow",
                        new List<string>(){workflowProfile.profileId.ToString()}
                    }
                },
                dynamicPersistentModelCategory = DynamicPersistentModelCategory.WorkflowBased
            };

            // The metadata row records the ViewInfo and the owning workflow id so update mode can
            // reload and extend it later.
            DBService.TryInsertOrUpdate(dynamicTableMetaDataInfo);

            return schemaChanged;
        }

        /// <summary>
        /// True when the attribute's management data type is DateTime or DateTimeOffset, nullable
        /// or not.
        /// </summary>
        public static bool isManagementTypeDateTimeColumn(Essentials.Configurations.Attributes.Attributes attribute)
        {
            return isDateTimeType(attribute.managementDataType);
        }

        /// <summary>
        /// Exact type equality against the four listed types, so subclasses or other date types
        /// return false.
        /// </summary>
        public static bool isDateTimeType(Type type)
        {
            List<Type> datePossibleTypeList = new List<Type>()
            {
                typeof(DateTime),
                typeof(DateTime?),
                typeof(DateTimeOffset),
                typeof(DateTimeOffset?)
            };

            foreach (var ty in datePossibleTypeList)
            {
                if (ty == type)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Chooses the column type name stored for a management type and may adjust the attribute.
        /// Strings stay strings and enums become Int64. Date types become nullable DateTime with a
        /// local-time transformer if none was set. Reference types and value types outside the list
        /// become strings with isDataStoredAsJson set. Everything else goes through
        /// TableInfo.GetPropertyType. For example, long? is not in the list, so it is stored as
        /// JSON text.
        /// </summary>
        public string FindETLCompatibleDataType(Type typee, Essentials.Configurations.Attributes.Attributes attribute)
        {
            HashSet<Type> valueTypes = new HashSet<Type>()
            {
                typeof(bool),
                typeof(DateTime),
                typeof(double),
                typeof(Guid),
                typeof(short),
                typeof(int),
                typeof(long),
                typeof(int),
                typeof(int?),
                typeof(float),
                typeof(string),
                typeof(bool?),
                typeof(uint),
                typeof(int?),
            };

            if (typee == typeof(string))
            {
                return typeof(string).FullName;
            }
            else if (typee.IsEnum)
            {
                return typeof(long).FullName;
            }
            else if (isDateTimeType(typee))
            {
                // Both DateTime and DateTimeOffset columns are stored as nullable DateTime.
                typee = typeof(DateTime?);

                if (attribute.clientTransformer.IsNullOrEmpty())
                {
                    attribute.clientTransformer = "DateTransformer_toLocalTime";
                }

                return TableInfo.GetPropertyType(null, typee, false);
            }
            else if (!typee.IsValueType || !valueTypes.Contains(typee))
            {
                attribute.isDataStoredAsJson = true;

                return typeof(string).FullName;
            }
            else return TableInfo.GetPropertyType(null, typee, false);
        }

        /// <summary>
        /// Creates the merged view model over the output model, the input model, ManagementSubTask
        /// and JobScheduleInfo. It persists its caches and stores the resulting model name in
        /// persistentModelOfViews. persistentModels[0] must be the output model and
        /// persistentModels[1] the input model.
        /// </summary>
        public void ViewDPMCreation(List<string> persistentModels)
        {
            Dictionary<string, Dictionary<string, string>> columnRelation = new Dictionary<string, Dictionary<string, string>>();
            // Join constraints per joined model. The input model is joined on inputId to id,
            // subtasks on subTaskId and executionId, and schedules on the trigger id column to id.
            columnRelation.Add(persistentModels[1], new Dictionary<string, string>() { { "inputId", "id" } });
            columnRelation.Add(typeof(ManagementSubTask).FullName!, new Dictionary<string, string>() { { "subTaskId", "subTaskId" }, { "executionId", "executionId" } });
            columnRelation.Add(typeof(JobScheduleInfo).FullName!, new Dictionary<string, string>() { { Constants.triggerId, "id" } });
            DynamicTableInfo dynamicTableInfo = new DynamicTableInfo(persistentModels[0], columnRelation, null);
            bool isSchemaChanged = DynamicPersistentModelHelper.CreateTypeAndView(dynamicTableInfo.viewInfo);
            DynamicPersistentModelHelper.PersistDynamicPersistentModelCaches(persistentModels, dynamicTableInfo.viewInfo, new DynamicTableInputInfo() { primaryParent = persistentModels[0], constraints = columnRelation, persistentModel = dynamicTableInfo.viewInfo.persistentModelName }, null, false, DynamicPersistentModelCategory.MergedView);
            persistentModelOfViews = dynamicTableInfo.viewInfo.persistentModelName;
        }
        /// <summary>
        /// Puts the input and output report configs into the report cache. First builds create them
        /// with workflow defaults. Updates repoint the cached configs to the regenerated models.
        /// Both get names of the form "&lt;workflow&gt;'s input" and "&lt;workflow&gt;'s output".
        /// </summary>
        public void ReportConfigPreparing()
        {
            ReportConfig inputReportConfig;
            ReportConfig outputReportConfig;

            if (!updateMode)
            {
                Dictionary<string, int> sortByMap = new Dictionary<string, int>();

                // The input report is sorted by every primary key attribute of the input model
                // with the value 1. These keys come from the Primary:N labels written by
                // FillFreshDummyAttributes.
                foreach (var idAtt in AttributesCache.GetPrimaryKeyAttributeList(WorkflowProfile.GetInputDPM(workflowProfile.profileId)))
                {
                    sortByMap.Add(idAtt.attributeName, 1);
                }

                inputReportConfig = new ReportConfig()
                {
                    reportId = workflowProfile.inputReportId,
                    createFromConfigurationProfileType = ConfigurationProfile.ConfigurationProfileType.WorkflowProfile,
                    persistentModel = WorkflowProfile.GetInputDPM(workflowProfile.profileId),
                    profileId = 0,
                    packName = "Free",
                    sortBy = sortByMap,
                    easyFilterConfigIds = new List<string>() { "doesRowHasError" },
                    queryParams = new Dictionary<string, object>()
                    {
                        { "easyFilter", new Dictionary<string, object>() { {"doesRowHasError", new List<int>(){ 0, 1 } } }}
                    },
                    displayPersistentModelName = "Items",
                    displayPersistentModelNameSingular = "Item"
                };

                outputReportConfig = new ReportConfig()
                {
                    reportId = workflowProfile.outputReportId,
                    createFromConfigurationProfileType = ConfigurationProfile.ConfigurationProfileType.WorkflowProfile,
                    persistentModel = WorkflowProfile.GetOutputDPM(workflowProfile.profileId),
                    profileId = 0,
                    packName = "Free",
                    displayPersistentModelName = "Items",
                    displayPersistentModelNameSingular = "Item"
                };
            }
            else
            {
                inputReportConfig = ReportConfigCache.Get(workflowProfile.inputReportId);
                outputReportConfig = ReportConfigCache.Get(workflowProfile.outputReportId);

                inputReportConfig.persistentModel = WorkflowProfile.GetInputDPM(workflowProfile.profileId);
                outputReportConfig.persistentModel = WorkflowProfile.GetOutputDPM(workflowProfile.profileId);
            }

            inputReportConfig.reportName = workflowProfile.name + "'s input";
            outputReportConfig.reportName = workflowProfile.name + "'s output";

            ReportConfigCache.Put(inputReportConfig);
            ReportConfigCache.Put(outputReportConfig);
        }

        /// <summary>
        /// Rebuilds the column selections of the input and output reports. If a merged view exists,
        /// it then creates or updates four status views on the output report. Each view is filled
        /// with template columns and then the workflow's visible columns. The updateMode parameter,
        /// not the field, decides between creating and updating views.
        /// </summary>
        public void ReportAndViewCreationForWorkflow(List<string> persistentModels, bool updateMode)
        {
            ReportConfigPreparing();

            int priority;

            int cnt = 0;
            ReportConfig[] reportConfigs = new[]
            {
                ReportConfigCache.Get(workflowProfile.inputReportId), ReportConfigCache.Get(workflowProfile.outputReportId)
            };

            foreach (var reportConfig in reportConfigs)
            {
                // Old column selections of each report are removed first, so the Put calls below
                // define the full set.
                ProfiledReportAttributesCache.RemoveViewConfig(1, reportConfig.reportId, ProfiledAttributesConfigTypes.Report, false);

                priority = 1;

                List<Essentials.Configurations.Attributes.Attributes> attributes = new();


                if (cnt == 0) // Input Report
                {
                    // The input report follows the layout order in inputReportSelectedColumnOrder.
                    // Only layout inputs appear there, and an empty list leaves the input report
                    // with no columns. The output report takes every attribute of its model.
                    foreach (string universalRef in inputReportSelectedColumnOrder)
                    {
                        attributes.Add(GlobalAttributeReference.Get(reportConfig.classType, universalRef));
                    }
                }
                else
                {
                    attributes = AttributesCache.GetAttributesesByNameMap(reportConfig.persistentModel).Values.ToList();
                }

                foreach (var attributeInfo in attributes)
                {
                    // Hidden attributes and droid.etl: columns are skipped. Priorities count up
                    // from 1 in the order kept, so the first visible input becomes priority 1.
                    if (attributeInfo.showOrder != -1 && !attributeInfo.globalIdentifier[0].StartsWith("droid.etl:", StringComparison.OrdinalIgnoreCase))
                    {
                        var profiledReportAttribute = new ProfiledReportAttributes()
                        {
                            profileId = 0,
                            moduleId = 1,
                            configType = 10,
                            configTypeId = reportConfig.reportId,
                            attributeId = attributeInfo.attributeId,
                            priority = priority++,
                            width = 300,
                            clientTransformer = attributeInfo.clientTransformer,
                        };

                        ProfiledReportAttributesCache.Put(profiledReportAttribute);
                    }
                }
                ++cnt;
            }

            if (!persistentModelOfViews.IsNullOrEmpty())
            {
                Type persistentModelOfViewsType = ReportConfigCache.GetPersistentModelType(persistentModelOfViews);

                // Serialized rule lists by position: all rows with no rule, Succeeded, the two
                // waiting statuses, and Failed or PartiallySucceeded. Their order matches
                // innerReportNames "All", "Succeeded", "Ongoing", "Error".
                var ruleForAllSubtasks = new List<string>() { Newtonsoft.Json.JsonConvert.SerializeObject(new List<ReportRule>()) };
                ruleForAllSubtasks.Add(Newtonsoft.Json.JsonConvert.SerializeObject(new List<ReportRule>() { ReportRule.CreateWithType(persistentModelOfViewsType, "status", ComparisonOperator.EqualsIn, new[] { SubTaskStatus.Succeeded }) }));
                ruleForAllSubtasks.Add(Newtonsoft.Json.JsonConvert.SerializeObject(new List<ReportRule>() { ReportRule.CreateWithType(persistentModelOfViewsType, "status", ComparisonOperator.EqualsIn, new[] { SubTaskStatus.waitingForApproval, SubTaskStatus.waitingForDependency }) }));
                ruleForAllSubtasks.Add(Newtonsoft.Json.JsonConvert.SerializeObject(new List<ReportRule>() { ReportRule.CreateWithType(persistentModelOfViewsType, "status", ComparisonOperator.EqualsIn, new[] { SubTaskStatus.Failed, SubTaskStatus.PartiallySucceeded }) }));

                var innerReportNames = new List<string>() { "All", "Succeeded", "Ongoing", "Error" };
                // In update mode the existing views are matched to names by position, so this list
                // must come back in the order the views were created.
                var viewConfig = ReportHelper.GetReportsToFilters(1, reportConfigs[1].reportId, "", true).reportFilters;
                // Template view ids by position, looked up through defaultFilterUniqueId. Their
                // default columns are copied into each workflow view.
                var innerReportFilterNames = new List<int>() { 233, 230, 231, 232 };

                for (int i = 0; i < innerReportNames.Count; i++)
                {
                    ReportsFilter reportsFilter;
                    if (!updateMode)
                    {
                        reportsFilter = ReportHelper.createReportFilter(innerReportNames.ElementAt(i), "", ruleForAllSubtasks.ElementAt(i), 1, workflowProfile.outputReportId, persistentModels[0], false, 0, 0, persistentModelOfViews);

                        if (workflowProfile.relatedViews == null)
                            workflowProfile.relatedViews = new Dictionary<string, int>();

                        // New views are recorded on the profile by filter name.
                        // BatchReportCreation and populateShowOrderForUnwantedColumns read this
                        // map.
                        workflowProfile.relatedViews[reportsFilter.filterName] = reportsFilter.filterId;
                    }
                    else
                    {
                        reportsFilter = viewConfig.ElementAt(i);
                        reportsFilter.persistentModel = persistentModelOfViews;
                        ReportHelper.updateReportFilter(reportsFilter, workflowProfile.outputReportId);

                        // An updated view loses its old column selection before the copies and
                        // additions below.
                        ProfiledReportAttributesCache.RemoveViewConfig(1, reportsFilter.filterId, ProfiledAttributesConfigTypes.View, false);
                    }
                    var maxPriority = 0;

                    var viewDefaultFilterUniqueId = DBService.FetchDatabaseFirstItem<ReportsFilter>(Restrictions.Eq("defaultFilterUniqueId", innerReportFilterNames[i])).filterId;

                    List<ProfiledReportAttributes>? attributesInView = ProfiledReportAttributesCache.GetDefaultSelectedColumnsList(1, ProfiledAttributesConfigTypes.View, viewDefaultFilterUniqueId);
                    if (attributesInView != null)
                    {
                        foreach (var attributeInParentTable in attributesInView)
                        {
                            var newAttribute = attributeInParentTable.DeepCopy();
                            newAttribute.profileId = 0;
                            newAttribute.configType = 20;
                            newAttribute.configTypeId = reportsFilter.filterId;
                            newAttribute.width = 300;
                            ProfiledReportAttributesCache.Put(newAttribute);

                            // Tracks the highest copied priority so workflow columns are appended
                            // after the template columns. For example, a template ending at
                            // priority 5 makes the first added column priority 6.
                            if (maxPriority < newAttribute.priority)
                                maxPriority = newAttribute.priority;
                        }
                    }

                    // Fetch and add rest of platform columns
                    List<Essentials.Configurations.Attributes.Attributes> platformAndClientColumns = new List<Essentials.Configurations.Attributes.Attributes>();

                    platformAndClientColumns.AddRange(AttributesCache.GetAttributesesByNameMap(WorkflowProfile.GetInputDPM(workflowProfile.profileId)).Values);
                    platformAndClientColumns.AddRange(AttributesCache.GetAttributesesByNameMap(WorkflowProfile.GetOutputDPM(workflowProfile.profileId)).Values);

                    foreach (var attribute in platformAndClientColumns)
                    {
                        if (attribute.showOrder == -1 || (!attribute.globalIdentifier.IsNullOrEmpty() && (attribute.globalIdentifier[0].StartsWith("droid.etl:", StringComparison.OrdinalIgnoreCase) || attribute.globalIdentifier[0].StartsWith("droid.dummygr:", StringComparison.OrdinalIgnoreCase))))
                        {
                            // Don't add report attribute if the attribute meta-data is made hidden due to unwanted attributes.
                            continue;
                        }

                        var profiledReportAttribute = new ProfiledReportAttributes()
                        {
                            profileId = 0,
                            moduleId = 1,
                            configType = 20,
                            configTypeId = reportsFilter.filterId,
                            attributeId = attribute.attributeId,
                            priority = ++maxPriority,
                            width = 300,
                            clientTransformer = attribute.clientTransformer
                        };

                        ProfiledReportAttributesCache.Put(profiledReportAttribute);
                    }
                }

                // Runs after all views exist, because it hides columns per view from the
                // selections just written.
                populateShowOrderForUnwantedColumns();
            }
            else
            {
                Log.Error("Can't create merged view for workflow");
            }

        }

        /// <summary>
        /// For every related view, attributes of the view's model that are not among its selected
        /// columns get showOrder -1 in that view's config type 20 settings. Two fixed attribute ids
        /// also get display names. relatedViews must be non-null here.
        /// </summary>
        public void populateShowOrderForUnwantedColumns()
        {
            var showColumnList = new List<long>();
            foreach (int viewId in workflowProfile.relatedViews.Values)
            {
                showColumnList = ProfiledReportAttributesCache.GetSelectedColumns(0, 1, ProfiledAttributesConfigTypes.View, viewId, 0, null, false).Select(x => x.attributeId).ToList();
                var reportOfPersistentModel = DBService.FetchDatabaseFirstItem<ReportsFilter>(Restrictions.Eq("filterId", viewId)).persistentModel;
                var attributesMap = AttributesCache.GetAttributesesByIdMap(reportOfPersistentModel);

                foreach (var item in attributesMap)
                {
                    if (!showColumnList.Contains(item.Key)) //if the attribute is not selected then set show order as -1 in the reports_attribute_config
                        ReportsAttributesCache.AddReportBasedAttributesConfig(20, viewId, item.Value.attributeId, "showOrder", -1);

                    string? displayName = null;
                    if (item.Key == 809008)
                        displayName = "Item Name";
                    else if (item.Key == 809009)
                        displayName = "Item Id";
                    if (!displayName.IsNullOrEmpty())
                        ReportsAttributesCache.AddReportBasedAttributesConfig(20, viewId, (int)item.Key, "attributeDisplayName", displayName);
                }
            }
        }

        /// <summary>
        /// When schemaChanged is set, source for viewInfo is generated and compiled into an
        /// assembly named by the ViewInfo. A failed compile returns -1. The model type is then
        /// resolved by name, stored on viewInfo, and the attribute rows rebuilt, which returns 1.
        /// </summary>
        public int prepareEtlPersistentModel(ViewInfo viewInfo, Dictionary<string, Essentials.Configurations.Attributes.Attributes> prefilledAttributePreferences = null)
        {
            if (schemaChanged)
            {
                // Generate source and compile it
                PersistentModelSourceGenerator persistentModelSourceGenerator = new PersistentModelSourceGenerator(viewInfo);
                CompilerHelper compilerHelper = new(); // Use default config
                Assembly? compilerOutputAssembly = compilerHelper.Compile(viewInfo.GetLatestAssemblyName(), persistentModelSourceGenerator.GenerateCurrentSourceCode());

                if (compilerOutputAssembly == null)
                {
                    Log.Error("Error in schema finding for workflowinptable creation ");
                    return -1;
                }
            }

            // The type is looked up only after compiling, so a changed schema resolves to the
            // newly built type.
            Type type = ReportConfigCache.GetPersistentModelType(viewInfo.persistentModelName);
            viewInfo.persistentModelType = type;

            /*
             * remove dummy attributes which are deleted in the repots_attribute preference and recreate them 
             */

            return FillFreshDummyAttributes(viewInfo, prefilledAttributePreferences);
        }

        /// <summary>
        /// Builds the workflow output model. It has fixed id, link and execution columns plus one
        /// column per output parameter of every action node. The model is compiled when
        /// schemaChanged from the input step is set, and its metadata is saved. Returns the model
        /// name, or null when preparation failed.
        /// </summary>
        public string OutputTableCreation(WorkflowProfile workflowProfile)
        {
            ViewInfo viewInfo = new ViewInfo();
            viewInfo.persistentModelName = WorkflowProfile.GetOutputDPM(workflowProfile.profileId);
            viewInfo.tableName = StringUtil.CamelCaseToUnderscroreCase(WorkflowProfile.GetOutputDPM(workflowProfile.profileId).Split('.').Last());
            viewInfo.useGeneratorForIdProperty = true;

            if (updateMode)
            {
                // In update mode the stored ViewInfo replaces the one built above and its version
                // is raised; the name and table come from the stored copy.
                viewInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", viewInfo.persistentModelName)).viewInfo;
                viewInfo.version++;
            }

            Dictionary<string, Essentials.Configurations.Attributes.Attributes> attributePreferences = new Dictionary<string, Essentials.Configurations.Attributes.Attributes>();

            viewInfo.idPropertiesDetails["id"] = new PropertyDetails() { propertyName = "id", propertyType = "System.Int32" };

            viewInfo.normalPropertiesDetails["inputId"] = new PropertyDetails() { propertyName = "inputId", propertyType = "System.Int32" };
            viewInfo.normalPropertiesDetails["subTaskId"] = new PropertyDetails() { propertyName = "subTaskId", propertyType = "System.Int32" };
            viewInfo.normalPropertiesDetails["executionId"] = new PropertyDetails() { propertyName = "executionId", propertyType = "System.Int32" };
            viewInfo.normalPropertiesDetails["taskExecutionId"] = new PropertyDetails() { propertyName = "taskExecutionId", propertyType = "System.Int32" };
            viewInfo.normalPropertiesDetails[Constants.triggerId] = new PropertyDetails() { propertyName = Constants.triggerId, propertyType = "System.Int64" };

            // inputId carries a droid.etl id identifier, and subTaskId has only a name. Both get
            // the remaining defaults from FillFreshDummyAttributes.
            attributePreferences.Add("inputId", new Essentials.Configurations.Attributes.Attributes() {attributeName= "inputId", globalIdentifier = new List<string>(){"Droid.Etl:id"}});
            attributePreferences.Add("subTaskId", new Essentials.Configurations.Attributes.Attributes() { attributeName = "subTaskId" });

            foreach (WorkflowNode node in workflowProfile.nodes.Values)
            {
                if (node.workflowUnitType == (int)WorkflowUnitType.Action && node.actionUnit.outputParams != null)
                {
                    foreach (var opParam in node.actionUnit.outputParams)
                    {
                        // Column names append the node id to the management attribute name, so one
                        // parameter used by two actions gives two columns. For example, attribute
                        // status on node n1 becomes statusn1, with display name "<display> of
                        // <node name>" and global identifier "n1|<param>". A name repeated within
                        // one node makes Add throw.
                        var columnName = ManagementObjectManager.GetInfo(opParam).managementAttributeName + node.id;
                        var columnDisplayName = ManagementObjectManager.GetInfo(opParam).attributeDisplayName + " of " + node.name;
                        attributePreferences.Add(columnName, new Essentials.Configurations.Attributes.Attributes() { attributeName = columnName, attributeDisplayName = columnDisplayName, globalIdentifier = new List<string>() { node.id + "|" + opParam } });
                        viewInfo.normalPropertiesDetails[columnName] = new PropertyDetails() { propertyName = columnName, propertyType = ManagementObjectManager.GetInfo(opParam).managementDataType.FullName };
                    }
                }
            }

            int res = prepareEtlPersistentModel(viewInfo, attributePreferences);

            if (res == -1)
            {
                Log.Error("Error in table creation/updation for workflow output");
                return null;
            }

            DynamicTableMetaDataInfo dynamicTableMetaDataInfo = new DynamicTableMetaDataInfo()
            {
                createdTime = DateTime.UtcNow,

                persistentModel = viewInfo.persistentModelName,
                viewInfo = viewInfo,

                usageInfo = new Dictionary<string, List<string>>()
                {
                    {
                        "workflow",
                        new List<string>(){workflowProfile.profileId.ToString()}
                    }
                },
                dynamicPersistentModelCategory = DynamicPersistentModelCategory.WorkflowOutputParamsBased
            };

            // The metadata row is tagged as output-parameter based and linked to the workflow id,
            // for reloading in update mode.
            DBService.TryInsertOrUpdate(dynamicTableMetaDataInfo);

            return viewInfo.persistentModelName;
        }

        /// <summary>
        /// Sets the hidden flag in the data_json of the board item with this board id and the fixed
        /// input report tab and category, then saves it. The lookup and update run in the
        /// application delegation context. Any failure, including a missing board item, is logged
        /// with the board id.
        /// </summary>
        public static void HideInputReport(bool inputReportHidden, int reportBoardId)
        {
            try
            {
                using (DelegationContext.App)
                {
                    Conjunction conjunction = Restrictions.Conjunction();
                    conjunction.Add(Restrictions.Eq("boardId", reportBoardId));
                    conjunction.Add(Restrictions.Eq("tabId", inputReportTabId));
                    conjunction.Add(Restrictions.Eq("categoryId", inputReportCategoryId));

                    BoardItem report = DBService.FetchDatabaseFirstItem<BoardItem>(conjunction);

                    var boardItemJson = report.data_json.DeserializeFromJson<Dictionary<string, object>>();

                    // Only the hidden key is changed. Other keys in data_json are kept by the
                    // round trip through a dictionary.
                    boardItemJson["hidden"] = inputReportHidden;

                    report.data_json = JsonConvert.SerializeObject(boardItemJson);

                    DBService.Update(report);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"In hidding the input report with board id {reportBoardId}");
            }
        }
    }
}
