/*
 * Expands the same per-table scoring results into one suggestion per affected report, writing each
 * as a CSV row and inserting it as an IndexCreationSuggestion2 entity through DBService. Each
 * reportIds entry is a colon-separated string whose first three parts are read as report id,
 * criteria type and score boost, and reportsName is read at the same index. The report id is also
 * looked up in ReportConfigCache to record that report's persistentModel. addHeadersForCsv should
 * run first, and IndexCreationSuggestion2Map maps the entity to a table named from
 * ReportScore.TablePrefix and the class name.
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
    /// One row per combination of table, column and report.
    /// </summary>
    public class IndexCreationSuggestion2
    {

        public virtual long Id { get; set; }

        public virtual string ProductVersion { get; set; }

        public virtual string PersistantName { get; set; }

        public virtual string ColumnToIndex { get; set; }

        public virtual int ReportsAffectedCount { get; set; }

        public virtual int ReportId { get; set; }

        public virtual string CriteriaType { get; set; }

        public virtual float ScoreBoost { get; set; }

        public virtual string ReportNames { get; set; }

        public virtual string IndexQuery { get; set; }

        public virtual float TotalScoreContribution { get; set; }

        public virtual string originalPersistentName { get; set; }


        public override int GetHashCode() => Id.GetHashCode();

        /// <summary>
        /// Equality uses Id only; null gives false, and unsaved objects at Id 0 compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            IndexCreationSuggestion2 o = (IndexCreationSuggestion2)obj;
            return Id == o?.Id;
        }

        /// <summary>
        /// Writes eleven header names; data rows line up with them by position alone, so each row
        /// must keep this count and order of fields.
        /// </summary>
        public static void addHeadersForCsv(CsvWriter csvWriter)
        {
            csvWriter.WriteField("ProductVersion");
            csvWriter.WriteField("IndexPersistentName");
            csvWriter.WriteField("OriginalPersistentName");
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
        /// Loops over each details entry's report entries and writes one record and one insert per
        /// entry; an entry with no report ids contributes nothing.
        /// </summary>
        public static void exportToCsv(CsvWriter csvWriter, IDictionary<string, PersitentUsageInReportDetails> AdvanceReportScoring)
        {
            foreach (PersitentUsageInReportDetails eachPersistent in AdvanceReportScoring.Values)
            {
                for (int i = 0; i < eachPersistent.reportIds.Count; i++)
                {
                    IndexCreationSuggestion2 obj = new();
                    csvWriter.WriteField(InstallationConfig.productVersion);
                    obj.ProductVersion = InstallationConfig.productVersion;
                    csvWriter.WriteField(eachPersistent.persistentTableName);
                    obj.PersistantName = eachPersistent.persistentTableName;
                    // The id part is parsed and looked up in the cache; Int32.Parse throws on a
                    // non-numeric id, while a report missing from the cache yields null through ?.
                    // instead of an exception.
                    csvWriter.WriteField(ReportConfigCache.Get(Int32.Parse(eachPersistent.reportIds[i].Split(':')[0]))?.persistentModel);
                    obj.originalPersistentName = ReportConfigCache.Get(Int32.Parse(eachPersistent.reportIds[i].Split(':')[0]))?.persistentModel;
                    csvWriter.WriteField(eachPersistent.columntoIndex);
                    obj.ColumnToIndex = eachPersistent.columntoIndex;
                    // This is the total for the table and column, so it repeats on every row of
                    // the same entry.
                    csvWriter.WriteField(eachPersistent.reportIds.Count);
                    obj.ReportsAffectedCount = eachPersistent.reportIds.Count;
                    // Worked example: the entry 42:T:1.5 gives ReportId 42, CriteriaType "T" and
                    // ScoreBoost 1.5. An entry with fewer than three parts throws
                    // IndexOutOfRangeException, and float.Parse follows the current culture's
                    // decimal separator.
                    csvWriter.WriteField(eachPersistent.reportIds[i].Split(':')[0]);
                    obj.ReportId = Int32.Parse(eachPersistent.reportIds[i].Split(':')[0]);
                    csvWriter.WriteField(eachPersistent.reportIds[i].Split(':')[1]);
                    obj.CriteriaType = eachPersistent.reportIds[i].Split(':')[1];
                    csvWriter.WriteField(eachPersistent.reportIds[i].Split(':')[2]);
                    obj.ScoreBoost = float.Parse(eachPersistent.reportIds[i].Split(':')[2]);
                    // reportsName is indexed in step with reportIds, so it needs at least as many
                    // entries, or this throws ArgumentOutOfRangeException.
                    csvWriter.WriteField(eachPersistent.reportsName[i]);
                    obj.ReportNames = eachPersistent.reportsName[i];
                    csvWriter.WriteField(eachPersistent.queryToCreateIndex);
                    obj.IndexQuery = eachPersistent.queryToCreateIndex;
                    // The total score for the table and column, repeated on each of its report
                    // rows.
                    csvWriter.WriteField(eachPersistent.totalSoreBoostByindex);
                    obj.TotalScoreContribution = eachPersistent.totalSoreBoostByindex;
                    DBService.Insert(obj);
                    csvWriter.NextRecord();
                }

            }
        }
    }
    /// <summary>
    /// Maps every property of IndexCreationSuggestion2, with Id as the identity key.
    /// </summary>
    public class IndexCreationSuggestion2Map : ClassMapping<IndexCreationSuggestion2>
    {
        public static string tableName = ReportScore.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(IndexCreationSuggestion2).Name);

        public IndexCreationSuggestion2Map()
        {
            Table(tableName);
            Id(x => x.Id, map => map.Generator(Generators.Identity));

            Property(x => x.ProductVersion);
            Property(x => x.PersistantName);
            Property(x => x.originalPersistentName);
            Property(x => x.ColumnToIndex, mapping =>
            {
                // Column and index query text get length 4001, while ReportNames keeps the default
                // length because it holds one name per row.
                mapping.Length(4001);
            });

            Property(x => x.ReportsAffectedCount);
            Property(x => x.ReportId);
            Property(x => x.CriteriaType);
            Property(x => x.ScoreBoost);
            Property(x => x.ReportNames);
            Property(x => x.IndexQuery, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.TotalScoreContribution);
        }


    }
}
