/*
 * Holds the settings of one property-update rule table and registers it in shared static
 * registries. Identifiers are kept both as a list and as its JSON string, and each setter
 * refreshes the other form so that either one can be stored or read. Extra untyped settings live
 * in a dictionary and can be read raw or converted through a JSON round trip. AddPuRuleTableConfig
 * adds trend-specific identifier columns and records root trend tables by data source. It then
 * caches the config and creates empty column maps for its table name, doing so once per name.
 */
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.Caching;




public class PuRuleTableConfig
{
    
    public virtual string puRuleTableName { get; set; }
    public virtual string sheetName { get; set; }
    public virtual int versionId { get; set; }
    public virtual List<string> dependentSourcePersistentModels { get; set; } = new List<string>();
    public virtual AuditDataModule module { get; set; }
    public virtual AuditDataSource dataSource { get; set; }
    public virtual PURecordingTypes dataRecordingType { get; set; }
    public virtual string sourcePersistentModel { get; set; }
    
    
    private string _identifiersString { get; set; }
    /// <summary>
    /// The getter serializes the current list rather than returning the stored text, so it reflects
    /// later changes made through identifiers.
    /// </summary>
    public virtual string identifiersString
    {
        get
        {
            return _identifiers.ToJsonString();
        }
        set
        {
            _identifiersString = value;
            // A null string clears the list.
            _identifiers = value != null ? JsonConvert.DeserializeObject<List<string>>(_identifiersString) : null;
        }
    }
    
    
    private List<string> _identifiers { get; set; }
    public virtual List<string> identifiers
    {
        get {
            // Parses the stored string lazily when the list has not been set directly.
            if(_identifiers == null)
            {
                _identifiers = _identifiersString != null ? JsonConvert.DeserializeObject<List<string>>(_identifiersString) : null;
            }
            return _identifiers;
        }
        set
        {
            _identifiers = value;
            _identifiersString = value.ToJsonString();
        }
    }

    public virtual List<PrimaryKeyCombinationTableConfig> primaryKeyCombinationsTableConfig { get; set; }
    
    public virtual List<DurationConfig> trendComputedDurationOptions { get; set; }
    
    public virtual List<List<string>> sameTableTrendCombinations { get; set; }
    
    public virtual bool uniqueStat { get; set; }
    
    public virtual List<string> parentPuRuleTable { get; set; }
    
    public virtual bool rowExpand { get; set; }
    
    
    public virtual bool columnExpand { get; set; }

    public virtual bool sameTableTrend { get; set; }



    // Provisioning for Any other Settings
    
    public virtual Dictionary<string, Object> otherSettings { get; set; }

    // otherSettings key naming the details table of a unique aggregation rule.
    public const string UniqueAggregationDetailsTableName = nameof(UniqueAggregationDetailsTableName);
    
    /// <summary>
    /// Returns null when otherSettings is unset, the key is absent, or the lookup throws; a null
    /// key makes ContainsKey throw, and that exception is logged rather than rethrown.
    /// </summary>
    public virtual Object GetOtherSettings(string key)
    {
        Object value = null;
        try
        {
            if (otherSettings != null && otherSettings.ContainsKey(key))
            {
                value = otherSettings[key];
            }
        }
        catch(Exception e)
        {
            Log.Exception(e, $" Key {key} retrieval from purule other settings exception occurred");
        }
        return value;
    }

    /// <summary>
    /// Converts by serializing the raw value to JSON and deserializing it as T, so a missing key
    /// yields default(T), which is false for bool.
    /// </summary>
    public virtual T GetOtherSettings<T>(string key)
    {
        Object value = GetOtherSettings(key);
        if(value != null) return value.ToJsonString().DeserializeFromJson<T>();
        return default(T);
    }

    public static void AddPuRuleTableConfig(PuRuleTableConfig puRuleTableConfig)
    {
        // Only Trend tables get the extra identifier columns and the data-source registration, and
        // their identifiers must be non-null here.
        if(puRuleTableConfig.dataRecordingType == PURecordingTypes.Trend)
        {
            // The unique id is appended without a presence check, whereas the units pair is added
            // only when the units column is absent.
            puRuleTableConfig.identifiers.Add(PuRuleTableCreator.UNIQUE_ID);

            if(!puRuleTableConfig.identifiers.Contains(PuRuleTableCreator.UNITS_COLUMN_NAME))
            {
                puRuleTableConfig.identifiers.Add(PuRuleTableCreator.UNITS_COLUMN_NAME);
                puRuleTableConfig.identifiers.Add(PuRuleTableCreator.NO_OF_UNITS_COLUMN_NAME);
            }
            
            // When parentPuRuleTable is null, the Count comparison is null and counts as false, so
            // the scope column then depends only on the two flags.
            if(puRuleTableConfig.rowExpand || puRuleTableConfig.sameTableTrend || puRuleTableConfig.parentPuRuleTable?.Count > 1)
                puRuleTableConfig.identifiers.Add(PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME);

            if(puRuleTableConfig.GetOtherSettings<bool>(PuRuleTableCreator.ENTITY_LEVEL_TREND_ANALYSIS))
            {
                if(!TrendPuRule.EntityLevelTrendTables.Contains(puRuleTableConfig.puRuleTableName)) TrendPuRule.EntityLevelTrendTables.Add(puRuleTableConfig.puRuleTableName);
            }

            // Only tables without parents are registered per data source, keyed by the enum's name
            // with a default DateTime as the starting value.
            if(puRuleTableConfig.parentPuRuleTable == null || puRuleTableConfig.parentPuRuleTable?.Count == 0)
            {
                // The first table of a source creates the inner map, later tables are added to it,
                // and duplicate names are ignored.
                if(!TrendPuRule.puRuleTablesByDataSource.ContainsKey(puRuleTableConfig.dataSource.ToString()))
                    TrendPuRule.puRuleTablesByDataSource[puRuleTableConfig.dataSource.ToString()] = new Dictionary<string, DateTime>(){ { puRuleTableConfig.puRuleTableName, default(DateTime) }};
                else if(!TrendPuRule.puRuleTablesByDataSource[puRuleTableConfig.dataSource.ToString()].ContainsKey(puRuleTableConfig.puRuleTableName))
                        TrendPuRule.puRuleTablesByDataSource[puRuleTableConfig.dataSource.ToString()].Add(puRuleTableConfig.puRuleTableName, default(DateTime));
            }

        }
        
        // The first config registered under a name wins, and a later one with the same name is
        // neither cached nor resets the column maps, though the trend steps above still run for
        // it.
        if(!PuRulesCache.puRuleTableConfigs.ContainsKey(puRuleTableConfig.puRuleTableName))
        {
            PuRulesCache.puRuleTableConfigs.Add(puRuleTableConfig.puRuleTableName, puRuleTableConfig);
            PuRuleTableCreator.primaryColumns[puRuleTableConfig.puRuleTableName] = new Dictionary<string, Attributes>();
            PuRuleTableCreator.columns[puRuleTableConfig.puRuleTableName] = new Dictionary<string, Attributes>();
            
        }
    }
}
