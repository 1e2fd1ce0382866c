/*
 * Captures the PostgreSQL plans that auto_explain logs for statements run on one NHibernate
 * session, and turns them into statistics per plan node, node type, table and index. The
 * constructor begins a transaction, loads auto_explain with JSON output, finds the newest server
 * log file and empties it. The caller therefore runs the queries to study after constructing and
 * before calling plannReader. plannReader commits that transaction and reads the log line by line
 * into a flat map of plan nodes keyed by a dotted path such as 1.21. It then derives times, costs,
 * row counts and buffer sizes from that map. The transaction and the log file path are the state
 * the two steps share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalmevan.Configurations;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.NewDbperformace;
using NHibernate;
using Zalmevan.Common.Extensions;
using System.Globalization;
namespace Zalmevan.ProductCore.NewDBperformance
{
    public class QueryPlannerStats
    {
        /// <summary>
        /// Begun in setInitialSetup and committed at the start of plannReader; besides LogFilePath,
        /// it is the only state linking the two calls.
        /// </summary>
        private ITransaction transacion;
        /**
         * setting up the initial steps to retrieve the logs for the query plan 
         */
        public void setInitialSetup(ISession session)
        {
            // The transaction is opened before auto_explain is loaded, so the settings and the
            // caller's later statements run inside it until plannReader commits.
            transacion = session.BeginTransaction();
            
            LoadAutoExplain(session);
            // The log file is looked up after auto_explain is set up; if no file matches,
            // LogFilePath stays empty and the FileStream below throws out of the constructor.
            LogFilePath = getCurrentPostgresLogFilePath();
            // Empty the log file
            using (FileStream fs = new FileStream(LogFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // Truncating means plannReader sees only lines written after this point;
                // FileShare.ReadWrite lets the file be opened while the server keeps it open for
                // writing.
                fs.SetLength(0);
            }
        }
        /*
         * this method is used to load  the auto explain plugin to the postgresql server
         */
        public void LoadAutoExplain(ISession session)
        {
            // Each statement runs through List() on the session's connection, and the returned
            // list is discarded.
            session.CreateSQLQuery("set log_min_messages = error").List();
            // log_min_duration 0 logs a plan for every statement, and JSON format gives the
            // one-key-per-line layout plannReader parses. log_analyze, log_timing and log_buffers
            // add the actual times, rows and block counts it reads. log_nested_statements also
            // logs statements run inside functions, and client_min_messages at log sends these
            // messages to the client as well.
            session.CreateSQLQuery(@"LOAD 'auto_explain';
                        SET auto_explain.log_min_duration = 0;
                        set auto_explain.log_format = JSON;
                        set auto_explain.log_analyze = true;
                        set auto_explain.log_timing = true;
                        set auto_explain.log_buffers = true;
                        set auto_explain.log_verbose = true;
                        set auto_explain.log_nested_statements = on;
                        SET client_min_messages TO log;").List();
        }
        /**
         * getting the log file of the postgresql using the last access time of the file 
         */
        static public string getCurrentPostgresLogFilePath()
        {
            // Picks the file in logRoot/pgsql whose name contains Postgresql_server and has the
            // latest last access time, not creation time. Only a strictly later time replaces the
            // current pick, so on a tie the first file listed wins; with no match the result is an
            // empty string.
            DateTime createdAt, latestCreation = DateTime.MinValue;
            String filePath = "";
            string logloaction = ProductFolder.logRoot + "/pgsql";
            string filepattern = "Postgresql_server";
            string[] files = Directory.GetFiles(logloaction, "*" + filepattern + "*", SearchOption.TopDirectoryOnly);
            foreach (String file in files)
            {
                createdAt = Directory.GetLastAccessTime(file);
                if (latestCreation < createdAt)
                {
                    latestCreation = createdAt;
                    filePath = file;
                }
            }
            return filePath;
        }

        /// <summary>
        /// Set by setInitialSetup and read by plannReader.
        /// </summary>
        private String LogFilePath = "";
        public QueryPlannerStats(ISession session)
        {
            // All setup runs here, so an instance has to be created before the statements whose
            // plans are wanted.
            setInitialSetup(session);
        }
        /// <summary>
        /// Returns an empty dictionary when anything fails, because every exception is caught
        /// and logged below. The result holds the query text, per-node stats keyed by a dotted
        /// path, the node, table and index summaries, and the overall duration.
        /// </summary>
        public Dictionary<string, object> plannReader(ISession session)
        {
            Dictionary<string, object> jsondata = new Dictionary<string, object>();
            try
            {

                // Ends the transaction opened in setInitialSetup before the log is read.
                transacion.Commit();

                // Entries with these keys go into a node's General bucket and drive the time, cost
                // and row calculations; buffer keys below go into InputOutput, Output into Output
                // and everything else into Others.
                List<string> keysToFind = new List<string> { "Startup Cost", "Total Cost", "Plan Rows", "Actual Total Time", "Actual Startup Time", "Actual Total Time", "Actual Rows","Actual Loops" };
                Dictionary<string, List<string>> nodeTypeStats = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> tableNameStats = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> indexNameStats = new Dictionary<string, List<string>>();
                List<string> inputOutputkeystofind = new List<string> { "Shared Hit Blocks", "Shared Read Blocks", "Shared Dirtied Blocks", "Shared Written Blocks", "Local Hit Blocks", "Local Read Blocks", "Local Dirtied Blocks", "Local Written Blocks", "Temp Read Blocks", "Temp Written Blocks" };
                List<string> outputKeys = new List<string> { "OutPut" };
                List<string> siblingPlans = new List<string>();
                string query = "";
                // Node path, then bucket name (General, InputOutput, Output, Others), then key to
                // value.
                Dictionary<string, Dictionary<string, Dictionary<string, string>>> queryStats = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                string nodeType = "";
                string tableName = "";
                string indexName = "";
                string duration = "0";
                // First-pass result: node path, as produced by dRoot.ToString(), mapped to the raw
                // key and value strings read for that node.
                Dictionary<string, Dictionary<string, string>> jsonParser = new Dictionary<string, Dictionary<string, string>>();
                // FileShare.ReadWrite lets the log be read while the server still has it open.
                using (FileStream fs = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    // temp counts lines containing duration:, each of which starts one logged
                    // plan.
                    int temp = 0;
                    int dummy = 1;
                    // stack holds the path of the current node and its ancestors; stackOfDummy
                    // holds, for each of them, the number its next child will take.
                    Stack<double> stack = new Stack<double>();
                    Stack<double> stackOfDummy = new Stack<double>();
                    double dRoot = 0;//for Node Traversal 
                    double dData = 0;
                    // Set to 1 by a line with an opening brace and back to 0 by the next Node Type
                    // line. While it is 1, key lines and closing braces are not treated as node
                    // data, which skips the wrapper object around the plan, such as Query Text.
                    int curlyBracketCount = 0;
                    string curString;
                    bool validateData = false;
                    string jsonOutput;
                    string jsonString="";
                    while ((jsonOutput = sr.ReadLine()) != null)
                    {
                        if (jsonOutput.Contains("duration:"))
                        {
                            // Example: a line ending in duration: 12.5 ms plan: gives " 12.5 ",
                            // and float.Parse later accepts the surrounding spaces.
                            duration = jsonOutput.Split(new string[] { "duration:" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { "ms" }, StringSplitOptions.RemoveEmptyEntries)[0];
                            temp++;
                        }
                        if (jsonOutput.Contains("Query Text"))
                        {
                            // Only the text between the first and second colon is kept, with
                            // quotes removed, so a query containing a colon is cut at it.
                            query = jsonOutput.Split(':')[1].Replace("\"", "").Trim();
                        }
                        // Reading stops at the second duration: line, after duration has already
                        // been overwritten with that line's value, so only the first logged plan
                        // is parsed.
                        if (temp > 1)
                        {
                            break;
                        }
                        if (jsonOutput.Contains("IST") && temp > 1)
                        {
                            break;
                        }
                        // Node data is collected only from the first line containing lowercase
                        // limit onward; such lines are themselves not parsed as data.
                        if (jsonOutput.Contains("limit"))
                        {
                            curString = jsonOutput;
                            validateData = true;
                        }
                        else if (validateData)
                        {
                            //Continuous curly brace implies that its a new set of data which cannot be added to the dict
                            if (jsonOutput.Contains("{"))
                            {
                                curlyBracketCount = 1;
                            }
                            else if (jsonOutput.Contains("Node Type"))
                            {
                                // A Node Type line opens a plan node. The first gets path 1, and a
                                // child gets its parent's path with the parent's child counter
                                // appended as one more decimal digit: children of 1 are 1.1 and
                                // 1.2, and children of 1.1 are 1.11 and 1.12.
                                curlyBracketCount = 0;
                                //Activating Dynamic blocks
                                if (stack.Count == 0)
                                {
                                    stack.Push(1);
                                }
                                else
                                {
                                    dRoot = stack.Peek();
                                    // This is the number of digits after the point, one less than
                                    // the string length: 1.1 has length 3, so its first child is
                                    // 1.1 + 1/100 = 1.11. Path 1 has no such digits and uses the
                                    // divisor 10 instead. A counter above 9 carries into the digit
                                    // before, e.g. a tenth child of 1 gives 1 + 10/10 = 2.
                                    int lengthofDroot = dRoot.ToString().Length - 1;
                                    if(lengthofDroot != 0)
                                    {
                                        double dDumy = stackOfDummy.Peek();
                                        dRoot = dRoot + dDumy / Math.Pow(10, lengthofDroot);
                                    }
                                    else
                                    {
                                        dRoot = dRoot + stackOfDummy.Peek() / Math.Pow(10, 1);
                                    }
                                    stack.Push(dRoot);
                                }
                                // The new node's own child counter starts at 1.
                                stackOfDummy.Push(1);
                                dRoot = stack.Peek();
                                // Reassigning the key replaces any earlier node with the same
                                // path. Add on a repeated key within one node throws, which the
                                // outer catch then logs.
                                jsonParser[dRoot.ToString()] = new Dictionary<string, string>();
                                Log.Info($"the dictionary current is {dRoot} and the count is {stack.Count}");

                                // The Node Type pair is the first entry stored for each node, and
                                // the second pass relies on it being seen first to set nodeType.
                                string[] line = jsonOutput.Split(':');
                                string key = (line[0]).Replace("\"", "").Trim();
                                if (line.Count() > 1)
                                {
                                    string value = (line[1]).Replace("\"", "").Replace(",", "").Trim();
                                    jsonParser[dRoot.ToString()].Add(key, value);
                                    Log.Info("the key is " + key);
                                    Log.Info("the value is " + value);
                                }
                            }
                            else if (jsonOutput.Contains("}"))
                            {

                                // A closing brace with no pending opening brace ends the current
                                // node. Its path and counter are dropped and the parent's counter
                                // is raised, so after 1.1 closes, the next sibling becomes 1.2. A
                                // closing brace right after an opening one only clears the flag.
                                if ((stack.Count > 0) && curlyBracketCount == 0)
                                {
                                    stack.Pop();
                                    stackOfDummy.Pop();
                                    if (stackOfDummy.Count != 0)
                                    {
                                        var t2 = stackOfDummy.Pop();
                                        t2++;
                                        Log.Info($"the t is {t2}");
                                        stackOfDummy.Push(t2);
                                    }
                                }
                                else
                                {
                                    curlyBracketCount = 0;
                                }
                            }
                            else if (!jsonOutput.Contains("[") && !jsonOutput.Contains("]") && !jsonOutput.Equals(" ") && jsonOutput != "" && curlyBracketCount == 0)
                            {
                                Log.Info($"the line is {jsonOutput.Count()}");
                                // Example: "Actual Rows": 1, gives key Actual Rows and value 1;
                                // anything after a second colon in the line is lost.
                                string[] line = jsonOutput.Split(':');
                                Log.Info("the line is " + jsonOutput);
                                string key = (line[0]).Replace("\"", "").Trim();
                                Log.Info("the key is " + key);

                                if (line.Count() > 1)
                                {
                                    string value = (line[1]).Replace("\"", "").Replace(",", "").Trim();
                                    jsonParser[dRoot.ToString()].Add(key, value);
                                    Log.Info($"the current is {dRoot}");
                                    Log.Info("the key is " + key);
                                    Log.Info("the value is " + value);
                                    
                                }
                            }
                            // A single-line array keeps its brackets and commas, e.g. "Output":
                            // ["a", "b"], gives the value " [a, b],". A line with only one
                            // bracket, such as the start of Plans, matches neither this check nor
                            // the one above.
                            if (jsonOutput.Contains("[") && jsonOutput.Contains("]") && curlyBracketCount == 0)
                            {
                                string[] line = jsonOutput.Split(':');
                                string key = (line[0]).Replace("\"", "").Trim();
                                if (line.Count() > 1)
                                {
                                    string value = (line[1]).Replace("\n", "").Replace("\"", "").Replace("\\","");
                                    jsonParser[dRoot.ToString()].Add(key, value);
                                    Log.Info($"the current is {dRoot}");
                                    Log.Info("the key is " + key);
                                    Log.Info("the value is " + value);
                                }
                            }
                            
                        }
                    }
                    Log.Info("the json is" + jsonString.ToJsonString());
                }

                // Second pass: each node's raw pairs are sorted into buckets, and the node type,
                // table and index summaries are built as the pairs are visited, so their order
                // within a node matters.
                indexName = "";
                foreach (var i in jsonParser)
                {
                    // Reset for each node and set when Relation Name or Index Name is visited, so
                    // the table and index lists get a node's time only if that name came before
                    // Actual Total Time. tableName and indexName themselves carry over from
                    // earlier nodes.
                    bool tableFound = false;
                    bool indexFound = false;

                    queryStats[i.Key] = new Dictionary<string, Dictionary<string, string>>();
                    queryStats[i.Key]["General"] = new Dictionary<string, string>();
                    queryStats[i.Key]["InputOutput"] = new Dictionary<string, string>();
                    queryStats[i.Key]["Output"] = new Dictionary<string, string>();
                    queryStats[i.Key]["Others"] = new Dictionary<string, string>();

                    foreach (var j in i.Value)
                    {

                        if (keysToFind.Contains(j.Key))
                        {
                            // Path of the first child: 1 gives 1.1 and 1.2 gives 1.21, matching
                            // how paths were built; whether it exists decides if child values are
                            // subtracted.
                            string initial_time = (i.Key).ToString() == "1" ? (i.Key).ToString() + ".1" : (i.Key).ToString() + "1";
                            // Values are stored with any ms suffix removed.
                            queryStats[i.Key]["General"][j.Key] = j.Value.Replace("ms", "");
                            if (j.Key.Equals("Actual Rows"))
                            {
                                if (queryStats[i.Key]["General"].ContainsKey("Plan Rows") == true)
                                {
                                    // Estimated Times is planned rows over actual per-loop rows,
                                    // e.g. 100 / 50 = 2. It needs Plan Rows stored first, and zero
                                    // actual rows gives infinity or NaN rather than an exception.
                                    queryStats[i.Key]["General"]["Estimated Times"] = ((float.Parse(queryStats[i.Key]["General"]["Plan Rows"], CultureInfo.InvariantCulture.NumberFormat)) / (float.Parse(j.Value, CultureInfo.InvariantCulture.NumberFormat))).ToString();
                                }
                            }
                            if (j.Key.Equals("Actual Total Time"))
                            {
                                bool isTrue = true;
                                if (jsonParser.ContainsKey(initial_time))
                                {
                                    if (jsonParser[initial_time].ContainsKey("Actual Total Time"))
                                    {
                                        Log.Info($"the second key is " + initial_time);
                                        isTrue = false;
                                        // A node's own time is its Actual Total Time minus those of
                                        // its children, for example 10.5 − 7.5 = 3 ms. Without
                                        // a child, its startup time is subtracted instead. This
                                        // relies on "Actual Startup Time" having been read before
                                        // "Actual Total Time" in the node.
                                        queryStats[i.Key]["General"]["Time Taken"] = ((float.Parse(j.Value, CultureInfo.InvariantCulture.NumberFormat)) - sumChildTotals(jsonParser, i.Key, "Actual Total Time")).ToString(CultureInfo.InvariantCulture) + "ms";
                                    }
                                }
                                if (isTrue == true)
                                {
                                    queryStats[i.Key]["General"]["Time Taken"] = ((float.Parse(j.Value, CultureInfo.InvariantCulture.NumberFormat)) - (float.Parse(queryStats[i.Key]["General"]["Actual Startup Time"], CultureInfo.InvariantCulture.NumberFormat))).ToString(CultureInfo.InvariantCulture) + "ms";
                                }
                                // nodeType was set when this node's Node Type entry was visited,
                                // so the summary list for it exists by this point.
                                nodeTypeStats[nodeType].Add(" Time Taken : " + queryStats[i.Key]["General"]["Time Taken"]);
                                Log.Info("the overall time is " + duration);
                                // Example: 3 ms out of a 12 ms duration gives 25%. Parsing uses
                                // the invariant culture, matching the "." in the values.
                                queryStats[i.Key]["General"]["Execution Time Percentage"] = (((float.Parse((queryStats[i.Key]["General"]["Time Taken"]).Replace("ms", ""), CultureInfo.InvariantCulture.NumberFormat)) / (float.Parse(duration, CultureInfo.InvariantCulture.NumberFormat))) * 100).ToString() + "%";
                                nodeTypeStats[nodeType].Add(" Ratio of Time taken to overall time in Percentage : " + queryStats[i.Key]["General"]["Execution Time Percentage"]);
                                if (tableFound)
                                {
                                    tableNameStats[tableName].Add(" Time Taken : " + queryStats[i.Key]["General"]["Time Taken"]);
                                    tableNameStats[tableName].Add(" Ratio of Time taken to overall time in Percentage : " + queryStats[i.Key]["General"]["Execution Time Percentage"]);
                                }
                                if (indexFound)
                                {
                                    indexNameStats[indexName].Add(" Time taken : " + queryStats[i.Key]["General"]["Time Taken"]);
                                    indexNameStats[indexName].Add(" Ratio of Time taken to overall time in Percentage : " + queryStats[i.Key]["General"]["Execution Time Percentage"]);
                                }
                            }
                            if (j.Key.Equals("Total Cost"))
                            {
                                bool isTrue = true;
                                if (jsonParser.ContainsKey(initial_time))
                                {
                                    if (jsonParser[initial_time].ContainsKey("Total Cost"))
                                    {
                                        Log.Info("the first total cost is " + float.Parse(j.Value, CultureInfo.InvariantCulture.NumberFormat).ToString());
                                        Log.Info("the second total cost is " + float.Parse(jsonParser[initial_time]["Total Cost"], CultureInfo.InvariantCulture.NumberFormat).ToString());
                                        isTrue = false;
                                        // The cost is only recorded when the difference from the
                                        // children is positive. Otherwise Cost stays unset for
                                        // this node.
                                        float ownCost = float.Parse(j.Value, CultureInfo.InvariantCulture.NumberFormat) - sumChildTotals(jsonParser, i.Key, "Total Cost");
                                        if (ownCost > 0)
                                            queryStats[i.Key]["General"]["Cost"] = ownCost.ToString();
                                    }
                                }
                                if (isTrue == true)
                                {
                                    queryStats[i.Key]["General"]["Cost"] = (float.Parse(j.Value.Replace("ms", ""), CultureInfo.InvariantCulture.NumberFormat)).ToString();
                                }
                            }
                            if(j.Key.Equals("Actual Loops"))
                            {
                                // Actual Rows is per loop, so it is multiplied by the loop count,
                                // e.g. 5 rows × 3 loops = 15; Estimated Times was already computed
                                // from the per-loop value.
                                queryStats[i.Key]["General"]["Actual Rows"] = (float.Parse(queryStats[i.Key]["General"]["Actual Rows"], CultureInfo.InvariantCulture.NumberFormat) * float.Parse(j.Value, CultureInfo.InvariantCulture.NumberFormat)).ToString();
                            }
                        }
                        else if (inputOutputkeystofind.Contains(j.Key))
                        {
                            queryStats[i.Key]["InputOutput"][j.Key] = j.Value;
                            // Block counts are converted as 8 kB blocks, PostgreSQL's default
                            // size: 256 blocks give 2 MB, stored as 2Mb, and 100 blocks give 0.78
                            // MB, which is at most 1 and so becomes 800Kb. 1024 MB or more is
                            // shown in Gb. The key is the block name with in Mb appended directly,
                            // whatever the unit.
                            float sizeinMb = (float.Parse(j.Value, CultureInfo.InvariantCulture.NumberFormat) * 8) / 1024;
                            string size = "";
                            if (sizeinMb <= 1)
                            {
                                size = (sizeinMb * 1024).ToString()+"Kb";
                            }
                            else if (sizeinMb >= 1024)
                            {
                                size = (sizeinMb / 1024).ToString() + "Gb";
                            }
                            else
                            {
                                size = sizeinMb.ToString()+"Mb";
                            }
                            queryStats[i.Key]["InputOutput"][j.Key + "in Mb"] = size ;
                        }
                        else if (j.Key.Equals("Output"))
                        {
                            queryStats[i.Key]["Output"][j.Key] = j.Value;
                        }
                        else
                        {
                            queryStats[i.Key]["Others"][j.Key] = j.Value;
                        }
                        if (j.Key.Equals("Node Type"))
                        {
                            nodeType = j.Value;
                            if (!nodeTypeStats.ContainsKey(j.Value))
                            {
                                // Each summary list starts with a use-count line, then adds one
                                // Plan node line and one Node Type line per use.
                                nodeTypeStats[j.Value] = new List<string> { " overall used count : 1", " Plan node : " + i.Key, " Node Type : " + nodeType };
                            }
                            else
                            {
                                nodeTypeStats[nodeType].Add(" Plan node : " + i.Key);
                                nodeTypeStats[nodeType].Add(" Node Type : " + nodeType);
                                // The count is read back from the text after the colon in the
                                // first line and rewritten one higher; int.Parse accepts the
                                // surrounding spaces.
                                int s = int.Parse((nodeTypeStats[nodeType][0].Split(':'))[1], CultureInfo.InstalledUICulture.NumberFormat);
                                s++;
                                nodeTypeStats[nodeType][0] = " overall used count: " + s.ToString();
                            }
                        }
                        if (j.Key.Equals("Relation Name"))
                        {
                            tableFound = true;
                            tableName = j.Value;
                            if (!tableNameStats.ContainsKey(j.Value))
                            {
                                tableNameStats[j.Value] = new List<string> { " overall used count : 1", " Plan node : " + i.Key, " Node Type : " + nodeType };
                            }
                            else
                            {

                                tableNameStats[j.Value].Add(" Plan node : " + i.Key);
                                tableNameStats[j.Value].Add(" Node Type : " + nodeType);
                                int s = int.Parse(tableNameStats[tableName][0].Split(':')[1], CultureInfo.InstalledUICulture.NumberFormat);
                                s++;
                                tableNameStats[tableName][0] = " overall used count: " + s.ToString();
                            }
                        }
                        if (j.Key.Equals("Index Name"))
                        {
                            indexFound = true;
                            indexName = j.Value;
                            if (!indexNameStats.ContainsKey(j.Value))
                            {
                                indexNameStats[j.Value] = new List<string> { " overall used count : 1", " Plan node : " + i.Key, " Node Type : " + nodeType };
                            }
                            else
                            {
                                indexNameStats[j.Value].Add(" Plan node : " + i.Key);
                                indexNameStats[j.Value].Add(" Node Type : " + nodeType);
                                int s = int.Parse(indexNameStats[indexName][0].Split(':')[1], CultureInfo.InstalledUICulture.NumberFormat);
                                s++;
                                indexNameStats[indexName][0] = " overall used count : " + s.ToString() + " ";
                            }
                        }
                    }
                }

                foreach (var keys in jsonParser)
                {
                    Log.Info("the plan " + keys.Key);
                }

                // Each section of the result is keyed by a fixed name; Overall_Time is the
                // duration text with ms appended.
                jsondata["Query"] = new Dictionary<string, string> { { "Query", query } };
                jsondata["Query_Stats"] = queryStats;
                jsondata["Node_Stats"] = nodeTypeStats;
                jsondata["Table_Stats"] = tableNameStats;
                jsondata["Index_Stats"] = indexNameStats;
                jsondata["Query_Execution_time"] = new Dictionary<string, string> { { "Overall_Time",duration+"ms" } };
                Log.Info("The query stats is " + queryStats.ToJsonString());
                Log.Info("The node stats is " + nodeTypeStats.ToJsonString());
                Log.Info("The table stats is " + tableNameStats.ToJsonString());
                Log.Info("The index stats is " + indexNameStats.ToJsonString());
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return jsondata;
        }

        /// <summary>
        /// A child of a path is found by adding 1, 2, and so on, divided by 10 for path 1, or by 10
        /// to the power of the path's string length minus one otherwise: 1.2 gives 1.21, 1.22.
        /// Summing stops at the first missing child or the first child lacking field. Example:
        /// children 1.1 and 1.2 holding 4.5 and 3 give 7.5. Keys are parsed and rebuilt with the
        /// current culture, as dRoot.ToString() made them.
        /// </summary>
        private static float sumChildTotals(Dictionary<string, Dictionary<string, string>> jsonParser, string parentKey, string field)
        {
            double parent = double.Parse(parentKey);
            int length = parentKey.Length - 1;
            float sum = 0;
            for (int n = 1; ; n++)
            {
                string childKey = (parent + n / Math.Pow(10, length != 0 ? length : 1)).ToString();
                if (!jsonParser.ContainsKey(childKey) || !jsonParser[childKey].ContainsKey(field))
                    break;
                sum += float.Parse(jsonParser[childKey][field], CultureInfo.InvariantCulture.NumberFormat);
            }
            return sum;
        }
    }
}
