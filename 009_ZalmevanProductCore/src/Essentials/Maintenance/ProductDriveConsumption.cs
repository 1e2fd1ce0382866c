/*
 * Entity for one snapshot of disk usage on the installation drive, stored in the database keyed by
 * collection time. The latest snapshot is also kept in the diskusagemetrics.info config file.
 * SaveConsumptionData writes both, GetLatestProductConsumption reads back from the file only, and
 * GetDriveConsumptions reads history from the database, newest first.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using ZalmeVan.Essentials.Core;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Persistence;

//This class deals all the drive information in which the Zalmevan installed 

namespace Zalmevan.ProductCore.Essentials.Maintenance
{
    public class ProductDriveConsumption
    {
        private static readonly string DiskMetricsFileName = "diskusagemetrics.info";
        /// <summary>
        /// Static, so shared by all instances and not part of the mapped row.
        /// </summary>
        public static int months = 6;
        public static int warningPercentage;
        public static int StopPercent;

        public virtual DateTime collectedDate { get; set; }
        public virtual string installationDrive { get; set; }
        public virtual long totalDriveSize { get; set; }
        public virtual long totalDriveConsumed { get; set; }
        public virtual long totalFreeSpace { get; set; }
        public virtual long availableFreeSpace { get; set; }
        public virtual long productSize { get; set; }
        public virtual long productDBSize { get; set; }
        public virtual long productDbBackupSize { get; set; }
        public virtual long productSchedulerSize { get; set; }
        public virtual bool reachedWarningPercent { get; set; }
        public virtual bool reachedStopPercent { get; set; }

        /// <summary>
        /// Unit strings are recomputed from the byte counts on each read, and the setter discards
        /// its value, so assigning one, for example while reading back JSON, changes nothing; these
        /// and sizeRequired are not in the mapping.
        /// </summary>
        public virtual string totalZalmeVanUsageInUnits { get => productSize.ConvertByteToKbMbGbTb(); set => _ = value; }
        public virtual string totalFreeSpaceInUnits { get => totalFreeSpace.ConvertByteToKbMbGbTb(); set => _ = value; }
        public virtual string productDBSizeInUnits { get => productDBSize.ConvertByteToKbMbGbTb(); set => _ = value; }
        public static string retentionSettingsUrl { get => ProductInfo.GetConfiguredEndpoint() + "#/product/retention"; }
        public virtual string sizeRequired { get; set; }
        public static List<ProductDriveConsumption> GetDriveConsumptions(int numberOfDays)
        {
            // Take limits rows, not days, so numberOfDays matches days only when one snapshot is
            // saved per day.
            return (List<ProductDriveConsumption>)DBService.GetSession().QueryOver<ProductDriveConsumption>().OrderBy(x => x.collectedDate).Desc.Take(numberOfDays).List<ProductDriveConsumption>();
        }

        public static ProductDriveConsumption GetLatestProductConsumption()
        {
            // Returns null when the metrics file was never written, so callers must handle the
            // case of no data yet.
            if(Plugin.Essentials.IsInitialized(DiskMetricsFileName))
                return Plugin.Essentials.ReadConfigFile<ProductDriveConsumption>(DiskMetricsFileName);
            return null;
        }

        public static void SaveConsumptionData(ProductDriveConsumption productDriveConsumption)
        {
            ExceptionUtil.Try(() =>
            {
                // Insert comes first; if it throws, the file keeps the previous snapshot.
                DBService.Insert(productDriveConsumption);
                Plugin.Essentials.CreateInitFile(DiskMetricsFileName, productDriveConsumption.ToJsonString());
            });
        }
    }

    public class ProductDriveConsumptionMap : ClassMapping<ProductDriveConsumption>
    {
        public ProductDriveConsumptionMap()
        {
            // collectedDate is the identifier, so two snapshots with the same timestamp collide.
            Id(x => x.collectedDate);
            Property(x => x.installationDrive);
            Property(x => x.totalDriveSize);
            Property(x => x.totalDriveConsumed);
            Property(x => x.totalFreeSpace);
            Property(x => x.availableFreeSpace);
            Property(x => x.productSize);
            Property(x => x.productDBSize);
            Property(x => x.productDbBackupSize);
            Property(x => x.productSchedulerSize);
            Property(x => x.reachedWarningPercent);
            Property(x => x.reachedStopPercent);
        }
    }

}
