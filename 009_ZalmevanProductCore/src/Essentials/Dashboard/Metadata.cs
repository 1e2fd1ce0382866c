/*
 * Defines the chart API's response shapes. One per-column metadata object describes each group-by
 * or aggregate column, with a unit, a type and options. The response object bundles the result
 * data, the group-by request, that metadata, the report details and the elapsed time. Performance
 * statistics are included in the JSON only in dev mode.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.NewDbperformace;

namespace Zalmevan.ProductCore.Essentials.Dashboard;

public class MetaDataObjectForGroupByAggregation
{
    /// <summary>
    /// These are the two values that aggregationType takes, as the field's own comment states.
    /// </summary>
    public static readonly string Category = "category";
    public static readonly string Value = "value";
    public string aggregationType; // category or value
    public int attributeId;
    public string valueUnit; // count, storage, time, etc
    public string attributeType; // number, string, boolean, etc - there's a util that accepts attributeid and returns its type in string
    public Dictionary<string, object> options;
    
    /// <summary>
    /// Options stay null unless the caller passes them.
    /// </summary>
    public MetaDataObjectForGroupByAggregation(string aggregationType, int attributeId, string valueUnit, string attributeType, Dictionary<string, object> options = null)
    {
        this.aggregationType = aggregationType;
        this.attributeId = attributeId;
        this.valueUnit = valueUnit;
        this.attributeType = attributeType;
        this.options = options;
    }
}

public class ChartAPIResponseToClient
{
    public object data;
    public CustomGroupByAggregationObject groupByAggregation;
    public List<MetaDataObjectForGroupByAggregation> metaData;
    public ReportDetails reportDetails;
    public long elapsedMilliSeconds;

    public Dictionary<string, List<List<object>>> labelsBasedOnAttributes;

    public List<Dictionary<string, object>> multiValueAttributeLabelsSeparated;

    public object transformedValuesAdditonalInfo; // for transformed attributes alone

    public object individualValuesInfo;

    public DbPerformance.PerformanceStats performanceStats;
    /// <summary>
    /// Under Json.NET's ShouldSerialize naming convention, performanceStats is written only when
    /// AppConfig.IsDevMode is true.
    /// </summary>
    public bool ShouldSerializeperformanceStats()
    {
        return Zalmevan.ProductCore.AppEnvironment.AppConfig.IsDevMode;
    }

    /// <summary>
    /// The constructor sets only these five fields. The label, transformed-value, individual-value
    /// and performance fields stay null until they are set separately.
    /// </summary>
    public ChartAPIResponseToClient(object data, CustomGroupByAggregationObject groupByAggregation, List<MetaDataObjectForGroupByAggregation> metaData, ReportDetails reportDetails, long elapsedMilliSeconds)
    {
        this.data = data;
        this.groupByAggregation = groupByAggregation;
        this.metaData = metaData;
        this.reportDetails = reportDetails;
        this.elapsedMilliSeconds = elapsedMilliSeconds;
    }
}
