/*
 * Holds one report's database performance score as a persisted entity and writes the same values
 * as CSV rows. addHeadersForCsv writes the header row once. ExportToCsv then writes one row per
 * report, copying each value into a new ReportScore, which it stores with DBService.Insert before
 * ending the row. The header titles and the field order in ExportToCsv are kept in step by hand,
 * with 25 columns each, so a column added or moved in one needs the same change in the other.
 */
using NHibernate;
using NPOI.SS.UserModel;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using CsvHelper.Configuration.Attributes;
using CsvHelper;




using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.NewDbperformace;

namespace Zalmevan.ProductCore.NewDBperformance
{
    public class ReportScore
    {
        public static string TablePrefix = "productcore_dbperformance_";
        
        /// <summary>
        /// Members are virtual so NHibernate can create proxies for this entity.
        /// </summary>
        public virtual long ReportId { get; set; }
        public virtual string ProductVersion { get; set; }
        public virtual string ReportName { get; set; }
        public virtual string ReportDescription { get; set; }
        public virtual string PersisitentName { get; set; }
        public virtual string WorkSheetName { get; set; }
        public virtual float NegativeScoreForSort { get; set; }
        public virtual float NegativeScoreForJoin { get; set; }
        public virtual float PositivePointScored { get; set; }
        public virtual float NegativePointScored { get; set; }
        public virtual float TotalPointScored { get; set; }
        public virtual float MaximumScore { get; set; }
        public virtual float ScorePercentage { get; set; }
        public virtual string ReportStatus { get; set; }
        public virtual int TablesUsed { get; set; }
        public virtual string IndexUsedForSortByFilter { get; set; }
        public virtual string IndexUsedForGroupbyFilter { get; set; }
        public virtual string IndexUsedForFilter { get; set; }
        public virtual string IndexUsedForEasyFilter { get; set; }
        public virtual string IndexUsedForSubQueryFilter { get; set; }
        public virtual string IndexUsedForJoin { get; set; }
        public virtual string MostUsedIndex { get; set; }
        public virtual string ActualPositiveScoreContribution { get; set; }
        public virtual string ActualNegativeScoreContribution { get; set; }
        public virtual string MaximumScoreContribution { get; set; }

        

        /// <summary>
        /// Hash code and equality use only ReportId, so two instances with the same id, including
        /// two with the default 0, count as equal; Equals returns false for null.
        /// </summary>
        public override int GetHashCode()
        {
            return ReportId.GetHashCode();
        }

        public override bool Equals(Object reportScore)
        {
            
            return ReportId == ((ReportScore)reportScore)?.ReportId;
        }

        public static void addHeadersForCsv(CsvWriter csvWriter)
        {
            // These titles are literal column names, not derived from the properties, so renaming
            // a property leaves the header unchanged; their order has to match the WriteField
            // calls in ExportToCsv.
            csvWriter.WriteField("ProductVersion");
            csvWriter.WriteField("ReportID");
            csvWriter.WriteField("ReportName");
            csvWriter.WriteField("ReprtDescription");
            csvWriter.WriteField("PersistantName");
            csvWriter.WriteField("workSheet");
            csvWriter.WriteField("NegativeScoreForSort");
            csvWriter.WriteField("NegativeScoreForJoin");
            csvWriter.WriteField("PositivePointScoredByReport");
            csvWriter.WriteField("NegativePointScoredByReport");
            csvWriter.WriteField("TotalPointsScoredByReport");
            csvWriter.WriteField("MaximumScore"); 
            csvWriter.WriteField("Score_Percentage");
            csvWriter.WriteField("ReportStatus");
            csvWriter.WriteField("Tables_used");
            csvWriter.WriteField("IndexUsedForSortByFilter");
            csvWriter.WriteField("IndexUsedForGroupByFilter");
            csvWriter.WriteField("IndexUsedForFilter");
            csvWriter.WriteField("IndexUsedForEasyFilter");
            csvWriter.WriteField("IndexUsedForSubQuery");
            csvWriter.WriteField("IndexUsedForJoin");
            csvWriter.WriteField("MostUsedIndex");
            csvWriter.WriteField("ActualPositiveScoreContribution");
            csvWriter.WriteField("ActualNegativeScoreContribution");
            csvWriter.WriteField("MaximumScoreContribution");

            // Ends the header row so that the first ExportToCsv call starts a new record.
            csvWriter.NextRecord();
        }

        public static void ExportToCsv(ReportScoreDetails reportDetails,CsvWriter csvWriter)
        {
            String field;
            // Each source value is written to the current CSV record and copied to this entity in
            // the same step, so the row and the stored entity carry identical values.
            ReportScore reportScore = new ReportScore();
            csvWriter.WriteField(InstallationConfig.productVersion);
            reportScore.ProductVersion = InstallationConfig.productVersion;
            csvWriter.WriteField(reportDetails.id);
            reportScore.ReportId = reportDetails.id;
            csvWriter.WriteField(reportDetails.reportName);
            reportScore.ReportName = reportDetails.reportName;
            csvWriter.WriteField(reportDetails.description);
            reportScore.ReportDescription = reportDetails.description;
            csvWriter.WriteField(reportDetails.persistantName);
            reportScore.PersisitentName = reportDetails.persistantName;
            // The workload type fills both the workSheet column and WorkSheetName.
            csvWriter.WriteField(reportDetails.workLoadType);
            reportScore.WorkSheetName = reportDetails.workLoadType;
            csvWriter.WriteField(reportDetails.sortNegativeScore);
            reportScore.NegativeScoreForSort = reportDetails.sortNegativeScore;
            csvWriter.WriteField(reportDetails.joinNegativeScore);
            reportScore.NegativeScoreForJoin = reportDetails.joinNegativeScore;
            csvWriter.WriteField(reportDetails.positiveScore);
            reportScore.PositivePointScored = reportDetails.positiveScore;
            csvWriter.WriteField(reportDetails.negativeScore);
            reportScore.NegativePointScored = reportDetails.negativeScore;
            // score becomes TotalPointScored and totalScore becomes MaximumScore, matching the
            // TotalPointsScoredByReport and MaximumScore columns.
            csvWriter.WriteField(reportDetails.score);
            reportScore.TotalPointScored = reportDetails.score;
            csvWriter.WriteField(reportDetails.totalScore);
            reportScore.MaximumScore = reportDetails.totalScore;
            csvWriter.WriteField(reportDetails.scorePercentage);
            reportScore.ScorePercentage = reportDetails.scorePercentage;
            csvWriter.WriteField(reportDetails.reportStatus);
            reportScore.ReportStatus = reportDetails.reportStatus;
            csvWriter.WriteField(reportDetails.tablesUsedCount);
            reportScore.TablesUsed = reportDetails.tablesUsedCount;
            csvWriter.WriteField(reportDetails.indexNameSortBy);
            reportScore.IndexUsedForSortByFilter = reportDetails.indexNameSortBy;
            csvWriter.WriteField(reportDetails.indexNameGroupBy);
            reportScore.IndexUsedForGroupbyFilter = reportDetails.indexNameGroupBy;
            // Each of the four index lists is joined into one comma-separated field: two names a
            // and b give a,b, and an empty list gives an empty field.
            field = String.Join(",", reportDetails.indexNameFilter);
            csvWriter.WriteField(field);
            reportScore.IndexUsedForFilter = field;
            field = String.Join(",", reportDetails.indexNameEasyFilter);
            csvWriter.WriteField(field);
            reportScore.IndexUsedForEasyFilter = field;
            field = String.Join(",", reportDetails.indexNameSubQuery);
            csvWriter.WriteField(field);
            reportScore.IndexUsedForSubQueryFilter = field;
            field = String.Join(",", reportDetails.indexNameJoin);
            csvWriter.WriteField(field);
            reportScore.IndexUsedForJoin = field;
            csvWriter.WriteField(reportDetails.mostUsedIndex);
            reportScore.MostUsedIndex = reportDetails.mostUsedIndex;
            csvWriter.WriteField(reportDetails.acutualPositiveScoreContribution);
            reportScore.ActualPositiveScoreContribution = reportDetails.acutualPositiveScoreContribution;
            csvWriter.WriteField(reportDetails.actualNegativeScoreContribution);
            reportScore.ActualNegativeScoreContribution = reportDetails.actualNegativeScoreContribution;
            // totalScoreContribution fills the MaximumScoreContribution column.
            csvWriter.WriteField(reportDetails.totalScoreContribution);
            reportScore.MaximumScoreContribution = reportDetails.totalScoreContribution;
            // The entity goes to the database before the CSV record is ended, so each call inserts
            // one new ReportScore whose ReportId is the report's id.
            DBService.Insert(reportScore);
            csvWriter.NextRecord();
        }
    }
}
