/*
 * Exposes how-to endpoints under api/howTo, each answering both GET and POST. The what's-new data
 * is built from WhatsNewCache for the current or default installation product id. The intelligent
 * filter endpoint returns the report config of the first sidebar entry that qualifies.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.HowTo.Controllers {
    [Route("api/howTo")]
    [ApiController]
    public class WhatsNewController : ControllerBase {
        
        [AcceptVerbs("GET", "POST"), Route("getWhatsNewData")]
        public object getWhatsNewData() {
            // This id chooses which per-service overrides in WhatsNewCache replace the defaults.
            int currentOrDefaultInstallationProductId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
            return WhatsNewCache.GetModifyWhatsNewData(currentOrDefaultInstallationProductId);
        }
        
        [AcceptVerbs("GET", "POST"), Route("getAlertEnabledReport")]
        public int getAlertEnabledReport() {
            // Returns the same constant on every call, with no lookup.
            return 20161;
        }
        
        [AcceptVerbs("GET", "POST"), Route("getIntelligentFilterEnabledReports")]
        public object getIntelligentFilterEnabledReports()
        {
            Dictionary<string,Essentials.ReportBoard.SidebarLinks.LhsConfig> configLHS = Essentials.ReportBoard.SidebarLinks.GetLhsConfigCache();
            // Stays an empty object when no entry qualifies.
            object output = new {};
             foreach(var item in configLHS)
            {
                // An entry qualifies when urlModuleType is 1 and its report config has a non-blank
                // intelligentFilterColumnName. Only the first qualifying entry is returned, in
                // dictionary enumeration order.
                if(configLHS[item.Key].urlModuleType == 1 && !(string.IsNullOrWhiteSpace(ReportConfigCache.Get(configLHS[item.Key].id).intelligentFilterColumnName)))
                {
                    output = ReportConfigCache.Get(configLHS[item.Key].id);
                    break;
                }
            }
            return output;
        }
    }
}
