using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.Office365.Controllers
{
    /// <summary>
    /// Controller to handle query cancellation requests for Office365 operations.
    /// This controller provides endpoints for stopping long-running queries and processes.
    /// </summary>
    [Route("office365/cancelquery")]
    public class CancelQueryController : ControllerBase
    {
        /// <summary>
        /// Cancels Office365 queries and database sessions in the background.
        /// </summary>
        /// <param name="ids">List of query IDs to cancel</param>
        /// <returns>Confirmation that the cancellation process has started</returns>
        [AcceptVerbs("POST")]
        [Route("cancel")]
        public object CancelQuery([FromBody] List<string> ids)
        {
            // Start cancellation process asynchronously in background
            Task.Run(async () =>
            {
                // The loop runs after the response has been sent, so a malformed id throws inside
                // the task and stops the remaining ids from being processed, with nothing reported
                // to the caller.
                foreach (string id in ids)
                {
                    // Mark query for cancellation
                    CancelQueryDictionary.setFlag(Guid.Parse(id));

                    // Cancel all database sessions associated with this query
                    List<NHibernate.ISession> sessionList = CancelQueryDictionary.GetSessionList(Guid.Parse(id));
                    // The count is read once, so sessions registered for this id while the loop
                    // runs are not visited.
                    for (int count = sessionList.Count, i = 0; i < count; i++)
                    {
                        // The cast assumes every registered session is a CustomISessionImpl; any
                        // other kind throws outside the try below and ends the task.
                        CustomISessionImpl tempSession = (CustomISessionImpl)sessionList[i];
                        // A failure on one session is logged and the loop moves on, so the other
                        // sessions still get cancelled.
                        try
                        {
                            // Cancel runs before disconnect so that the running command is stopped
                            // while its connection still exists.
                            tempSession.CheckAndCancel();
                            tempSession.CheckAndDisConnect(id);
                        }
                        catch (Exception exception)
                        {
                            Log.Exception(exception);
                        }
                    } // eo session loop

                } // eo id loop
            }); // eo task

            // This is returned at once, before any session has been touched, so it only means the
            // work has been queued.
            return "cleared";
        }
    }
}
