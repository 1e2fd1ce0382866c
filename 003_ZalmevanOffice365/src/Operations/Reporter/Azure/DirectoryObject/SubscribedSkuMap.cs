/*
 * Declares the NHibernate by-code mapping that stores SubscribedSku records in a table named by
 * DirectoryObject.GetTableName for the entity type. Each row is identified by a five-part
 * composite key of partition, tenant, date, SKU id and SKU object id. Every other listed property
 * becomes an ordinary column.
 */
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Npgsql;
using Newtonsoft.Json;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class SubscribedSkuMap : ClassMapping<SubscribedSku>
    {
        /// <summary>
        /// Computed once when the class is first used, and public so other code can read the same
        /// table name the mapping registers.
        /// </summary>
        public static string tableName = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject.GetTableName(typeof(SubscribedSku));
        
        public SubscribedSkuMap()
        {
            Table(tableName);
            
            // A row is unique only by all five values together, so the same SkuId can be stored
            // again under another partition, date or SKU object id.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.date);
                map.Property(x => x.SkuId);
                map.Property(x => x.skuObjectId);
            });

            Property(x => x.subscriptionId);
            Property(x => x.SkuPartNumber);
            Property(x => x.capabilityStatus);
            Property(x => x.ConsumedUnits);
            Property(x => x.ActiveUnits);
            Property(x => x.SuspendedUnits);
            Property(x => x.WarningUnits);
            Property(x => x.ServiceStatus, mapping =>
            {
                // ServiceStatus gets a length of 4001 instead of the default, so the column can
                // hold longer text.
                mapping.Length(4001);
            });
            Property(x => x.SubscriptionFriendlyName);
            Property(x => x.LockedOutUnits);
            Property(x => x.TargetClass);
            Property(x => x.DateCreated);

            Property(x => x.NextLifecycleDate);
            Property(x => x.IsTrial);
            Property(x => x.Status);
            Property(x => x.SubscriptionStatus);
            Property(x => x.SubscriptionType);
            Property(x => x.HasExpired);
            Property(x => x.UnusedUnits);
            Property(x => x.UsedPercent);
            Property(x => x.isSummaryValue);
            Property(x => x.AccountName);
            Property(x => x.AccountObjectId);
            Property(x => x.AccountSkuId);
            Property(x => x.TotalLicenses);
        }
    }

}
