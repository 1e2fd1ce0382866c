/*
 * Tracks which retention configs are running and mirrors those flags to a shared cache so that
 * interrupted runs can be restarted. RegisterToRun sets a config's flag and UpdateCompletionStatus
 * clears it. Both push the change through UpdateDbCache, which stores the whole items dictionary
 * under one cache key. ReTriggerInterruptedRetention reloads that dictionary and starts
 * RetentionHandler.ExecuteRetentionFromConfig again for every config still marked true.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.DataBase.Retention
{
    internal class RetentionExecutionMonitor
    {
        /// <summary>
        /// In-process running flags keyed by config ID; a missing key counts as not running.
        /// </summary>
        static Dictionary<int, bool> retConfigExecutionStatus = new Dictionary<int, bool>();
        public static bool RegisterToRun(int configId)
        {
            // Returns true only for a config that is absent or marked false, so a second call
            // before UpdateCompletionStatus returns false.
            if (!retConfigExecutionStatus.ContainsKey(configId) || retConfigExecutionStatus[configId] == false)
            {
                var status = true;
                retConfigExecutionStatus[configId] = status;
                UpdateDbCache(configId, status);
                Log.Info($"Execution of RetentionConfigWith ID: {configId} started.");
                return true;
            }
            else Log.Info($"RetentionConfig with ID: {configId} is already running.");
            return false;
        }
        public static bool UpdateCompletionStatus(int configId)
        {
            // The return value reports whether the config was registered before; the flag is set
            // false either way.
            var containsKeyAlready = retConfigExecutionStatus.ContainsKey(configId);
            var status = false;
            retConfigExecutionStatus[configId] = status;
            UpdateDbCache(configId, status);
            Log.Info($"Updating completion status for RetentionConfig with ID: {configId}");
            return containsKeyAlready;
        }
        static readonly string CacheKey = "RetentionStatusInfo";
        /// <summary>
        /// Separate from retConfigExecutionStatus; after ReTriggerInterruptedRetention it holds
        /// whatever the cache returned.
        /// </summary>
        static Dictionary<int, bool> items = new Dictionary<int, bool>();
        public static void UpdateDbCache(int id, bool status)
        {
            items = items ?? new Dictionary<int, bool> {};
            items[id] = status;
            CacheManager.Put(CacheKey,items);
        }
        public static void ReTriggerInterruptedRetention()
        {
#pragma warning disable CS4014
            // The task is not awaited, so the caller returns at once and any failure only reaches
            // the log below.
            Task.Run(() =>
            {
                try
                {
                    items = CacheManager.Get<Dictionary<int, bool>>(CacheKey);
                    if (!items.IsNullOrEmpty())
                    {
                        // Iterates over a copy because each resumed run calls RegisterToRun and
                        // UpdateDbCache, which write into items while the loop is still
                        // enumerating it.
                        foreach (var c in items.DeepClone())
                        {
                            if (c.Value)
                            {
                                Log.Info($"Resuming interrupted retention for config {c.Key}");
                                RetentionHandler.ExecuteRetentionFromConfig(c.Key);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Error occurred when retriggered interrupted retention");
                }
            });
        }
    }
}
