/*
 * Anonymous endpoints under api/values that pass tracking events to Tracker. A GET form takes
 * query values and routes them to a user event or an app event. The POST forms take one event
 * dictionary or a list of them.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.WebPortal.Controllers
{
    [Route("api/values")]
    [ApiController]
    [AllowAnonymous]
    public class ValuesController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("update")]
        public void UpdateTracker(string category, string type, int value = 0, bool isUserEvent = true)  
        {
            // isUserEvent defaults to true, so a GET that omits it records a user event.
            if (isUserEvent)
            {
                Tracker.UpdateUserEvent(category, type, value);
            }
            else
            {
                Tracker.UpdateAppEvent(category, type, value);
            }
        }

        [AcceptVerbs("POST")]
        [Route("update")]
        public void UpdateTracker([FromBody] Dictionary<string, object> data)
        {
            Tracker.UpdateTrackerEvent(data);
        }

        [AcceptVerbs("POST")]
        [Route("updateList")]
        public object UpdateTracker([FromBody] List<Dictionary<string, object>> data)
        {
            // Rows are sent one at a time, so an exception on one row ends the request and leaves
            // the rows before it recorded.
            foreach (var row in data)
            {
                Tracker.UpdateTrackerEvent(row);
            }
            return "ok";
        }
    }
}
