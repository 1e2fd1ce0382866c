/*
 * Stores report scores and per-index usage statistics in database tables through NHibernate
 * mapping-by-code, and exports the index statistics to CSV. For each table in the supplied
 * dictionary, exportToCsv asks PostgreSQL's pg_stat_all_indexes for scan counts and matches them
 * by index name with the usage counts held in TableDetails. For each matched index it writes one
 * CSV record and inserts a TableStats row through DBService. addHeadersForCsv writes a header
 * record whose seventeen fields follow the same order as each row exportToCsv writes. Both maps
 * build their table names from ReportScore.TablePrefix plus the type name passed through
 * StringUtil.CamelCaseToUnderscroreCase.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.NewDbperformace;
using Zalmevan.ProductCore.Persistence;
using CsvHelper;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Util;
using Npgsql;

namespace Zalmevan.ProductCore.NewDBperformance
{
    /// <summary>
    /// Maps ReportScore with ReportId as its key. Unlike TableStatsMap, the key mapping here sets
    /// no generator.
    /// </summary>
    public class ReportScoreMap : ClassMapping<ReportScore>
    {
        /// <summary>
        /// Computed once when the type is initialised from the prefix and the converted type name.
        /// It is public and static so other code can name the same table without building a map.
        /// </summary>
        public static string tableName = ReportScore.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ReportScore).Name);


        public ReportScoreMap()
        {
            Table(tableName);
            Id(x => x.ReportId);
            Property(x => x.ProductVersion);
            Property(x => x.ReportName);
            // The description and the index-list columns below get an explicit length of 4001,
            // while the other string properties keep the mapping default.
            Property(x => x.ReportDescription,mapping=>
            {
                mapping.Length(4001);
            });
            Property(x => x.PersisitentName);
            Property(x => x.WorkSheetName);
            Property(x => x.NegativeScoreForSort);
            Property(x => x.NegativeScoreForJoin);
            Property(x => x.PositivePointScored);
            Property(x => x.NegativePointScored);
            Property(x => x.TotalPointScored);
            Property(x => x.MaximumScore);
            Property(x => x.ScorePercentage);
            Property(x => x.ReportStatus);
            Property(x => x.TablesUsed);
            Property(x => x.IndexUsedForSortByFilter,mapping=>
            {
                mapping.Length(4001);
            });
            Property(x => x.IndexUsedForGroupbyFilter,mapping=>
            {
                mapping.Length(4001);
            });
            Property(x => x.IndexUsedForEasyFilter,mapping=>
            {
                mapping.Length(4001);
            });
            Property(x => x.IndexUsedForJoin,mapping=>
            {
                mapping.Length(4001);
            });
            Property(x => x.IndexUsedForSubQueryFilter,mapping=>
            {
                mapping.Length(4001);
            });
            Property(x => x.MostUsedIndex,mapping=>
            {
                mapping.Length(4001);
            });
            Property(x => x.ActualPositiveScoreContribution);
            Property(x => x.ActualNegativeScoreContribution);
            Property(x => x.MaximumScoreContribution);
        }
    }

    /// <summary>
    /// One row per index of a table, written by exportToCsv. Every member is virtual, as NHibernate
    /// needs for its proxies.
    /// </summary>
    public class TableStats
    {
        public virtual long id { get; set; }

        public virtual string ProductVersion { get; set; }

        public virtual string TableName { get; set; }

        public virtual string IndexName { get; set; }

        public virtual long FilterCount { get; set; }

        public virtual long EasyFilterCount { get; set; }

        public virtual long SortCount { get; set; }

        public virtual long GroupByCount { get; set; }

        public virtual long SubQueryCount { get; set; }

        public virtual long JoinCount { get; set; }

        public virtual long MostUsedCount { get; set; }

        public virtual long OverallCount { get; set; }

        public virtual long IndexScans { get; set; }

        public virtual long IndexTupReads { get; set; }

        public virtual long IndexTableReads { get; set; }

        public virtual string IndexColumns { get; set; }

        public virtual int IndexColumnCount { get; set; }

        /// <summary>
        /// Set by exportToCsv to either 1 or -1.
        /// </summary>
        public virtual int Prediction { get; set; }



        /// <summary>
        /// Hashing uses only id, which matches Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        /// <summary>
        /// Identity rests on id alone, so two unsaved instances that both still hold id 0 compare
        /// equal. A null argument casts to null, the lifted comparison sees null and returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var indexes = (TableStats)obj;
            return id == indexes?.id;
        }

        /// <summary>
        /// The names differ in spelling from the property names. Their order must stay in step with
        /// the fields written per row in exportToCsv. NextRecord closes the header row.
        /// </summary>
        public static void addHeadersForCsv(CsvWriter csvWriter)
        {
            csvWriter.WriteField("ProductVersion");
            csvWriter.WriteField("TableName");
            csvWriter.WriteField("IndexName");
            csvWriter.WriteField("Filter_Count");
            csvWriter.WriteField("EasyFilter_Count");
            csvWriter.WriteField("Sort_Count");
            csvWriter.WriteField("GroupBy_Count");
            csvWriter.WriteField("SubQuery_Count");
            csvWriter.WriteField("Join_Count");
            csvWriter.WriteField("MostUsed_Count");
            csvWriter.WriteField("OverAll_Count");
            csvWriter.WriteField("IndexScans");
            csvWriter.WriteField("IndextupReads");
            csvWriter.WriteField("IndextableReads");
            csvWriter.WriteField("IndexedColumns");
            csvWriter.WriteField("IndexedColumns_Count");
            csvWriter.WriteField("Prediction");
            csvWriter.NextRecord();
        }
        
        /// <summary>
        /// Each dictionary key is a table name, which is also used in the regclass cast. Each table
        /// has its own try blocks, so a failure on one table does not stop the tables after it.
        /// </summary>
        public static void exportToCsv(CsvWriter csvWriter,
            IDictionary<string, TableDetails> tableStats)
        {
            foreach (var kvp in tableStats)
            {

                // Built fresh for each table, so an index name can only match statistics read for
                // that same table.
                Dictionary<String, List<String>> indexNameToUsageStats = new Dictionary<string, List<string>>();
                var tableName = kvp.Key;
                var tableDetails = kvp.Value;
                Log.Info($" the table name {tableName},{tableDetails.IndexDetailsList.Count}");
                // Doubling single quotes keeps the name inside the SQL string literal. For
                // example, o'x becomes o''x.
                var escapedTableName = tableName?.Replace("'", "''");
                // The regclass cast turns the table name into its relation id. The result columns
                // come back in the order index name, idx_scan, idx_tup_read, idx_tup_fetch.
                var fetchIndexScanUsageStat =
                    $"select indexrelname , idx_scan ,idx_tup_read ,idx_tup_fetch from pg_stat_all_indexes where relid =  cast('{escapedTableName}' as regclass)";
                List<object[]> indexUsageStats = new List<object[]>();
                // When this query fails, the error is logged and the table goes on with no scan
                // statistics. Any index listed for it is then skipped further down.
                try
                {
                    indexUsageStats =
                        DbPerformance.getSqlQueryResults<object[]>(fetchIndexScanUsageStat);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"Can't file index for {tableName}");
                }
                // Every value is kept as text. If the same index name appears twice, the later row
                // overwrites the earlier one.
                foreach (var tableUsageStat in indexUsageStats)
                {
                    Log.Info($"the key is {tableUsageStat[0].ToString()}");
                    // The list holds scans, tuples read and tuples fetched, in that order.
                    // Positions 0 to 2 are read back by the row-writing code below.
                    indexNameToUsageStats[tableUsageStat[0].ToString()] =
                        new List<string>() { tableUsageStat[1].ToString(), tableUsageStat[2].ToString(), tableUsageStat[3].ToString() };
                }

                // The CSV field and the database column are written in the same order as the
                // headers. If an exception is thrown partway through a row, the CSV keeps its
                // partial fields, and the catch below ends that record so the next table's
                // fields start on a new one.
                bool rowOpen = false;
                // A single try wraps the whole index loop, so an exception drops the remaining
                // indexes of this table but not the later tables.
                try
                {
                    foreach (var indexNameAndDetails in tableDetails.IndexDetailsList)
                    {
                        if (!indexNameToUsageStats.ContainsKey(indexNameAndDetails.Key))
                        {
                            Log.Info($"no index usage stats for {indexNameAndDetails.Key} on {tableName}");
                            continue;
                        }
                        TableStats tableStat = new TableStats();
                        rowOpen = true;
                        // The same installation version is written to both the CSV and the entity
                        // for every row.
                        csvWriter.WriteField(InstallationConfig.productVersion);
                        tableStat.ProductVersion = InstallationConfig.productVersion;
                        csvWriter.WriteField($"{tableName}");
                        tableStat.TableName = tableName;
                        var indexName = indexNameAndDetails.Key;
                        Log.Info($"the indexname is {indexName}");
                    
                        csvWriter.WriteField(indexName);
                        tableStat.IndexName = indexName;
                    
                        // A count of zero or less is written as an empty CSV field, while the
                        // entity keeps the actual number. For example, filtercount 0 gives "" in
                        // the CSV and 0 in the database, and filtercount 3 gives "3" in both.
                        csvWriter.WriteField(indexNameAndDetails.Value.filtercount>0 ?$"{indexNameAndDetails.Value.filtercount}":"");
                        tableStat.FilterCount = indexNameAndDetails.Value.filtercount;
                    
                        csvWriter.WriteField(indexNameAndDetails.Value.easyfiltercount>0 ?$"{indexNameAndDetails.Value.easyfiltercount}":"");
                        tableStat.EasyFilterCount = indexNameAndDetails.Value.easyfiltercount;
                    
                        csvWriter.WriteField(indexNameAndDetails.Value.sortByCount>0 ?$"{indexNameAndDetails.Value.sortByCount}":"");
                        tableStat.SortCount = indexNameAndDetails.Value.sortByCount;
                    
                        csvWriter.WriteField(indexNameAndDetails.Value.groupByCount>0 ?$"{indexNameAndDetails.Value.groupByCount}":"");
                        tableStat.GroupByCount = indexNameAndDetails.Value.groupByCount;
                    
                        csvWriter.WriteField(indexNameAndDetails.Value.subQueryCount>0 ?$"{indexNameAndDetails.Value.subQueryCount}":"");
                        tableStat.SubQueryCount = indexNameAndDetails.Value.subQueryCount;
                    
                        csvWriter.WriteField(indexNameAndDetails.Value.joinCount>0 ?$"{indexNameAndDetails.Value.joinCount}":"");
                        tableStat.JoinCount = indexNameAndDetails.Value.joinCount;

                        csvWriter.WriteField(indexNameAndDetails.Value.mostUsedCount>0 ?$"{indexNameAndDetails.Value.mostUsedCount}":"");
                        tableStat.MostUsedCount = indexNameAndDetails.Value.mostUsedCount;
                    
                        csvWriter.WriteField(indexNameAndDetails.Value.overallCount>0 ?$"{indexNameAndDetails.Value.overallCount}":"");
                        tableStat.OverallCount = indexNameAndDetails.Value.overallCount;
                        
                        // An index named in IndexDetailsList with no row in pg_stat_all_indexes,
                        // including when the stats query failed above and left the map empty, is
                        // skipped at the top of the loop.
                        csvWriter.WriteField(indexNameToUsageStats[indexName][0]);
                        // The text read from PostgreSQL is parsed back to a number for the entity.
                        // For example, "42" becomes 42.
                        tableStat.IndexScans=long.Parse(indexNameToUsageStats[indexName][0]);
                    
                        csvWriter.WriteField(indexNameToUsageStats[indexName][1]);
                        tableStat.IndexTupReads=long.Parse(indexNameToUsageStats[indexName][1]);
                    
                        csvWriter.WriteField(indexNameToUsageStats[indexName][2]);
                        // Position 2 holds idx_tup_fetch, which is stored as IndexTableReads.
                        tableStat.IndexTableReads=long.Parse(indexNameToUsageStats[indexName][2]);
                        
                        // The column names are joined with commas. For example, ["a","b"] gives
                        // "a,b", and the count field that follows is 2.
                        string indexedColumn = string.Join(",", indexNameAndDetails.Value.indexedColumnName);
                        csvWriter.WriteField(indexedColumn);
                        tableStat.IndexColumns = indexedColumn;
                    
                        csvWriter.WriteField(indexNameAndDetails.Value.indexedColumnName.Count);
                        tableStat.IndexColumnCount = indexNameAndDetails.Value.indexedColumnName.Count;
                        // The prediction is -1 when the usage counts show no use of the index at
                        // all but PostgreSQL reports scans, and 1 otherwise. For example,
                        // overallCount 0 with scans "5" gives -1. Scans "0" gives 1. overallCount
                        // 3 gives 1 whatever the scan count.
                        int prediction = 1;
                        if (indexNameAndDetails.Value.overallCount==0 && !indexNameToUsageStats[indexName][0].Equals("0"))
                        {
                            prediction = -1;
                        }

                        tableStat.Prediction = prediction;
                        csvWriter.WriteField(prediction);
                        
                        // Each row is inserted before its CSV record is closed. After a failed
                        // insert the catch below ends that row's record in the CSV.
                        DBService.Insert(tableStat);
                        csvWriter.NextRecord();
                        rowOpen = false;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged at info level, and processing moves on to the next
                    // table.
                    Log.Info($"table stats error is {ex}");
                    if (rowOpen)
                    {
                        csvWriter.NextRecord();
                    }
                }
                
            
            }
        }
    }

    /// <summary>
    /// Maps TableStats with an identity generator, so the database assigns id on insert and each
    /// exported row gets a new key.
    /// </summary>
    public class TableStatsMap : ClassMapping<TableStats>
    {
        /// <summary>
        /// Built the same way as ReportScoreMap.tableName, using the same prefix but the TableStats
        /// type name.
        /// </summary>
        public static string tableName = ReportScore.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(TableStats).Name);
        public TableStatsMap()
        {
            Table(tableName);
            Id(x => x.id, mapping =>
            {
                mapping.Generator(Generators.Identity);
            });
            Property(x => x.ProductVersion);
            Property(x => x.TableName);
            Property(x => x.IndexName);
            Property(x => x.FilterCount);
            Property(x => x.EasyFilterCount);
            Property(x => x.SortCount);
            Property(x => x.GroupByCount);
            Property(x => x.SubQueryCount);
            Property(x => x.JoinCount);
            Property(x => x.MostUsedCount);
            Property(x => x.OverallCount);
            Property(x => x.IndexScans);
            Property(x => x.IndexTupReads);
            Property(x => x.IndexTableReads);
            Property(x => x.IndexColumns);
            Property(x => x.IndexColumnCount);
            Property(x => x.Prediction);
        }
    }
}
