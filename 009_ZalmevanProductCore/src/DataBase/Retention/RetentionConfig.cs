/*
 * Defines the retention configuration entity, its NHibernate mapping and static helpers that read
 * and change it through DBService sessions. The constructor builds a disabled config with a daily
 * schedule, and CreateDefaultRetentionSchedules inserts it. The Change methods and
 * UpdateExecutionStatus load a row with GetConfig, change fields and write back with
 * DBService.Update, returning false after logging any exception. GetConfigByTable serves lookups
 * from a shared static dictionary and refills it from GetConfigList on a miss. ScheduleFrequency
 * is stored as a component in prefixed columns of the same row.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Cfg.MappingSchema;
using NHibernate.Criterion;
using NHibernate.Mapping;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.DataBase.Retention;

public class RetentionConfig
{
    public virtual int ConfigId { get; set; }
    public virtual int ServiceId { get; set; }
    public virtual string? ConfigName { get; set; }
    public virtual string? Description { get; set; }
    public virtual bool IsEnabled { get; set; }
    public virtual int RetentionDays { get; set; }
    public virtual ScheduleFrequency? Frequency { get; set; }
    /// <summary>
    /// Starts at -1 from the constructor; UpdateExecutionStatus stores at least 1, so -1 is kept
    /// only until the first reported run.
    /// </summary>
    public virtual int LastRunDuration { get; set; }
    public virtual DateTime? LastRunStartedTime { get; set; }
    public virtual DateTime? OldestRecordDate { get; set; }
    /// <summary>
    /// A JSON object whose keys are used as table names, both for table statistics and for the
    /// per-table cache.
    /// </summary>
    public virtual string? TableNameVsColumns { get; set; }
    public virtual string? DaysPerDeletionBatch { get; set; }

    public RetentionConfig()
    {
    }

    /// <summary>
    /// New configs start disabled, scheduled daily at 01:00, with LastRunDuration -1 and an empty
    /// DaysPerDeletionBatch.
    /// </summary>
    public RetentionConfig(
        string configName,
        int retentionDays,
        string tableNameVsColumns,
        string description,
        int serviceId)
    {
        ConfigName = configName;
        Description = description;
        IsEnabled = false;
        RetentionDays = retentionDays;
        Frequency = new ScheduleFrequency
        {
            ScheduleType = PeriodType.Daily,
            Hour = 1,
            Minute = 0,
            Date = 0,
            Weekdays = 1
        };
        LastRunDuration = -1;
        LastRunStartedTime = null;
        TableNameVsColumns = tableNameVsColumns;
        DaysPerDeletionBatch = "";
        ServiceId = serviceId;
    }

    /// <summary>
    /// This method will return the list of retention configurations.
    /// </summary>
    public static List<RetentionConfig> GetConfigList(bool isApiCall = false)
    {
        // API calls see only configs of the current product's service id, with no ordering; other
        // callers get every config ordered by ConfigId.
        if (isApiCall)
        {
            var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            return DBService.GetSession()
                .CreateCriteria<RetentionConfig>()
                .Add(Restrictions.Eq(nameof(ServiceId), serviceId))
                .List<RetentionConfig>().ToList();
        }
        
        return DBService.GetSession().QueryOver<RetentionConfig>()
            .OrderBy(x => x.ConfigId).Asc
            .List<RetentionConfig>().ToList();
    }

    public static void CreateDefaultRetentionSchedules(string configName, int retentionDays, string tableNameVsColumns,
        string description, int serviceId)
    {
        // Any exception from building or inserting the config is logged and swallowed, so the
        // caller gets no signal that nothing was stored.
        try
        {
            var config = new RetentionConfig(configName, retentionDays, tableNameVsColumns, description, serviceId);
            DBService.Insert(config);
        }
        catch (Exception e)
        {
            Log.Exception(e, "Exception when creating default retention configurations.");
        }
    }

    public static bool ChangeConfigStatus(int configId, bool shouldEnable)
    {
        try
        {
            // GetConfig yields null for an unknown id or a failed query; the resulting
            // NullReferenceException is caught below and reported as false.
            var config = GetConfig(configId);
            // The update is written only when the status differs, but true is returned either way.
            if(config.IsEnabled != shouldEnable)
            {
                config.IsEnabled = shouldEnable;
                DBService.Update(config);
            }
            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e, $"Unable to change status of config: {configId} to {shouldEnable}");
        }

        return false;
    }

    public static bool ChangeRetentionPeriod(int configId, int retentionPeriod)
    {
        try
        {
            var config = GetConfig(configId);
            // As with the status change, an unchanged period skips the write and still returns
            // true.
            if(config.RetentionDays != retentionPeriod) 
            {
                config.RetentionDays = retentionPeriod;
                DBService.Update(config);
            }
            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e, $"Unable to change RetentionDays of config: {configId} to {retentionPeriod}");
        }

        return false;
    }

    public static bool UpdateExecutionStatus(int configId, int lastRunDuration, DateTime lastRunStartTime)
    {
        try
        {
            var config = GetConfig(configId);
            // Durations of zero or less are stored as 1, e.g. 0 or -5 become 1 while 30 stays 30.
            config.LastRunDuration = lastRunDuration > 0 ? lastRunDuration : 1;
            config.LastRunStartedTime = lastRunStartTime;
            var tableConfig = config.TableNameVsColumns.DeserializeFromJson<Dictionary<string, string>>().Keys.ToList();
            var tableInfo = PgsqlTableStat.GetByTableNames(tableConfig);
            // Tables with no oldest record date are dropped; if none remain, the previous
            // OldestRecordDate is kept.
            var timeStamps = tableInfo.Where(t => t.oldestRecordDate.HasValue).Select(t => t.oldestRecordDate!.Value);
            if (timeStamps.Any())
                config.OldestRecordDate = timeStamps.Min();

            DBService.Update(config);
            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e,
                $"Unable to update Retention Execution status back to configuration. {configId} -- {lastRunDuration} -- {lastRunStartTime}");
        }

        return false;
    }

    public static RetentionConfig GetConfig(int configId)
    {
        RetentionConfig config;
        try
        {
            // ConfigId is the identity key, so at most one row matches, and SingleOrDefault gives
            // null when none does.
            config = DBService.GetSession()
                .QueryOver<RetentionConfig>().Where(x => x.ConfigId == configId).SingleOrDefault();
        }
        catch (Exception e)
        {
            Log.Exception(e);
            config = null;
        }

        return config;
    }
    /// <summary>
    /// Table name to config cache shared across all callers; entries are added or overwritten on
    /// refill in this file and not removed here.
    /// </summary>
    public static Dictionary<string, RetentionConfig> retentionByTable = new();
    public static RetentionConfig GetConfigByTable(string tName)
    {
        try
        {
            // This will find the config from the cache
            if (retentionByTable.TryGetValue(tName, out var retConfig))
            {
                return retConfig;
            }
            else
            {
                // For a reset of the cache we need to call the below
                InitializeTableCache();
                return retentionByTable[tName];
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return null;
        }
    }

    // Meant to be used exlusively by GetConfigByTable
    private static void InitializeTableCache()
    {
        // Configs arrive ordered by ConfigId, so when several list the same table, the one with
        // the highest ConfigId wins the entry.
        foreach (var retentionConfig in GetConfigList())
        {
            foreach (var pair in retentionConfig.TableNameVsColumns.DeserializeFromJson<Dictionary<string, string>>())
            {
                retentionByTable[pair.Key] = retentionConfig;
            }
        }
    }
}

public class ScheduleFrequency
{
    public PeriodType ScheduleType { get; set; }
    public int Hour { get; set; }
    public int Minute { get; set; }
    public int Date { get; set; }
    public int Weekdays { get; set; }

    /// <summary>
    /// The prefix lets the same component map into differently named columns; each column name is
    /// prefix plus property name run through CamelCaseToUnderscroreCase.
    /// </summary>
    public static Action<IComponentMapper<ScheduleFrequency>> GetComponentMapAction(string prefix = "Schedule")
    {
        return y =>
        {
            y.Property(x => x.ScheduleType,
                x => x.Column((prefix + "ScheduleType").CamelCaseToUnderscroreCase()));
            y.Property(x => x.Hour,
                x => x.Column((prefix + "Hour").CamelCaseToUnderscroreCase()));
            y.Property(x => x.Minute,
                x => x.Column((prefix + "Minute").CamelCaseToUnderscroreCase()));
            y.Property(x => x.Date,
                x => x.Column((prefix + "Date").CamelCaseToUnderscroreCase()));
            y.Property(x => x.Weekdays,
                x => x.Column((prefix + "Weekdays").CamelCaseToUnderscroreCase()));
        };
    }
}

public class RetentionConfigMap : ClassMapping<RetentionConfig>
{
    public RetentionConfigMap()
    {
        // The database assigns ConfigId on insert through an identity column.
        Id(x => x.ConfigId, map => { map.Generator(Generators.Identity); });
        Property(x => x.ConfigName, x => x.Unique(true));
        Property(x => x.ServiceId);
        Property(x => x.IsEnabled);
        Property(x => x.RetentionDays);
        Component(x => x.Frequency, ScheduleFrequency.GetComponentMapAction());
        Property(x => x.LastRunDuration);
        Property(x => x.LastRunStartedTime);
        Property(x => x.OldestRecordDate);
        Property(x => x.TableNameVsColumns, mapping => { mapping.Length(4001); });
        Property(x => x.DaysPerDeletionBatch);
        Property(x => x.Description);
    }
}
