using System;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.ProductCore.Essentials.CallContext;

namespace Zalmevan.ProductCore.Essentials
{
    /// <summary>
    /// The query id of the current request or job. DBService.GetSession registers every session
    /// opened under a non-empty id in CancelQueryDictionary, so the client can cancel the queries
    /// of a request by sending that id (CancelQueryController, DataSyncHub).
    /// </summary>
    public class DatabaseQueryIdContext : DroidCallContext<DatabaseQueryIdContext>
    {
        /// <summary>
        /// Request header in which the client names the id of its cancellable request.
        /// </summary>
        public const string QueryIdHeader = "x-query-id";

        public Guid queryId;

        private DatabaseQueryIdContext(Guid queryId)
        {
            this.queryId = queryId;
            LogicalSetData(this);
        }

        public DatabaseQueryIdContext()
        {
        }

        /// <summary>
        /// Null when no id is set for the current flow.
        /// </summary>
        public static object getCurrentContextId()
        {
            return LogicalGetData()?.queryId;
        }

        /// <summary>
        /// Sets the id for the rest of the current flow (the start of every action).
        /// </summary>
        public static void IntialContextSet(Guid queryId)
        {
            LogicalSetData(new DatabaseQueryIdContext { queryId = queryId });
        }

        /// <summary>
        /// Makes the queries of the current request cancellable under the id the client sent in
        /// the request header; without a valid id nothing changes.
        /// </summary>
        public static DatabaseQueryIdContext CancellableQueryWrapper()
        {
            string headerValue = HttpContextAccessorProxy.GetCurrentContext()?.Request.Headers[QueryIdHeader];
            if (!Guid.TryParse(headerValue, out Guid queryId) || queryId == Guid.Empty)
                return null;
            return new DatabaseQueryIdContext(queryId);
        }

        /// <summary>
        /// Until disposed, sessions are opened under the given id (by default none, so they can't
        /// be cancelled); with cancellable false the id is always empty. Dispose restores the
        /// previous id.
        /// </summary>
        public static DatabaseQueryIdContext UnCancellableQueryWrapper(Guid queryId = default, bool cancellable = false)
        {
            return new DatabaseQueryIdContext(cancellable ? queryId : Guid.Empty);
        }
    }
}
