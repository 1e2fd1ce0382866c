/*
 * Defines plain data shapes for dashboard chart requests and for group-by aggregation. They cover
 * a metadata object pointing at chart request parameters and report details, and the chart API's
 * query-string values as an object. They also cover a list of group-by and aggregate columns with
 * per-attribute display settings. Apart from two computed keys, the classes hold only public
 * fields.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.ReportChart;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Dashboard;

public class DashboardMetadataModelObject {
    public string mainSourceType;  // widget or dashboard
    public MetaData metaData;
}

public class MetaData {
    public ChartAPIRequestObject chart;
    public string queryInstanceType;
    public ReportDetails reportDetails;
}

public class ChartAPIRequestObject{
    public ReportAPIQueryParamStringInObjectRepresentation queryParamObject;
    public ChartRequestParams mainPayload; // body payload in client chart api request
}

public class ReportAPIQueryParamStringInObjectRepresentation {
    public int reportId;
    public string pageIndex;
    public string pageSize;
    public bool getCount;
    public string unSavedFilterId;
    public string usId;
    public string source;
} 

public class AttributeSettings{
    /// <summary>
    /// These field initializers give every new instance "linear", "Default" and -1 until they are
    /// set.
    /// </summary>
    public string axisScaling = "linear"; // default axis scaling 
    public string commonUnit = "Default";
    public string storageSize = "Default";
    public string timeUnit = "Default";
    public int decimalPlaces = -1;
}

public class GroupByAggregationRequestBodyFormat
{
    public CustomGroupByAggregationObject groupByAggregation;
    /// <summary>
    /// ReportDetails starts as a new instance rather than null.
    /// </summary>
    public ReportDetails reportDetails = new ReportDetails();
}

public class CustomGroupByAggregationObject
{
    public List<GroupByAggregationAttrObject> groupByColumns;
    public List<GroupByAggregationAttrObject> aggregateColumns;
    public int limit;
}

public class GroupByAggregationAttrObject
{
    public int attributeId; // = attribute.attributeId
    public string aggregationType; // = count for category, other for value
    public SortOrder sortValue;

    public string attributeKey {
        // The attribute id as text, so 42 gives "42".
        get { return attributeId.ToString(); }
    }

    public string valueKey {
        // Joins both parts into one key. For example, aggregationType "sum" with attributeId 42
        // gives "sum(42)", and a null aggregationType gives "(42)".
        get { return aggregationType + "(" + attributeKey + ")"; } 
    }

    public AttributeSettings otherSettings = new AttributeSettings();
}
