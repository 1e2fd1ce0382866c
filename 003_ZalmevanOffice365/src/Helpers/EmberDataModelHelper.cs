/*
 * Wraps data in a dictionary keyed by model name: a dashboard payload, given either as JSON text
 * or as a parsed dictionary, goes under "dashboards", and any other object goes under a key the
 * caller chooses.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.Office365.Helpers
{
    public class EmberDataModelHelper
    {
        public static object GetDashboardModel(string data)
        {
            var dash = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            return EmberDataModelHelper.GetDashboardModel(dash);
        }
        public static object GetDashboardModel(Dictionary<string, object> data)
        {
            var response = new Dictionary<string, object>();
            // Missing keys are added to the caller's own dictionary, so afterwards it also holds
            // id 1 and status END.
            if (!data.ContainsKey("id"))
                data.Add("id", 1);
            if (!data.ContainsKey("status"))
                data.Add("status", "END");
            response.Add("dashboards", data);
            return response;
        }

        public static object GetGenericModel(string modelName, object emberDataObject)
        {
            var response = new Dictionary<string, object>();
            response.Add(modelName, emberDataObject);
            return response;
        }
    }
}
