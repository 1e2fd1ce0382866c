/*
 * Extension methods that write IObjectUsageMonitor records through DBService and then pass the
 * same objects to ObjectUsageMonitoringOperations as Added or Removed changes, so usage tracking
 * follows the database. The Added or Removed notice goes out only after the write reports success.
 * Single-object calls use UpdateObjectUsageMonitoring and list calls use
 * BulkUpdateOnObjectUsageMonitoring. Update first reports the stored version as Removed, then
 * writes, then reports the new version as Added.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Operation
{
    public static class DBOperations
    {
        public static bool Insert(this IObjectUsageMonitor usedOnObject)
        {
            if (DBService.Insert(usedOnObject))
            {
                ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(Schema.ChangeType.Added, usedOnObject);

                return true;
            }

            return false;
        }

        public static bool BulkInsert(this List<IObjectUsageMonitor> usedOnObjects)
        {
            if (DBService.BulkInsert(usedOnObjects))
            {
                ObjectUsageMonitoringOperations.BulkUpdateOnObjectUsageMonitoring(Schema.ChangeType.Added, usedOnObjects);

                return true;
            }

            return false;
        }

        public static bool Update(this IObjectUsageMonitor usedOnObject)
        {
            var objInfo = new ObjectInfo(usedOnObject);
            // Looks up the stored copy by the criterion ObjectInfo builds from the object's ids;
            // First throws when nothing matches, so the record must already exist.
            var removed = DBService.FetchDatabaseItemsForType(objInfo.Type, objInfo.Criterion, null, 1000).First();

            ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(Schema.ChangeType.Removed, removed);

            if (DBService.Update(usedOnObject))
            {
                ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(Schema.ChangeType.Added, usedOnObject);

                return true;
            }

            return false;
        }

        public static bool Delete(this IObjectUsageMonitor usedOnObject)
        {
            if (DBService.Delete(usedOnObject))
            {
                ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(Schema.ChangeType.Removed, usedOnObject);

                return true;
            }

            return false;
        }


        public static bool BulkDelete(this List<IObjectUsageMonitor> usedOnObjects)
        {
            // A null list yields false through the == true check. All stops at the first delete
            // that returns false, and the bulk Removed notice is sent only when every delete
            // succeeded.
            if (usedOnObjects?.All(usedOnObject => DBService.Delete(usedOnObject)) == true)
            {
                ObjectUsageMonitoringOperations.BulkUpdateOnObjectUsageMonitoring(Schema.ChangeType.Removed, usedOnObjects);

                return true;
            }

            return false;
        }
    }
}
