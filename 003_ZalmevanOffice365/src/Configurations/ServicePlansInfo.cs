/*
 * Keeps service plans, loaded row by row through Prepare, in two static lookups, one by plan id
 * and one by plan name. Friendly-name, plan-name and service-type queries are answered from these
 * lookups. Unknown ids come back as their own text, and GetFriendlyName also records them through
 * DataDiscoveryHandler.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.Office365.Configurations
{
    public class ServicePlansInfo
    {
        public Guid servicePlanId { get; set; }
        public string servicePlanName { get; set; }
        public string servicePlanFriendlyName { get; set; }
        public int serviceTypeId { get; set; }

        private static Dictionary<Guid, ServicePlansInfo> InfosById = new Dictionary<Guid, ServicePlansInfo>();
        private static Dictionary<string, ServicePlansInfo> InfosByName = new Dictionary<string, ServicePlansInfo>();

        public static bool Prepare(ServicePlansInfo info)
        {
            try
            {
                // The first row for an id wins and later ones are only logged, whereas the name
                // lookup below keeps the last row.
                if (!InfosById.ContainsKey(info.servicePlanId))
                    InfosById[info.servicePlanId] = info;
                else
                    Log.Info($"ServicePlanId is already added in ItemById => ServicePlanId:{info.servicePlanId}");
                

                // A null name throws here after the id entry is already stored, so Prepare returns
                // false with the row kept only in the id lookup.
                InfosByName[info.servicePlanName] = info;
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, info.ToJsonString());
            }

            return false;
        }

        public static String GetFriendlyName(Guid servicePlanId)
        {
            if (!InfosById.ContainsKey(servicePlanId))
            {
                var servicePlanIdValue = servicePlanId.ToString();
                // Records the unknown plan id as a new service before returning the id as text.
                DataDiscoveryHandler.SaveDiscoveredData(typeof(ServicePlansInfo).FullName ?? "", servicePlanIdValue, Purpose.NewService, ProductName.Office365.ToString(), FeatureName.Common.ToString());
                return servicePlanIdValue;
            }
            return InfosById[servicePlanId].servicePlanFriendlyName;
        }

        public static String GetFriendlyName(String servicePlanName)
        {
            return InfosByName.ContainsKey(servicePlanName) ? InfosByName[servicePlanName].servicePlanFriendlyName : servicePlanName;
        }

        public static String GetServicePlanName(Guid servicePlanId)
        {
            // Unlike GetFriendlyName, a miss is not recorded and is logged only in debug mode.
            if (!InfosById.ContainsKey(servicePlanId))
            {
                if(AppConfig.IsDebugMode)
                    Log.Info($"Id:{servicePlanId} not found...");

                return servicePlanId.ToString();
            }

            return InfosById[servicePlanId].servicePlanName;
        }

        public static ServiceType GetServiceTypeInfo(Guid serviceId)
        {
            // A serviceTypeId of 0 means no service type, so the method returns null just as it
            // does for an unknown plan.
            if (!InfosById.ContainsKey(serviceId) || InfosById[serviceId].serviceTypeId == 0)
            {
                return null;
            }

            return ServiceType.GetServiceTypeInfo(InfosById[serviceId].serviceTypeId);
        }

    }
}
