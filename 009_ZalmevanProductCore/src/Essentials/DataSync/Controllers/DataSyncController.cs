/*
 * Serves GET api/dataSync/pull by building a DataSyncHub around the injected hub context on each
 * request and returning its Pull result unchanged, passing clientVersionIds and fullSync through
 * as received.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication.Controllers;
using Zalmevan.Configurations.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace Zalmevan.ProductCore.Essentials.DataSync.Controllers
{
    [Route("api/dataSync")]
    [ApiController]
    public class DataSyncController : ControllerBase
    {
        /// <summary>
        /// Supplied by ASP.NET Core dependency injection and handed to every DataSyncHub the
        /// controller creates.
        /// </summary>
        private readonly IHubContext<DataSyncHub> _hubContext;

        public DataSyncController(IHubContext<DataSyncHub> hubContext)
        {
            this._hubContext = hubContext;
        }

        [AcceptVerbs("GET")]
        [Route("pull")]
        public object Pull(string clientVersionIds, bool fullSync)
        {
            var result = new DataSyncHub(_hubContext).Pull(clientVersionIds, fullSync);

            return result;
        }
    }
}
