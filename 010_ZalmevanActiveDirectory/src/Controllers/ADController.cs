/*
 * Gathers the reference data that the Active Directory client needs into one dictionary: enum
 * maps, dashboards, attribute metadata, column settings, sync task info, audit categories and
 * filter enums. GetStaticData creates an ADController only to call getADAttributes, which collects
 * attribute maps for a fixed list of type names. Dashboards here and reports in getADReports are
 * both looked up under the key 101. All the work runs inside one try block, so an exception
 * partway through is logged and the caller gets only the keys set before the failure.
 */
using System;
using System.Collections.Generic;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using AttributesCache = Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache;

namespace Zalmevan.ActiveDirectory.Controllers
{
    public class ADController
    {
        /// <summary>
        /// Serialized into staticData["aggregatedType"]; the values are implicit after the first,
        /// so FailedEvents is 0, AllEvents 1, WorkloadBased 2, AdminAllEvents 3 and
        /// AdminFailedEvents 4, and inserting a member shifts every value after it.
        /// </summary>
        public enum AggregatedType
        {
            FailedEvents = 0,
            AllEvents,
            WorkloadBased,
            AdminAllEvents,
            AdminFailedEvents
        }
        
        /// <summary>
        /// Returns a dictionary keyed by full type name, each value being that type's
        /// id-to-Attributes map from AttributesCache; Dictionary.Add throws on a repeated key, so
        /// the names in the list must stay distinct.
        /// </summary>
        public object getADAttributes()
        {
            var attributeDetails = new Dictionary<string, Dictionary<long, Attributes>>();

            var attributeList = new List<string>
            {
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
                "Zalmevan.ProductCore.Essentials.Notification.Config.Notify",
            };
                       

        foreach (var attribute in attributeList)
            {
                attributeDetails.Add(attribute, 
                    Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributesesByIdMap(attribute));
            }

            return attributeDetails;
        }

        public object getADReports()
        {
            // Uses the same key 101 as the dashboards lookup in GetStaticData.
            return ReportConfigCache.GetAllReports(101);            
        }

        public static object GetStaticData()
        {
            var staticData = new Dictionary<string, object>();

            try
            {
                staticData["directoryLinkType"] =
                    SerializationUtil.StaticTypeToDictinary(
                        typeof(ADDirectoryLinkType));
                // An instance is needed only because getADAttributes is not static.
                var adController = new ADController();         
                staticData["dashboards"] =
                    DashboardConfigCache.dashboards[101]; 
                ExceptionUtil.JustTry(() => ReportAttributesConstraintCache.InvertAllToExcludeFormat());
                staticData["attributes"] = adController.getADAttributes();
                staticData["dynamicColumns"] =
                    DynamicColumnsCache.GetDynamicColumnsList(ProductNameConstants.ProductNameActiveDirectory);
                staticData["mergedColumns"] =
                    MergedHeadersCache.PrepareSubHeaders(ProductNameConstants.ProductNameActiveDirectory);
                staticData["syncTaskInfo"] = SyncSourceConfig.SyncTaskInfoCache;
                staticData["auditEventsCategory"] =
                    ActiveDirectoryAuditOperationCategoryInfo.Items;
                staticData["aggregatedType"] =
                    SerializationUtil.StaticTypeToDictinary(typeof(AggregatedType));
                // Always sent as an empty list from here.
                staticData["easyFilterConfig"] = new List<EasyFilterConfig>();
                staticData["enumSpecificStyles"] =
                    ProductCore.Essentials.EnumSpecificConfig.EnumSpecificConfiguration.styleConfigCache;

                var reportFilterEnumsData = new Dictionary<string, object>();

                var typeListForFilterEnums = new List<Type>
                {
                    typeof(Operations.Activity.Schema.LogonType),
                    typeof(ProductCore.Essentials.PeriodicTaskManagement.TaskStatus),
                    typeof(ProductCore.Essentials.Scheduler.ScheduleSubTaskType),
                };

                // Each enum is stored under its short Name through the indexer, so two enums with
                // the same name in different namespaces would overwrite each other rather than
                // throw.
                foreach (var type in typeListForFilterEnums)
                {
                    reportFilterEnumsData[type.Name] = SerializationUtil.StaticTypeToDictinary(type);
                }

                staticData["reportFilterEnums"] = reportFilterEnumsData;

            }
            catch (Exception e)
            {
                // The exception is not rethrown; the partly filled dictionary is still returned
                // below.
                Log.Exception(e);
            }

            return staticData;
        }
    }
}
