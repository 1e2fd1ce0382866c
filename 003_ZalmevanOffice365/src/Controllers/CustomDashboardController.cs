using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Controllers
{
    /// <summary>
    /// Controller to handle custom dashboard operations for Office365 application.
    /// This controller manages CRUD operations for dashboards including creation, updates, 
    /// retrieval, cloning, and filter management.
    /// </summary>
    [Route("dashboard")]
    [ApiController]
    public class CustomDashboardController : ControllerBase
    {
        /// <summary>
        /// Saves a new dashboard from client data.
        /// </summary>
        /// <param name="dashboardData">The dashboard data to be saved</param>
        /// <returns>The saved dashboard model with assigned ID</returns>
        [AcceptVerbs("POST", "GET")]
        [Route("save")]
        public ClientDashboardModel SaveBoard([FromBody] ClientDashboardModel dashboardData)
        {
            return DashboardHelper.SaveDashboardFromClient(dashboardData);
        }

        /// <summary>
        /// Updates an existing dashboard's layout and configuration.
        /// </summary>
        /// <param name="dashboardUpdateModel">The dashboard update model containing changes</param>
        /// <returns>True if the update was successful</returns>
        [AcceptVerbs("POST")]
        [Route("update")]
        public bool UpdateBoard([FromBody] DashboardUpdateModel dashboardUpdateModel)
        {
            return DashboardHelper.UpdateBoard(dashboardUpdateModel);
        }

        /// <summary>
        /// Deletes a dashboard by its ID.
        /// </summary>
        /// <param name="id">The ID of the dashboard to delete</param>
        /// <returns>The status code of the deletion operation</returns>
        [AcceptVerbs("GET")]
        [Route("deleteBoard")]
        public int DeleteBoard(int id)
        {
            // The dev-mode flag is passed through, so the helper may delete differently in
            // development builds.
            return DashboardHelper.DeleteBoard(id, AppConfig.IsDevMode);
        }

        /// <summary>
        /// Retrieves details of all available dashboards.
        /// </summary>
        /// <returns>A list of all board details</returns>
        [AcceptVerbs("GET")]
        [Route("getAllBoardDetails")]
        public IList<AllBoardDetails> GetAllBoardDetails()
        {
            return DashboardHelper.GetAllBoardDetails();
        }

        /// <summary>
        /// Fetches a specific dashboard by its ID.
        /// </summary>
        /// <param name="id">The ID of the dashboard to fetch</param>
        /// <returns>The dashboard model for the specified ID</returns>
        [AcceptVerbs("GET")]
        [Route("fetchBoardForId")]
        public ClientDashboardModel FetchBoardForId(int id)
        {
            return DashboardHelper.FetchBoardForId(id);
        }

        /// <summary>
        /// Clones an existing dashboard with a new name.
        /// </summary>
        /// <param name="profileId">The ID of the dashboard to clone</param>
        /// <param name="boardName">The name for the new cloned dashboard</param>
        /// <returns>The cloned dashboard model</returns>
        [AcceptVerbs("GET", "POST")]
        [Route("cloneDashboard")]
        public ClientDashboardModel CloneDashboard(int profileId, string boardName)
        {
            return DashboardHelper.CloneDashboard(profileId, boardName);
        }

        /// <summary>
        /// Retrieves the latest version of the dashboard schema.
        /// </summary>
        /// <returns>The current dashboard schema version</returns>
        [AcceptVerbs("GET")]
        [Route("getDashboardSchemaVersion")]
        public int GetLatestVersionOfDashboardSchema()
        {
            return DashboardCacheHelper.GetVersion();
        }

        /// <summary>
        /// Saves dashboard filter configuration.
        /// </summary>
        /// <param name="filters">The filter configuration as a JSON string</param>
        /// <param name="profileId">The dashboard profile ID to save filters for</param>
        /// <returns>True if the filters were saved successfully</returns>
        [AcceptVerbs("GET", "POST")]
        [Route("saveFilters")]
        public bool SaveFilters(string filters, int profileId)
        {
            return DashboardHelper.SaveFilters(profileId, filters);
        }

        /// <summary>
        /// Updates the last accessed time for a dashboard profile.
        /// </summary>
        /// <param name="profileId">The dashboard profile ID to update</param>
        [AcceptVerbs("GET", "POST")]
        [Route("updateAccessTime")]
        public void UpdateLastUsedTime(int profileId)
        {
            DashboardHelper.UpdateLastUsedTime(profileId);
        }

        /// <summary>
        /// Checks if a specific dashboard ID is available for use.
        /// </summary>
        /// <param name="dashboardIdString">The dashboard ID as a string to check</param>
        /// <returns>True if the dashboard ID is available, false otherwise</returns>
        [AcceptVerbs("GET")]
        [Route("isDashboardIdAvailable")]
        public bool CheckIsDashboardIdAvailable(string dashboardIdString)
        {
            // The pattern allows digits only, so signs, spaces and decimals are refused before
            // parsing. The null and whitespace checks are listed for clarity; the pattern alone
            // would already reject those inputs.
            if (string.IsNullOrEmpty(dashboardIdString) || string.IsNullOrWhiteSpace(dashboardIdString) || !System.Text.RegularExpressions.Regex.IsMatch(dashboardIdString, "^\\d+$"))
            {
                return false;
            }
            // TryParse can still fail for a digit string longer than Int32 allows, for example
            // "99999999999", which returns false instead of throwing.
            if (Int32.TryParse(dashboardIdString, out int result))
            {
                return DashboardHelper.IsDashboardClientMappingIdAvailable(result);
            }
            return false;
        }

        /// <summary>
        /// Retrieves all available dashboard profile IDs.
        /// </summary>
        /// <returns>List of available dashboard profile IDs</returns>
        [AcceptVerbs("GET")]
        [Route("getAllOccupiedDashboardIds")]
        public List<int> GetAllAvailableDashboardIds()
        {
            // The route name says "occupied" while the method name says "available"; clients use
            // the route, so only the route name is part of the contract.
            return DashboardHelper.GetAllAvailableDashboardIds();
        }
    }
}
