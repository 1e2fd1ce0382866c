/*
 * Builds daily storage summary rows for one drive and for a whole site from entries held in a
 * StatsCacheV2, and stores them through DBService. Each generator first loads the newest stored
 * row dated before the report day, then copies quotas from the DriveCollection and accumulates
 * sizes from cache entries found by a colon-joined key. When an earlier row exists, growth is
 * today's total minus that row's. Site rows carry driveIdPk 0.
 */
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using NHibernate.Criterion;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class DailySummaryReport : statsCollection
    {
        public virtual int tenantId { get; set; }
        public virtual DateTime reportDateTime { get; set; }
        public virtual long? storageAvailable { get; set; }
        public virtual long storageUsed { get; set; }
        public virtual long? storageDeleted { get; set; }
        public virtual long quotaTotal { get; set; }
        public virtual long quotaUsed { get; set; }
        public virtual long quotaRemaining { get; set; }
        public virtual long quotaDeleted { get; set; }
        public virtual long storageGrowth { get; set; }
        public virtual long fileGrowth { get; set; }
        public virtual long storageUsedCalculated { get; set; }
        public virtual long storageGrowthCalculated { get; set; }

        public DailySummaryReport()
        {
        }

        public virtual bool GenerateDriveData(DateTime reportTime,StatsCacheV2 statsCache, DriveCollection drive)
        {
                
            // Finds the newest earlier row for this drive: strictly before midnight of the report
            // day, ordered newest first, taking the first result, or null when there is none.
            var prevDayReportCriteria = Restrictions.Conjunction();
            prevDayReportCriteria.Add(Restrictions.Eq("tenantId", drive.tenantId));
            prevDayReportCriteria.Add(Restrictions.Eq("siteIdPk", drive.siteId));
            prevDayReportCriteria.Add(Restrictions.Eq("driveIdPk", drive.driveId));
            prevDayReportCriteria.Add(Restrictions.Lt("reportDateTime", reportTime.Date));
            var prevDay = DBService.FetchDatabaseFirstItem<DailySummaryReport>(prevDayReportCriteria,new List<Order>(){Order.Desc("reportDateTime")});

            // For tenant 7, site 12 and drive 3 the key passed to the cache matcher is
            // "7:12:3:0:".
            var hashPath = $"{drive.tenantId}:{drive.siteId}:{drive.driveId}:0:";
            var reports = statsCache.GetMatching(hashPath);

            DailySummaryReport driveSummaryData= this;
            foreach (var report in reports)
            {
                // Each cache entry must be a DailySummaryReport, or the cast throws
                // InvalidCastException. Each entry is updated in place, adding its own folderSize
                // to its own storageUsed; after the loop driveSummaryData is the last entry
                // matched, or this instance when nothing matched, and only that object is stored.
                driveSummaryData = (DailySummaryReport)report;
                driveSummaryData.quotaTotal = drive.quotaTotal;
                driveSummaryData.quotaUsed = drive.quotaUsed;
                driveSummaryData.quotaRemaining = drive.quotaRemaining;
                driveSummaryData.quotaDeleted = drive.quotaDeleted;
                driveSummaryData.storageUsed = driveSummaryData.storageUsed + report.folderSize;
                driveSummaryData.storageUsedCalculated = driveSummaryData.storageUsedCalculated + report.folderSizeCalculated;
                driveSummaryData.DeletedFolderSize = report.DeletedFolderSize;
                driveSummaryData.tenantId = report.tenantIdPk;
                driveSummaryData.siteIdPk = drive.siteId;
                driveSummaryData.driveIdPk = drive.driveId;
                driveSummaryData.siteId = drive.sharepointIdsSiteId;
                driveSummaryData.siteWebId = drive.sharepointIdsWebId;
                // Only the date part is stored, so runs at different times of one day produce the
                // same reportDateTime.
                driveSummaryData.reportDateTime = reportTime.Date;
            }
            
            // A storageUsed of 5000 against an earlier 3200 gives storageGrowth 1800, and a shrink
            // gives a negative value. Without an earlier row the growth fields keep whatever
            // values they already had.
            if (prevDay != null)
            {
                driveSummaryData.storageGrowth = driveSummaryData.storageUsed - prevDay.storageUsed;
                driveSummaryData.fileGrowth = driveSummaryData.fileCount - prevDay.fileCount;
                driveSummaryData.storageGrowthCalculated = driveSummaryData.storageUsedCalculated - prevDay.storageUsedCalculated;

            }

            DBService.InsertIfUpdateFails(driveSummaryData);

            return true;
        }

        public virtual bool GenerateSiteData(DateTime reportTime, StatsCacheV2 statsCache, DriveCollection drive, bool isSite)
        {
            var prevDayReportCriteria = Restrictions.Conjunction();
            prevDayReportCriteria.Add(Restrictions.Eq("tenantId", drive.tenantId));
            prevDayReportCriteria.Add(Restrictions.Eq("siteIdPk", drive.siteId));
            // driveIdPk 0 selects earlier site-level rows, the same value this method writes into
            // the summary below.
            prevDayReportCriteria.Add(Restrictions.Eq("driveIdPk", 0));
            prevDayReportCriteria.Add(Restrictions.Lt("reportDateTime", reportTime.Date));
            var prevDay = DBService.FetchDatabaseFirstItem<DailySummaryReport>(prevDayReportCriteria, new List<Order>() { Order.Desc("reportDateTime") });

            // Unlike the drive key, this one stops after the site id.
            var hashPath = $"{drive.tenantId}:{drive.siteId}:";
            var reports = statsCache.GetMatching(hashPath);
            var siteSummary = new DailySummaryReport();
            foreach (var report in reports)
            {
                // Only entries that have a drive and parent id "0" are summed. Sizes and counts
                // add up across them, so folderSize 100 and 250 give storageUsed 350; hexFilePath,
                // siteType and the ids take the last entry's values, and the quotas come from the
                // single drive argument.
                if (report.driveIdPk != 0 && report.parentIdPk == "0")
                {
                    siteSummary.hexFilePath = report.hexFilePath;
                    siteSummary.storageUsed = siteSummary.storageUsed + report.folderSize;
                    siteSummary.storageUsedCalculated = siteSummary.storageUsedCalculated + report.folderSizeCalculated;
                    siteSummary.siteType = report.siteType;
                    siteSummary.quotaRemaining = drive.quotaRemaining;
                    siteSummary.quotaDeleted = drive.quotaDeleted;
                    siteSummary.quotaUsed = drive.quotaUsed;
                    siteSummary.quotaTotal = drive.quotaTotal;
                    siteSummary.filesSharedExternallyCount = siteSummary.filesSharedExternallyCount + report.filesSharedExternallyCount;
                    siteSummary.foldersSharedExternallyCount = siteSummary.foldersSharedExternallyCount + report.foldersSharedExternallyCount;
                    siteSummary.folderSharedCount = siteSummary.folderSharedCount + report.folderSharedCount;
                    siteSummary.fileSharedCount = siteSummary.fileSharedCount + report.fileSharedCount;
                    siteSummary.folderCount = siteSummary.folderCount + report.folderCount;
                    siteSummary.fileCount = siteSummary.fileCount + report.fileCount;
                    siteSummary.tenantId = report.tenantIdPk;
                    siteSummary.siteIdPk = report.siteIdPk;
                    siteSummary.siteId = report.siteId;
                    siteSummary.siteWebId = report.siteWebId;
                    siteSummary.driveIdPk = 0;
                    siteSummary.parentIdPk = "0";
                    siteSummary.id = "0";
                    siteSummary.reportDateTime = reportTime.Date;
                }
            }
            if (prevDay != null)
            {
                siteSummary.storageGrowth = siteSummary.storageUsed - prevDay.storageUsed;
                siteSummary.fileGrowth = siteSummary.fileCount - prevDay.fileCount;
                siteSummary.storageGrowthCalculated = siteSummary.storageUsedCalculated - prevDay.storageUsedCalculated;

            }
            // reportDateTime is set only inside the loop, so when no entry passes the filter
            // nothing is stored.
            if (siteSummary.reportDateTime != default(DateTime))
                DBService.InsertIfUpdateFails(siteSummary);
            return true;
        }

        /// <summary>
        /// Compares id, tenant, exact reportDateTime, siteType, siteIdPk, driveIdPk and parentIdPk;
        /// the direct cast throws for an object of another type.
        /// </summary>
        public override bool Equals(object obj)
        {
            var report = (DailySummaryReport)obj;
            if (report?.id == id && report.tenantId == tenantId && report.reportDateTime == reportDateTime && report.siteType == siteType && report.siteIdPk == siteIdPk && report.driveIdPk == driveIdPk && report.parentIdPk == parentIdPk)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the same fields joined with "|" but uses only the date of reportDateTime; objects
        /// that are equal under Equals share that date, so they hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return $"{id}|{tenantId}|{siteType}|{siteIdPk}|{driveIdPk}|{parentIdPk}|{reportDateTime.Date}".GetHashCode();
        }
    }
}
