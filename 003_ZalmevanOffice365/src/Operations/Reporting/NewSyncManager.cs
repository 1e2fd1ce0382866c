/*
 * Tracks Azure sync operations and their statuses in memory, per tenant and per SyncType, through
 * two static nested dictionaries. Create returns the existing operation for a pair or builds one,
 * then clears its queued flag and pushes its state to the browser. UpdateStatus records the latest
 * status and, when that status is Idle, removes the pair's operation. Get, Delete and GetStatus
 * read or drop entries, and return null, false or a default status when a pair is absent.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using static Zalmevan.Office365.Operations.Sync.AzureSyncOperation;

namespace Zalmevan.Office365.Operations.Reporting
{
    public class NewSyncManager
    {
        /// <summary>
        /// The outer key is the tenant id and the inner key is the sync type, so there is one
        /// operation per pair.
        /// </summary>
        public static Dictionary<int, Dictionary<SyncType, Sync.AzureSyncOperation>> items;
        /// <summary>
        /// Kept apart from items, so a status stays readable after its operation has been removed.
        /// </summary>
        public static Dictionary<int, Dictionary<SyncType, SyncStatus>> status;

        static NewSyncManager()
        {
            items = new Dictionary<int, Dictionary<SyncType, Sync.AzureSyncOperation>>();
            status = new Dictionary<int, Dictionary<SyncType, SyncStatus>>();
        }

        /// <summary>
        /// isManualSync and isInitialSync only matter when no operation exists yet for the pair. A
        /// later call for the same pair returns the stored operation with its original flags.
        /// </summary>
        public static Sync.AzureSyncOperation Create(int tenantId, SyncType syncType, Boolean isManualSync, Boolean isInitialSync)
        {
            try
            {
                if (!items.ContainsKey(tenantId))
                {
                    items[tenantId] = new Dictionary<SyncType, Sync.AzureSyncOperation>();
                }

                if (!items[tenantId].ContainsKey(syncType))
                {
                    items[tenantId][syncType] = new Sync.AzureSyncOperation(tenantId, syncType, isManualSync, isInitialSync, false);
                }

                // Clearing isQueued on every call means an operation created or fetched here is no
                // longer reported as waiting.
                if (items[tenantId][syncType].syncStat.isQueued)
                {
                    items[tenantId][syncType].syncStat.isQueued = false;
                }

                items[tenantId][syncType].UpdateToBrowser();

                return items[tenantId][syncType];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Reached only after an exception has been logged.
            return null;
        }

        public static Sync.AzureSyncOperation Get(int tenantId, SyncType syncType)
        {
            try
            {
                if (!items.ContainsKey(tenantId) || !items[tenantId].ContainsKey(syncType))
                {
                    return null;
                }

                return items[tenantId][syncType];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }

        public static Boolean Delete(int tenantId, SyncType syncType)
        {
            try
            {
                if (items.ContainsKey(tenantId) && items[tenantId].ContainsKey(syncType))
                {
                    items[tenantId].Remove(syncType);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        public static Boolean UpdateStatus(int tenantId, SyncType syncType, SyncStatus syncStatus)
        {
            try
            {
                if (!status.ContainsKey(tenantId))
                {
                    status[tenantId] = new Dictionary<SyncType, SyncStatus>();
                }

                status[tenantId][syncType] = syncStatus;

                // Idle removes the operation from items but keeps the Idle entry in status.
                if(syncStatus == SyncStatus.Idle)
                {
                    Delete(tenantId, syncType);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// A pair with no recorded status reads as Idle, the same as an explicitly stored Idle.
        /// Unknown is returned only after an exception.
        /// </summary>
        public static SyncStatus GetStatus(int tenantId, SyncType syncType)
        {
            try
            {
                if (!status.ContainsKey(tenantId) || !status[tenantId].ContainsKey(syncType))
                {
                    return SyncStatus.Idle;
                }

                return status[tenantId][syncType];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return SyncStatus.Unknown;
        }
    }
}
