/*
 * Turns per-table-and-column scoring results into index suggestions, writing each one as a CSV row
 * and also inserting it as an IndexCreationSuggestion1 entity through DBService. addHeadersForCsv
 * writes the header record and should run once before exportToCsv, whose rows fill the same ten
 * columns in the same order. exportToCsv reads only the values of the
 * PersitentUsageInReportDetails dictionary, so its keys play no part. IndexCreationSuggestion1Maap
 * maps the entity to a table whose name is ReportScore.TablePrefix followed by the underscore form
 * of the class name.
 */
using Zalmevan.Configurations;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Quartz;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.NewDBperformance
{
    /// <summary>
    /// One saved suggestion; the properties are virtual so NHibernate can build lazy proxies for
    /// it.
    /// </summary>
    public class IndexCreationSuggestion1
    {
        public virtual long Id { get; set; }

        public virtual string ProductVersion { get; set; }

        public virtual string PersistentName { get; set; }

        public virtual string ColumnToIndex { get; set; }

        public virtual int ReportsAffectedCount { get; set; }

        public virtual int ReportsAffectedByJoin { get; set; }

        public virtual int ReportsAffectedBySortOrGroupby { get; set; }

        public virtual string ReportIdAndContribution { get; set; }

        public virtual string ReportNames { get; set; }

        public virtual string IndexQuery { get; set; }

        public virtual float TotalScoreContribution { get; set; }

        public override bool Equals(object obj)
        {
            // Equality rests on Id alone; a null argument gives false, and two unsaved objects,
            // both still at Id 0, compare equal.
            IndexCreationSuggestion1 o = (IndexCreationSuggestion1)obj;
            return Id == o?.Id;
        }
        public override int GetHashCode() => Id.GetHashCode();

        /// <summary>
        /// Writes the header record; call it once on a fresh writer before exportToCsv so the names
        /// sit above the matching data columns.
        /// </summary>
        public static void addHeadersForCsv(CsvWriter csvWriter)
        {
            csvWriter.WriteField("ProductVersion");
            csvWriter.WriteField("PersistentName");
            csvWriter.WriteField("ColumnToIndex");
            csvWriter.WriteField("reportsAffectedCount");
            csvWriter.WriteField("reportsAffectedbyJoin");
            csvWriter.WriteField("reportsAffectedbySortByOrGroupby");
            csvWriter.WriteField("ReportIdAndContribution");
            csvWriter.WriteField("ReportNames");
            csvWriter.WriteField("IndexQuery");
            csvWriter.WriteField("TotalScoreContribution");
            csvWriter.NextRecord();
        }

        /// <summary>
        /// Emits one CSV record and one database insert per dictionary value, in the dictionary's
        /// enumeration order, setting the CSV field and the entity property side by side in header
        /// order; an empty dictionary writes and inserts nothing.
        /// </summary>
        public static void exportToCsv(CsvWriter csvWriter, IDictionary<string, PersitentUsageInReportDetails> AdvanceReportScoring)
        {

            foreach (PersitentUsageInReportDetails eachPersistent in AdvanceReportScoring.Values)
            {
                string reportIdsStr;
                IndexCreationSuggestion1 indexCreationSuggestion = new();
                // The version comes from installation config, so every row written in one run
                // carries the same value.
                csvWriter.WriteField(InstallationConfig.productVersion);
                indexCreationSuggestion.ProductVersion = InstallationConfig.productVersion;
                csvWriter.WriteField(eachPersistent.persistentTableName);
                indexCreationSuggestion.PersistentName = eachPersistent.persistentTableName;
                csvWriter.WriteField(eachPersistent.columntoIndex);
                indexCreationSuggestion.ColumnToIndex = eachPersistent.columntoIndex;
                csvWriter.WriteField(eachPersistent.reportIds.Count);
                indexCreationSuggestion.ReportsAffectedCount = eachPersistent.reportIds.Count;
                csvWriter.WriteField(eachPersistent.reportsaffectedByJoin);
                indexCreationSuggestion.ReportsAffectedByJoin = eachPersistent.reportsaffectedByJoin;
                // Reports counted as sort or group-by are all those not counted as join: with 5
                // report ids and 2 join reports this writes 3.
                csvWriter.WriteField(eachPersistent.reportIds.Count - eachPersistent.reportsaffectedByJoin);
                indexCreationSuggestion.ReportsAffectedBySortOrGroupby = eachPersistent.reportIds.Count - eachPersistent.reportsaffectedByJoin;

                // The raw report entries are joined with commas, so entries 7:J:1.5 and 9:S:0.5
                // give one field "7:J:1.5,9:S:0.5"; the same local is then reused for the names.
                reportIdsStr = string.Join(",", eachPersistent.reportIds);
                csvWriter.WriteField(reportIdsStr);
                indexCreationSuggestion.ReportIdAndContribution = reportIdsStr;

                reportIdsStr = string.Join(",", eachPersistent.reportsName);
                csvWriter.WriteField(reportIdsStr);
                indexCreationSuggestion.ReportNames = reportIdsStr;

                csvWriter.WriteField(eachPersistent.queryToCreateIndex);
                indexCreationSuggestion.IndexQuery = eachPersistent.queryToCreateIndex;

                csvWriter.WriteField(eachPersistent.totalSoreBoostByindex);
                indexCreationSuggestion.TotalScoreContribution = eachPersistent.totalSoreBoostByindex;

                // The insert happens per row inside the loop; the identity generator assigns Id
                // when the row is saved.
                DBService.Insert(indexCreationSuggestion);

                csvWriter.NextRecord();

            }

        }
    }

    /// <summary>
    /// Only the properties listed in this constructor are persisted; each becomes a column of the
    /// same name.
    /// </summary>
    public class IndexCreationSuggestion1Maap : ClassMapping<IndexCreationSuggestion1>
    {
        /// <summary>
        /// Static, so it is computed once when the type initialises and is shared by every map
        /// instance.
        /// </summary>
        public static string tableName = ReportScore.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(IndexCreationSuggestion1).Name);

        public IndexCreationSuggestion1Maap()
        {
            Table(tableName);
            // The database assigns Id on insert, so a new object keeps Id 0 until it is saved.
            Id(x => x.Id, map => map.Generator(Generators.Identity));

            Property(x => x.ProductVersion);
            Property(x => x.PersistentName);
            Property(x => x.ColumnToIndex, mapping =>
            {
                // Long text columns get length 4001 instead of the default string length.
                mapping.Length(4001);
            });

            Property(x => x.ReportsAffectedByJoin);
            Property(x => x.ReportsAffectedBySortOrGroupby);
            Property(x => x.ReportIdAndContribution, mapping =>
                {
                    mapping.Length(4001);
                });

            Property(x => x.ReportNames, mapping =>
            {
                mapping.Length(4001);
            });

            Property(x => x.IndexQuery, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.TotalScoreContribution);
        }
    }
}
