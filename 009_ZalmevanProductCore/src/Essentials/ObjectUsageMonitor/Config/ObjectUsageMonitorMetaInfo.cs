/*
 * Keeps a process-wide registry of usage-monitoring meta entries and stores each entry as a row
 * keyed by name. Each entry names a monitored object type and the comma-separated object types it
 * is used on. At startup GetMetaInfos merges the module's database rows with the "meta" sheet of
 * an Excel file, inserting or updating rows as it goes. AddMetaInfo extends or creates entries at
 * runtime and queues them in a pending set. Both paths pass through UpdateBackTrackObjectType,
 * which turns each back-track link into a used-on link on the target entry, and both merge their
 * result into the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config
{
    public class ObjectUsageMonitorMetaInfo
    {
        /// <summary>
        /// Marks how an entry changed since it was last stored; NoChange is the enum's default
        /// value, so an entry keeps it unless a path below marks it New or Updated.
        /// </summary>
        public enum MetaInfoType
        {
            NoChange,
            New,
            Updated
        }
        /// <summary>
        /// Every entry known in this process, keyed by Name; AddMetaInfo puts the same object into
        /// toLoadMetaInfos, so its edits change the registry entry too.
        /// </summary>
        private static Dictionary<string, ObjectUsageMonitorMetaInfo> allMetaInfos = new();
        /// <summary>
        /// Entries added or changed by AddMetaInfo since the last load. GetMetaInfos returns this
        /// set when not called at startup, and AddMetaInfo clears it after reloading, so calls with
        /// loadObjectConfig false accumulate here.
        /// </summary>
        private static Dictionary<string, ObjectUsageMonitorMetaInfo> toLoadMetaInfos = new();

        public virtual string Name { get; set; } = string.Empty;
        public virtual ModulesEnum Module { get; set; }
        /// <summary>
        /// for persistence to do comma seperated query in database
        /// </summary>
        public virtual string UsedOn { get; set; } = string.Empty;
        /// <summary>
        /// when the UsedOn object is also a Source Object for another usedOn object, then record table for ObjectA (like Plan)  Will record other usage that is used on other ObjectB(like Policy)
        /// </summary>
        public virtual string BackTrackOn { get; set; } = string.Empty;
        /// <summary>
        /// Holds only the used-on types added since the last load, comma-separated; it has no
        /// column in the mapping, so it lives only in memory.
        /// </summary>
        public virtual string NewlyAddedUsedOn { get; set; } = string.Empty;
        public virtual string DoPatchOn { get; set; } = string.Empty;

        /// <summary>
        /// for application specific logic for logic for having member or value type
        /// </summary>
        public virtual HashSet<string> UsedOnObjectTypes => UsedOn.ToHashSet(',');
        /// <summary>
        /// In the shown code it is set only by AddMetaInfo merging its neglectedIdProps argument,
        /// and it has no column in the mapping below.
        /// </summary>
        public virtual Dictionary<ObjectType, List<string>> NeglectedIdProps { get; set; } = new();

        /// <summary>
        /// for application specific logic for logic for having member or value type
        /// </summary>
        public virtual HashSet<string> BackTrackOnObjectTypes => BackTrackOn.ToHashSet(',');
        public virtual HashSet<string> NewlyAddedUsedOnObjectTypes => NewlyAddedUsedOn.ToHashSet(',');
        public virtual MonitoringType MonitoringType { get; set; }
        public virtual bool EnableRecordTable { get; set; }
        public virtual bool EnableSummaryTable { get; set; }
        public virtual bool EnableIdMapperTable { get; set; }
        public virtual bool UseCMTableForSummary { get; set; }
        /// <summary>
        /// Has no column in the mapping, so a row fetched from the database starts at NoChange.
        /// </summary>
        public virtual MetaInfoType InfoType { get; set; }
        /// <summary>
        /// At startup the database row is rewritten only when the Excel sheet carries a higher
        /// VersionId for the same Name.
        /// </summary>
        public virtual int VersionId { get; set; }

        /// <summary>
        /// This static method adds metainfo object 
        /// </summary>
        public static void AddMetaInfo(string name, string usedOnObjectType, string backTrackObjectType,
            MonitoringType monitoringType = MonitoringType.Manual,
            bool enableRecordTable = true, bool enableSummaryTable = false, bool enableIdMapperTable = false, bool loadObjectConfig = true, Dictionary<ObjectType, List<string>> neglectedIdProps = null)
        {
            // Each single type becomes a one-element set, so both overloads take the same path.
            AddMetaInfo(name, new HashSet<string>() { usedOnObjectType }, new HashSet<string> { backTrackObjectType }, monitoringType,
              enableRecordTable, enableSummaryTable, enableIdMapperTable, loadObjectConfig, neglectedIdProps);
        }

        /// <summary>
        /// This static method adds metainfo object 
        /// </summary>
        public static void AddMetaInfo(string name, HashSet<string> usedOnObjectTypes, HashSet<string> backTrackOnObjectTypes,
          MonitoringType monitoringType = MonitoringType.Manual,
          bool enableRecordTable = true, bool enableSummaryTable = false, bool enableIdMapperTable = false, bool loadObjectConfig = true, Dictionary<ObjectType, List<string>> neglectedIdProps = null)
        {
            // An existing entry is extended rather than replaced. The new types are appended to
            // UsedOn and also collected in NewlyAddedUsedOn until the next load, so only they are
            // handled as additions. Types already listed are appended again.
            if (allMetaInfos.ContainsKey(name))
            {
                // Tells whether an earlier call already queued this entry without a load since;
                // this decides whether NewlyAddedUsedOn accumulates and whether a New mark
                // survives.
                bool pendingLoad = toLoadMetaInfos.ContainsKey(name);
                toLoadMetaInfos[name] = allMetaInfos[name];
                string addedUsedOn = string.Join(",", usedOnObjectTypes);
                // Example: UsedOn "Plan" and a call with {"Quote"} gives NewlyAddedUsedOn "Quote";
                // a second call with {"Claim"} before any load gives "Quote,Claim", while after a
                // load it restarts at "Claim".
                toLoadMetaInfos[name].NewlyAddedUsedOn = pendingLoad && !string.IsNullOrEmpty(toLoadMetaInfos[name].NewlyAddedUsedOn) ? $"{toLoadMetaInfos[name].NewlyAddedUsedOn},{addedUsedOn}" : addedUsedOn;
                // UsedOn keeps the whole list, so the two calls above leave it as
                // "Plan,Quote,Claim".
                toLoadMetaInfos[name].UsedOn = $"{toLoadMetaInfos[name].UsedOn},{addedUsedOn}";
                // An entry inserted by an earlier, not yet loaded call stays New, so it is still
                // handled as an addition rather than an update.
                if (!(pendingLoad && toLoadMetaInfos[name].InfoType == MetaInfoType.New))
                    toLoadMetaInfos[name].InfoType = MetaInfoType.Updated;
                if (neglectedIdProps != null)
                    toLoadMetaInfos[name].NeglectedIdProps = toLoadMetaInfos[name].NeglectedIdProps.AddRange(neglectedIdProps);
                // For an existing entry only UsedOn, NewlyAddedUsedOn, InfoType and
                // NeglectedIdProps change; the back-track types, monitoring type and table flags
                // passed to this call are not applied.
                DBService.Update(toLoadMetaInfos[name], true);
            }
            else
            {
                // A new entry takes its back-track types from this call.
                allMetaInfos.Add(name, new ObjectUsageMonitorMetaInfo() { Name = name, UsedOn = string.Join(",", usedOnObjectTypes), BackTrackOn = string.Join(",", backTrackOnObjectTypes), MonitoringType = monitoringType, EnableRecordTable = enableRecordTable, EnableSummaryTable = enableSummaryTable, EnableIdMapperTable = enableIdMapperTable });
                toLoadMetaInfos[name] = allMetaInfos[name];
                toLoadMetaInfos[name].InfoType = MetaInfoType.New;
                if (neglectedIdProps != null)
                    toLoadMetaInfos[name].NeglectedIdProps = toLoadMetaInfos[name].NeglectedIdProps.AddRange(neglectedIdProps);
                DBService.Insert(toLoadMetaInfos[name], false);
            }

            if (loadObjectConfig)
            {
                // Reloads the configuration with the startup flag off; the pending set is cleared
                // only after this call returns.
                ObjectUsageMonitorConfig.Initialize(ModulesEnum.Config, Plugin.Essentials.configDirectory, false);
                toLoadMetaInfos.Clear();
            }
        }

        /// <summary>
        /// Builds the entries for one module. With isStartUpInitialize true it starts from the
        /// module's database rows and applies each sheet row on top; otherwise it works on the
        /// pending set from AddMetaInfo. Either way, back-track links are resolved before the
        /// result is merged into the registry.
        /// </summary>
        public static Dictionary<string, ObjectUsageMonitorMetaInfo> GetMetaInfos(ModulesEnum module, string configDirectory, bool isStartUpInitialize)
        {

            if (isStartUpInitialize)
            {
                Dictionary<string, ObjectUsageMonitorMetaInfo> metaInfos = new();
                foreach (ObjectUsageMonitorMetaInfo metaInfo in DBService.FetchDatabaseItems<ObjectUsageMonitorMetaInfo>(Restrictions.Eq("Module", module)))
                {
                    metaInfos[metaInfo.Name] = metaInfo;
                }
                #region "Loading MetaInfos from excel input file"
                // Sheet rows override database rows with the same Name, and a later sheet row with
                // a repeated Name is compared against the earlier sheet row.
                ExcelLoader.LoadExcelSheet1<ObjectUsageMonitorMetaInfo>(configDirectory + "\\ObjectUsageMonitoring.xls", "meta", metaInfo =>
                {
                    if (metaInfos.ContainsKey(metaInfo.Name))
                    {
                        // Example: database VersionId 2 and sheet VersionId 3 rewrites the row and
                        // marks it Updated. Equal or lower versions write nothing, yet the sheet
                        // object still replaces the database one in the dictionary.
                        if (metaInfos[metaInfo.Name].VersionId < metaInfo.VersionId)
                        {
                            metaInfo.InfoType = MetaInfoType.Updated;
                            DBService.Update(metaInfo, true);
                        }

                        metaInfos[metaInfo.Name] = metaInfo;
                    }
                    else
                    {
                        metaInfo.InfoType = MetaInfoType.New;
                        // Only newly inserted sheet rows get the module assigned here.
                        metaInfo.Module = module;
                        DBService.Insert(metaInfo, false);
                        metaInfos.Add(metaInfo.Name, metaInfo);
                    }

                    return true;
                });
                #endregion
                // Runs after all rows are in, so a back-track target defined anywhere in the sheet
                // or database is found.
                UpdateBackTrackObjectType(metaInfos);
                allMetaInfos = allMetaInfos.AddRange(metaInfos);
                return metaInfos;
            }
            else
            {
                // Only pending entries are searched, so a back-track target that is not pending
                // gets a fresh entry rather than the registry one.
                UpdateBackTrackObjectType(toLoadMetaInfos);
                allMetaInfos = allMetaInfos.AddRange(toLoadMetaInfos);
                return toLoadMetaInfos;
            }
        }

        /// <summary>
        /// Turns back-track links into used-on links: if entry A lists B in BackTrackOn, B's UsedOn
        /// gains A. Example: Plan with BackTrackOn "Policy" and a Policy entry with UsedOn "Quote"
        /// leaves Policy's UsedOn as "Quote,Plan". With no Policy entry, one is created with UsedOn
        /// "Plan", taking Plan's monitoring type, change type and table flags.
        /// </summary>
        private static void UpdateBackTrackObjectType(Dictionary<string, ObjectUsageMonitorMetaInfo> metaInfos)
        {
            // Iterates a copy because entries created below are added to the dictionary during the
            // loop; those new entries are not visited themselves.
            foreach (ObjectUsageMonitorMetaInfo metaInfo in metaInfos.Values.ToList())
            {
                foreach (string usedOnObject in metaInfo.BackTrackOnObjectTypes)
                {
                    ObjectUsageMonitorMetaInfo usedOnObjectUsageMetaInfo = null;
                    if (metaInfos.ContainsKey(usedOnObject))
                    {
                        usedOnObjectUsageMetaInfo = metaInfos[usedOnObject];
                        usedOnObjectUsageMetaInfo.UsedOn = $"{usedOnObjectUsageMetaInfo.UsedOn},{metaInfo.Name}";
                        metaInfos[usedOnObject] = usedOnObjectUsageMetaInfo;
                    }
                    else
                    {
                        usedOnObjectUsageMetaInfo = new ObjectUsageMonitorMetaInfo()
                        {
                            Name = usedOnObject,
                            UsedOn = metaInfo.Name,
                            MonitoringType = metaInfo.MonitoringType,
                            InfoType = metaInfo.InfoType,
                            EnableRecordTable = metaInfo.EnableRecordTable,
                            EnableSummaryTable = metaInfo.EnableSummaryTable,
                            EnableIdMapperTable = metaInfo.EnableIdMapperTable
                        };
                        metaInfos.Add(usedOnObject, usedOnObjectUsageMetaInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Joining a one-element list yields Name itself, so the hash is Name's hash, consistent
        /// with Equals and with Name being the persistence Id.
        /// </summary>
        public override int GetHashCode()
        {
            return (string.Join("|", new List<object> { Name })).GetHashCode();
        }

        public override bool Equals(object? obj)
        {
            // Requires the exact type, so a subclass instance never equals a base instance, even
            // when the Names match.
            if (obj != null && obj.GetType() == typeof(ObjectUsageMonitorMetaInfo))
            {
                ObjectUsageMonitorMetaInfo? obj2 = (ObjectUsageMonitorMetaInfo)obj;
                if (obj2?.Name == this.Name)
                    return true;
            }
            return false;
        }
    }

    #region"Persistence Configuration Mapping for ObjectUsageMonitorMetaInfo class"
    /// <summary>
    /// Maps an entry to a row keyed by Name. NewlyAddedUsedOn, NeglectedIdProps, InfoType and the
    /// derived type sets have no columns, so they exist only in memory.
    /// </summary>
    public class ObjectUsageMonitorMetaInfoMap : ClassMapping<ObjectUsageMonitorMetaInfo>
    {
        public ObjectUsageMonitorMetaInfoMap()
        {
            Id(x => x.Name);
            Property(x => x.Module);
            // UsedOn and BackTrackOn only grow by appending, so they get a longer column than the
            // other strings.
            Property(x => x.UsedOn, mapping => mapping.Length(4001));
            Property(x => x.BackTrackOn, mapping => mapping.Length(4001));
            Property(x => x.MonitoringType);
            Property(x => x.EnableRecordTable);
            Property(x => x.EnableSummaryTable);
            Property(x => x.EnableIdMapperTable);
            Property(x => x.UseCMTableForSummary);
            Property(x => x.DoPatchOn);
            Property(x => x.VersionId);
        }
    }
    #endregion
}
