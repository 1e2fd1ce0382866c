/*
 * Builds process-wide static caches of database mapping metadata at startup. It maps NHibernate
 * entity classes to tables, reads PostgreSQL row-count statistics, and splits each public view
 * definition from information_schema by text to find its tables, aliases, column aliases, join
 * conditions and non-null join operands. init runs the loaders in a fixed order because later
 * steps read earlier results: view parsing consults tableNameToClassType, and
 * LoadJoinConditionCache reads joinConditionsForViews, tableNamesWithTheirAliasNames and
 * viewRealNameFromAliasName. Parsing uses keyword splits (FROM, JOIN, ON, AND, OR, AS) and regexes
 * rather than a SQL parser, and per-view failures are logged so the remaining views still load.
 */
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine;

public class MetadataCollector
{
    /// <summary>
    /// Entity type per mapped table name; keys are lower-cased by getPersistantClassMetaData.
    /// </summary>
    public static Dictionary<string, Type> tableNameToClassType = new();

    /// <summary>
    /// Reverse of tableNameToClassType, keyed by the entity's full type name.
    /// </summary>
    public static Dictionary<string, string> classNameToTableName = new();

    /// <summary>
    /// Per relation name: when the count was read and the sum of live and dead tuples. It is
    /// concurrent because getTableStatistics reads and writes it after startup.
    /// </summary>
    public static ConcurrentDictionary<string, (DateTime, long)> tableStatistics = new();

    /// <summary>
    /// View name to a map from each select-list column's alias (or bare column name) to a two-item
    /// list: the prefix before the dot as written in the view, and the source column.
    /// </summary>
    public static Dictionary<string, Dictionary<string, List<string>>> viewsAliasColumnNamesWithTableNameAndRealColumnName = new();

    /// <summary>
    /// View name to a map from each alias used in its FROM and JOIN clauses to the real table name.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> tableNamesWithTheirAliasNames = new();

    /// <summary>
    /// View name to a map whose key is the two joined table names, ordered by string.Compare and
    /// joined with a comma, and whose value is every condition text from their ON clauses with
    /// spaces removed.
    /// </summary>
    public static Dictionary<string, Dictionary<string, List<string>>> joinConditionsForViews = new();

    /// <summary>
    /// View name to the set of table prefixes seen on dotted columns in its select lists.
    /// </summary>
    public static Dictionary<string, HashSet<string>> TablesUsedInViews = new();

    /// <summary>
    /// View name to a map keyed by real table name concatenated directly with the source column,
    /// giving the column's alias in the view.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> viewRealColumnNamesWithTheirAliasColumnName = new();

    /// <summary>
    /// Filled by addTablesUsedByViewsAndViceVersa: class name of a base table to the full type
    /// names of views that use it.
    /// </summary>
    public static Dictionary<string, HashSet<string>> tableNameToViewsName = new();

    /// <summary>
    /// View full type name to class names of the tables it reads; it is filled with the same values
    /// as viewNameToTablesFullName.
    /// </summary>
    public static Dictionary<string, HashSet<string>> viewNameToTablesName = new();

    public static Dictionary<string, HashSet<string>> viewNameToTablesFullName = new();

    /// <summary>
    /// View class name (or the view name when no class is found) to a map from column alias to
    /// source column name.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> viewRealNameFromAliasName = new();

    /// <summary>
    /// Class name of a view to its FROM clause text, after parentheses, newlines and semicolons
    /// have been removed.
    /// </summary>
    public static Dictionary<string, string> viewQuery = new();

    public static Dictionary<string, Dictionary<string, string>> viewQueryConditions = new();

    /// <summary>
    /// Class name of a view to a map from real table name to the table-prefixed operands of its
    /// join conditions.
    /// </summary>
    public static Dictionary<string, Dictionary<string, HashSet<string>>> viewNotNullAttributes = new();

    /// <summary>
    /// Class name of a view to entity full name to entity property to the view property that the
    /// join chain links it to.
    /// </summary>
    public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> persistentViewLinkedColumn = new();

    /// <summary>
    /// View type to entity pair key "A|B" to the sorted, "|"-joined view attributes to view
    /// attribute to "propertyOfA|propertyOfB".
    /// </summary>
    public static Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> ViewMappedSourceAttributeCombinations = new();

    /// <summary>
    /// View type to source entity to view attribute to the source property it maps to.
    /// </summary>
    public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> viewToSourceAllPrimaryAttributesMap = new();

    /// <summary>
    /// Maps SQL comparison operator text to the matching ComparisonOperator value.
    /// </summary>
    public static Dictionary<string, ComparisonOperator> operatorMapping = new()
    {
        { "<>", ComparisonOperator.NOT_EQ },
        { "=", ComparisonOperator.EQ },
        { ">", ComparisonOperator.GT },
        { ">=", ComparisonOperator.GT_EQ },
        { "<", ComparisonOperator.LT },
        { "<=", ComparisonOperator.LT_EQ }
    };

    public MetadataCollector() { }

    /// <summary>
    /// The order matters: view parsing needs tableNameToClassType from the first step, and
    /// LoadJoinConditionCache reads the caches that LoadMetaDetaFOrViews fills.
    /// </summary>
    public static void init()
    {
        getPersistantClassMetaData();
        LoadMetaDetaFOrViews();
        addTablesUsedByViewsAndViceVersa();
        LoadTableStatistics();
        LoadJoinConditionCache();
    }

    /// <summary>
    /// Fills tableNameToClassType and classNameToTableName from every class NHibernate has mapped;
    /// each persister is cast to AbstractEntityPersister to read its table name.
    /// </summary>
    public static void getPersistantClassMetaData()
    {
        var classMetadata = DBService.GetSession().SessionFactory.GetAllClassMetadata();
        foreach (var pair in classMetadata)
        {
            var className = pair.Key;
            var metadata = pair.Value as NHibernate.Persister.Entity.AbstractEntityPersister;
            // Lower-casing makes the keys match the lower-case relation names that PostgreSQL
            // reports for unquoted identifiers in its catalog views.
            var tableName = metadata.TableName.ToLower();
            var returnedClass = metadata.EntityType.ReturnedClass;
            tableNameToClassType[tableName] = returnedClass;
            classNameToTableName[returnedClass.FullName] = tableName;
        }
    }

    /// <summary>
    /// Seeds tableStatistics for every user table in one query, so getTableStatistics rarely needs
    /// its own per-table query. Grouping and ordering do not change the result, because every row
    /// is written into a dictionary.
    /// </summary>
    public static void LoadTableStatistics()
    {
        using var session = DBService.GetSession();
        var query = session.CreateSQLQuery(@"select relname, n_live_tup, n_dead_tup
from pg_stat_user_tables
group by relname, n_live_tup, n_dead_tup
order by n_live_tup, n_dead_tup  desc");
        var result = query.List();
        foreach (object[] row in result)
        {
            // The count stored is live plus dead tuples. For example, 120 live and 5 dead tuples
            // are stored as 125, stamped with the current time.
            tableStatistics[row[0].ToString()] = (DateTime.Now, Convert.ToInt64(row[1]) + Convert.ToInt64(row[2]));
        }
    }

    /// <summary>
    /// Returns the cached row count and re-reads it with getRowCount when it is stale. A zero count
    /// is re-read once it is older than 10 minutes, and any other count once it is older than one
    /// day. For example, 0 read 11 minutes ago is refreshed, 500 read 2 hours ago is kept, and 500
    /// read 25 hours ago is refreshed. A table not yet cached is always read.
    /// </summary>
    public static long getTableStatistics(string tableName)
    {
        // fetch the rowcount from database if not any records found in now
        if (tableStatistics.ContainsKey(tableName))
        {
            (DateTime, long) statisticItem = tableStatistics[tableName];
            if (statisticItem.Item2 == 0 && statisticItem.Item1.AddMinutes(10) < DateTime.Now)
            {
                statisticItem = (DateTime.Now, getRowCount(tableName));
            }
            // fetch the rowcount from database it the stored statistics is one day before
            else if (statisticItem.Item1.AddDays(1) < DateTime.Now)
            {
                statisticItem = (DateTime.Now, getRowCount(tableName));
            }
            // The entry is written back even when it did not change, so the return below always
            // reads the current tuple.
            tableStatistics[tableName] = statisticItem;
        }
        else
        {
            tableStatistics[tableName] = (DateTime.Now, getRowCount(tableName));
        }
        return tableStatistics[tableName].Item2;
    }

    /// <summary>
    /// Returns live plus dead tuples for one relation, matched exactly on relname. A name with no
    /// row in pg_stat_user_tables, such as a view, gives 0.
    /// </summary>
    public static long getRowCount(string tableName)
    {
        using var session = DBService.GetSession();

        var query = session.CreateSQLQuery(@"select  n_live_tup, n_dead_tup
from pg_stat_user_tables where relname = :p1 ").SetParameter("p1", tableName);
        var rows = query.List();
        if (rows.Count > 0)
        {
            var rowItem = rows[0] as object[];
            return Convert.ToInt64(rowItem[0]) + Convert.ToInt64(rowItem[1]);
        }
        return 0;
    }

    /// <summary>
    /// Runs two passes over every public view definition. The first splits each definition on FROM
    /// and JOIN to record aliases, join conditions, non-null operands, the FROM text and linked
    /// columns. The second splits it on SELECT to map column aliases to their source table and
    /// column.
    /// </summary>
    public static void LoadMetaDetaFOrViews()
    {
        try
        {
            var viewName = "";
            // Both catalog queries use the same filter and ORDER BY table_name, so position count
            // pairs each definition with its view name. This holds only while the two lists keep
            // the same length and order.
            var viewQuery = "select view_definition from information_schema.views   where table_schema = 'public' and table_name !='office365_do_directory_role_member_view' order by table_name";
            var metaDataResults = DBService.GetSession().CreateSQLQuery(viewQuery).List<string>().ToList();
            viewQuery = "select table_name from information_schema.views   where table_schema = 'public' and table_name != 'office365_do_directory_role_member_view' order by table_name";
            var metaDataViewNames = DBService.GetSession().CreateSQLQuery(viewQuery).List<string>().ToList();
            string[] viewsToParse = new string[] { "FROM" };
            var count = 0;
            foreach (string data in metaDataResults)
            {
                try
                {
                    Dictionary<string, string> tempTableAliasNames = new();
                    Dictionary<string, List<string>> TempJoinConditions = new();
                    Dictionary<string, HashSet<string>> TempNotNullAttributes = new();
                    viewName = metaDataViewNames[count];
                    // Replaces a function call around one argument with that argument. For
                    // example, "lower(a.name)" becomes "a.name" and "lower((a.id)::text)" becomes
                    // "(a.id)::text".
                    string pattern = @"\b\w+\(\s*(\(([^()]+)\)::\w+|([^()]+))\s*\)";
                    string modifiedQuery = Regex.Replace(data, pattern, "$1");
                    // Piece 0 is the select list and piece 1 runs from the first FROM onward;
                    // nested queries add more pieces, but only pieces 0 and 1 are read below.
                    string[] parsedPQuery = modifiedQuery.Split(viewsToParse, StringSplitOptions.None);
                    // Class name of the view; when it is null or empty, the per-class caches
                    // further down are skipped for this view.
                    var tableName = CommonUtils.getClassNameFromTableName(viewName, true);
                    Dictionary<string, string> tempAttributes = new();
                    // tempAttributes maps the view entity's underscore-form column names to
                    // property names, and it stays empty when the view has no mapped class.
                    if (tableNameToClassType.ContainsKey(viewName))
                        LoadAttributeNameWithCamelCase(tableNameToClassType[viewName], tempAttributes);
                    // Index 0, the select list, keeps its parentheses because it is split on
                    // commas later.
                    for (int index = 1; index < parsedPQuery.Length; index++)
                    {
                        // removes braces
                        parsedPQuery[index] = parsedPQuery[index].Replace("(", "");
                        parsedPQuery[index] = parsedPQuery[index].Replace(")", "");
                        parsedPQuery[index] = parsedPQuery[index].Replace("\n", "");
                        parsedPQuery[index] = parsedPQuery[index].Replace(";", "");
                    }
                    // LEFT, RIGHT and FULL JOIN are listed whole so those keywords are consumed
                    // with JOIN and do not remain in the preceding piece.
                    string[] joinConditions = { "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "JOIN" };
                    var tempJoins = parsedPQuery[1].Split(joinConditions, StringSplitOptions.None);
                    // Piece 0 of the join split is the first table, for example "users u": the
                    // first token is the table and the second, unless it is WHERE, is its alias. A
                    // duplicate alias makes Add throw, and the per-view catch logs it.
                    var temptableJoins = tempJoins[0].Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    var tempTableName = temptableJoins[0].Replace(" ", "");
                    if (temptableJoins.Length > 1)
                    {
                        if (!temptableJoins[1].Replace(" ", "").Equals("WHERE"))
                        {
                            tempTableAliasNames.Add(temptableJoins[1].Replace(" ", ""), temptableJoins[0].Replace(" ", ""));
                            tempTableName = temptableJoins[0].Replace(" ", "");
                        }
                    }
                    // flag skips the first piece, which holds the FROM table already handled
                    // above.
                    bool flag = true;
                    foreach (string temp in tempJoins)
                    {
                        if (flag)
                        {
                            flag = false;
                            continue;
                        }
                        // Cuts off any WHERE clause, then splits on ON: the first part is "table
                        // alias" and the rest are conditions.
                        string pre = temp.Split(new[] { "WHERE", "\nWHERE" }, StringSplitOptions.None)[0];
                        var preprocessJoin = pre.Split(new[] { "ON" }, StringSplitOptions.RemoveEmptyEntries);
                        bool tempFlag = true;
                        var preTableName = "";
                        foreach (string preJoin in preprocessJoin)
                        {
                            // The first part registers the joined table's alias. A duplicate alias
                            // is logged, and the table name is still kept for the key below.
                            if (tempFlag)
                            {
                                var preJoinPropSplit = preJoin.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                                preTableName = preJoinPropSplit[0].Replace(" ", "");
                                try
                                {
                                    if (preJoinPropSplit.Length > 1)
                                    {
                                        tempTableAliasNames.Add(preJoinPropSplit[1].Replace(" ", ""), preJoinPropSplit[0]);
                                        preTableName = preJoinPropSplit[0].Replace(" ", "");
                                    }
                                }
                                catch (Exception ignored) { Log.Info($"The view are is {viewName}{preJoinPropSplit[1].Replace(" ", "")},{preJoinPropSplit[0]}"); }
                                tempFlag = false;
                            }
                            else
                            {
                                // Each AND/OR operand is kept with spaces removed and also passed
                                // to AddNonNullPropertyForView.
                                var queryJoins = preJoin.Split(new[] { "AND", "OR" }, StringSplitOptions.RemoveEmptyEntries);
                                List<string> comparedTables = new();
                                foreach (var queryJoin in queryJoins)
                                {
                                    comparedTables.Add(queryJoin.Replace(" ", ""));
                                    AddNonNullPropertyForView(queryJoin, TempNotNullAttributes, tempTableAliasNames);
                                }
                                // Ordering the pair makes the key the same whichever side the
                                // table appears on. For example, "users" and "accounts" give the
                                // key "accounts,users".
                                if (string.Compare(tempTableName, preTableName) > 0)
                                {
                                    (tempTableName, preTableName) = (preTableName, tempTableName);
                                }
                                if (!TempJoinConditions.ContainsKey(tempTableName + "," + preTableName)) TempJoinConditions[tempTableName + "," + preTableName] = new();
                                TempJoinConditions[tempTableName + "," + preTableName].AddRange(comparedTables);
                            }
                        }
                    }
                    // Both maps are stored under the view name even when the view has no mapped
                    // class, so LoadJoinConditionCache can look up aliases for every entry.
                    joinConditionsForViews[viewName] = TempJoinConditions;
                    tableNamesWithTheirAliasNames[viewName] = tempTableAliasNames;
                    if (!tableName.IsNullOrEmpty())
                    {
                        try
                        {
                            MetadataCollector.viewQuery[tableName] = "FROM " + parsedPQuery[1];
                            Dictionary<string, string> tempColConditions = new();
                            // Linked columns and non-null operands are recorded only for views
                            // whose definition has no WHERE anywhere.
                            if (!data.Contains("WHERE"))
                            {
                                // Drops everything up to SELECT and splits the select list on
                                // commas. For example, "SELECT u.id AS user_id, u.name" gives
                                // "u.id AS user_id" and " u.name".
                                List<string> columnDatum = Regex.Replace(parsedPQuery[0], ".*?SELECT\\s*", "").Split(",").ToList();
                                foreach (var col in columnDatum)
                                {
                                    string key = null;
                                    string alias = null;
                                    var data2 = col.Replace("\n", "");
                                    // "u.id AS user_id" gives key "u.id" and alias "user_id". A
                                    // column without AS needs exactly one dot, so " u.name" gives
                                    // key "u.name" and alias "name". Any other form gets no key
                                    // and is skipped.
                                    if (data2.Contains(" AS "))
                                    {
                                        var values = data2.Split(" AS ");
                                        if (values.Count() == 2)
                                        {
                                            key = values[0].Replace(" ", "");
                                            alias = values[1].Replace(" ", "");
                                        }
                                    }
                                    else
                                    {
                                        var values = data2.Split(".");
                                        if (values.Count() == 2)
                                        {
                                            key = data2.Replace(" ", "");
                                            alias = values[1].Replace(" ", "");
                                        }
                                    }
                                    if (!key.IsNullOrEmpty() && !alias.IsNullOrEmpty())
                                    {
                                        // The link is kept only when the alias is a column of the
                                        // view's own entity. The result maps the source reference,
                                        // such as "u.id", to that view property.
                                        if (tempAttributes.ContainsKey(alias)) tempColConditions[key] = tempAttributes[alias];
                                    }
                                }
                                // Returns, per joined entity, the properties that join conditions
                                // connect to these view properties; an empty result stores
                                // nothing.
                                var attr = AddViewColumnName(parsedPQuery[1], tableName, tempColConditions, tempTableAliasNames);
                                if (attr.Count > 0)
                                {
                                    persistentViewLinkedColumn[tableName] = attr;
                                }
                                if (TempNotNullAttributes.Count > 0)
                                {
                                    viewNotNullAttributes[tableName] = TempNotNullAttributes;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                    }
                    // count is advanced on both the success path and the catch path, so later
                    // views stay paired with their names.
                    ++count;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    ++count;
                }
            }
            // The second pass reads the raw definitions, not the regex-stripped ones, and uses its
            // own index c with the same pairing rule.
            var c = 0;
            foreach (var data in metaDataResults)
            {
                string key = metaDataViewNames[c];
                Dictionary<string, string> activeAliasNames = tableNamesWithTheirAliasNames.ContainsKey(key) ? tableNamesWithTheirAliasNames[key] : new();
                // viewType is the view's class name when one exists and otherwise the view name
                // itself.
                var viewType = PersistentManager.NHibernatePersistentManager.GetClassForTableName(key) ?? key;
                Dictionary<string, List<string>> tempColumnMapping = new();
                HashSet<string> tempTableNamesUsed = new();
                // The text before the first SELECT is skipped through firstTime; every later
                // SELECT, including nested ones, adds its select-list columns.
                var parsedPQuery = data.Split(new[] { "SELECT" }, StringSplitOptions.RemoveEmptyEntries);
                bool firstTime = true;
                foreach (string parsedViewBody in parsedPQuery)
                {
                    if (!firstTime)
                    {
                        string toPreProcess = parsedViewBody.Split(new[] { "FROM" }, StringSplitOptions.None)[0];
                        string[] splittedResultQuery = toPreProcess.Split(',');
                        foreach (string field in splittedResultQuery)
                        {
                            // For example, "u.created_at::date AS day" gives prefix "u", fieldName
                            // "created_at" after the cast is stripped, and alias "day".
                            string[] splitBeforeData = field.Split('.');
                            string tableName = splitBeforeData[0].Replace("\n", "").Replace(" ", "");
                            string[] splitData = splitBeforeData.Length > 1 ? splitBeforeData[1].Split(new[] { "AS" }, StringSplitOptions.None) : splitBeforeData[0].Split(new[] { "AS" }, StringSplitOptions.None);
                            string fieldName = splitData[0].Replace("\n", "").Replace(" ", "").Replace(")", "").Replace("(", "");
                            string pattern = @"::.*$";
                            fieldName = Regex.Replace(fieldName, pattern, "");
                            // Only dotted columns are recorded; bare expressions and literals are
                            // ignored.
                            if (splitBeforeData.Length > 1)
                            {
                                tempTableNamesUsed.Add(tableName);
                                if (splitData.Length > 1)
                                {
                                    var aliasName = splitData[1].Replace("\n", "").Replace(" ", "");
                                    // The list keeps the prefix as written (for example the alias
                                    // "u"), because alias resolution happens only after this line.
                                    tempColumnMapping[aliasName] = new List<string> { tableName, fieldName };
                                    if (!viewRealColumnNamesWithTheirAliasColumnName.ContainsKey(key))
                                    {
                                        viewRealColumnNamesWithTheirAliasColumnName[key] = new();
                                    }
                                    if (!viewRealNameFromAliasName.ContainsKey(viewType)) viewRealNameFromAliasName[viewType] = new();
                                    // With alias u resolved to users, the entry becomes
                                    // "userscreated_at" to "day", and viewRealNameFromAliasName
                                    // gets "day" to "created_at".
                                    if (tableNamesWithTheirAliasNames.ContainsKey(key) && tableNamesWithTheirAliasNames[key].ContainsKey(tableName))
                                        tableName = tableNamesWithTheirAliasNames[key][tableName];
                                    viewRealColumnNamesWithTheirAliasColumnName[key][tableName + fieldName] = aliasName;
                                    viewRealNameFromAliasName[viewType][aliasName] = fieldName;
                                }
                                else
                                {
                                    // A column without AS is keyed by its own column name.
                                    tempColumnMapping[fieldName] = new List<string> { tableName, fieldName };
                                }
                            }
                        }
                    }
                    firstTime = false;
                }
                // Both maps are replaced for each view on every load rather than merged.
                viewsAliasColumnNamesWithTableNameAndRealColumnName[key] = tempColumnMapping;
                TablesUsedInViews[key] = tempTableNamesUsed;
                ++c;
            }
        }
        catch (Exception ex)
        {
            // A failure outside the per-view try, such as in the catalog queries or the second
            // pass, ends loading here; whatever was cached up to then remains.
            Log.Info($"The exception is {ex}");
        }
    }

    /// <summary>
    /// Links view properties to the entity properties joined to them. Each column-to-column join
    /// condition becomes an undirected edge between two "alias.column" references. Every reference
    /// that the view's select list exposes (viewColumnConditions), its direct neighbours, and their
    /// neighbours are mapped to that view property. The result is keyed by entity full name, then
    /// entity property.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> AddViewColumnName(string input, string viewName,
        Dictionary<string, string> viewColumnConditions, Dictionary<string, string> tempTableAliasNames)
    {
        Dictionary<string, Dictionary<string, string>> finalDict = new();
        string pattern = @"((LEFT|RIGHT|FULL)?\s*JOIN).*?ON";
        // Drops the table and alias between JOIN and ON, so "JOIN accounts a ON u.acc = a.id"
        // becomes "JOIN u.acc = a.id" and each split piece holds only conditions.
        input = Regex.Replace(input, pattern, "$1");
        string[] joinDelimiters = { "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "INNER JOIN", "JOIN" };
        string[] conditionsDelimiters = { " AND ", " OR " };
        string[] operators = { "!=", ">=", "<=", "=", "<", ">" };
        var colCondRegexPattern = @"::.*$";

        // result[0] is the FROM table and has no conditions, so it is skipped.
        var result = input.Split(joinDelimiters, StringSplitOptions.RemoveEmptyEntries);
        Dictionary<string, Dictionary<string, string>> joinsInvolvedAttributesMap = new Dictionary<string, Dictionary<string, string>>();
        Dictionary<string, HashSet<string>> partitionedJoinAttributesCache = new Dictionary<string, HashSet<string>>();
        Dictionary<string, HashSet<string>> joinAttributesCache = new Dictionary<string, HashSet<string>>();
        foreach (string inner_join in result.Skip(1))
        {
            var innerJoinConditions = inner_join.Split(conditionsDelimiters,
        StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, HashSet<string>> partitionedJoinAttributes = new();
            foreach (string conditions in innerJoinConditions)
            {
                // avoids the checking join attribute with respect to partition id
                var checking = Regex.Replace(conditions, @"\b\w+\s*\([^\)]*?\.partition_id[^\)]*?\)", "");
                // Two-character operators come before "=", "<" and ">" in the list, so ">=" is
                // matched whole and not split into two operators.
                string[] join = checking.Replace(" ", "").Split(operators, StringSplitOptions.RemoveEmptyEntries);
                // Only comparisons with exactly two operands are used.
                if (join.Length == 2)
                {
                    join[0] = Regex.Replace(join[0], colCondRegexPattern, "");
                    join[1] = Regex.Replace(join[1], colCondRegexPattern, "");
                    var numericComparisonRegexPattern = @"(^[+-]?\d+$)|(?<value>''|'[0-9a-fA-F-]+'|'[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}')";
                    // Comparisons against integers, quoted hex or uuid-like strings, empty strings
                    // or timestamps are skipped because they join nothing.
                    if ((Regex.Match(join[0], numericComparisonRegexPattern).Success) ||
                        (Regex.Match(join[1], numericComparisonRegexPattern).Success))
                    {
                        continue;
                    }
                    if (!join[0].IsNullOrEmpty() && !join[1].IsNullOrEmpty())
                    {
                        // Records both operands' entity properties and adds the edge in both
                        // directions.
                        LoadConditionInvolvedPerJoin(viewName, join[0], joinsInvolvedAttributesMap, partitionedJoinAttributes,
                            tempTableAliasNames);
                        LoadConditionInvolvedPerJoin(viewName, join[1], joinsInvolvedAttributesMap, partitionedJoinAttributes,
                        tempTableAliasNames);
                        AddToCache(joinAttributesCache, join[0], join[1]);
                        AddToCache(joinAttributesCache, join[1], join[0]);
                    }
                }
            }
            foreach (KeyValuePair<string, HashSet<string>> cache in partitionedJoinAttributes)
            {
                if (partitionedJoinAttributesCache.NotContainsKey(cache.Key)) partitionedJoinAttributesCache[cache.Key] = new HashSet<string>();
                var message = string.Join("|", cache.Value.OrderBy(x => x).ToList());
                if (!message.IsNullOrEmpty()) partitionedJoinAttributesCache[cache.Key].Add(message);
            }
        }

        // Example: the view exposes u.account_id, and the joins hold u.account_id = a.id and a.id
        // = o.account_id. Then u.account_id, a.id and o.account_id all map to the same view
        // property.
        foreach (KeyValuePair<string, HashSet<string>> cache in joinAttributesCache)
        {
            if (viewColumnConditions.ContainsKey(cache.Key))
            {
                AddPropertyToCamelCase(cache.Key, viewColumnConditions[cache.Key], joinsInvolvedAttributesMap, finalDict, tempTableAliasNames);
                foreach (var linkedKey in cache.Value)
                {
                    AddPropertyToCamelCase(linkedKey, viewColumnConditions[cache.Key], joinsInvolvedAttributesMap, finalDict, tempTableAliasNames);
                    // To find the indirect attributes just up to 1 tree depth
                    if (joinAttributesCache.ContainsKey(linkedKey))
                    {
                        foreach (var secondLevelLinkedCols in joinAttributesCache[linkedKey])
                        {
                            AddPropertyToCamelCase(secondLevelLinkedCols, viewColumnConditions[cache.Key], joinsInvolvedAttributesMap, finalDict, tempTableAliasNames);
                        }
                    }
                }
            }
        }

        return finalDict;
    }

    /// <summary>
    /// Resolves an "alias.column" operand to its entity. The first time an entity is seen, it fills
    /// columnNameToAttributeNameMap with that entity's column-to-property map, keyed by entity full
    /// name. It then adds the property, or the raw column when none matches, to cacheToAdd.
    /// Operands without exactly one dot, or whose table is not mapped, are ignored.
    /// </summary>
    public static void LoadConditionInvolvedPerJoin(string viewName, string columnName, Dictionary<string, Dictionary<string, string>> columnNameToAttributeNameMap,
        Dictionary<string, HashSet<string>> cacheToAdd, Dictionary<string, string> tempTableAliasNames)
    {
        var conditionSplit = columnName.Split(".");
        // reason for the below checking is to check the columnName should have table name also in the clause
        if (conditionSplit.Length == 2)
        {
            var toType = conditionSplit[0];
            if (tempTableAliasNames.ContainsKey(toType)) toType = tempTableAliasNames[toType];
            var attributeName = conditionSplit[1];
            if (tableNameToClassType.ContainsKey(toType))
            {
                var toClass = tableNameToClassType[toType];
                toType = toClass.FullName;
                if (columnNameToAttributeNameMap.NotContainsKey(toType))
                {
                    columnNameToAttributeNameMap[toType] = new();
                    LoadAttributeNameWithCamelCase(toClass, columnNameToAttributeNameMap[toType]);
                }
                if (cacheToAdd.NotContainsKey(toClass.FullName)) cacheToAdd[toClass.FullName] = new();
                // A failed TryGetValue sets attributeName to null, so it is reset to the raw
                // column name.
                if (!columnNameToAttributeNameMap[toType].TryGetValue(attributeName, out attributeName))
                {
                    attributeName = conditionSplit[1];
                }
                cacheToAdd[toClass.FullName].Add(attributeName);
            }
        }
    }

    /// <summary>
    /// Maps "alias.column" to the entity property recorded by LoadConditionInvolvedPerJoin and sets
    /// that property's view property to value. References whose entity or column was not recorded
    /// change nothing.
    /// </summary>
    public static void AddPropertyToCamelCase(string col, string value, Dictionary<string, Dictionary<string, string>> cacheToAdd,
        Dictionary<string, Dictionary<string, string>> involvedAttributesCache, Dictionary<string, string> tempTableAliasNames)
    {
        string[] linkedColumnCondition = col.Split(".");
        // so second item would be column name and first should be table name
        var toType = linkedColumnCondition[0];
        if (tempTableAliasNames.ContainsKey(toType)) toType = tempTableAliasNames[toType];

        if (tableNameToClassType.ContainsKey(toType))
        {
            toType = tableNameToClassType[toType].FullName;

            if (cacheToAdd.ContainsKey(toType))
            {
                if (cacheToAdd[toType].ContainsKey(linkedColumnCondition[1]))
                {
                    if (!involvedAttributesCache.ContainsKey(toType)) involvedAttributesCache[toType] = new();
                    involvedAttributesCache[toType][cacheToAdd[toType][linkedColumnCondition[1]]] = value;
                }
            }
        }
    }

    /// <summary>
    /// Keys each public property by its underscore form from StringUtil.CamelCaseToUnderscroreCase;
    /// a later property with the same underscore form overwrites the earlier one.
    /// </summary>
    public static void LoadAttributeNameWithCamelCase(Type classType, Dictionary<string, string> cacheToAdd)
    {
        var modelProperties = classType.GetProperties();
        foreach (var prop in modelProperties)
        {
            cacheToAdd[StringUtil.CamelCaseToUnderscroreCase(prop.Name)] = prop.Name;
        }
    }

    /// <summary>
    /// Adds value to the set under key, creating the set on first use; duplicates are absorbed by
    /// the set.
    /// </summary>
    private static void AddToCache(Dictionary<string, HashSet<string>> cacheToAdd, string key, string value)
    {
        if (!cacheToAdd.ContainsKey(key))
        {
            cacheToAdd[key] = new HashSet<string>();
        }
        cacheToAdd[key].Add(value);
    }

    /// <summary>
    /// Records each non-literal operand of one join condition under its real table name. For
    /// example, "u.account_id = a.id" with aliases u→users and a→accounts adds "users.account_id"
    /// under "users" and "accounts.id" under "accounts". An operand without a dot is filed under
    /// its whole text.
    /// </summary>
    public static void AddNonNullPropertyForView(string query, Dictionary<string, HashSet<string>> cacheToAdd, Dictionary<string, string> tableAliasNames)
    {
        query = query.Replace("lower", "");
        query = query.Replace(" ", "");
        string[] operators = { "!=", ">=", "<=", "=", "<", ">" };
        // avoids the checking join attribute with respect to partition id
        query = Regex.Replace(query, @"\b\w+\s*\([^\)]*?\.partition_id[^\)]*?\)", "");
        var splitValue = query.Split(operators, StringSplitOptions.RemoveEmptyEntries);
        foreach (var value in splitValue)
        {
            var tableName = value.Split('.')[0];
            var numericComparisonRegexPattern = @"(^[+-]?\d+$)|(?<value>''|'[0-9a-fA-F-]+'|'[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}')";
            // Literal operands (numbers, quoted strings, timestamps) are skipped, as in
            // AddViewColumnName.
            if ((Regex.Match(value, numericComparisonRegexPattern).Success))
            {
                continue;
            }
            string colCondRegexPattern = @"::.*$";
            string att = Regex.Replace(value, colCondRegexPattern, "");
            if (tableAliasNames.ContainsKey(tableName))
            {
                // The alias prefix is rewritten to the real table name so that entries from
                // different aliases of one table merge.
                att = att.Replace(tableName + ".", tableAliasNames[tableName] + ".");
                tableName = tableAliasNames[tableName];
            }
            if (cacheToAdd.NotContainsKey(tableName)) cacheToAdd[tableName] = new();
            cacheToAdd[tableName].Add(att);
        }
    }

    /// <summary>
    /// Each line containing a join keyword yields a query string: "SELECT from.* FROM from "
    /// followed by the line, with aliases replaced by table names. It is stored under "from|to".
    /// </summary>
    public static void JoinConditions(string conditionsAfterSplitByFromConditions, Dictionary<string, string> conditionQueryOfView, Dictionary<string, string> tableAliasNames)
    {
        conditionsAfterSplitByFromConditions = Regex.Replace(conditionsAfterSplitByFromConditions, @"\b\w+\s*\([^\)]*?\.partition_id[^\)]*?\)", "");
        // Lines are examined separately, so a join is found only when its keyword and its
        // condition are on the same line.
        var conditions = conditionsAfterSplitByFromConditions.Split("\n");
        List<string> joinConditions = new List<string> { "LEFT JOIN ", "RIGHT JOIN ", "FULL JOIN ", "JOIN " };
        foreach (string condition in conditions)
        {
            string fromTable = string.Empty;
            string toTable = string.Empty;
            foreach (string joinCondition in joinConditions)
            {
                if (condition.Contains(joinCondition))
                {
                    fromTable = MetadataCollector.GetTableNames(condition, joinCondition, out toTable); var fromDummyTable = $"SELECT {fromTable}.* FROM {fromTable} ";
                    string conditionQuery = condition;
                    // A trailing ")" or ");" is turned into a plain ";" so the condition ends the
                    // composed query.
                    if (conditionQuery.EndsWith(");"))
                        conditionQuery = conditionQuery.Replace(");", ";");
                    else if (conditionQuery.EndsWith(")"))
                        conditionQuery = conditionQuery.Substring(0, conditionQuery.Length - 1) + ";";

                    foreach (var key in tableAliasNames)
                    {
                        if (conditionQuery.Contains(key.Key + "."))
                            conditionQuery = conditionQuery.Replace(key.Key + ".", key.Value + ".");
                        if (conditionQuery.Contains(" " + key.Key + " "))
                            conditionQuery = conditionQuery.Replace(" " + key.Key + " ", " " + key.Value + " ");
                    }
                    conditionQuery = conditionQuery.Replace(fromTable + " ", toTable + " ");
                    string toCompareQuery = fromDummyTable + conditionQuery;
                    conditionQueryOfView[fromTable + "|" + toTable] = toCompareQuery;
                    // The break stops a LEFT, RIGHT or FULL JOIN line from matching "JOIN " again
                    // and being stored twice.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns the joined table's text before ON, with spaces removed. toTable is taken from the
    /// first condition that compares two dotted operands. It is the right operand's prefix when the
    /// left contains the joined table's text followed by a dot, and otherwise the left operand's
    /// prefix. It stays empty when no such condition exists.
    /// </summary>
    public static string GetTableNames(string query, string joinCondition, out string toTable)
    {
        toTable = string.Empty;
        string joinClause = query.Split(joinCondition, StringSplitOptions.RemoveEmptyEntries)[1].Replace("(", "").Replace(")", "").Replace(";", "");
        string[] items = joinClause.Split(new string[] { "ON", "AND", "OR" }, StringSplitOptions.RemoveEmptyEntries);
        string fromTable = items[0];
        for (int i = 1; i < items.Length; i++)
        {
            items[i] = items[i].Replace("lower", "");
            string[] split = items[i].Split(new string[] { "!=", ">=", "<=", "=", "<", ">" }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 2 && split[0].Contains('.') && split[1].Contains('.'))
            {
                if (split[0].Contains(fromTable + ".")) toTable = split[1].Split(".")[0];
                else toTable = split[0].Split(".")[0];
                break;
            }
        }
        return fromTable.Replace(" ", "");
    }

    /// <summary>
    /// For each parsed view that has a class, turns its stored join conditions into entity-pair
    /// mappings. Per pair, it records which source properties each view attribute comes from, in
    /// viewToSourceAllPrimaryAttributesMap and ViewMappedSourceAttributeCombinations.
    /// </summary>
    public static void LoadJoinConditionCache()
    {
        foreach (KeyValuePair<string, Dictionary<string, List<string>>> view_pair in MetadataCollector.joinConditionsForViews)
        {
            try
            {
                string viewName = view_pair.Key;
                string viewType = PersistentManager.NHibernatePersistentManager.GetClassForTableName(viewName);
                // Views without a mapped class are skipped, since both caches are keyed by view
                // type.
                if (viewType.IsNullOrEmpty())
                {
                    continue;
                }
                if (viewToSourceAllPrimaryAttributesMap.NotContainsKey(viewType)) viewToSourceAllPrimaryAttributesMap[viewType] = new();
                if (ViewMappedSourceAttributeCombinations.NotContainsKey(viewType)) ViewMappedSourceAttributeCombinations[viewType] = new();
                Dictionary<string, string[]> joinMapping = new();
                foreach (KeyValuePair<string, List<string>> join_pair in view_pair.Value)
                {
                    foreach (string value in join_pair.Value)
                    {
                        var avoidPartition = @"\.partition_id";
                        // Conditions on partition_id are left out of the mapping.
                        if (!Regex.Match(value, avoidPartition).Success)
                        {
                            // Captures "left operator right", where both operands are word
                            // characters and dots, and ::type casts on either side are allowed.
                            string p = @"(?<key>[\w\.]+)(?:::text|::uuid|::\w+)*\s*(?<operator><>|=|>|<|!=)\s*(?<value>[\w\.]+)(?:::text|::uuid|::\w+)*";
                            Match match = Regex.Match(value, p);
                            if (match.Success)
                            {
                                // tableNamesWithTheirAliasNames always has this view, because it
                                // is filled alongside joinConditionsForViews.
                                AddToCache(match, joinMapping, tableNamesWithTheirAliasNames[viewName], viewName);
                            }
                        }
                    }
                }

                if (joinMapping.Count > 0)
                {
                    foreach (var pair in joinMapping)
                    {
                        Dictionary<string, string> tempAttribute = new();
                        var key = pair.Key;
                        // The pair key is "First|Second", and pair.Value[0] and pair.Value[1] hold
                        // the "|"-joined properties of each side.
                        var first = pair.Key.Split("|").FirstOrDefault();
                        if (viewToSourceAllPrimaryAttributesMap[viewType].NotContainsKey(first)) viewToSourceAllPrimaryAttributesMap[viewType][first] = new();
                        foreach (var attr in pair.Value[0].Split("|"))
                        {
                            // Only properties for which
                            // CommonUtils.GetViewAttributeNameOfAttribute returns a non-empty view
                            // attribute are kept.
                            string viewAttribute = CommonUtils.GetViewAttributeNameOfAttribute(viewType, first, attr);
                            if (!viewAttribute.IsNullOrEmpty())
                            {
                                tempAttribute[viewAttribute] = attr;
                                viewToSourceAllPrimaryAttributesMap[viewType][first][viewAttribute] = attr;
                            }
                        }
                        // Sorting by view attribute makes viewattr1 deterministic; for example,
                        // AccountId and UserId always give "AccountId|UserId".
                        tempAttribute = tempAttribute.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                        var viewattr1 = String.Join("|", tempAttribute.Keys.ToList());
                        // An empty viewattr1 means tempAttribute is empty, so the loop below never
                        // indexes the entry that is not created here.
                        if (!viewattr1.IsNullOrEmpty())
                        {
                            if (ViewMappedSourceAttributeCombinations[viewType].NotContainsKey(key)) ViewMappedSourceAttributeCombinations[viewType][key] = new();
                            if (ViewMappedSourceAttributeCombinations[viewType][key].NotContainsKey(viewattr1)) ViewMappedSourceAttributeCombinations[viewType][key][viewattr1] = new();
                        }
                        var second = pair.Key.Split("|").LastOrDefault();
                        if (viewToSourceAllPrimaryAttributesMap[viewType].NotContainsKey(second)) viewToSourceAllPrimaryAttributesMap[viewType][second] = new();
                        Dictionary<string, string> tempAttribute2 = new();
                        foreach (var attr in pair.Value[1].Split("|"))
                        {
                            var viewAttribute = CommonUtils.GetViewAttributeNameOfAttribute(viewType, second, attr);
                            if (!viewAttribute.IsNullOrEmpty())
                            {
                                tempAttribute2[viewAttribute] = attr;
                                viewToSourceAllPrimaryAttributesMap[viewType][second][viewAttribute] = attr;
                            }
                        }
                        tempAttribute2 = tempAttribute2.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                        // Only view attributes that both sides map are stored, as
                        // "firstProperty|secondProperty".
                        foreach (var pair2 in tempAttribute2)
                        {
                            if (tempAttribute.ContainsKey(pair2.Key))
                                ViewMappedSourceAttributeCombinations[viewType][key][viewattr1][pair2.Key] = tempAttribute[pair2.Key] + "|" + pair2.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }

    /// <summary>
    /// Groups one matched condition under its entity pair, ordered by string.Compare. For example,
    /// with u.account_id = a.id, where u is App.User and a is App.Account, the key is
    /// "App.Account|App.User". Then entries[0] gets "Id" and entries[1] gets "AccountId". A
    /// repeated pair appends to each side with "|".
    /// </summary>
    public static void AddToCache(Match match, Dictionary<string, string[]> cacheToAdd, Dictionary<string, string> tableNameWithAlias, string viewName)
    {
        string fromTable = string.Empty;
        string toTable = string.Empty;
        var fromCol = GetAttributeName(match.Groups["key"].Value, tableNameWithAlias, viewName, out fromTable);
        var toCol = GetAttributeName(match.Groups["value"].Value, tableNameWithAlias, viewName, out toTable);
        bool isFromTableFirst = string.Compare(fromTable, toTable) < 0;
        string key = isFromTableFirst ? fromTable + "|" + toTable : toTable + "|" + fromTable;
        int key1Index = isFromTableFirst ? 0 : 1;
        int key2Index = isFromTableFirst ? 1 : 0;
        if (!cacheToAdd.TryGetValue(key, out var entries))
        {
            entries = new string[2];
            cacheToAdd[key] = entries;
        }

        entries[key1Index] = entries[key1Index].IsNullOrEmpty() ? fromCol : entries[key1Index] + "|" + fromCol;
        entries[key2Index] = entries[key2Index].IsNullOrEmpty() ? toCol : entries[key2Index] + "|" + toCol;
    }

    /// <summary>
    /// Resolves "prefix.column" to an entity full name and property. The prefix is resolved through
    /// the alias map, then the view's alias-to-column map, then the class lookup. The property is
    /// the one whose underscore form equals the column ignoring case. Failing that, it is one whose
    /// lower-case name equals the column without underscores, and otherwise UnderscoreToCamelCase
    /// of the column. Without a class, the resolved name and raw column are returned.
    /// </summary>
    public static string GetAttributeName(string value, Dictionary<string, string> tableNameWithAlias, string viewName, out string tableName)
    {
        // gets the attribute name from the model at the time of loading
        tableName = value.Split('.').FirstOrDefault();
        string attributeName = value.Split('.').LastOrDefault();

        try
        {
            if (tableNameWithAlias.ContainsKey(tableName)) tableName = tableNameWithAlias[tableName];

            if (viewRealNameFromAliasName.ContainsKey(viewName) && viewRealNameFromAliasName[viewName].ContainsKey(tableName))
                tableName = viewRealNameFromAliasName[viewName][tableName];
            var toClass = CommonUtils.getTableClassTypeFromTableName(tableName);

            if (toClass != null)
            {
                tableName = toClass.FullName;
                var propertyNames = toClass.GetProperties().Select(attr => attr.Name).ToList();
                var selectProp = propertyNames.Where(prop => StringUtil.CamelCaseToUnderscroreCase(prop).Equals(attributeName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (selectProp != null)
                {
                    attributeName = selectProp;
                }
                else
                {
                    string tempName = attributeName.Replace("_", "");
                    attributeName =
                        propertyNames.Where(prop => prop.ToLower() == tempName).FirstOrDefault() ??
                        StringUtil.UnderscoreToCamelCase(attributeName);
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception, the names resolved up to that point are returned.
            Log.Exception(ex);
        }
        return attributeName;
    }

    /// <summary>
    /// Records which tables each view reads, in both directions, from
    /// information_schema.view_column_usage. A row is skipped when the view has no class or the
    /// table has no class name, and a failing row is logged without stopping the rest.
    /// </summary>
    public static void addTablesUsedByViewsAndViceVersa()
    {
        using (var session = DBService.GetSession())
        {
            var getViewDependedTables = session.CreateSQLQuery(
                $" select view_name,table_name  from information_schema.view_column_usage where table_schema  = 'public' group by view_name,table_name ");
            var results = getViewDependedTables.List();
            foreach (var row in results)
            {
                try
                {
                    var rowItems = (object[])row;
                    var viewType = CommonUtils.getTableClassTypeFromTableName(rowItems[0].ToString());
                    var tableName = CommonUtils.getClassNameFromTableName(rowItems[1].ToString(), true);
                    // tableType is used only as a null test, so a missing class name for the table
                    // skips the row.
                    var tableType = tableName?.Split('.').LastOrDefault();
                    if (viewType != null && tableType != null)
                    {
                        // Both view-to-table sets are created together, so they always share the
                        // same keys.
                        if (!viewNameToTablesName.ContainsKey(viewType.FullName))
                        {
                            viewNameToTablesName[viewType.FullName] = new HashSet<string>();
                            viewNameToTablesFullName[viewType.FullName] = new HashSet<string>();
                        }
                        if (!tableNameToViewsName.ContainsKey(tableName))
                        {
                            tableNameToViewsName[tableName] = new HashSet<string>();
                        }
                        viewNameToTablesName[viewType.FullName].Add(tableName);
                        viewNameToTablesFullName[viewType.FullName].Add(tableName);
                        tableNameToViewsName[tableName].Add(viewType.FullName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Info($" the loadbasetoaggregate exception is {ex}");
                }
            }
        }
    }
}
