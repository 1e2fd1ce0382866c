/*
 * Applies one upgrade step to the Active Directory plugin's stored data. The step widens several
 * AD object columns to text and rewrites flags on stored failed-logon records. Every step runs
 * through one BatchExecutionTracker keyed by a patch id built from the product version and plugin
 * name. DoPreLoadPatch and DoPatch do nothing unless the tracker reports pending work. Column
 * changes run inside a view rebuild for their table. The group step also queues clearing of every
 * cached domain's cookies on the same tracker. DoPatch's finally block marks the tracker done and
 * publishes its serialized state as an app event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using Tracker = Zalmevan.ProductCore.Essentials.Tracking.Tracker;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_6001_to_6002
    {
        /// <summary>
        /// Every Execute call in this class goes through this one instance, including the nested
        /// call inside UpdateGroupColumTypeForProxyAddress, and DoPatch serializes it to JSON
        /// afterwards.
        /// </summary>
        private static readonly BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;
        
        static ActiveDirectory_Version_6001_to_6002()
        {
            // Built once in the static constructor and reused as the prefix of each error event
            // name, for example "Patch-" + version + "-" + plugin name +
            // "-UpdateColumTypeForProxyAddress-Err".
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.ActiveDirectory.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // The step name passed to Execute comes from nameof, so it stays in step with
                    // the method name.
                    _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed, so the caller of DoPreLoadPatch never
                    // sees it.
                    Log.Exception(e, " ");
                }
            }
        }

        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    // Steps run in this order. A step that hits an error catches it and returns
                    // false rather than throwing, so the later Execute calls are still reached
                    // unless the tracker itself throws.
                    _batchExecutionTracker.Execute(nameof(UpdateColumTypeForProxyAddress), UpdateColumTypeForProxyAddress);
                    _batchExecutionTracker.Execute(nameof(UpdateGroupColumTypeForProxyAddress), UpdateGroupColumTypeForProxyAddress);
                    _batchExecutionTracker.Execute(nameof(UpdateContactColumTypeForProxyAddress), UpdateContactColumTypeForProxyAddress);
                    _batchExecutionTracker.Execute(nameof(UpdateComputerColumTypeForMemberOfNames), UpdateComputerColumTypeForMemberOfNames);
                    _batchExecutionTracker.Execute(nameof(UpdatePrinterColumTypeForPrintBinNames), UpdatePrinterColumTypeForPrintBinNames);
                    _batchExecutionTracker.Execute(nameof(SetValueForPreviousData), SetValueForPreviousData);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // Because this is in finally, Done and the status event are recorded even when
                    // an Execute call throws and the remaining steps are skipped.
                    _batchExecutionTracker.Done();
                    // The event name uses only the product version, not patchId, and its payload
                    // is the tracker serialized by Newtonsoft.Json.
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                        JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Does no work and returns true. Only DoPreLoadPatch calls it here.
        /// </summary>
        public static bool SamplePatchFunction()
        {
            return true;
        }

        public static bool UpdateColumTypeForProxyAddress()
        {
            try
            {
                Log.Info("UpdateColumTypeForProxyAddress Loading");
                // Lists the tables whose dependent views RebuildViewsOnTable must handle while the
                // column type changes.
                var tables = new List<Type> {typeof(ADUsers)};
                // Maps column name to target type. Here only proxy_addresses on ADUsers becomes
                // text.
                var columnNameAndType = new Dictionary<string, string>()
                {
                    {"proxy_addresses", "text"}
                };

                // The type change runs inside this callback so that the views on the table are
                // rebuilt around it rather than left depending on the old column.
                DBService.RebuildViewsOnTable(tables, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(ADUsers), columnNameAndType);
                });

                Log.Info("UpdateColumTypeForProxyAddress is Done");
                
                return true;
            }
            catch (Exception e)
            {
                // The app event carries only the exception message. The full exception goes to the
                // log just below.
                Tracker.UpdateAppEvent(patchId + "-UpdateColumTypeForProxyAddress-Err", e.Message);
                Log.Error("UpdateColumTypeForProxyAddress Func Load Error");
                Log.Exception(e);
                // Returning false reports the failure through the tracker without stopping
                // DoPatch's remaining steps.
                return false;
            }
        }
        
        public static bool UpdateGroupColumTypeForProxyAddress()
        {
            try
            {
                Log.Info("UpdateGroupColumTypeForProxyAddress Loading");
                var tables = new List<Type> {typeof(ADGroups)};
                // Groups get two columns widened in one callback, so the views are rebuilt once
                // for both.
                var columnNameAndType = new Dictionary<string, string>()
                {
                    {"proxy_addresses", "text"},
                    {"member_of_names", "text"}
                };

                DBService.RebuildViewsOnTable(tables, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(ADGroups), columnNameAndType);
                    
                });
                
                Log.Info("UpdateColumTypeForProxyAddress is Done");
                
                // Cookie clearing is queued on the same tracker under its own name. It is reached
                // only after the group columns were changed without an exception, because an
                // exception jumps straight to the catch.
                _batchExecutionTracker.Execute(nameof(SetDomainCookiesNull), SetDomainCookiesNull);

                return true;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateGroupColumTypeForProxyAddress-Err", e.Message);
                Log.Error("UpdateGroupColumTypeForProxyAddress Func Load Error");
                Log.Exception(e);
                return false;
            }
        }
        
        public static bool UpdateContactColumTypeForProxyAddress()
        {
            try
            {
                Log.Info("UpdateContactColumTypeForProxyAddress Loading");
                var tables = new List<Type> {typeof(ADContact)};
                var columnNameAndType = new Dictionary<string, string>()
                {
                    {"proxy_addresses", "text"},
                    {"member_of_names", "text"}
                };

                DBService.RebuildViewsOnTable(tables, () =>
                {
                    // Contacts use the same two columns as groups.
                    DbPatchHelper.UpdateColumnType(typeof(ADContact), columnNameAndType);
                    
                });
                
                Log.Info("UpdateContactColumTypeForProxyAddress is Done");
                
                return true;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateContactColumTypeForProxyAddress-Err", e.Message);
                Log.Error("UpdateContactColumTypeForProxyAddress Func Load Error");
                Log.Exception(e);
                return false;
            }
        }
        
        public static bool UpdateComputerColumTypeForMemberOfNames()
        {
            try
            {
                Log.Info("UpdateComputerColumTypeForProxyAddress Loading");
                var tables = new List<Type> {typeof(ADComputers)};
                var columnNameAndType = new Dictionary<string, string>()
                {
                    {"member_of_names", "text"}
                };
                
                DBService.RebuildViewsOnTable(tables, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(ADComputers), columnNameAndType);
                    
                });

                Log.Info("UpdateComputerColumTypeForProxyAddress is Done");
                
                return true;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateComputerColumTypeForProxyAddress-Err", e.Message);
                Log.Error("UpdateComputerColumTypeForProxyAddress Func Load Error");
                Log.Exception(e);
                return false;
            }
        }
        
        public static bool UpdatePrinterColumTypeForPrintBinNames()
        {
            try
            {
                Log.Info("UpdatePrinterColumTypeForPrintBinNames Loading");
                // Printers get three columns widened to text in a single callback.
                var tables = new List<Type> {typeof(ADPrinters)};
                var columnNameAndType = new Dictionary<string, string>()
                {
                    {"print_bin_names", "text"},
                    {"print_media_ready", "text"},
                    {"print_orientations_supported", "text"}
                };
                
                DBService.RebuildViewsOnTable(tables, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(ADPrinters), columnNameAndType);
                    
                });

                Log.Info("UpdatePrinterColumTypeForPrintBinNames is Done");
                
                return true;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdatePrinterColumTypeForPrintBinNames-Err", e.Message);
                Log.Error("UpdatePrinterColumTypeForPrintBinNames Func Load Error");
                Log.Exception(e);
                return false;
            }
        }
        
        public static bool SetDomainCookiesNull()
        {
            // Domains are read from the table cache, not queried from the database.
            var domainList = TableCache.GetAll<ADDomains>();
            Log.Info("Setting Domain Cookies to Null");
            foreach (var domain in domainList)
            {
                try
                {
                    // All six per-object-type cookies are cleared on each domain, including the
                    // print queue and msfve recovery-information cookies.
                    domain.userCookie = null;
                    domain.groupCookie = null;
                    domain.computerCookie = null;
                    domain.contactCookie = null;
                    domain.printQueueCookie = null;
                    domain.msfve_recoveryinformationCookie = null;
                    // Each domain is written to both the cache and the database, so the two hold
                    // the same cleared values.
                    TableCache.Put(domain);
                    DBService.Update(domain);
                }
                catch (Exception e)
                {
                    // A failure on one domain is logged at info level and the loop continues. The
                    // method returns true whatever happens.
                    Log.Info(e.Message);
                }
            }
            return true;
        }

        public static bool SetValueForPreviousData()
        {
            try
            {
                Log.Info("Setting Logon Value for PreviousData");
                // Loads into memory every Logon with EventID 4625 and Others equal to 1, in one
                // criteria query.
                var logons = DBService.GetSession().CreateCriteria<Logon>()
                    .Add(Restrictions.And(Restrictions.Eq("EventID", 4625), Restrictions.Eq("Others", 1))).List<Logon>()
                    .ToList();
                foreach (var logon in logons)
                {
                    // The first matching branch wins. A Status match, compared case-insensitively
                    // so "0xc0000234" also matches, sets AccountLockout to 1 and Others to 0.
                    // Failing that, a SubStatus match sets PasswordExpired to 1 and Others to 0.
                    // Any other record keeps Others at 1 and gets AccountLockout and
                    // AccountExpired set to 0.
                    if(logon.Status != null && logon.Status.Equals("0xC0000234",StringComparison.OrdinalIgnoreCase))
                    {
                        logon.AccountLockout = 1;
                        logon.Others = 0;
                    }
                    else if(logon.SubStatus != null && logon.SubStatus.Equals("0xC0000071",StringComparison.OrdinalIgnoreCase))
                    {
                        logon.PasswordExpired = 1;
                        logon.Others = 0;
                    }
                    else
                    {
                        logon.AccountLockout = 0;
                        logon.AccountExpired = 0;
                    }
                }
                // Every record is changed in memory first, then all are saved in one bulk call.
                DBService.BulkSaveOrUpdate(logons);
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + "-SetValueForPreviousData-Err", e.Message);
                // Unlike the column steps, the full exception text is logged at info level.
                Log.Info(e.ToString());
                return false;
            }
            return true;
        }
    }
    
}
