/*
 * Exposes read-only endpoints under office365/o365 that mostly pass data from static caches to the
 * UI: attribute maps, report configs, sidebar (LHS) configs, report board node maps and what's-new
 * data. Several endpoints get the installation product id from the current microservice context,
 * and some fall back to 0 when getting it throws. Most endpoints catch exceptions, log them, and
 * return null, an empty collection or partially filled data instead of failing the request.
 * GetStaticData has no route attribute; it creates a controller itself and collects many cached
 * lookups into one dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.HowTo;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Scheduler;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.EnumSpecificConfig;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.Office365.Controllers;

[Route("office365/o365")]
[ApiController]
public class O365Controller : ControllerBase
{

    [Microsoft.AspNetCore.Mvc.Route("o365Attributes")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public Object o365Attributes()
    {
        // The result nests as data → {id, type, attributes → {model}}, and id and type are fixed
        // literals, so every call returns the same envelope around the attribute map.
        var resultMap = new Dictionary<string, Object>();
        var dataMap = new Dictionary<string, Object>();
        dataMap.Add("id", 1);
        dataMap.Add("type", "o365attributes");
        var attributesMap = new Dictionary<string, Object>();
        // This uses the parameterless overload of GetAttributesesByIdMap, whereas
        // getO365Attributes asks for one map per named model.
        attributesMap.Add("model", AttributesCache.GetAttributesesByIdMap());
        dataMap.Add("attributes", attributesMap);
        resultMap.Add("data", dataMap);
        return resultMap;
    }

    [Microsoft.AspNetCore.Mvc.Route("getO365Attributes")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public Object getO365Attributes()
    {
        // The outer key is the fully qualified type name string from the list below, and each
        // value maps ids to that model's Attributes.
        var AttributesMap = new Dictionary<String, Dictionary<long, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes>>();
        // The set of models is fixed here, so a model only appears in the result once its full
        // name is added to this list.
        var o365AttributesClassList = new List<string>{
            "Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskDetail",
            "Zalmevan.ProductCore.Essentials.Mgmt.Execution.ManagementSubTask",
            "Zalmevan.ProductCore.Essentials.Mgmt.Execution.ManagementTaskExecutionLog",
            "Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.BoardItem",
            "Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.Board",
            "Zalmevan.Office365.Operations.Activity.Schema.AuditRecordWithUserDetail",
            "Zalmevan.ProductCore.Essentials.Mgmt.Workflow.WorkflowProfile",
            "Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration.ManagementFunctionInfo",
            "Zalmevan.ProductCore.Essentials.Alerting.AlertPolicy",
            "Zalmevan.ProductCore.Essentials.Alerting.Alerts",
            "Zalmevan.ProductCore.Essentials.Notification.Config.Notify"
        };
        foreach (var persistentModel in o365AttributesClassList)
        {
            // Dictionary.Add throws on a repeated key, so every name in the list must be unique;
            // when called from GetStaticData, that exception would be caught there and leave
            // "attributes" and every later entry missing.
            AttributesMap.Add(persistentModel, AttributesCache.GetAttributesesByIdMap(persistentModel));
        }
        return AttributesMap;
    }

    [Microsoft.AspNetCore.Mvc.Route("attributes/idCollection")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]

    public Object getO365AttributesIdCollection(int reportId, string reportDetailsId)
    {
        // Without report details in the tab, or without a config that matches them, the report
        // of reportId is used.
        var reportDetails = BrowserTabCache.Get<ReportDetails>(reportDetailsId, "ReportDetails") ?? new ReportDetails { reportId = reportId };
        // The `is { }` pattern is a null test, so the config matched to the report details wins,
        // and ReportConfigCache.Get(reportId) is used only when that lookup yields null.
        var reportConfig = ReportConfigCache.GetByReportDetails(reportDetails) is { } reportConfigByDetails ? reportConfigByDetails : ReportConfigCache.Get(reportId);
        var attributesMap = AttributesCache.GetAttributesesByIdMap(reportConfig.persistentModel);
        // By default the display names come from the generic report view keyed by the report id of
        // the details.
        var validId = reportDetails.reportId;
        var reportViewType = ProfiledAttributesConfigTypes.GenericReport;
        // A view-specific lookup is tried only when the filter list has at least one entry and its
        // first entry is not null.
        if (!reportDetails.filterIdList.IsNullOrEmpty() && reportDetails.filterIdList.First() is { } filterId)
        {
            // The returned array holds the view type at index 0 and the view id at index 1.
            var validIdAndType = AttributesCache.GetValidViewIdAndTypeForDisplayName(reportDetails);
            validId = validIdAndType[1];
            reportViewType = (ProfiledAttributesConfigTypes)validIdAndType[0];
            // A non-positive id means no usable view was found, so both values are reset; for
            // example, a result of [type, 0] ends as (GenericReport, reportDetails.reportId).
            if (validId <= 0)
            {
                validId = reportDetails.reportId;
                reportViewType = ProfiledAttributesConfigTypes.GenericReport;
            }
        }
        // The response is a two-element list: the attribute map for the config's persistent model,
        // then the display names for the chosen view type and id.
        return new List<Object> { attributesMap, ReportsAttributesCache.GetReportAttributesDisplayNames((int)reportViewType, validId) };
    }

    [Microsoft.AspNetCore.Mvc.Route("getO365Reports")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public Object getO365Reports()
    {
        int productId;
        try
        {
            productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
        }
        catch
        {
            Log.Enabled("The current context returning empty");
            productId = 0;
        }
        return ReportConfigCache.GetAllReports(productId);
    }

    /** 
    Generates config for hamburger menu links.
    */
    [Microsoft.AspNetCore.Mvc.Route("essentials")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public object getSidebarLinks(string appname)
    {
        int productId;
        try
        {
            productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
        }
        catch
        {
            Log.Enabled("The current context returning empty");
            productId = 0;
        }
        var essentialLinks = new Dictionary<String, Object>();
        // The links are wrapped under the "LhsLinks" key.
        essentialLinks.Add("LhsLinks", SidebarLinks.GetSidebarLinks(productId));
        return essentialLinks;
    }

    [Microsoft.AspNetCore.Mvc.Route("getBooleanTransformers")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET")]

    public Object getBooleanTransformers()
    {
        return Zalmevan.ProductCore.Essentials.ValueTransformer.ValueTransformer.booleanTransformeres;
    }

    [Microsoft.AspNetCore.Mvc.Route("getDetailViewConfig")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public Object getDetailViewConfig([FromBody] List<String> persistentModels)
    {
        // If GetDetailViewConfig throws, the error is logged and null is returned, not an empty
        // list.
        var boards = new List<Board>();
        try
        {
            boards = SidebarLinks.GetDetailViewConfig(persistentModels);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return null;
        }
        return boards;
    }

    [Microsoft.AspNetCore.Mvc.Route("getSideBarData")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public object getSideBarData(string appname, [FromBody] ProductCore.Essentials.ReportBoard.SidebarLinks.SideBarRequestParams requestParams)
    {
        // Unlike getO365Reports, there is no fallback here, so a failure to read the context
        // reaches the caller.
        var productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
        return SidebarLinks.GetLhsDataFor(requestParams, productId, appname);
    }

    [Microsoft.AspNetCore.Mvc.Route("getDataforNodeId")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]

    public Object getDataforNodeId(long nodeId)
    {
        return ReportBoard.getDataforNodeId(nodeId);
    }

    [Microsoft.AspNetCore.Mvc.Route("getNodeKey")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public Dictionary<string, Object> getNodeKey(string nodeKey = "", string routeNameWithoutDynamicSegments = "", string serviceBoardId = "")
    {
        var data = new Dictionary<string, Object>();
        var nodeIdForItem = new Dictionary<string, Object>();
        // The lookup tries the exact nodeKey first and then serviceBoardId + "/" +
        // routeNameWithoutDynamicSegments; for example, board "12" and route "reports/list" give
        // "12/reports/list". Whichever key matches, the id is stored under nodeKey.
        var parentNodeCahe = new Dictionary<Int64, Object>();
        // If neither key matches, nodeId stays 0 and the parent lookup below is made with 0.
        long nodeId = 0;
        try
        {
            if (ReportBoard.nodeIdForItems.ContainsKey(nodeKey))
            {
                nodeIdForItem[nodeKey] = ReportBoard.nodeIdForItems[nodeKey];
                nodeId = ReportBoard.nodeIdForItems[nodeKey];

            }
            else if (ReportBoard.nodeIdForItems.ContainsKey(serviceBoardId + "/" + routeNameWithoutDynamicSegments))
            {
                nodeIdForItem[nodeKey] = ReportBoard.nodeIdForItems[serviceBoardId + "/" + routeNameWithoutDynamicSegments];
                nodeId = ReportBoard.nodeIdForItems[serviceBoardId + "/" + routeNameWithoutDynamicSegments];
            }
            // nodeIdForItem goes into data before the parent lookup, so if a later step throws,
            // the caller still gets the entries already added.
            data["nodeIdForItem"] = nodeIdForItem;
            if (ReportBoard.parentNodesCache.ContainsKey(nodeId))
                parentNodeCahe[nodeId] = ReportBoard.parentNodesCache[nodeId];
            data["parentNodeCahe"] = parentNodeCahe;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return data;
    }

    [Microsoft.AspNetCore.Mvc.Route("getWhatsNewData")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public Object getWhatsNewData()
    {
        var productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
        return WhatsNewCache.GetModifyWhatsNewData(productId);
    }

    [Microsoft.AspNetCore.Mvc.Route("getLhsConfigWithId")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public Dictionary<string, SidebarLinks.LhsConfig> GetLhsConfig([FromBody] List<string> uniqueIds)
    {
        try
        {
            // Ids not found in the cache are skipped without error; a null cache gives an empty
            // dictionary, and an exception gives null.
            Dictionary<String, SidebarLinks.LhsConfig> configs = new Dictionary<string, SidebarLinks.LhsConfig>();
            var lhsConfigCache = SidebarLinks.GetLhsConfigCache();
            if (lhsConfigCache != null)
                foreach (var uniqueId in uniqueIds)
                {
                    if (lhsConfigCache.ContainsKey(uniqueId))
                    {
                        configs.Add(uniqueId, lhsConfigCache[uniqueId]);
                    }
                }
            return configs;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return null;
        }

    }


    [Microsoft.AspNetCore.Mvc.Route("getLhsConfigWithTypeAndIds")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public Object GetLhsConfigWithType([FromBody] Dictionary<String, Object> data)
    {
        try
        {
            Dictionary<String, SidebarLinks.LhsConfig> configs = new Dictionary<string, SidebarLinks.LhsConfig>();
            // Both body values are converted by serializing to JSON and deserializing to the
            // target type; a missing "type" or "ids" key makes the indexer throw, and the catch
            // then returns an empty dictionary.
            int type = data["type"].ToJsonString().DeserializeFromJson<int>(true);
            var ids = data["ids"].ToJsonString().DeserializeFromJson<List<string>>(true);
            var lhsConfigCache = SidebarLinks.GetLhsConfigCache();
            if (lhsConfigCache != null)
                foreach (var lhs in lhsConfigCache)
                {
                    // An entry is included if its urlModuleType equals type or if its key is in
                    // ids, so the result is the union of both selections.
                    if (lhs.Value.urlModuleType == type || ids.Contains(lhs.Key))
                    {
                        configs[lhs.Key] = lhs.Value;
                    }
                }
            return configs;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return new Dictionary<string, SidebarLinks.LhsConfig>();
        }

    }


    [Microsoft.AspNetCore.Mvc.Route("getLhsConfigWithType")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]
    public List<SidebarLinks.LhsConfig> GetLhsConfigWithType(int type)
    {
        try
        {
            var lhsConfigCache = SidebarLinks.GetLhsConfigCache();
            if (lhsConfigCache != null)
            {
                // Only configs whose urlModuleType equals type are returned; a null cache or an
                // exception gives an empty list.
                return lhsConfigCache.Where(config => config.Value.urlModuleType == type).Select(config => config.Value).ToList();
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return new List<SidebarLinks.LhsConfig>();

    }

    [Microsoft.AspNetCore.Mvc.Route("getLhsConfig")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET", "POST")]

    public ICollection<String> GetLhsConfig(String appname)
    {
        try
        {
            var lhsConfigCache = SidebarLinks.GetLhsConfigCache();
            // Only the cache's keys are returned, not the configs; if this throws, the error is
            // logged and null is returned.
            return lhsConfigCache.Keys;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return null;
        }
    }

    public static Dictionary<int, ProductLink> GetProductLinks()
    {
        return null;
    }

    public static Object GetStaticData()
    {
        Dictionary<string, Object> staticData = new Dictionary<string, object>();
        // All steps share one try block, so the first exception stops the rest, and the returned
        // dictionary holds only the entries added before the failure.
        try
        {
            // BitArrayLength.Initialize runs before any entry is read from the caches.
            ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayLength.Initialize();
            // A controller instance is created because getO365Attributes is an instance method and
            // this method is static.
            var controller = new O365Controller();
            // The indexer reads key 1 of the dashboards map; if that key is absent, the exception
            // ends the collection as described above.
            staticData["dashboards"] = DashboardConfigCache.dashboards[1];
            ExceptionUtil.JustTry(() => ReportAttributesConstraintCache.InvertAllToExcludeFormat());
            staticData["attributes"] = controller.getO365Attributes();
            staticData["dynamicColumns"] = DynamicColumnsCache.GetDynamicColumnsList(ProductNameConstants.ProductNameOffice365);
            staticData["mergedColumns"] = MergedHeadersCache.PrepareSubHeaders(ProductNameConstants.ProductNameOffice365);
            staticData["syncTaskInfo"] = SyncSourceConfig.SyncTaskInfoCache;
            staticData["o365ServiceTypes"] = ServiceType.ItemsById;
            staticData["auditEventsCategory"] = AuditOperationCategoryInfo.Items;
            // The static type is converted into a dictionary by SerializationUtil so the UI gets
            // its values as data.
            staticData["aggregatedType"] = SerializationUtil.StaticTypeToDictinary(typeof(AggregatedType));
            staticData["auditLogWorkloadType"] = SerializationUtil.StaticTypeToDictinary(typeof(AuditLogWorkloadType));
            // The filter config is read from the Office365 plugin's "EasyFilterConfig.adj" file
            // and deserialized as a list.
            staticData["easyFilterConfig"] = Plugin.Office365.ReadConfigFile<List<EasyFilterConfig>>("EasyFilterConfig.adj");

            var reportFilterEnums = new Dictionary<string, object>();
            // Each type is keyed by its short Name, such as "TaskStatus" and
            // "ScheduleSubTaskType", so two types with the same Name would overwrite each other.
            List<Type> filteredEnumTypeList = new List<Type>() { typeof(ProductCore.Essentials.PeriodicTaskManagement.TaskStatus), typeof(ScheduleSubTaskType) };
            foreach (var filteredEnumType in filteredEnumTypeList)
            {
                reportFilterEnums[filteredEnumType.Name] = SerializationUtil.StaticTypeToDictinary(filteredEnumType);
            }
            staticData["reportFilterEnums"] = reportFilterEnums;
            staticData["enumSpecificStyles"] = EnumSpecificConfiguration.styleConfigCache;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        return staticData;
    }
}
