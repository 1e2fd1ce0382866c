/*
 * Loads per-report attribute constraints from an Excel sheet into a process-wide concurrent map
 * keyed by report id. It can also rewrite include lists as exclude lists. Initialize takes
 * filePath and sheetName from the context's data object and calls Load, which passes Prepare to
 * ExcelLoader; Prepare forwards each row to Add. InvertAllToExcludeFormat relies on
 * ReportConfigCache and AttributesCache being loaded, since it looks up each report's persistent
 * model and that model's attribute ids. Failures are logged, not rethrown.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.OnDemandAction;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    /// <summary>
    /// One report's constraint: toInclude says whether attrIds lists the attributes to include or
    /// the ones to exclude.
    /// </summary>
    public class ReportAttributesConstraint
    {
        public bool toInclude;
        public HashSet<int> attrIds;

        public ReportAttributesConstraint(bool toInclude)
        {
            this.toInclude = toInclude;
            this.attrIds = new HashSet<int>();
        }


    }

    public class ReportAttributeConstraintVariables
    {
        public int reportId { get; set; }
        public int attributeId { get; set; }
        public bool toInclude { get; set; }
    }

    public class ReportAttributesConstraintCache : IOnDemandInitializer, IMicroserviceEnabledOnDemandInitializer
    {
        /// <summary>
        /// Static, so every instance shares it; it is filled only through Add.
        /// </summary>
        public static readonly ConcurrentDictionary<int, ReportAttributesConstraint> items;
        /// <summary>
        /// Read in Initialize from the instance passed as context data, not from the instance being
        /// initialized.
        /// </summary>
        public string? filePath;
        public string? sheetName;

        static ReportAttributesConstraintCache()
        {
            items = new ConcurrentDictionary<int, ReportAttributesConstraint>();
        }

        void IOnDemandInitializer.StaticInitializer()
        {
        }

        void IOnDemandInitializer.Initialize(OnDemandInitializerContextProfile context)
        {
            // The cast throws unless context.data is a ReportAttributesConstraintCache, and
            // filePath must be set.
            var profile = (ReportAttributesConstraintCache)context.data!;
            ReportAttributesConstraintCache.Load(profile.filePath!, profile.sheetName);
        }

        public static void Load(string filePath, string? sheetName)
        {
            try
            {
                Log.Info("ReportAttributesConstraintCache is Initializing for File:{0} and SheetName: {1}...".FormatWith(filePath, sheetName));
                ExcelLoader.LoadExcelSheet1<ReportAttributeConstraintVariables>(filePath, sheetName, Prepare);
            }
            catch (Exception e)
            {
                Log.Exception(e, "ERROR while initializing ReportAttributesConstraintCache", true);
            }
        }

        /// <summary>
        /// A null row is skipped but still returns true; false comes only when Add throws.
        /// </summary>
        static bool Prepare(ReportAttributeConstraintVariables obj)
        {
            try
            {
                if (obj != null)
                {
                    Add(obj.reportId, obj.attributeId, obj.toInclude);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// The toInclude of the first row seen for a reportId is kept. Later rows with another flag
        /// only add their id to the same set, and duplicate ids collapse in the HashSet. For
        /// example, rows (5, 11, true) and (5, 12, false) give items[5] = include {11, 12}. If
        /// another thread adds the key between the check and TryAdd, TryAdd returns false and the
        /// existing entry is used.
        /// </summary>
        public static void Add(int reportId, int attributeId, bool toInclude)
        {
            if (!items.ContainsKey(reportId))
            {
                ReportAttributesConstraint p = new ReportAttributesConstraint(toInclude);
                items.TryAdd(reportId, p);
            }
            items[reportId].attrIds.Add(attributeId);
        }



        /// <summary>
        /// Replaces each include set with its complement over the model's attributes. For example,
        /// if the model has {1, 2, 3} and the include set is {2}, the result is exclude {1, 3}.
        /// Keys are copied first so entries can be replaced while looping.
        /// </summary>
        public static void InvertAllToExcludeFormat()
        {
            Log.Info("starting inverting all report constraint cache to exclude format");
            var keyList = items.Keys.ToList();
            var prevkey = -1;
            try
            {

                foreach (var key in keyList)
                {
                    try
                    {
                        prevkey = key;
                        if (items[key].toInclude)
                        {
                            ReportAttributesConstraint newconstraint = new ReportAttributesConstraint(false);
                            // A failed report or model lookup is caught per key, and that report's
                            // entry is left unchanged.
                            string persistentModel = ReportConfigCache.GetAllReports(0)[key].persistentModel;
                            var mp = Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributesesByIdMap(persistentModel);
                            var hset = items[key].attrIds;
                            // Map keys are long but stored as int.
                            foreach (long attrId in mp.Keys)
                            {
                                if (!hset.Contains((int)attrId))
                                    newconstraint.attrIds.Add((int)attrId);
                            }
                            // Swaps in a new object instead of editing the old set, so code
                            // already holding the old constraint keeps its include set.
                            items[key] = newconstraint;
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Exception(ex, "IMPORTANT: please recheck entry of reportId {0} in reportAttributeConstraints".FormatWith(key));
                    }
                }
            }
            catch(Exception ex)
            {
                // prevkey names the last key reached when the outer catch fires.
                Log.Error("error while inverting reportattributesconstraintcache to include=false format in {0}".FormatWith(prevkey));
                Log.Exception(ex);
            }
        }


    }
}
