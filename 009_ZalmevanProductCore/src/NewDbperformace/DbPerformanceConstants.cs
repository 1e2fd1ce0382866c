/*
 * Extracts table aliases, join conditions and output-column sources from PostgreSQL view
 * definitions by case-sensitive string splitting. The results are kept in static dictionaries
 * keyed by view name, alongside scoring thresholds and filter operator codes. The parameterless
 * loader reads every public view except one excluded by name. The per-view loader reads one view
 * on demand, returns early once that view is in viewTablesUsed, and takes the view's table list
 * from information_schema.view_table_usage. Both run two passes per definition: the first fills
 * tablesAliasNames and joinCondtionsForViews, and the second reads the alias map back to fill
 * viewAliasColumnDictionary. Errors are logged and swallowed, so entries stored before a failure
 * remain.
 */
using Zalmevan.Common.Utils;
using System.Data.Common;

namespace Zalmevan.ProductCore.NewDbperformace
{
    /// <summary>
    /// Mixes static parse results, shared by the whole process, with instance score fields that
    /// each object holds separately.
    /// </summary>
    public class DbPerformanceConstants
    {

     /// <summary>
     /// Each run overwrites the entries of every view it parses, so repeated calls refresh the
     /// dictionaries rather than accumulate in them.
     /// </summary>
     public static void LoadMetaDetaFOrViews()
          {


            try
            {
                var viewName = "";

               
                // The same view is excluded by name in both queries; the two filters must stay
                // identical or the lists fall out of step.
                string viewsQuery = @"select view_definition from information_schema.views   where table_schema = 'public' and table_name !='office365_do_directory_role_member_view' order by table_name";

      

                // The two queries are matched purely by position, so both sort the views by name.
                List<string> viewDefinitionList = DbPerformance.getSqlQueryResults<string>(viewsQuery);

                viewsQuery = @"select table_name from information_schema.views   where table_schema = 'public' and table_name != 'office365_do_directory_role_member_view' order by table_name";

                List<string> viewNameList = DbPerformance.getSqlQueryResults<string>(viewsQuery);

                var split = new string[] { "FROM" };
                int index = 0;

                foreach (string def in viewDefinitionList)
                {
                    Dictionary<string, string> aliasName = new Dictionary<string, string>();
                    Dictionary<string, List<string>> conditionForJoinList = new Dictionary<string, List<string>>();
                    // Assumes viewNameList is at least as long as viewDefinitionList; an index
                    // past its end throws and ends the whole load through the outer catch.
                    viewName = viewNameList[index];


                    // Splitting on FROM gives the select list at index 0, the first FROM clause in
                    // the text at index 1, and any later FROM after that; a definition with no
                    // FROM has no index 1, and the load stops in the outer catch.
                    string[] subViewTables = def.Split(split, StringSplitOptions.None);
                    // Stripping brackets, newlines and semicolons flattens nested join text, e.g.
                    // " (t1 a JOIN t2 b ON ((a.id = b.aid)));" becomes " t1 a JOIN t2 b ON a.id =
                    // b.aid".
                    for (int i = 1; i < subViewTables.Length; i++)
                    {
                        subViewTables[i] = subViewTables[i].Replace("(", "");
                        subViewTables[i] = subViewTables[i].Replace(")", "");
                        subViewTables[i] = subViewTables[i].Replace("\n", "");
                        subViewTables[i] = subViewTables[i].Replace(";", "");
                    }
             
                    // Each join keyword is a separator, so Tables[0] holds the first table and
                    // each later element holds one joined table with its ON text.
                    var joinSplit = new string[] { "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "JOIN" };

                    var Tables = subViewTables[1].Split(joinSplit, StringSplitOptions.None);
                    // In the example, Tables[0] is " t1 a " and splits into ["t1", "a"].
                    var firstTableName = Tables[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    string nameAlias = firstTableName[0].Replace(" ", "");
                    // A second token other than WHERE is taken as the alias, so aliasName gets
                    // a→t1 and nameAlias becomes a; with no alias, nameAlias stays the table name.
                    if (firstTableName.Length > 1)
                    {
                        if (!firstTableName[1].Replace(" ", "").Equals("WHERE"))
                        {
                            aliasName.Add(firstTableName[1].Replace(" ", ""), firstTableName[0].Replace(" ", ""));
                            nameAlias = firstTableName[1].Replace(" ", "");
                        }
                    }

                    // The flag skips Tables[0], the first table, already handled above.
                    bool initConditions = true;
                    foreach (string conditions in Tables)
                    {
                        if (initConditions)
                        {
                            initConditions = false;
                            continue;
                        }

                        // Text from WHERE on is dropped. The rest is split on the substring ON,
                        // giving the table-and-alias text first and the condition text after, e.g.
                        // [" t2 b ", " a.id = b.aid"].
                        string[] from = conditions.Split(new string[] { "WHERE", "\nWHERE" }, StringSplitOptions.None);
                        var splitByOn = from[0].Split(new string[] { "ON" }, StringSplitOptions.RemoveEmptyEntries);
                        bool isInit = true;
                        var tableNames = "";
                        foreach (string byOn in splitByOn)
                        {


                            // The first piece names the joined table; tableNames keeps the real
                            // table name, and any alias goes into aliasName, e.g. b→t2.
                            if (isInit)
                            {
                                var alias = byOn.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                tableNames = alias[0].Replace(" ", "");
                                // Dictionary.Add throws on an alias already present for this view;
                                // the catch logs it and keeps the first mapping, so parsing
                                // continues.
                                try
                                {
                                    if (alias.Length > 1)
                                    {
                                        aliasName.Add(alias[1].Replace(" ", ""), alias[0]);
                                        tableNames = alias[0].Replace(" ", "");

                                    }

                                }
                                catch (Exception ex)
                                {
                                    Log.Info("The view are is " + viewName + alias[1].Replace(" ", "") + "," + alias[0]);
                                }

                                isInit = false;
                                continue;
                            }
                            // Conditions are split on the substrings AND and OR and stripped of
                            // all spaces, so " a.id = b.aid" is stored as "a.id=b.aid".
                            var lsitCodnitions = byOn.Split(new string[] { "AND", "OR" }, StringSplitOptions.RemoveEmptyEntries);

                            List<string> listSplitted = new List<string>();
                            foreach (var splitByComma in lsitCodnitions)
                            {
                                Log.Info("the second is " + splitByComma.Replace(" ", ""));
                                listSplitted.Add(splitByComma.Replace(" ", ""));
                            }

                            // The key pairs the first table's alias with the joined table's real
                            // name, e.g. "a,t2"; every join is keyed against the first table, and
                            // a later piece with the same key replaces the earlier list.
                            conditionForJoinList[nameAlias + "," + tableNames] = listSplitted;

                        }


                    }

                    // Indexer assignment replaces any earlier entry for this view.
                    joinCondtionsForViews[viewName] = conditionForJoinList;
                    tablesAliasNames[viewName] = aliasName;


                    index++;
                }

                //To get Aliasname for all the tables 
                index = 0;
                // The second pass needs tablesAliasNames filled by the first pass for every view,
                // and walks both lists in the same order.
                foreach (string def in viewDefinitionList)
                {

                    var viewTableName = viewNameList[index];
                    Dictionary<string, string> tableAlias = tablesAliasNames[viewTableName];



                    Dictionary<string, List<string>> dicsionaryColumnAliasNamePairs = new Dictionary<string, List<string>>();
                    HashSet<string> tableNames = new HashSet<string>();
               
                    // Every SELECT keyword starts a new piece; the first piece is skipped, and
                    // each later one, including nested SELECTs, is read as a select list.
                    var after = def.Split(new string[] { "SELECT" }, StringSplitOptions.RemoveEmptyEntries);
                    bool isInitColumn = true;

                    foreach (var lines in after)
                    {

                        if (isInitColumn)
                        {
                            isInitColumn = false;

                        }
                        else
                        {

                            var line = lines.Split(new string[] { "FROM" }, StringSplitOptions.None);
 
                            Dictionary<string, string> columnUsed = new Dictionary<string, string>();

                            // The text before FROM is split on commas into column items.
                            var commaSep = line[0].Split(',');

                            foreach (var splitSpacecolumn in commaSep)
                            {
                                // Worked through: " a.id" gives alias a and column id; " b.name AS
                                // bname" gives alias b, column name and output name bname.
                                var comsplit = splitSpacecolumn.Split('.');

                                var tableNameAlias = comsplit[0].Replace("\n", "").Replace(" ", "");

                                var nameSplit = comsplit.Length > 1 ? comsplit[1].Split(new string[] { "AS" }, StringSplitOptions.None)
                                : comsplit[0].Split(new string[] { "AS" }, StringSplitOptions.None);

                                var columnNameAliSAs = nameSplit[0].Replace("\n", "").Replace(" ", "");

                                // Items with no dot, such as constants or unqualified columns, are
                                // not recorded.
                                if (comsplit.Length > 1)
                                {
                                    // Aliases are resolved to real table names through the first
                                    // pass's map, falling back to the text as written, so the
                                    // example adds t1 and t2.
                                    tableNames.Add(tableAlias.TryGetValue(tableNameAlias, out var realTableName) ? realTableName : tableNameAlias);
                                    if (nameSplit.Length > 1)
                                    {
                                        var aliaName = nameSplit[1].Replace("\n", "").Replace(" ", "");
                                        // The output name maps to [alias, source column], e.g.
                                        // bname→[b, name]; the alias stays unresolved, and a later
                                        // item with the same output name overwrites this one.
                                        dicsionaryColumnAliasNamePairs[aliaName] = new List<string> { tableNameAlias, columnNameAliSAs };
                                    }
                                    else
                                    {

                                        // Without AS, the column name is its own key, e.g. id→[a,
                                        // id].
                                        dicsionaryColumnAliasNamePairs[columnNameAliSAs] = new List<string> { tableNameAlias, columnNameAliSAs };

                                    }


                                }

                            }
                        }

                        isInitColumn = false;

                    }

                    // Both maps are replaced whole for this view.
                    viewAliasColumnDictionary[viewTableName] = dicsionaryColumnAliasNamePairs;
                    viewTablesUsed[viewTableName] = tableNames.ToList();


                    index++;
                }
            }
            catch (Exception ex)
            {
                // Logged at info level only; entries already written before the failure stay in
                // place.
                Log.Info($"The constant exception is {ex}");

            }


        }

        /// <summary>
        /// Views already loaded by either overload return at once, because both fill
        /// viewTablesUsed. A name that is not a public view gets empty query results, so only an
        /// empty viewTablesUsed entry is stored.
        /// </summary>
        public static void LoadMetaDetaFOrViews(string entityName)
        {

            try
            {

                //To Check if the information is already loaded
                if (viewTablesUsed.ContainsKey(entityName))
                    return;

                var viewName = "";

                // Doubling single quotes keeps the name inside the SQL string literals built
                // below, e.g. o'x becomes o''x.
                var safeEntityName = entityName.Replace("'", "''");

                string viewsQuery = @"select view_definition from information_schema.views   where table_schema = 'public' and table_name !='office365_do_directory_role_member_view' and table_name = '" + safeEntityName + "' ";
           
                List<string> viewDefinitionList = DbPerformance.getSqlQueryResults<string>(viewsQuery);

                viewsQuery = @"select table_name from information_schema.views   where table_schema = 'public' and table_name != 'office365_do_directory_role_member_view' and table_name = '" + safeEntityName + "'";
                List<string> viewNameList = DbPerformance.getSqlQueryResults<string>(viewsQuery);

                // view_table_usage lists the tables the view reads, sorted by name; it replaces
                // the alias-resolved list that the parameterless overload builds from the select
                // list.
                viewsQuery = @"SELECT  table_name FROM information_schema.view_table_usage  where view_schema = 'public' and  view_name = '"+ safeEntityName + "' order by  table_name ";

                // Stored before any parsing, so once this line runs, later calls return early even
                // if the parsing below throws.
                viewTablesUsed[entityName] = DbPerformance.getSqlQueryResults<string>(viewsQuery);


                var split = new string[] { "FROM" };
                int index = 0;
                // A schema holds one view per name, so this loop runs at most once; the parsing
                // matches the parameterless overload.
                foreach (string def in viewDefinitionList)
                {
             
                    Dictionary<string, string> aliasName = new Dictionary<string, string>();
                    Dictionary<string, List<string>> conditionForJoinList = new Dictionary<string, List<string>>();
                    viewName = viewNameList[index];


                    string[] subViewTables = def.Split(split, StringSplitOptions.None);
                    for (int i = 1; i < subViewTables.Length; i++)
                    {
                        subViewTables[i] = subViewTables[i].Replace("(", "");
                        subViewTables[i] = subViewTables[i].Replace(")", "");
                        subViewTables[i] = subViewTables[i].Replace("\n", "");
                        subViewTables[i] = subViewTables[i].Replace(";", "");
                    }

                    var joinSplit = new string[] { "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "JOIN" };

                    var Tables = subViewTables[1].Split(joinSplit, StringSplitOptions.None);

                    var firstTableName = Tables[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    string nameAlias = firstTableName[0].Replace(" ", "");
                    if (firstTableName.Length > 1)
                    {
                        if (!firstTableName[1].Replace(" ", "").Equals("WHERE"))
                        {
                            aliasName.Add(firstTableName[1].Replace(" ", ""), firstTableName[0].Replace(" ", ""));
                            nameAlias = firstTableName[1].Replace(" ", "");
                        }
                    }

                    bool initConditions = true;
                    foreach (string conditions in Tables)
                    {
                        if (initConditions)
                        {
                            initConditions = false;
                            continue;
                        }

                        string[] from = conditions.Split(new string[] { "WHERE", "\nWHERE" }, StringSplitOptions.None);
                        var splitByOn = from[0].Split(new string[] { "ON" }, StringSplitOptions.RemoveEmptyEntries);
                        bool isInit = true;
                        var tableNames = "";
                        foreach (string byOn in splitByOn)
                        {


                            if (isInit)
                            {
                                var alias = byOn.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                tableNames = alias[0].Replace(" ", "");
                                try
                                {
                                    if (alias.Length > 1)
                                    {
                                        aliasName.Add(alias[1].Replace(" ", ""), alias[0]);
                                        tableNames = alias[0].Replace(" ", "");

                                    }

                                }
                                catch (Exception ex)
                                {
                                    // Here duplicate aliases are logged as exceptions rather than
                                    // at info level.
                                    Log.Exception(ex, "The view are is " + viewName + alias[1].Replace(" ", "") + "," + alias[0]);
                                }

                                isInit = false;
                                continue;
                            }
                            var lsitCodnitions = byOn.Split(new string[] { "AND", "OR" }, StringSplitOptions.RemoveEmptyEntries);

                            List<string> listSplitted = new List<string>();
                            foreach (var splitByComma in lsitCodnitions)
                            {
                                listSplitted.Add(splitByComma.Replace(" ", ""));
                            }

                            conditionForJoinList[nameAlias + "," + tableNames] = listSplitted;

                        }


                    }

                    joinCondtionsForViews[viewName] = conditionForJoinList;
                    tablesAliasNames[viewName] = aliasName;


                    index++;
                }

               
               
                //To get Aliasname for all the tables 
                index = 0;
                foreach (string def in viewDefinitionList)
                {

                    var viewTableName = viewNameList[index];
                    Dictionary<string, string> tableAlias = tablesAliasNames[viewTableName];


                    Dictionary<string, List<string>> dicsionaryColumnAliasNamePairs = new Dictionary<string, List<string>>();
                    HashSet<string> tableNames = new HashSet<string>();

                    var after = def.Split(new string[] { "SELECT" }, StringSplitOptions.RemoveEmptyEntries);
                    bool isInitColumn = true;

                    foreach (var lines in after)
                    {

                        if (isInitColumn)
                        {
                            isInitColumn = false;

                        }
                        else
                        {

                            var line = lines.Split(new string[] { "FROM" }, StringSplitOptions.None);
                           
                            Dictionary<string, string> columnUsed = new Dictionary<string, string>();

                            var commaSep = line[0].Split(',');

                            foreach (var splitSpacecolumn in commaSep)
                            {
                                var comsplit = splitSpacecolumn.Split('.');

                                var tableNameAlias = comsplit[0].Replace("\n", "").Replace(" ", "");

                                var nameSplit = comsplit.Length > 1 ? comsplit[1].Split(new string[] { "AS" }, StringSplitOptions.None)
                                : comsplit[0].Split(new string[] { "AS" }, StringSplitOptions.None);

                                var columnNameAliSAs = nameSplit[0].Replace("\n", "").Replace(" ", "");

                                if (comsplit.Length > 1)
                                {
                                    tableNames.Add(tableNameAlias);
                                    if (nameSplit.Length > 1)
                                    {
                                        var aliaName = nameSplit[1].Replace("\n", "").Replace(" ", "");
                                        dicsionaryColumnAliasNamePairs[aliaName] = new List<string> { tableNameAlias, columnNameAliSAs };
                                    }
                                    else
                                    {

                                        dicsionaryColumnAliasNamePairs[columnNameAliSAs] = new List<string> { tableNameAlias, columnNameAliSAs };

                                    }


                                }

                            }
                        }

                        isInitColumn = false;

                    }

                    // Only the column map is written here; viewTablesUsed already holds the
                    // view_table_usage list.
                    viewAliasColumnDictionary[viewTableName] = dicsionaryColumnAliasNamePairs;

                    index++;


                    // Each table the view reads is passed to DbPerformance.CheckIsView, once per
                    // parsed definition.
                    foreach(var tableName in viewTablesUsed[entityName])
                    {

                        DbPerformance.CheckIsView(tableName);

                    }

                }

               

            }
            catch (Exception ex)
            {
                // Failures are logged with the entity name and swallowed.
                Log.Exception(ex,"Exception occurred for viewName: "+entityName);
            }


        }


        /// <summary>
        /// Score thresholds are instance fields, so each DbPerformanceConstants object carries its
        /// own adjustable copy, unlike the static members below.
        /// </summary>
        public float sortByMaxScore = 35;
        public float sortByWithSubQueryMaxScore = 17.5f;
        public float sortByWithSubQueryMinScore = 10;
        public float subQueryWithSortByMaxScore = 17.5f;
        public float subQueryWithSortByMinScore = 10;
        public float subQueryMaxScore = 10;
        public float subQueryMinScore = 5;

        public float sortByMinScore = 20;
        public float groupByMaxScore = 5;
        public float groupByMinScore = 2;
        public float groupByOnlyMaxScore = 35;
        public float groupByOnlyMinScore = 20;
        public float filterMaxScore = 5;
        public float filterMinScore = 2;
        public float easyByFilterMaxScore = 6;
        public float easyByFilterMinScore = 3;


        /// <summary>
        /// overAllScore and excellentscore hold the same value, and the bands descend from
        /// excellentscore through goodScore and sastisfactory to belowAverageScore.
        /// </summary>
        public float overAllScore = 51;
        public float excellentscore = 51;
        public float goodScore = 35;
        public float sastisfactory = 20;
        public float belowAverageScore = 12;



        /// <summary>
        /// joinScorePenalty, joinScore and easyFilterScorePenalty all start at the same value.
        /// </summary>
        public float joinScorePenalty = 20;

        public float joinScore = 20;

        public float easyFilterScorePenalty = 20;


        /*Grab the filter operators*/
        public static bool condition = true;
        /// <summary>
        /// Static and mutable, so a change made through any caller is seen process-wide; the codes
        /// are not kept in ascending order.
        /// </summary>
        public static List<int> OperatorsSupportForFilter =
          new List<int>()
          {
            0, 2, 3, 4, 5, 7, 11, 13, 14, 15, 16, 30, 23
          };









        /// <summary>
        /// Maps view name to output column name to [table alias, source column]; the outer map is a
        /// ConcurrentDictionary, but each inner Dictionary is a plain one.
        /// </summary>
        public static IDictionary<string, Dictionary<string, List<string>>> viewAliasColumnDictionary = new System.Collections.Concurrent.ConcurrentDictionary<string, Dictionary<string, List<string>>>();

        public static IDictionary<string, Dictionary<string, string>> viewRealNameColumnDictionary = new System.Collections.Concurrent.ConcurrentDictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Maps view name to alias→real table name, as read from the FROM and JOIN clauses.
        /// </summary>
        public static IDictionary<string, Dictionary<string, string>> tablesAliasNames = new System.Collections.Concurrent.ConcurrentDictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Maps view name to a "firstAlias,joinedTable" key→list of space-free condition fragments.
        /// </summary>
        public static IDictionary<string, Dictionary<string, List<string>>> joinCondtionsForViews = new System.Collections.Concurrent.ConcurrentDictionary<string, Dictionary<string, List<string>>>();

        /// <summary>
        /// Maps view name to the tables it reads; the presence of a key is what the per-view loader
        /// treats as already loaded.
        /// </summary>
        public static IDictionary<string, List<string>> viewTablesUsed = new System.Collections.Concurrent.ConcurrentDictionary<string, List<string>>();



    }
}
