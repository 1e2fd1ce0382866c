/*
 * Builds AI-facing configuration rows from cached report definitions and persistent-model
 * metadata, and enriches them with text from an AI host over HTTP. PrepareConfig loads
 * TableConfiguration rows in an id range. For each one it writes ReportConfiguration rows and then
 * PropertyConfiguration rows; the second step reads back the property lists the first step stored
 * to decide which properties are defaults. The other static methods post prompts to the AI host
 * and store the answers: sample queries for a report, a table description, and property
 * descriptions. test and GetReportsForWorkload seed TableConfiguration rows from model names found
 * in the report cache. Most methods catch and log exceptions instead of throwing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using System.Collections.Generic;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NHibernate;
using System.Reflection;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AI;
using Zalmevan.ProductCore.AI.MgmtActions;

namespace Zalmevan.ProductCore.AI {
    /// <summary>
    /// Instances are short-lived: PrepareConfig creates one per table and sets item, and the two
    /// instance methods read everything from that field.
    /// </summary>
    public  class AIConfigComposer {

        /// <summary>
        /// The table being processed. It is set by PrepareConfig before either instance method
        /// runs, and both methods dereference it without a null check.
        /// </summary>
        TableConfiguration item;
        /// <summary>
        /// Between is inclusive on both ends, so PrepareConfig(5, 7) processes the rows with id 5,
        /// 6 and 7. The query and the loop run inside ExceptionUtil.Try.
        /// </summary>
        public static void PrepareConfig(long startValue, long endValue) {
            ExceptionUtil.Try(() => {
                IList<TableConfiguration> tableConfigList =
                     DBService.GetSession().CreateCriteria<TableConfiguration>().Add(
                    Restrictions.Between("id", startValue, endValue)).List<TableConfiguration>();

                foreach (var item in tableConfigList) {
                    // A fresh composer per table keeps item from carrying over between iterations.
                    var obj = new AIConfigComposer();
                    obj.item = item;
                    // This must run before preparePropertyConfig, because that method derives
                    // isDefault from the propertyList values this call writes.
                    obj.prepareReportConfig();
                    obj.preparePropertyConfig();
                }
            });

        }

        /// <summary>
        /// Scans every cached report of every model and keeps those whose persistentModel equals
        /// item.fullname and whose type is Report. For each match it writes a ReportConfiguration,
        /// an optional description file and an optional ValueMapping for operation ids. An
        /// exception on any report ends the loop for all remaining reports of this table.
        /// </summary>
        private void prepareReportConfig() {
            try {
                foreach (var pModel in ReportConfigCache.reportsById) {

                    foreach (var report in pModel.Value) {

                        if (report.Value.persistentModel.Equals(item.fullname) && report.Value.reportType.Equals(ProfiledAttributesConfigTypes.Report)) {

                            // The exclusion list is checked first, so an id in both lists is
                            // skipped. A non-null inclusion list acts as an allow-list; for
                            // example, with includedReports [4, 9], report 7 is skipped. A null
                            // list imposes no restriction.
                            if (item.excludedReports != null && item.excludedReports.Contains(report.Value.reportId)) {
                                continue;
                            }


                            if (item.includedReports != null && !item.includedReports.Contains(report.Value.reportId)) {
                                continue;
                            }

                            // The numeric filters in this query are fixed. Only reportId varies,
                            // and it is interpolated directly into the SQL text.
                            string reportQuery1 = $"select attribute_id from productcore_profiled_report_attributes where profile_id=0 and module_id=1 and config_type=10 and config_type_id={report.Value.reportId} and priority !=0";
                            List<long> attributeIds = (List<long>)DBService.GetSession().CreateSQLQuery(reportQuery1).List<long>();

                            List<long> easyfiltersPropertyIds = new List<long>();

                            // Each easy-filter key is resolved to an attribute id and added to
                            // both lists, so propertiesInCondition is a subset of propertyList. An
                            // id already returned by the query appears twice: query [12, 15] plus
                            // a filter resolving to 15 gives propertyList [12,15,15] and
                            // propertiesInCondition [15].
                            if (!report.Value.filters.IsNullOrEmpty()) {

                                foreach (string key in report.Value.filters.Keys) {
                                    int attributeId = AttributesCache.GetAttributeId(key, report.Value.reportId);
                                    attributeIds.Add(attributeId);
                                    easyfiltersPropertyIds.Add(attributeId);
                                }
                            }

                            // Produces JSON-array text. For example, [12, 15] becomes "[12,15]",
                            // and no ids gives "[]".
                            string selectedProperty = $"[{string.Join(",", attributeIds)}]";

                            // Single quotes are removed from the name and the description. The
                            // description may be null thanks to ?., but reportName must be
                            // non-null or Replace throws.
                            ReportConfiguration reportConfiguration = new ReportConfiguration() {
                                reportId = report.Value.reportId,
                                reportName = report.Value.reportName.Replace("'", ""),
                                reportDescription = report.Value.reportDescription?.Replace("'", ""),
                                persistentModel = report.Value.persistentModel,
                                propertyList = selectedProperty,
                                propertiesInCondition = $"[{string.Join(",", easyfiltersPropertyIds)}]",
                                category = item.category,
                            };

                            // Without sample queries the field keeps its default value instead of
                            // receiving "null" text.
                            if (report.Value.sampleQueries != null)
                                reportConfiguration.sampleQueries = JsonConvert.SerializeObject(report.Value.sampleQueries);

                            if (report.Value.quickActions != null) {
                                Dictionary<int, string> alertActions = new Dictionary<int, string>();
                                foreach (var action in report.Value.quickActions) {
                                    var function = DBService.FetchDatabaseFirstItem<Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo>(Restrictions.Eq("functionId", action));
                                    // A repeated action id keeps a single entry, and an action
                                    // with no matching function row is skipped.
                                    if (function != null)
                                        alertActions[action] = function.displayName;
                                }
                                // The dictionary is serialized even when no action matched, which
                                // stores "{}". Keys become JSON property names, for example
                                // {"3":"name of function 3"}.
                                reportConfiguration.managementActions = JsonConvert.SerializeObject(alertActions);

                            }


                            // Written before the file and mapping steps, so a later failure for
                            // this report still leaves its ReportConfiguration row in place.
                            DBService.TryInsertOrUpdate(reportConfiguration);

                            // The description file goes to
                            // configDirectory/AIConfig/ReportConfig/<table
                            // id>/<module>/<reportId>.txt, and only for tables that have a module
                            // and reports with a non-empty description.
                            if (item.module != null) {
                                var folderPath = System.IO.Path.Combine(Zalmevan.ProductCore.AppEnvironment.Plugins.Plugin.Office365.configDirectory, "AIConfig", "ReportConfig", item.id.ToString(), item.module);
                                DirectoryUtil.CreateDirectoryIfNotExist(folderPath);
                                if (!report.Value.reportDescription.IsNullOrEmpty())
                                    FileUtil.WriteText($"{folderPath}\\{report.Value.reportId}.txt", report.Value.reportDescription, false);
                            }

                            // Office 365 (Azure AD) reports filter on OperationId and use product id 1. Every
                            // other module filters on EventID and uses product id 101.
                            var module = report.Value.module.Equals(ModulesEnum.Office365) ? "OperationId" : "EventID";

                            int ProductId = (report.Value.module.Equals(ModulesEnum.Office365)) ? 1 : 101;
                            // The filter value is a list whose item 1 holds the operation ids by
                            // default. A four-item list whose items 0 and 2 are 3 and 5 is read
                            // instead as an inclusive range from item 1 to item 3. For example,
                            // [3, 100, 5, 103] gives 100, 101, 102, 103.
                            if (report.Value.filters != null && report.Value.filters.ContainsKey(module)) {

                                List<object> operationPair = report.Value.filters[module];
                                object operationIds = operationPair[1];

                                if (operationPair.Count.Equals(4)) {
                                    if (Convert.ToInt32(operationPair[0]).Equals(3) && Convert.ToInt32(operationPair[2]).Equals(5)) {
                                        int startR = Convert.ToInt32(operationPair[1]);
                                        int endR = Convert.ToInt32(operationPair[3]);
                                        // Count is endR - startR + 1. If endR is below startR - 1,
                                        // the count is negative and Enumerable.Range throws, which
                                        // the outer catch turns into a logged end of this table's
                                        // report loop.
                                        operationIds = Enumerable.Range(startR, endR - startR + 1).ToList();
                                    }
                                }

                                List<int> operationIdList = new List<int>();
                                List<string> operationIdFriendlyNameList = new List<string>();


                                // Three shapes are accepted. A JArray keeps only its integer
                                // tokens, the range branch yields List<int>, and any other value
                                // is converted as one id, so a non-numeric value throws here.
                                if (operationIds is JArray jArray) {
                                    foreach (var obj in jArray) {
                                        if (obj.Type == JTokenType.Integer) {
                                            operationIdList.Add(obj.Value<int>());
                                        }
                                    }
                                } else if (operationIds is List<int> intList) {
                                    operationIdList.AddRange(intList);
                                } else {
                                    operationIdList.Add(Convert.ToInt32(operationIds));
                                }



                                // A mapping is written only when the product id has known
                                // operations and 0 is not among the ids. Ids missing from that
                                // product's map are dropped. For example, ids [4, 99] with only 4
                                // known give values "['<friendly name of 4>']".
                                if (AuditOperation.itemsById.ContainsKey(ProductId)) {
                                    if (!operationIdList.Contains(0)) {
                                        ValueMapping valueMapping = new ValueMapping() {
                                            mapperId = report.Value.reportId,
                                            propertyId = AttributesCache.GetAttributeId(module, report.Value.reportId),
                                            values = "[" + string.Join(", ", operationIdList.Where(t => AuditOperation.itemsById[ProductId].ContainsKey(t)).Select(t => "'" + AuditOperation.itemsById[ProductId][t].friendlyName + "'")) + "]"
                                        };
                                        DBService.Insert(valueMapping, false);
                                    }

                                }
                            }
                        }

                    }
                }
            } catch (Exception ex) {
                // Logging here keeps PrepareConfig going, so preparePropertyConfig still runs for
                // this table even after a failed report step.
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Writes one PropertyConfiguration per visible, non-deprecated attribute of item's model
        /// that is a mapped property. For each one it resolves the column's database type, any enum
        /// values, and whether the property is a default.
        /// </summary>
        private void preparePropertyConfig() {

            try {
                HashSet<int> propertyIds = new HashSet<int>();


                // Reads propertyList from every stored ReportConfiguration of this model,
                // including rows written earlier by prepareReportConfig.
                IList<string> selectedMods = DBService.GetSession().CreateQuery($"SELECT {nameof(ReportConfiguration.propertyList)} from {nameof(ReportConfiguration)} where {nameof(ReportConfiguration.persistentModel)}=:persistentModel").SetParameter("persistentModel", item.fullname).List<string>();

                foreach (var str in selectedMods) {
                    // Every run of digits counts as an id, so "[12,15,15]" adds 12 and 15 once
                    // each. Runs too large for int fail TryParse and are skipped.
                    foreach (Match match in Regex.Matches(str, @"\d+")) {
                        if (int.TryParse(match.Value, out int number)) {
                            propertyIds.Add(number);
                        }
                    }
                }

                // The static map is filled from the cache only while it is empty, and later
                // callers share it.
                if (IntelligentSqlComposer.JoinedSubClassPersistentNameToViewName.IsNullOrEmpty())
                    IntelligentSqlComposer.JoinedSubClassPersistentNameToViewName = CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName");


                // For joined-subclass models, inherited columns live in the base type's table.
                // Both values below describe that base table; for other models the name stays null
                // and every column is looked up in item.name.
                string tableNameWhereColumnExists = null;
                List<string> properties = new();
                // If no type is found for fullname, t is null and the later member accesses throw,
                // which the outer catch logs.
                Type t = ReportConfigCache.GetPersistentModelTypeForFullName(item.fullname);
                if (IntelligentSqlComposer.JoinedSubClassPersistentNameToViewName.ContainsKey(item.fullname)) {
                    tableNameWhereColumnExists = PersistentManager.NHibernatePersistentManager.GetTableName(t.BaseType);
                    properties = t.BaseType.GetProperties().Select(p => p.Name).ToList();
                }



                var attributesById = AttributesCache.GetAttributesesByIdMap(item.fullname);
                // Candidate names are the mapped properties plus the id properties. An attribute
                // whose name is in neither set gets no row.
                var modelProperties = PersistentManager.NHibernatePersistentManager.GetProperties(t).Concat(PersistentManager.NHibernatePersistentManager.GetIdProperties(ReportConfigCache.GetPersistentModelTypeForFullName(item.fullname)));



                foreach (var element in attributesById) {
                    // Attributes with showOrder 0 or -1, and deprecated ones, are left out.
                    if (!(element.Value.showOrder.EqualsAnyOf(0, -1)) && !element.Value.isDeprecated) {
                        if (modelProperties.Contains(element.Value.attributeName)) {
                            string displayName = element.Value.attributeDisplayName;
                            bool isEnum = false;
                            // The camel-case attribute name is converted to its underscore form,
                            // which is the column name matched in information_schema below.
                            string propName = StringUtil.CamelCaseToUnderscroreCase(element.Value.attributeName);
                            // A property is a default when any report of this model lists its
                            // attribute id.
                            bool isDefault = propertyIds.Contains(element.Value.attributeId);
                            string values = null;
                            string tableName = item.name;
                            if (tableNameWhereColumnExists != null) {
                                if (properties.Contains(element.Value.attributeName))
                                    tableName = tableNameWhereColumnExists;
                            }
                            // Table names are lowercased to match information_schema. When no
                            // column matches, dataType is null unless a branch below sets it.
                            string dataType = DBService.GetSession().CreateSQLQuery("SELECT data_type FROM information_schema.columns  where table_name=:tableName AND column_name=:columnName").SetParameter("tableName", tableName.ToLower()).SetParameter("columnName", propName).UniqueResult<string>();

                            // Transformers are checked in order: dataTransformationTypeString,
                            // then clientTransformer with an Enum prefix, then clientTransformer
                            // with a Flag prefix. Only the first matching prefix applies. The type
                            // name is the text between the first ':' and the next ',';
                            // "Enum:Some.Type,x" gives "Some.Type".
                            if (element.Value.dataTransformationTypeString.StartsWithAnyOf("Enum:")) {
                                var enumName = element.Value.dataTransformationTypeString.Split(':')[1].Split(',')[0];
                                var enumType = TypeUtil.GetType(enumName);
                                if (enumType != null) {
                                    // Values become the enum member names, so the column type is
                                    // reported as text regardless of how the column is stored.
                                    values = "[" + string.Join(",", enumType.GetEnumNames()) + "]";
                                    isEnum = true;
                                    dataType = "character varying";
                                }
                            }
                            else if (element.Value.clientTransformer.StartsWithAnyOf("Enum:")) {

                                var enumName = element.Value.clientTransformer.Split(':')[1].Split(',')[0];
                                var enumType = TypeUtil.GetType(enumName);
                                // As in the branch above, an unknown enum name leaves the
                                // attribute without values.
                                if (enumType != null) {
                                    values = "[" + string.Join(",", Enum.GetNames(enumType)) + "]";
                                    isEnum = true;
                                    dataType = "character varying";
                                }
                            } else if (element.Value.clientTransformer.StartsWithAnyOf("Flag") && element.Value.clientTransformer.Contains(":")) {
                                var enumName = element.Value.clientTransformer.Split(':')[1].Split(',')[0];
                                var enumType = TypeUtil.GetType(enumName);
                                if (enumType != null && enumType.IsEnum && enumType.GetCustomAttribute<FlagsAttribute>() != null) {
                                    var names = Enum.GetNames(enumType);
                                    values = "[" + string.Join(",", names) + "]";
                                    dataType = "character varying";
                                }
                            }

                            // A tenant-id identifier overrides the default flag and the type found
                            // above, even for an attribute no report lists.
                            if (element.Value.globalIdentifier != null && element.Value.globalIdentifier.Contains("o365.tenant:id")) {
                                isDefault = true;
                                dataType = "character varying";
                            }



                            // NFKC normalization folds compatibility characters, such as
                            // full-width letters, into their plain forms before quotes are
                            // stripped. GetPropertyDescription later matches AI answers against
                            // this stored name.
                            PropertyConfiguration propertyConfiguration = new() {
                                modelId = item.id,
                                propertyId = element.Value.attributeId,
                                name = displayName.Normalize(NormalizationForm.FormKC).Replace("'", ""),
                                nameInDbFormat = propName,
                                type = dataType,
                                isDefault = isDefault,
                                possibleValues = values,
                                category = item.category,
                                description = element.Value.attributeDescription,
                                isEnum = isEnum,
                            };

                            DBService.TryInsertOrUpdate(propertyConfiguration);
                        }
                    }
                }
            } catch (Exception ex) {
                // A failure on any attribute, including the information_schema lookup, ends the
                // loop for all remaining attributes of this table.
                Log.Exception(ex);
            }

        }


        /// <summary>
        /// Asks the AI host which model properties matter for a report, then asks for sample
        /// queries, pain points and labels, and stores them on reportConfig. Both id lists are read
        /// as strings. Except also removes duplicates: propertyList [12,15,15] with conditions [15]
        /// gives reportColumns ["12"].
        /// </summary>
        public static void PrepareSampleQueriesForReport(ReportConfiguration reportConfig) {

            try {

                using (ISession session = DBService.GetSession()) {
                    List<string> reportColumns = JsonConvert.DeserializeObject<List<string>>(reportConfig.propertyList).Except(JsonConvert.DeserializeObject<List<string>>(reportConfig.propertiesInCondition)).ToList();
                    List<string> filterColumns = JsonConvert.DeserializeObject<List<string>>(reportConfig.propertiesInCondition).ToList();

                    string persistentModel = reportConfig.persistentModel;
                    var modelId = session.CreateCriteria<TableConfiguration>().
                    Add(Restrictions.Eq(nameof(TableConfiguration.fullname), persistentModel)).
                    SetProjection(Projections.Property("id")).UniqueResult<int>();
                    // The report's own non-filter columns are always kept in the final column
                    // list.
                    IList<PropertyConfiguration> reportPropertiesDescription = session.CreateCriteria<PropertyConfiguration>().
                       Add(Restrictions.In("propertyId", reportColumns)).
                       Add(Restrictions.Eq("modelId", modelId)).List<PropertyConfiguration>();

                    // The candidates sent to the AI host are every property of the model except
                    // the easy-filter ones.
                    IList<PropertyConfiguration> remainingProperties = session.CreateCriteria<PropertyConfiguration>().
                        Add(Restrictions.Eq("modelId", modelId)).
                        Add(Restrictions.Not(Restrictions.In("propertyId", filterColumns))).List<PropertyConfiguration>();

                    // The AI answer refers to entries by index into this list, so its order must
                    // not change before the indices are resolved.
                    List<string> propertyStrings = remainingProperties.Select(p => p.name + " - " + p.description).ToList();

                    var requestBody = new Dictionary<string, object>();
                    requestBody["input"] = reportConfig.reportName + " : " + reportConfig.reportDescription;
                    requestBody["id"] = 0;
                    requestBody["doc_list"] = propertyStrings;
                    requestBody["filterValue"] = 20;

                    string response = HttpUtil.Post(WebSiteLink.aiHost + "/localgpt/api", null, null, requestBody, "application/json; utf-8");

                    // The reply must be a JSON object whose "result" key holds a list of indices.
                    // A null reply makes deserialization throw, which the catch logs.
                    Dictionary<string, List<int>> responseDictionary = JsonConvert.DeserializeObject<Dictionary<string, List<int>>>(response.ToString());

                    List<string> suggestedQueryProperties = new List<string>();

                    if (responseDictionary != null && responseDictionary.TryGetValue("result", out List<int> result)) {
                        // Indices outside the list are dropped. The report's columns come first,
                        // followed by the chosen entries not already present. For example, columns
                        // [A, B] with indices [2, 0], where entry 2 is C and entry 0 is A, give
                        // [A, B, C].
                        var intermediateResult = result.Where(index => index >= 0 && index < propertyStrings.Count).Select(index => propertyStrings[index]).ToList();
                        var remainingPropertyColumns = reportPropertiesDescription.Select(pi => pi.name + " - " + pi.description);
                        suggestedQueryProperties = remainingPropertyColumns.Union(intermediateResult.Except(remainingPropertyColumns)).ToList();
                    }

                    string action = "NaturalLanguageQuery";
                    string reportInfo = $"\nReport Name : {reportConfig.reportName}\n\nReport Description : {reportConfig.reportDescription} " +
                        $"\n\nReport Column info (name - description): \n" + $"{string.Join("\n", suggestedQueryProperties)}\n";

                    var numbers = ReportConfigCache.Get(reportConfig.reportId).easyFilterConfigIds;
                    // Uses each filter's display name and falls back to the raw filter value when
                    // that name is null.
                    var attributeNames = numbers.Select(filter => AttributesCache.GetAttributeInfo(reportConfig.reportId, filter).attributeDisplayName ?? filter).ToList();

                    reportInfo += "\nEasy filter used for the report: " + string.Join(", ", attributeNames) + " \n";
                    reportInfo = "<reportInfo>" + reportInfo + "</reportInfo>";

                    Dictionary<string, object> sampleQueryResponse = GetResponse.AsJson(action, reportInfo);

                    // A reply carrying the "error!@#" key is treated as a failure and nothing is
                    // saved. Otherwise "queries", "painPoints" and "labels" must all be present,
                    // or the indexer throws and the catch logs it.
                    if (sampleQueryResponse != null && sampleQueryResponse.Any()) {
                        if (!sampleQueryResponse.ContainsKey("error!@#")) {
                            reportConfig.aiSuggestedQueries = JsonConvert.SerializeObject(GetResponse.ParseResponseToList(sampleQueryResponse["queries"].ToString()));
                            reportConfig.painPoints = GetResponse.ParseResponseToList(sampleQueryResponse["painPoints"].ToString());
                            reportConfig.labels = GetResponse.ParseResponseToList(sampleQueryResponse["labels"].ToString());
                            // Newly generated content is marked as not verified.
                            reportConfig.isActionVerified = false;
                            DBService.Update(reportConfig);
                        }
                    }
                }

            } catch (Exception ex) {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Sends the "name - description" lines of every report of this model to the AI host as one
        /// prompt. Each returned value is stored as the table's description and written to
        /// configDirectory/AIConfig/TableConfig/&lt;id&gt;.txt. When several keys come back, each
        /// value overwrites the previous one, so the last one is kept.
        /// </summary>
        public static void UpdateTableDescription(TableConfiguration tableInfo) {
            try {

                List<string> reportList = new();

                IList<ReportConfiguration> reports =
                    DBService.GetSession().CreateCriteria<ReportConfiguration>().Add(
                    Restrictions.Eq(nameof(ReportConfiguration.persistentModel), tableInfo.fullname)).List<ReportConfiguration>();

                foreach (var item in reports)
                    reportList.Add(item.reportName + " - " + item.reportDescription);

                Log.Info(reportList.ToJsonString());
                string prompRef = "Create a concise table description in 2 lines that summarizes the following report descriptions: [" + reportList.ToJsonString() + "]. \nEnsure the description accurately captures the essence of the table, highlighting its key aspects, and remains concise and readable. \n<sample Format>\n{\"description\":\" \" }\n</sample Format>";


                var reportDescResult = inference(prompRef, true);
                // inference returns an empty dictionary on failure, so the loop body simply does
                // not run and nothing is updated.
                if (reportDescResult != null) {
                    foreach (var item in reportDescResult) {
                        using (ISession session = DBService.GetSession()) {
                            // The id is interpolated into the HQL, while the description text is
                            // bound as a parameter.
                            string tableQuery = $"update {nameof(TableConfiguration)} set {nameof(TableConfiguration.description)} = :description where {nameof(TableConfiguration.id)} = {tableInfo.id}";
                            session.CreateQuery(tableQuery).SetParameter("description", item.Value).ExecuteUpdate();
                        }

                        string folderPath = System.IO.Path.Combine(Zalmevan.ProductCore.AppEnvironment.Plugins.Plugin.Office365.configDirectory, "AIConfig", "TableConfig");

                        DirectoryUtil.CreateDirectoryIfNotExist(folderPath);



                        // Single quotes are removed in the file copy only; the database keeps the
                        // text as returned.
                        FileUtil.WriteText($"{folderPath}\\{tableInfo.id}.txt", item.Value.Replace("'", ""), false);
                    }
                }

            } catch (Exception ex) {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Splits the list into consecutive chunks of chunkSize items, with a shorter final chunk:
        /// 60 items with size 25 give 25, 25 and 10. An empty list gives no chunks. chunkSize must
        /// be positive, because with 0 the outer loop never advances.
        /// </summary>
        static List<List<T>> SplitList<T>(List<T> sourceList, int chunkSize) {
            List<List<T>> chunks = new List<List<T>>();

            for (int i = 0; i < sourceList.Count; i += chunkSize) {
                List<T> chunk = new List<T>(chunkSize);
                for (int j = i; j < Math.Min(i + chunkSize, sourceList.Count); j++) {
                    chunk.Add(sourceList[j]);
                }
                chunks.Add(chunk);
            }

            return chunks;
        }
        /// <summary>
        /// Requests AI descriptions for a table's properties in batches of 25, ordered by
        /// propertyId. The options narrow the set to default properties, to rows still lacking
        /// descriptionFromAI, or to one propertyId. With persist set, each answer is written back
        /// by property name and the row's verification flags are cleared.
        /// </summary>
        public static void GetPropertyDescription(TableConfiguration tableInfo, bool persist = false, bool includeAllCol = true, bool onlyProcessNull = false, long propertyId = 0) {

            Dictionary<string, object> response = new Dictionary<string, object>();

            try {

                var selectProperties = DBService.GetSession().CreateCriteria<PropertyConfiguration>().Add(
                   Restrictions.Eq(nameof(PropertyConfiguration.modelId), tableInfo.id)).AddOrder(Order.Asc(nameof(PropertyConfiguration.propertyId)));

                if (onlyProcessNull) {
                    selectProperties.Add(Restrictions.IsNull(nameof(PropertyConfiguration.descriptionFromAI)));
                }

                if (propertyId != 0) {
                    selectProperties.Add(Restrictions.Eq(nameof(PropertyConfiguration.propertyId), propertyId));
                }


                var pluginName = tableInfo.fullname.Split('.');

                // Takes the second dot-separated segment of fullname, but only when it is one of
                // the two plugin names checked. Otherwise it stays null and is omitted from the
                // payload.
                string pluginname = (pluginName.Length > 1 && (pluginName[1] == "Office365" || pluginName[1] == "ActiveDirectory")) ? pluginName[1] : null;

                if (!includeAllCol)
                    selectProperties.Add(Restrictions.Eq(nameof(PropertyConfiguration.isDefault), true));

                var pConfigList = (List<PropertyConfiguration>)selectProperties.List<PropertyConfiguration>();

                List<List<PropertyConfiguration>> chunks = SplitList(pConfigList, 25);

                foreach (var chunk in chunks) {
                    var propertyData = new
                    {
                        category = tableInfo.description,
                        pluginName = pluginname,
                        moduleName = tableInfo.category,
                        properties = chunk.Select(value => new
                        {
                            name = value.name,
                            possibleValues = string.IsNullOrEmpty(value.possibleValues) ? null : value.possibleValues
                        }).ToList()
                    };


                    var propertySettings = new JsonSerializerSettings {
                        Formatting = Formatting.Indented, // prittly print
                        NullValueHandling = NullValueHandling.Ignore //to ignore null value
                    };

                    string jsonPayload = JsonConvert.SerializeObject(propertyData, propertySettings);
                    jsonPayload = "<TableInfo>\n" + jsonPayload + "\n</TableInfo>";

                    Log.Info(jsonPayload);
                    // The response is replaced on every chunk. Without persist, answers are
                    // neither stored nor returned.
                    response = GetResponse.AsJson("PropertyDescription", jsonPayload);
                    if (persist) {
                        if (response != null) {
                            foreach (var pair in response) {
                                using (ISession session = DBService.GetSession()) {
                                    // Rows are matched by stored display name within this model,
                                    // so every property sharing a name gets the same description.
                                    // An answer key that differs from the stored name, for example
                                    // by a quote, updates nothing.
                                    string query = $"update {nameof(PropertyConfiguration)} set {nameof(PropertyConfiguration.descriptionFromAI)} = :descriptionFromAI, {nameof(PropertyConfiguration.isVerified)} = false, {nameof(PropertyConfiguration.isXlsEntryMade)} = false  where {nameof(PropertyConfiguration.name)} = :propertyName and {nameof(PropertyConfiguration.modelId)}={tableInfo.id}";
                                    session.CreateQuery(query).SetParameter("descriptionFromAI", pair.Value.ToString()).SetParameter("propertyName", pair.Key.Trim()).ExecuteUpdate();
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Log.Exception(ex);
            }
            finally {
                if (!onlyProcessNull && persist) {
                    // When persisting, runs once more with onlyProcessNull set, so that only properties whose
                    // descriptionFromAI is still null are sent again. That second pass never
                    // recurses, because onlyProcessNull is true. The retry runs from finally, so
                    // it still happens when the first pass throws.
                    GetPropertyDescription(tableInfo, persist, includeAllCol, true, propertyId);
                }
            }
        }

        /// <summary>
        /// Posts the prompt and returns the first brace pair that contains no nested braces, parsed
        /// as string pairs after newlines are removed. For example, the reply 'text
        /// {"description":"X"} more' gives {"description":"X"}. With no match, an error or a null
        /// reply, the result is an empty dictionary, never null.
        /// </summary>
        public static Dictionary<string, string> inference(string prompt, bool IsTableDescription) {

            try {
                string response = HttpUtil.Post(WebSiteLink.aiHost + "/home/api", null, null, new Dictionary<string, object>() { { "input", prompt }, { "IsTableDescription", IsTableDescription } }, "application/json; utf-8");

                Match match = Regex.Match(response, @"\{([^{}]*)\}");
                if (match.Success) {
                    string? jsonPart = match.Value;
                    Log.Info("Extracted JSON: " + jsonPart);
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonPart.Replace("\n", ""));

                }
            } catch (Exception ex) {
                Log.Exception(ex);
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Inserts one TableConfiguration per model name of the workload, with ids continuing from
        /// startValue. For example, startValue 100 and three models give ids 101, 102 and 103. The
        /// increment runs first inside each guarded block, so a model whose insert fails still uses
        /// up an id.
        /// </summary>
        public static void test(int startValue, WorkloadType type) {
            try {
                foreach (var item in GetReportsForWorkload(type)) {
                    ExceptionUtil.Try(() => {
                        TableConfiguration tableConfiguration = new();
                        tableConfiguration.id = ++startValue;
                        tableConfiguration.className = item;
                        tableConfiguration.name = PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(item)).ToLower();
                        DBService.Insert(tableConfiguration, false);
                    });

                }
            } catch (Exception ex) {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Collects the distinct persistentModel names of cached reports for the workload, sorted
        /// with the default string comparer. Because the order is stable, test assigns the same ids
        /// for the same cache content. This method has no exception handling of its own.
        /// </summary>
        public static List<string> GetReportsForWorkload(WorkloadType type) {

            HashSet<string> modelNames = new HashSet<string>();
            foreach (var pModel in ReportConfigCache.reportsById) {
                foreach (var report in pModel.Value) {
                    if (report.Value.workloadType == (int)type) {
                        modelNames.Add(report.Value.persistentModel);
                    }
                }
            }

            var modelNamesArray = modelNames.OrderBy(item => item).ToList();

            return modelNamesArray;
        }
    }

}
