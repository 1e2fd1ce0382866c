/*
 * Turns a user's natural-language request into SQL for a report, then merges that SQL with the
 * report's NHibernate criteria to get the query that actually runs. GetSqlFromModelTemp posts the
 * request to the AI service. It then rewrites enum, flag, tenant and event literals in the
 * returned SQL through sqlEnumHandler. An instance built from that SQL sorts its SELECT list into
 * plain and function columns with HandleAliasNames and lifts out one nested SELECT with
 * subQueryHandler. It can compile a dynamic model for computed columns (PrepareDynamicTable) and
 * rewrite the user's column preferences (UpdateSelectedColumnList). Instances wait in the static
 * cache under a Guid until GetReportData combines them with criteria SQL into modifiedSql, and
 * PrepareTextResponse later answers from the fetched rows and records usage.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.ReportBuildingBlocks;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using NHibernate.Linq;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.AI
{
    /// <summary>
    /// Holds the state of one AI query. The column lists are filled by HandleAliasNames and read by
    /// GenerateMappingQuery, PrepareDynamicTable and UpdateSelectedColumnList, so HandleAliasNames
    /// has to run before those. Instances made with the parameterless constructor, as subqueries
    /// are, have no column lists or propertyCache.
    /// </summary>
    public class IntelligentSqlComposer
    {
        public virtual long profileId { get; set; }
        public virtual int reportId { get; set; }
        /// <summary>
        /// Sent to the AI response service as queryId and to the audit service as id.
        /// </summary>
        public virtual int queryId { get; set; }
        public virtual string persistentModel { get; set; }
        public virtual Type persistentModelType { get; set; }
        /// <summary>
        /// Set by PrepareTextResponse, either to a fixed message or to the service's answer with
        /// newlines turned into &lt;br&gt;.
        /// </summary>
        public virtual string responseAsText { get; set; }
        /// <summary>
        /// The AI SQL. HandleAliasNames, subQueryHandler and HandleSubClassMapping each rewrite it
        /// in place, so its text depends on which of them have already run.
        /// </summary>
        public virtual string rawSql { get; set; }

        /// <summary>
        /// Final SQL assembled by GetReportData from the criteria SQL and rawSql, with any
        /// _SUBQUERY_ placeholder already expanded.
        /// </summary>
        public virtual string modifiedSql { get; set; }

        /// <summary>
        /// The model type compiled by PrepareDynamicTable; UpdateSelectedColumnList uses it instead
        /// of persistentModelType when hasAggregateFunc is true.
        /// </summary>
        public virtual Type DynamicType { get; set; }

        /// <summary>
        /// Function columns such as COUNT(id) AS Total. Each carries the alias in underscore
        /// lower-case form, the column type read from query metadata, and castPart for re-emitting
        /// it in the SELECT.
        /// </summary>
        public List<ColumnInfo> DynamicColumnInfo { get; set; }
        /// <summary>
        /// Plain columns exactly as written before any AS, for example user_name.
        /// UpdateSelectedColumnList looks each one up in propertyCache.
        /// </summary>
        public List<ColumnInfo> normalColumnInfo { get; set; }
        /// <summary>
        /// Set by HandleAliasNames as soon as one SELECT item matches the function-call pattern. It
        /// switches GenerateMappingQuery to selecting only the listed columns.
        /// </summary>
        public virtual bool hasAggregateFunc { get; set; }
        
        /// <summary>
        /// Guid.Empty means no nested SELECT was extracted; otherwise GetReportData expands
        /// _SUBQUERY_ with the cached entry under this id.
        /// </summary>
        public virtual Guid subQueryId { get; set; } = Guid.Empty;
        
        public virtual bool isSubQuery { get; set; }
        /// <summary>
        /// WHERE tail built by GetReportData when rawSql has its own WHERE: the criteria condition,
        /// AND, then the AI condition in parentheses.
        /// </summary>
        public virtual string conditionClause { get; set; }
 
        /// <summary>
        /// Number of rows on the current page; it picks the response branch in PrepareTextResponse
        /// and is sent to the audit service.
        /// </summary>
        public virtual int fetchedRows { get; set; }
        public virtual int seqQueryCount { get; set; }
        //Indicate the query parameter count
        public virtual object[] parameters { get; set; }
        /// <summary>
        /// Remaining allowance read after usage is recorded; 0 when UpdateResourceUsage returns
        /// false.
        /// </summary>
        public virtual int remainingUsage { get; set; }
        /// <summary>
        /// Maps the underscore form of every model property name to the property name. It is built
        /// once in the constructor from the report's model type.
        /// </summary>
        public virtual Dictionary<string,string> propertyCache { get; set; }
        /// <summary>
        /// Static and shared by every request, keyed by Guid. AddToCache overwrites an existing
        /// entry, and GetReportData reads from it and stores back to it.
        /// </summary>
        public static Dictionary<Guid, IntelligentSqlComposer> cache = new Dictionary<Guid, IntelligentSqlComposer>();
        public static string tablePrefix = "ai_config_";
        
        /// <summary>
        /// Display name given to every dynamic model registered by PrepareDynamicTable.
        /// </summary>
        public static string customDisplayName = "AI Generated Data";
        private static string TestingConfig =  AppConfig.ReadConfig<string>("aiConfig");
        
        /// <summary>
        /// Describes one SELECT item. Plain columns use only name and isDistinct; function columns
        /// use name, dataType and castPart.
        /// </summary>
        public class ColumnInfo
        {
            public string name { get; set; }
            public Type dataType { get; set; }
            /// <summary>
            /// True when the bare column name appeared in a SELECT DISTINCT list.
            /// GenerateMappingQuery lists such columns in DISTINCT ON(...).
            /// </summary>
            public bool isDistinct { get; set; }
            /// <summary>
            /// The original expression plus " AS " plus the underscore alias, for example COUNT(id)
            /// AS total, pasted back into the mapped SELECT.
            /// </summary>
            public string castPart { get; set; }
        }

        /// <summary>
        /// Column name to CLR type from DBService.GetQueryMetadata. It is filled once, at the first
        /// function column, and then reused.
        /// </summary>
        Dictionary<string, Type> mapperInfo = new Dictionary<string, Type>();

        public IntelligentSqlComposer()
        {
            
        }
        /// <summary>
        /// Resolves the model type from reportId, not from the persistentmodel string, which is
        /// only stored. Both column lists start empty so HandleAliasNames can append to them.
        /// </summary>
        public IntelligentSqlComposer(long profileId, int reportId, string persistentmodel, int queryId, string sql, int queryCount)
        {
            this.profileId = profileId;
            this.queryId = queryId;
            seqQueryCount = queryCount;
            this.reportId = reportId;
            
            persistentModel = persistentmodel;
            persistentModelType = ReportConfigCache.GetPersistentModelTypeForFullName(ReportConfigCache.GetPersistentModel(reportId));
            rawSql = sql;
            propertyCache = GetPropertyInfo(persistentModelType);
            normalColumnInfo = new List<ColumnInfo>();
            DynamicColumnInfo = new List<ColumnInfo>();
            
        }

        /// <summary>
        /// Reads the result-column metadata of the given SQL and replaces mapperInfo with it.
        /// </summary>
        private void prepareMapper(string query) => mapperInfo = DBService.GetQueryMetadata(query);

        /// <summary>
        /// Rewrites rawSql so plain columns lose their aliases and function columns take an
        /// underscore alias. It records both kinds in the column lists. For SELECT DISTINCT
        /// user_name AS Owner FROM t ORDER BY Owner, the result is SELECT DISTINCT user_name FROM t
        /// ORDER BY user_name, user_name goes into normalColumnInfo and is marked distinct.
        /// DISTINCT is dropped during parsing and put back at the end.
        /// </summary>
        public void HandleAliasNames()
        {
            string tempRawSql = rawSql;
            List<ColumnInfo> dynamicColumnInfo = new List<ColumnInfo>();

            List<string> distinctColumns = new List<string>();
            
            // The lazy (.+?) stops at the first FROM, so only the outer column list is read when a
            // FROM appears later in the query.
            string distinctSelectPattern = "\\bSELECT\\s+DISTINCT\\s+(.+?)\\s+FROM\\b";
            Match distinctSelectMatch = Regex.Match(tempRawSql, distinctSelectPattern, RegexOptions.IgnoreCase);

            if (distinctSelectMatch.Success)
            {
                string columnsString = distinctSelectMatch.Groups[1].Value.Trim();
                // Keeps the first space-separated token of each comma piece, so "user_name AS
                // Owner" contributes user_name. These tokens are later compared with plain column
                // names.
                distinctColumns.AddRange(columnsString.Split(',').Select(c => c.Split(' ').First().Trim()).ToList());
                // DISTINCT is removed here so the general pattern below captures the bare column
                // list; it is restored after the loop.
                tempRawSql = Regex.Replace(tempRawSql, "\\bSELECT\\s+DISTINCT\\b", "SELECT", RegexOptions.IgnoreCase);

            }
            
            string selectPattern = $@"\b{Regex.Escape("SELECT")}\b(.*?)\b{Regex.Escape("FROM")}\b";
            Match selectMatch = Regex.Match(tempRawSql, selectPattern, RegexOptions.IgnoreCase);
          
            
            if (selectMatch.Success)
            {
                string columnsString = selectMatch.Groups[1].Value.Trim();
                // Splits the column list on commas that are outside one level of parentheses, so
                // "a, COALESCE(b, c) AS d" yields "a" and "COALESCE(b, c) AS d".
                string[] selectedClause = Regex.Matches(columnsString, @"((?:[^,(]+|\([^)]*\))+)")
                    .Cast<Match>().Select(m => m.Value.Trim()).ToArray();

                // Matches any identifier followed by a parenthesised argument list, so LOWER(name)
                // follows the same path as COUNT(id).
                string agregatePattern = @"[a-zA-Z_][a-zA-Z_0-9]*\([^)]+\)";
                
                foreach(var clause in selectedClause)
                {
                    // A bare * ends the scan, and no later item in the list is recorded.
                    if (clause.Equals("*")) break;
                    // Uses the last " AS ", so in CAST(x AS int) AS y the split falls before y and
                    // not inside the CAST.
                    int index = clause.LastIndexOf(" AS ", StringComparison.OrdinalIgnoreCase);

                    // Extract the column alias after the last occurrence of " AS "
                    if (index != -1)
                    {
                        string column = clause.Substring(0, index).Trim();
                        string aliasName = clause.Substring(index + " AS ".Length).Trim();
                        // Underscore lower-case form of the alias. It becomes the column name used
                        // in the rewritten SQL, the metadata lookup and the dynamic model.
                        string columnName = aliasName.SpaceSeparatedToCamelCase().CamelCaseToUnderscroreCase().ToLower();
                        bool isAggregate = Regex.IsMatch(column, agregatePattern, RegexOptions.IgnoreCase);
                        
                        if (!isAggregate) 
                        {
                            normalColumnInfo.Add(new ColumnInfo { name = column });
                            // First swaps the whole "expr AS alias" item for the bare expression.
                            // The next line then replaces any remaining whole-word use of the
                            // alias, for example in ORDER BY.
                            tempRawSql = tempRawSql.Replace(clause, column);
                            
                            tempRawSql = tempRawSql.ReplaceWholeWord(aliasName,column);

                        }
                        else
                        {
                            // The view map is loaded lazily from CacheManager while it is empty;
                            // HandleSubClassMapping shares the same static map.
                            if (JoinedSubClassPersistentNameToViewName.IsNullOrEmpty())
                                JoinedSubClassPersistentNameToViewName =
                                    CacheManager.Get<Dictionary<string,string>>("JoinedSubClassPersistentNameToViewName");
                            // For models mapped to a view, the table name is swapped for the view
                            // name before the metadata query runs, so types are read from the
                            // view.
                            if (JoinedSubClassPersistentNameToViewName.ContainsKey(persistentModelType.FullName))
                            {
                                var newModel = JoinedSubClassPersistentNameToViewName[persistentModelType.FullName].ToLower();
                                var tableNameOfModel = PersistentManager.NHibernatePersistentManager.GetTableName(persistentModelType).ToLower();
                                tempRawSql = tempRawSql.Replace(tableNameOfModel, newModel);
                            }
                            
                            // Plain text replacement, so every occurrence of the alias text, not
                            // only whole words, becomes the underscore name.
                            tempRawSql = tempRawSql.Replace(aliasName, columnName);
                            
                            // Metadata is read from the SQL as rewritten up to this point. Later
                            // function columns reuse it, so the lookup on the next line throws
                            // KeyNotFoundException when a name is missing from that first result.
                            if (!mapperInfo.Any()) prepareMapper(tempRawSql);
                            dynamicColumnInfo.Add(new ColumnInfo() { name = columnName,dataType = mapperInfo[columnName],castPart = column+" AS "+columnName});
                            hasAggregateFunc = true;
                            
                         
                        }
                        
                    }
                    else
                    {
                        normalColumnInfo.Add(new ColumnInfo { name = clause });
                        
                    }
                }

                // The function-column list is replaced as a whole, while plain columns were
                // appended to normalColumnInfo.
                DynamicColumnInfo = dynamicColumnInfo;
            }

            if (distinctColumns.Count>0)
            {
                // Every whole-word SELECT in the text gets DISTINCT again, not only the first one.
                tempRawSql = Regex.Replace(tempRawSql,"\\bSELECT\\b","SELECT DISTINCT",RegexOptions.IgnoreCase);
                // A plain column is distinct only when its name equals one of the first tokens
                // collected from the DISTINCT list.
                normalColumnInfo.ForEach(c => c.isDistinct = distinctColumns.Contains(c.name));
            }
            rawSql = tempRawSql;
        }

        /// <summary>
        /// With more than one row it gives a fixed pointer to the report. With one row it posts the
        /// row's visible values, keyed by attribute display name, to the AI response service and
        /// shows the returned text. With no rows it posts result null. Any exception is only
        /// logged, so responseAsText and remainingUsage keep their earlier values.
        /// </summary>
        public void PrepareTextResponse<T>(PagedList<T> pagedList)
        {
            
            try
            {
                fetchedRows = pagedList.CurrentItemsSize;
                if (fetchedRows > 1) responseAsText = "Please find the requested details in the report.";
                else
                {
                    dynamic val = new ExpandoObject();
                    long userId = AppAuthenticator.GetLoggedInUserId();
                    val.queryId = queryId;
                    // Uses the same user offset and config type that UpdateSelectedColumnList
                    // writes, so only the columns chosen there are sent to the service.
                    var validIds = ProfiledReportAttributesCache.TryGetForUser(userId + 100, 1, ProfiledAttributesConfigTypes.Report, reportId).Select(p=>p.attributeId).ToList();
                    val.result = fetchedRows.Equals(1)
                        ? pagedList.CompactItems.First().Where(x => validIds.Contains(x.Key))
                                .ToDictionary(x => AttributesCache.GetAttributeDisplayName(x.Key),x=>x.Value).ToJsonString(false)
                        : null;
                    string appHosturl = WebSiteLink.aiHost + "/response/api";
                    var obj = HttpUtil.Post(appHosturl,postData:val,contentType:"application/json; utf-8");
                    // The service answers with a JSON string; newlines are turned into <br> for
                    // HTML display.
                    responseAsText = JsonConvert.DeserializeObject<string>(obj).Replace("\n","<br>");
                }

                // Audit metrics are posted only in dev mode, and any failure there is logged by
                // the surrounding catch.
                if (AppConfig.IsDevMode) AuditMetrics();

                // Usage is recorded first. Only when that returns true is the remaining limit for
                // this class and the current product read.
                remainingUsage = ResourceManager.UpdateResourceUsage<IntelligentSqlComposer>() ? (int)ConfigurationProfile.CpiLicenseInfo.CheckResourceLimit(typeof(IntelligentSqlComposer).FullName, 0, MicroserviceContext.GetCurrentContext().GetCurrentProductId()) : 0; 

            }
            catch (Exception ex)
            {
                
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Posts the query id, row count, account flags, installation id and seqQueryCount to the
        /// audit endpoint. The response is not used, and exceptions reach the caller.
        /// </summary>
        public void AuditMetrics()
        {
            var auditLogServiceUrl = WebSiteLink.aiHost +"/auditMetrics/api";

                Account account = AccountManager.GetLoggedInUserAccount();
                
                var payload = new Dictionary<string, object>
                     {
                         { "id", queryId },
                         {"fetchedRows",fetchedRows},
                         { "isSuperAdmin", account.isSuperAdmin},
                         {"accountId",account.id},
                         {"InstallationId",ProductSettings.Get().installationId},
                         {"SeqQueryCount",seqQueryCount}
                         
                     };
                
                var res = HttpUtil.Post(auditLogServiceUrl, postData: payload,
                    contentType: "application/json; utf-8");
        }

        /// <summary>
        /// Keys are the underscore form of each property name. When two properties share the same
        /// key, the first stays and the later one is only logged.
        /// </summary>
        private static Dictionary<string, string> GetPropertyInfo(Type type)
        {
            Dictionary<string, string> propertyInfo = new Dictionary<string, string>();
            // Get the properties of the model type
            PropertyInfo[] properties = type.GetProperties();

            // Iterate over the properties
            foreach (PropertyInfo property in properties)
            {
                if (propertyInfo.ContainsKey(property.Name.CamelCaseToUnderscroreCase())) Log.Info("duplicated:"+property.Name);
                else propertyInfo.Add(property.Name.CamelCaseToUnderscroreCase(), property.Name);
            }

            return propertyInfo;
        }

        /// <summary>
        /// Finds the first parenthesised SELECT, allowing one level of inner parentheses, and
        /// replaces it in rawSql with _SUBQUERY_. The inner text, stripped of its outer
        /// parentheses, is cached under a new Guid as a subquery of the same model. GetReportData
        /// later puts the expanded subquery back in place of the placeholder.
        /// </summary>
        public void subQueryHandler()
        {
            string pattern = @"\(\s*SELECT\s*([^()]|(\([^)]*\)))*\)";
            Regex regex = new Regex(pattern);

            // Match the regular expression pattern against the input query
            Match match = regex.Match(rawSql);

            // Check if a match was found
            if (match.Success)
            {
                // Extract the nested query
                string nestedQuery = match.Value;
                
                // The count 1 limits the replacement to that first match, so any later nested
                // SELECT stays in the text.
                rawSql = regex.Replace(rawSql,"_SUBQUERY_",1);
                
               Guid id = Guid.NewGuid();
                
                subQueryId = id;
                
                AddToCache(id,new IntelligentSqlComposer(){rawSql = StringUtil.ExtractTextBetween(nestedQuery,'(',')',false).First(),isSubQuery = true,persistentModelType = persistentModelType });
            }
        }

        /// <summary>
        /// Rewrites literal conditions into stored ids. Enum names become their int value, flag
        /// names become bit tests, and tenant and event names become ids. For example, status =
        /// 'Active' with Active = 2 becomes status = 2, and perms = 'Read' for a flag with Read = 4
        /// becomes perms &amp; 4 &gt;= 1, while != gives perms &amp; 4 = 0. Only quoted single
        /// values are translated; parenthesised IN lists are kept unless they belong to tenant_id
        /// or event columns.
        /// </summary>
        public static string sqlEnumHandler(Dictionary<string,string> responseobj)
        {
            var sqlquery = responseobj["sql"];

            // reportid must be present and numeric in the response; int.Parse throws otherwise.
            string persistentModel = ReportConfigCache.GetPersistentModel(int.Parse(responseobj["reportid"]));
            
            // Regular expression pattern to match conditions in the SQL query
            string pattern = @"(\w+)\s*(=|!=|IN|NOT IN)\s*('([^']*)'|(\([^)]+\)))";

            // Find all matches of conditions in the query
            MatchCollection matches = Regex.Matches(sqlquery, pattern);
            // Set while scanning a column with flag values, so the flag conversion after that
            // column's loop uses that column's flag type.
            Type enumType  = null;
            // List to store properties retrieved from the database
            var properties = new Dictionary<string,List<string>>();
            // Both replacement maps are keyed by the literal text alone, so the same literal on
            // two columns gets one shared replacement.
            var propertiesAfterReplaceEnum = new Dictionary<string, int>();
            var propertiesAfterReplaceFlag = new Dictionary<string, long>();
            
            // Only one tenant id and one event id are kept; when several literals match, the last
            // one seen wins.
            int? tenantValue = null;
            int? eventId = null;
            
            // Iterate over the matches (conditions)
            foreach (Match match in matches)
            {
                // Extract the property name and value from the condition
                string propertyName = match.Groups[1].Value;
                string operatorr = match.Groups[2].Value;
                // Group 4 is a quoted literal without quotes. A parenthesised list goes to group
                // 5, so the value recorded for it is null.
                string conditionValues = match.Groups[4].Success ? match.Groups[4].Value : null;
                string propertyValue = match.Groups[5].Success ? match.Groups[5].Value : null;
                // Add the property name to the list
                if (!properties.ContainsKey(propertyName))
                {
                    properties[propertyName] = new List<string>();
                }

                properties[propertyName].Add(conditionValues);
        
            }


            // With no matching conditions the SQL comes back unchanged and no database query is
            // made.
            if (properties.Count == 0) return sqlquery;
            // Each result row is an object[] in the order property_name, enum_type, is_Enum; the
            // loop below relies on that order.
            var getEnums = (
                $"select property_name,enum_type,is_Enum from {PersistentManager.NHibernatePersistentManager.GetTableName(typeof(AIEnumConfig))} where property_name IN(:propertyNames) and persistent_model=:persistentModel");
                
                var session = DBService.GetSession(false);
                var enumPropertiesList = session.CreateSQLQuery(getEnums)
                    .SetParameterList("propertyNames", properties.Keys.ToList())
                    .SetParameter("persistentModel", persistentModel)
                    .List();
                // Iterate over the database properties list
                foreach (var kvp in properties)
                {
                    // Extract the property name and value from the list item

                    List<string> propertiesToBeReplacedWithFlags = new List<string>();
                    foreach (var value in kvp.Value)
                    {
                        // Null entries come from parenthesised lists and are not translated.
                        if (value == null) continue;
                        // A failed tenant lookup returns 0, so the condition becomes tenant_id =
                        // 0.
                        if (kvp.Key.Equals("tenant_id")) tenantValue = GetTenantId(value);
                        if (kvp.Key.EqualsAnyOf("operation_id","event_id")) eventId = GetEventId(value);
                        foreach (var dt in enumPropertiesList)
                        {

                            var enumArr = (dt as Object[]);
                            if (kvp.Key.Equals(enumArr[0]))
                            {
                                // is_Enum true means a plain enum that becomes its int value;
                                // false means a flag enum that becomes a bit mask.
                                if ((bool)enumArr[2])
                                {
                                    // Parsing ignores case. An unknown name makes Enum.Parse
                                    // throw, and nothing in this method catches it.
                                    propertiesAfterReplaceEnum[value] = (int)Enum.Parse(Type.GetType(enumArr[1].ToString()), value, true);
                                }
                                else
                                {
                                    propertiesToBeReplacedWithFlags.Add(value);
                                    enumType = Type.GetType(enumArr[1].ToString());
                                }
                            }

                        }

                       

                    }
                    if (propertiesToBeReplacedWithFlags.Count > 0)
                    {
                        foreach (var filterspro in propertiesToBeReplacedWithFlags)
                        {
                            propertiesAfterReplaceFlag[filterspro] = GetFlagValues(filterspro, enumType);
                        }
                    }

                }
                // The second pass uses the same pattern and checks, in order, flag, enum, tenant
                // and event, and otherwise keeps the original text.
                var newquery = Regex.Replace(sqlquery, pattern, match =>
                {
                    string propertyName = match.Groups[1].Value;
                    string operatorr = match.Groups[2].Value;
                    string conditionValues = match.Groups[4].Success ? match.Groups[4].Value : null;
                    string propertyValue = match.Groups[5].Success ? match.Groups[5].Value : null;
                    //if exist in flag
                    if (conditionValues != null && propertiesAfterReplaceFlag.ContainsKey(conditionValues))
                    {
                        return operatorr.Equals("=")
                            ? $"{propertyName} & {propertiesAfterReplaceFlag[conditionValues]} >= 1"
                            : $"{propertyName} & {propertiesAfterReplaceFlag[conditionValues]} = 0";
                    }
                    else if (conditionValues != null && propertiesAfterReplaceEnum.ContainsKey(conditionValues))

                        return $"{propertyName} {operatorr} {propertiesAfterReplaceEnum[conditionValues]}";
                    
                    else if (tenantValue.HasValue && propertyName.Equals("tenant_id"))
                    {
                        // This applies to any tenant_id condition, including one with a
                        // parenthesised list, because only the column name is checked.
                        return $"{propertyName} {operatorr} {tenantValue}";
                    }
                    else if (eventId.HasValue && propertyName.EqualsAnyOf("operation_id","event_id"))
                    {
                        return $"{propertyName} {operatorr} {eventId}";
                    }
                    else return match.Value; // If property not found in database list, keep the original value
                });
                
                return newquery;

        }

        /// <summary>
        /// Enum.Parse also accepts a comma-separated list of names and combines them, so "Read,
        /// Write" with Read = 1 and Write = 4 gives 5. The value is widened through the enum's
        /// underlying type to long.
        /// </summary>
        private static long GetFlagValues(string value,Type flagType)
        {
            // Convert the string to the flag type
            object flagValue = Enum.Parse(flagType, value, true);

            // Get the underlying type (e.g., byte or long) of the flag type
            Type underlyingType = Enum.GetUnderlyingType(flagType);

            // Convert the flag value to the underlying type
            object convertedValue = Convert.ChangeType(flagValue, underlyingType);

            // Cast the converted value to long
            long longValue = Convert.ToInt64(convertedValue);

            return longValue;
        }

        /// <summary>
        /// Builds a friendly-name to operation-id map for the current product on first use and
        /// keeps it in the static auditOperationToId. When a friendly name repeats, the first one
        /// stays. An unknown product or name is logged and gives 0.
        /// </summary>
        private static int GetEventId(string eventName)
        {
            
            try
            {
                int productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
                if (!auditOperationToId.ContainsKey(productId))
                {
                    auditOperationToId[productId] = new Dictionary<string, int>();
                    foreach (var val in AuditOperation.itemsById[productId])
                    {
                        if (!auditOperationToId[productId].ContainsKey(val.Value.friendlyName))
                            auditOperationToId[productId].Add(val.Value.friendlyName,val.Value.operationId);
                    
                    }
                
                }
                return auditOperationToId[productId][eventName];
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return 0;
            }
        }

        /// <summary>
        /// Looks up a tenant id by its friendly name; any failure, including no matching row, is
        /// logged and gives 0.
        /// </summary>
        static int GetTenantId(string tenantName)
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    return session.CreateSQLQuery(
                        "SELECT tenant_id FROM office365_tenant_info WHERE tenant_friendly_name=:tenantName")
                        .SetParameter("tenantName", tenantName).UniqueResult<int>();
                }

            }catch (Exception e)
            {
                Log.Exception(e);
                return 0;
            }
        }

        /// <summary>
        /// Creates and registers a new model class for the query. It is built from the report
        /// model's properties plus one property per function column. The original attributes are
        /// copied under the new class name, and a ReportConfig for this reportId pointing to that
        /// class is stored. Any exception is logged and stops the remaining steps.
        /// </summary>
        public void PrepareDynamicTable()
        {
            try
            {
                // A new sequence number per call gives every generated class a distinct full name.
                string dynamicClassFullName = Constants.DynamicClassesNamespace + ".DynamicClass" +
                                              SequenceIdGenerator.GetNext<PersistentModelRelation>().ToString();
                ViewInfo viewInfo = new ViewInfo("mytable", dynamicClassFullName);
                PropertyInfo[] properties = this.persistentModelType.GetProperties(
                    BindingFlags.Public | BindingFlags.Instance);
                int idProperties = 0;

                var idPropertiesDetails = new Dictionary<string, PropertyDetails>();
                var normalPropertiesDetails = new Dictionary<string, PropertyDetails>();

                foreach (PropertyInfo propertyInfo in properties)
                {
                    string propertyNameInDb = propertyInfo.Name.CamelCaseToUnderscroreCase();

                    // The counter makes only the first property GetProperties returns the id
                    // property; all the others become normal properties.
                    idProperties++;
                    if (idProperties<2) idPropertiesDetails.Add(propertyInfo.Name,new PropertyDetails(propertyInfo.Name,propertyInfo.PropertyType));
                    else normalPropertiesDetails.Add(propertyInfo.Name,new PropertyDetails(propertyInfo.Name,propertyInfo.PropertyType));

                }

                foreach (var dynamicColumn in DynamicColumnInfo)
                {
                    // Dictionary.Add throws when a function column's name equals an existing
                    // property name.
                    normalPropertiesDetails.Add(dynamicColumn.name,new PropertyDetails(dynamicColumn.name,dynamicColumn.dataType));
                }
                viewInfo.idPropertiesDetails = idPropertiesDetails;
                viewInfo.normalPropertiesDetails = normalPropertiesDetails;
                Log.Info("Call from ISC"+dynamicClassFullName);

                var attributesDetails = AttributesCache.GetAttributesesByIdMap(this.persistentModelType.FullName).Values;
                foreach (var attributeInfo in attributesDetails)
                {
                    string propertyNameInDb = attributeInfo.attributeName.CamelCaseToUnderscroreCase();

                    Attributes attributes = new Attributes()
                    {
                        attributeId = (int)AttributeAssigner.getAttributeId(dynamicClassFullName,attributeInfo.attributeName),
                        persistentModel = dynamicClassFullName,
                        attributeName = attributeInfo.attributeName,
                        width = attributeInfo.width,
                        showOrder = normalColumnInfo.Any(x=>x.name.Equals(propertyNameInDb))?attributeInfo.showOrder:0,
                        attributeDisplayName = attributeInfo.attributeDisplayName,
                        inputType = attributeInfo.inputType,
                        dataType = attributeInfo.dataType,
                        defaultStaticOptionsPropertyName = attributeInfo.defaultStaticOptionsPropertyName,
                        clientTransformer =attributeInfo.clientTransformer
                        
                    }; 
                    DBService.Insert(attributes);
                }
                
                foreach (var columnInfo in DynamicColumnInfo)
                {
                    // Input type, data type and default options are derived from the column's CLR
                    // type through AttributesCache.
                    var attribute =
                        AttributesCache.GetAttributeType(TableInfo.GetPropertyType(null, tmpPropertyType: columnInfo.dataType), null);
                    Attributes attributes = new Attributes()
                    {
                        attributeId = (int)AttributeAssigner.getAttributeId(dynamicClassFullName,columnInfo.name),
                        persistentModel = dynamicClassFullName,
                        attributeName = columnInfo.name,
                        width = 200,
                        showOrder = 1,
                        attributeDisplayName = ((columnInfo.name).UnderscoreToCamelCase()).CamelCaseToSpaceSeparated(),
                        inputType = attribute["inputType"],
                        dataType = attribute["dataType"],
                        defaultStaticOptionsPropertyName = attribute["defaultStaticOptionsPropertyName"]
                      
                    }; 
                        DBService.Insert(attributes);
                }
               
                PersistentModelSourceGenerator codeGenerator = new PersistentModelSourceGenerator(viewInfo);
                CompilerHelper compilerHelper = new CompilerHelper();
                Assembly generatedAssembly = compilerHelper.Compile(viewInfo.GetLatestAssemblyName(),
                    codeGenerator.GenerateCurrentSourceCode(), "", false, false, true);
                // A failed compile is only logged, and execution continues to the type lookup
                // below.
                if (generatedAssembly == null)
                {
                    Log.Error("Error in schema finding ");
                }
                
                   long profileId = AppAuthenticator.GetLoggedInUserId();
                
                    // The compiled class is found by its full name; the result also becomes
                    // DynamicType and is used to load attributes.
                    Type persistentModelType =
                        ReportConfigCache.GetPersistentModelType(viewInfo.persistentModelName);
                    viewInfo.persistentModelType = persistentModelType;
                   var type =  persistentModelType;
                   DynamicType = persistentModelType;
                   PersistentModelInfo.Add(new PersistentModelInfo()
                   {
                       name = viewInfo.persistentModelName,
                    displayName =customDisplayName
                   });

                   AttributesCache.Load(persistentModelType,viewInfo.persistentModelName);
                   AttributesCache.LoadAttributeFromDb(viewInfo.persistentModelName,type);
                   // Registers the dynamic model for this report under the same user offset used
                   // by PrepareTextResponse and UpdateSelectedColumnList.
                   ReportConfig reports = new ReportConfig()
                    {
                        reportId = reportId,
                        persistentModel = dynamicClassFullName,
                        profileId = profileId + 100,
                        packName = "Free"
                    };

                    ReportConfigCache.Put(reports);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                
            }
        }

        /// <summary>
        /// True while the licence's remaining limit for this class is above zero.
        /// </summary>
        public static bool CheckLimitAvailable()
        {
            var remainingUsage = (int)ConfigurationProfile.CpiLicenseInfo.CheckResourceLimit(
                typeof(IntelligentSqlComposer).FullName);
           return remainingUsage > 0;
        }
        //Exient query limit
        public static object GetLimitInfo()
        {
            // Stays empty when no resource or usage tracker exists. Otherwise, a limit of 50 with
            // 12 used gives availableUsage 50 and remainingUsage 38.
            var limitInfo = new Dictionary<string, object>();
            var resource = ResourceManager.Get(typeof(IntelligentSqlComposer).FullName);
            if (resource != null)
            {
                var usageTracker = ResourceUsageTracker.Get(resource.profileId);
                if (usageTracker != null)
                {
                    limitInfo["availableUsage"] = usageTracker.limitUsage;
                    limitInfo["remainingUsage"] = usageTracker.limitUsage- usageTracker.usageCount;
                }
            }

            return limitInfo;
        }
        
        /// <summary>
        /// Posts the user's text, report id, model name and installation id to the AI endpoint. The
        /// answer must be a JSON object of strings with at least sql and reportid. In dev mode the
        /// raw answer is also written to Aisql.txt under the config root.
        /// </summary>
        public static Dictionary<string,string> GetSqlFromModelTemp(string userQuery,string persistentModel = null,int? reportId = null, GlobalSearchConfig moduleFilter = null)
        {
            string appHosturl = WebSiteLink.aiHost +"/home/api";
            var obj = new Dictionary<string, object>() { { "input", userQuery}};
            obj["report"] = reportId;
            obj["model"] = persistentModel;
            obj["installationId"] = ProductSettings.Get().installationId;
            var response = HttpUtil.Post(appHosturl, postData: obj, contentType:"application/json; utf-8");
            Dictionary<string,string> responseobj = JsonConvert.DeserializeObject<Dictionary<string,string>>(response);
          
            if (AppConfig.IsDevMode) FileUtil.WriteText(ProductFolder.configRoot + "\\Aisql.txt", response,false);
            // One trailing semicolon is removed so that later clauses can be appended to the SQL.
            if (!string.IsNullOrEmpty(responseobj["sql"]) && responseobj["sql"].EndsWith(";"))
            {

                responseobj["sql"] = responseobj["sql"].Substring(0,
                    responseobj["sql"].Length - 1);
               
            }
            
            responseobj["sql"]  =  sqlEnumHandler(responseobj);
            return responseobj;

        }
        
        /// <summary>
        /// Inserts or overwrites the entry for id, so a repeated id keeps only the latest instance.
        /// </summary>
        public static void AddToCache(Guid id,IntelligentSqlComposer obj)
        {
            if (cache.ContainsKey(id))
            {
                cache[id] = obj;
            }
            else
            {
                cache.Add(id,obj);
            }
        }

       /// <summary>
       /// Maps a model's full name to a view name. It is loaded from CacheManager when empty and
       /// read by HandleAliasNames and HandleSubClassMapping.
       /// </summary>
       internal static Dictionary<string, string> JoinedSubClassPersistentNameToViewName = new Dictionary<string, string>();
        /// <summary>
        /// Clears the user's saved columns for the report and saves a new ordered list: plain
        /// columns first, then function columns, with priorities 1, 2, 3 and so on. Each plain
        /// column name must be a key of propertyCache; otherwise the indexer throws before anything
        /// is saved.
        /// </summary>
        public void UpdateSelectedColumnList()
        {
            long profileId = AppAuthenticator.GetLoggedInUserId();
            //clear list
            var priorityList = new List<Dictionary<string,object>>();
            int priority = 0;
            int totalColumns = normalColumnInfo.Count + DynamicColumnInfo.Count;
            ProfiledReportAttributesCache.ResetUserPreference(profileId + 100, 1, ProfiledAttributesConfigTypes.Report,reportId);
            // Attributes of function columns exist only on the dynamic model, so that model is
            // used whenever hasAggregateFunc is set.
            var modelName = hasAggregateFunc ? DynamicType.FullName : persistentModelType.FullName;
            // A single selected column gets width 750, for example one COUNT column alone; with
            // two or more, the width is 0.
            int defaultWidth = totalColumns.Equals(1) ? 750 : 0;
            foreach (ColumnInfo columnInfo in normalColumnInfo)
            {
                var columnName = propertyCache[columnInfo.name.Trim()];
                
                var attributeInfo = Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributeInfoByName(modelName, columnName);
                
                var each = new Dictionary<string,object>
                {
                    ["attributeId"] = attributeInfo.attributeId,
                    ["priority"] = ++priority,
                    ["sortBy"] = 0,
                    ["width"] = defaultWidth
                };
                priorityList.Add(each);
            }
            
           
            
            foreach (ColumnInfo columnInfo in DynamicColumnInfo)
            {
                
                var attributeInfo =Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributeInfoByName(modelName,columnInfo.name.Trim());
                var each = new Dictionary<string,object>
                {
                    ["attributeId"] = attributeInfo.attributeId,
                    ["priority"] = ++priority,
                    ["sortBy"] = 0,
                    ["width"] = defaultWidth
                };
                priorityList.Add(each);
            }

            try
            {
                ProfiledReportAttributesCache.Put(profileId + 100, 1, 10, reportId, priorityList, reportId, reportId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }


        }
        /// <summary>
        /// Combines the criteria SQL with the cached AI SQL. If the criteria part is "this_ WHERE
        /// this_.tenant_id = :p0" and rawSql is "SELECT ... FROM files WHERE size &gt; 10 GROUP BY
        /// owner", the result is "SELECT &lt;mapping&gt; FROM files this_ WHERE this_.tenant_id =
        /// :p0 AND (size &gt; 10) GROUP BY owner". ORDER BY clauses from both parts follow at the
        /// end.
        /// </summary>
        public static IntelligentSqlComposer GetReportData(ICriteria criteria, Guid id)
        {

            criteria.SetProjection(Projections.ProjectionList());
            // Throws KeyNotFoundException when id was never added to the cache.
            var obj = cache[id];
            var baseQuery = obj.CriteriaTransformer(criteria);
            var baseQuery2 = obj.rawSql;
            
            // ORDER BY is cut off both strings before GROUP BY is cut off rawSql. Since ORDER BY
            // comes last, the GROUP BY text taken afterwards no longer includes it.
            var orderClause =
                StringUtil.CombineValuesAfterPrefix("ORDER BY",new List<string>(){ExtractAndRemoveClause(ref baseQuery, "ORDER BY"),ExtractAndRemoveClause(ref baseQuery2,"ORDER BY")});
           var groupByClause =ExtractAndRemoveClause(ref baseQuery2, "GROUP BY");
           // Subqueries keep their own select list, because they have no column lists to build a
           // mapping from.
           if (!obj.isSubQuery) obj.ApplyMappingQueryToSelect(ref baseQuery2);
           if(Regex.IsMatch(baseQuery2,@"\bWHERE\b",RegexOptions.IgnoreCase))
           {
               // Splits at the first WHERE only, so the criteria condition comes first and the AI
               // condition is wrapped in parentheses after AND.
               var splittedQuery = new Regex(@"\bWHERE\b", RegexOptions.IgnoreCase).Split(baseQuery2, 2);
               obj.conditionClause = baseQuery+" AND ("+splittedQuery[1].Trim()+")";
               obj.modifiedSql = splittedQuery[0].Trim()+" "+obj.conditionClause+" ";
           }
           else
           {
               obj.modifiedSql = baseQuery2 +" "+ baseQuery;
           }

           if (groupByClause != null) obj.modifiedSql += " " + groupByClause;
           if (orderClause != null) obj.modifiedSql += " " + orderClause;

           // The subquery is built recursively with the same criteria, so the criteria's
           // conditions are also added inside the nested query.
           if (obj.subQueryId != Guid.Empty) obj.modifiedSql = obj.modifiedSql.Replace("_SUBQUERY_", "( "+ GetReportData(criteria, obj.subQueryId).modifiedSql+" )");
            
           AddToCache(id,obj);
           return obj;
        }

        /// <summary>
        /// Replaces the text between the first "SELECT " and the next " FROM" with the generated
        /// column mapping.
        /// </summary>
        void ApplyMappingQueryToSelect(ref string sql)
        {
            string selectClausePattern = @"(?<=SELECT\s)(.*?)(?=\sFROM)";
            Regex selectClauseRegex = new Regex(selectClausePattern, RegexOptions.IgnoreCase);
            sql = selectClauseRegex.Replace(sql, GenerateMappingQuery(persistentModelType), 1);
        }
        /// <summary>
        /// Cuts from the first case-insensitive occurrence of clause to the end of sql. For "...
        /// GROUP BY a ORDER BY b" and "ORDER BY", it returns "ORDER BY b" and leaves "... GROUP BY
        /// a". It returns null and leaves sql unchanged when the clause is absent.
        /// </summary>
        static string ExtractAndRemoveClause(ref string sql, string clause)
        {
            int clauseIndex = sql.IndexOf(clause, StringComparison.OrdinalIgnoreCase);
            if (clauseIndex != -1)
            {
                string extractedClause = sql.Substring(clauseIndex).Trim();
                sql = sql.Substring(0, clauseIndex).Trim();
                return extractedClause;
            }

            return null;
        }
        
        /// <summary>
        /// Lists the mapped id and other properties as "column AS \"Property\"" so rows map back to
        /// model properties. With function columns, only properties whose underscore form is a
        /// plain selected column are kept, then each castPart is added. Distinct columns give a
        /// prefix such as DISTINCT ON(user_name).
        /// </summary>
        public string GenerateMappingQuery(Type type)
        {
            List<string> selectClause = new List<string>();
            List<string> properties = new List<string>();

            string distinctPart = string.Join(", ", normalColumnInfo.Where(c => c.isDistinct).Select(c => c.name));
            string distinctClausePart = string.IsNullOrEmpty(distinctPart) ? "" : "DISTINCT ON(" + distinctPart + ") ";

            properties.AddRange(PersistentManager.NHibernatePersistentManager.GetIdProperties(type).ToList());
            properties.AddRange(PersistentManager.NHibernatePersistentManager.GetProperties(type).ToList());

            foreach (string property in properties)
            {
                string propertyNameInDb = property.CamelCaseToUnderscroreCase();

                if (hasAggregateFunc) { if (normalColumnInfo.Any(x=>x.name.Equals(propertyNameInDb)))selectClause.Add(property.CamelCaseToUnderscroreCase() + " AS \"" + property +"\"");}
                else selectClause.Add(property.CamelCaseToUnderscroreCase() + " AS \"" + property +"\"");
            }

            if (DynamicColumnInfo.Count > 0)
            {
                foreach (var columnInfo in DynamicColumnInfo)
                {
                  selectClause.Add(columnInfo.castPart);  
                }
            }
            
            string mappingQuery = distinctClausePart + string.Join(",", (selectClause));

            return mappingQuery;
        }
  
        /// <summary>
        /// For models mapped to a view, it removes a single inner join from the criteria SQL and
        /// renames the joined alias to the parent alias. It also replaces the parent table name in
        /// rawSql with the view name. The pattern requires the join to be followed directly by
        /// WHERE; otherwise both strings stay unchanged.
        /// </summary>
        public string HandleSubClassMapping(string query)
        {
            //Resolve JOIN for sub classses of Report.

            if (JoinedSubClassPersistentNameToViewName.IsNullOrEmpty())
                JoinedSubClassPersistentNameToViewName =
                    CacheManager.Get<Dictionary<string,string>>("JoinedSubClassPersistentNameToViewName");
            if (JoinedSubClassPersistentNameToViewName.ContainsKey(persistentModelType.FullName))
            {
                string pattern = @"FROM\s+(\S+)\s+(\S+)\s+inner\s+join\s+(\S+)\s+(\S+)\s+on\s+([^\s]+(?:\s*=\s*[^\s]+(?:\s*and\s*[^\s]+(?:\s*=\s*[^\s]+)*)*)*)\s+WHERE";
                Match match = Regex.Match(query,pattern);
                if (match.Success)
                {
                    var parentTableAlias = match.Groups[2].Value;
                    var joinedTableAlias = match.Groups[4].Value;
                    var joinedCondition = match.Groups[5].Value;

                    // After the join text is removed, every remaining use of the joined alias
                    // points to the parent alias, and the TenantId column is renamed to Tenant_id.
                    query = query.Replace($"inner join {match.Groups[3].Value} {joinedTableAlias} on {joinedCondition}",
                        "").Replace(joinedTableAlias, parentTableAlias).Replace(parentTableAlias+".TenantId",parentTableAlias+".Tenant_id");
                    rawSql = rawSql.Replace(match.Groups[1].Value,JoinedSubClassPersistentNameToViewName[persistentModelType.FullName]
                        ,StringComparison.OrdinalIgnoreCase);
                }
            
            }
            
            return query;
        }
        /// <summary>
        /// Generates the SQL NHibernate would run for the criteria, using the first implementor of
        /// its entity. Positional parameters are renamed and the text is passed through
        /// HandleSubClassMapping. It returns the text from the first "this_" followed by
        /// whitespace, meaning the root alias after the table name, or null when none is found.
        /// </summary>
        public string CriteriaTransformer(ICriteria criteria)
        {
         
            var impl = (CriteriaImpl)criteria;
            var session = impl.Session;
            var sessionFactory = session.Factory;
            string[] implementors = sessionFactory.GetImplementors(impl.EntityOrClassName);

            NHibernate.Loader.Criteria.CriteriaLoader loader = new NHibernate.Loader.Criteria.CriteriaLoader(
            (NHibernate.Persister.Entity.IOuterJoinLoadable)sessionFactory.GetEntityPersister(implementors[0]),
            sessionFactory,
            impl,
            implementors[0],
            session.EnabledFilters);
            // Only non-null values are kept, and they are stored for the caller in parameters.
            parameters = loader.Translator.GetQueryParameters().NamedParameters
                .Where(x => x.Value.Value != null).Select(x=>x.Value.Value).ToArray();
          var regex = new Regex(@"\?"); 
            var sql = loader.SqlString.ToString(); int count = 0;
	        // Each ? is numbered in order of appearance, so "a = ? and b = ?" becomes "a = :p0 and
	        // b = :p1".
	        sql = regex.Replace(loader.SqlString.ToString(),
                  m => $":p{count++}");

	        
            sql = HandleSubClassMapping(sql);

            
            var pattern = Regex.Escape("this_") + @"\s(.*)"; 
                var match = Regex.Match(sql, pattern);
                if (match.Success) return match.Value;
                else return null ;
        }

        /// <summary>
        /// Inserts one TableConfiguration per distinct persistent model, grouped by workload type.
        /// For each type the id counter jumps by 1000 and then rises by one per new model. For
        /// example, three models in the first type get ids 1001 to 1003, and the next type starts
        /// at 2004. A failure on one report is logged and the loop continues.
        /// </summary>
        public static void Test()
        {
            var implementors = new List<string>();
            int productId = 0;
            int excludeAuditProductIdStartBoundary = 1000;
            foreach (WorkloadType secretType in Enum.GetValues(typeof(WorkloadType)))
            
            {
                productId += excludeAuditProductIdStartBoundary;
                foreach (var report in ReportConfigCache.reportsById[0].Values)
                {
                    try
                    {
                        if (report.workloadType == (int)secretType)
                        {
                            // A model shared by several reports or types is inserted only once,
                            // under the first type in which it appears.
                            if (implementors.Contains(report.persistentModel))
                            {
                                Log.Info("cache already added");
                                continue;
                            }

                            implementors.Add(report.persistentModel);

                            var tblConfig = new TableConfiguration()
                            {
                                id = ++productId,
                                fullname = report.persistentModel,
                                className = report.classType.Name,
                                name = PersistentManager.NHibernatePersistentManager.GetTableName(report.classType).ToLower(),
                                category = Enum.GetName(typeof(WorkloadType), report.workloadType)
                            };

                            DBService.Insert(tblConfig);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }

                }
            }
          
        }

        /// <summary>
        /// Per product id, maps audit operation friendly names to operation ids; GetEventId fills
        /// it lazily.
        /// </summary>
        internal static Dictionary<int, Dictionary<string, int>> auditOperationToId = new Dictionary<int, Dictionary<string, int>>();
    }
}
