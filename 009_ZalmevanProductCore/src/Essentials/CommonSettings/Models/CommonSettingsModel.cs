/*
 * Declares NHibernate-mapped records for common-settings data sources. DataSource rows, written by
 * Sync for each source it processes, are keyed by identifier plus source and target type names.
 * DataSourceInfo rows are keyed by type and id and carry a name. Both classes override Equals and
 * GetHashCode, which NHibernate uses to compare composite-id entities.
 */
using System.Linq.Expressions;
using Zalmevan.Common.Extensions;
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Models;

public class Constants
{
    internal const string _tablePrefix = "common_settings_";
    internal const string _commonSettingsSyncedTablesKey = "common_settings_synced_table_list";
}
public class DataSource : ITenant
{
    /// <summary>
    /// The parameterless constructor lets NHibernate create instances when loading rows.
    /// </summary>
    public DataSource() { }
    public virtual int Id { get; set; }
    public virtual string DataSourceType { get; set; }
    public virtual string DataSourceTargetType { get; set; }

    public DataSource(int id, string dataSourceType ,string dataSourceTargetType)
    {
        Id = id;
        DataSourceType = dataSourceType;
        DataSourceTargetType = dataSourceTargetType;
    }

    public override bool Equals(object? obj)
    {
        if(obj is null)
            return false;
        var other = (DataSource)obj;
        return other.Id == Id && other.DataSourceType == DataSourceType && other.DataSourceTargetType == DataSourceTargetType;
    }

    public override int GetHashCode()
    {
        return $"{this.Id}{this.DataSourceTargetType}{this.DataSourceTargetType}".GetHashCode();
    }
}
public class CommonDataSourceMap : ClassMapping<DataSource> , ITenant
{
    public CommonDataSourceMap()
    {
        Table(EssentialsParams.GetTableName<DataSource>());

        // All three properties form the key, so one identifier can appear with several pairs of
        // type names.
        ComposedId(x =>
        {
            
           x.Property(m=>m.DataSourceTargetType);
           x.Property(m=>m.Id);
           x.Property(m=>m.DataSourceType);
        });
    }
}

public class DataSourceInfo : ITenant
{
    public virtual int dataSourceType { get; set; }
    public virtual int dataSourceId { get; set; }
    
    public virtual string name { get; set; }

    public DataSourceInfo()
    {
        
    }

    public override bool Equals(object? obj)
    {
        if(obj is null)
            return false;
        var other = (DataSourceInfo)obj;
        // The name is left out of equality, matching the composite id of type and id.
        return other.dataSourceType == dataSourceType && other.dataSourceId == dataSourceId;
    }
    public override int GetHashCode()
    {
        return $"{dataSourceType}{dataSourceId}".GetHashCode();
    }
}
public class DataSourceInfoMap : ClassMapping<DataSourceInfo> , ITenant
{
    public DataSourceInfoMap()
    {
        Table(EssentialsParams.GetTableName<DataSourceInfo>());

        ComposedId(x =>
        {
            x.Property(m=>m.dataSourceType);
            x.Property(m=>m.dataSourceId);
        });
        Property(x=>x.name);
    }
}
