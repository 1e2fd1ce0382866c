/*
 * Exposes HTTP endpoints under api/management/template for listing, viewing, creating and updating
 * management object templates. Listing runs a fixed quick report, one page of 100 rows, with
 * optional equality filters on template category and source id. Expanding returns the stored
 * template together with its report board, which is loaded inside the App delegation context.
 * Create and update split the request body into the template part and the board part and hand both
 * to ManagementObjectTemplateManager. The list and expand endpoints log failures and return null;
 * create and update let exceptions propagate.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    [Route("api/management/template")]
    [ApiController]
    public class ManagementObjectTemplateController : ControllerBase
    {
        /// <summary>
        /// Id of the quick report that ListTemplates queries.
        /// </summary>
        private static int reportId = 110020;
        /// <summary>
        /// Attribute metadata is resolved once, on first use of the controller type; each
        /// attributeId becomes the id of a ReportRule filter.
        /// </summary>
        private static Attributes templateCategory = AttributesCache.GetAttributeInfo<ManagementObjectTemplate>("templateCategory");
        private static Attributes actionIdAttribute = AttributesCache.GetAttributeInfo<ManagementObjectTemplate>("actionId");
        private static Attributes sourceIdAttribute = AttributesCache.GetAttributeInfo<ManagementObjectTemplate>("sourceId");

        [HttpGet]
        [Route("list")][CancelableQuery]
        public object ListTemplates(int pageNumber, int category = 0, string searchStr = null, int actionId = 0,int classId=0)
        {
            try
            {
                var reportDetails = new ReportDetails();
                var easyFilters = new List<ReportRule>();
                reportDetails.searchStr = searchStr;
                // Zero means "no filter". For example, category=3 and classId=0 add a single rule,
                // templateCategory equal to "3".
                if (category != 0)
                    easyFilters.Add(new ReportRule()
                    {
                        id = templateCategory.attributeId,
                        condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                        value = category.ToString()
                    });
                // classId is matched against the template's sourceId attribute.
                if (classId != 0)
                    easyFilters.Add(new ReportRule()
                    {
                        id =sourceIdAttribute.attributeId,
                        condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                        value = classId.ToString()
                    });
                reportDetails.easyFilterForServer = easyFilters;
                // Page size is fixed at 100; pageNumber chooses the page.
                return ReportHelper.QuickReport(reportId, pageNumber, 100, reportDetails);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"searchStr:{searchStr}");
                return null;
            }
        }


        [HttpGet]
        [Route("expand/{profileId}")]
        public object ShowDetails(int profileId)
        {
            try
            {
                var resopnse = new Dictionary<string, object>();

                var templateInfo = ConfigurationProfileInfo.Get<ManagementObjectTemplate>(profileId);
                // When the template is not found, the response still has a "templateInfo" key, set
                // to null, and has no "templateDetails" key.
                if (templateInfo != null)
                {
                    // The board is read inside the App delegation scope, which is disposed once
                    // the read finishes.
                    using (var context = Essentials.Delegation.DelegationContext.App)
                    {
                        resopnse["templateDetails"] = ReportBoardHelper.GetReportBoard(templateInfo.detailsId); ;
                    }
                }
                resopnse["templateInfo"] = templateInfo;
                return resopnse;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"profileId:{profileId}");
                return null;
            }
        }

        [HttpPost]
        [Route("create")]
        public object CreateTemplate([FromBody] JObject paramsObject)
        {
            // There is no try/catch here, so bad or missing JSON parts raise exceptions to the
            // ASP.NET pipeline instead of returning null.
            var templateInfo = paramsObject["templateInfo"].ToJsonString().DeserializeFromJson<ManagementObjectTemplate>();
            var templateDetails = paramsObject["templateDetails"].ToJsonString().DeserializeFromJson<ReportBoard.PersistentObjects.Board>();
            return ManagementObjectTemplateManager.Create(templateInfo, templateDetails);
        }

        [HttpPost]
        [Route("update")]
        public object UpdateTemplate([FromBody] JObject paramsObject)
        {
            var templateInfo = paramsObject["templateInfo"].ToJsonString().DeserializeFromJson<ManagementObjectTemplate>();
            var templateDetails = paramsObject["templateDetails"].ToJsonString().DeserializeFromJson<ReportBoard.PersistentObjects.Board>();
            return ManagementObjectTemplateManager.Update(templateInfo, templateDetails);
        }
    }
}
