/*
 * Defines an exception that carries an error code, and an extension that runs caller-supplied
 * loads plus a query on a client context under the shared retry policy. Throttling responses (429
 * and 503) wait for the Retry-After seconds, and every WebException is rethrown to the retry
 * policy. IdcrlException and unauthorized-access failures end the attempt with a status code
 * instead of an exception.
 */
using System;
using System.Security;
using System.Net;
using System.Threading;
using Microsoft.SharePoint.Client;
using Zalmevan.Common.Utils;
using System.Runtime.Serialization;
using System.Security.Authentication;

namespace Zalmevan.Office365.SharePoint.Extensions
{
    public sealed class IdcrlException : Exception
    {
        /// <summary>
        /// ErrorCode exposes HResult, which the (message, errorcode) constructor sets.
        /// </summary>
        public int ErrorCode => HResult;

        public IdcrlException() { }

        public IdcrlException(string message) : base(message) { }

        public IdcrlException(string message, Exception innerException) :
            base(message, innerException) { }

        public IdcrlException(string message, int errorcode) :
            base(message)
        { HResult = errorcode; }

        /// <summary>
        /// Used by runtime serialization to rebuild the exception.
        /// </summary>
        private IdcrlException(SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }

    public static class ClientContextExtensions
    {
        /// <summary>
        /// Returns 0 on success, -1 for the one IdcrlException HRESULT tested below, and 1 for
        /// other IdcrlExceptions and for unauthorized access. loads runs again on every attempt, so
        /// it must tolerate repeated calls.
        /// </summary>
        public static int ExecuteQueryWithRetry(this ClientContext clientContext, Action<ClientContext> loads)
        {
            return RetryUtil.generalRetryPolicy.Execute(() =>
            {
                try
                {
                    // loads runs before ExecuteQuery, so whatever it queues on the context is sent
                    // with the query.
                    loads(clientContext);
                    clientContext.ExecuteQuery();
                    return 0;
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;

                    Log.Exception(ex);
                    if (response != null &&
                        (response.StatusCode == HttpStatusCode.TooManyRequests ||
                        response.StatusCode == HttpStatusCode.ServiceUnavailable))
                    {
                        // A missing or non-numeric Retry-After header leaves the delay at 0, so
                        // the rethrow is immediate. For example, "30" sleeps 30 000 ms.
                        Int32 delaySecs = 0;
                        var retryAfter = response.GetResponseHeader("Retry-After");
                        if (!string.IsNullOrEmpty(retryAfter))
                        {
                            if (!Int32.TryParse(retryAfter, out delaySecs))
                            {
                                delaySecs = 0;
                                Log.Info($"Parse error {delaySecs}");
                            }
                        }
                        Log.Info($"Waiting {delaySecs}");
                        Thread.Sleep(delaySecs * 1000);
                    }
                    // Throttled or not, the exception is rethrown so the retry policy decides
                    // whether to try again.
                    throw;
                }
                catch (IdcrlException idx)
                {
                    Log.Error($"HRESULT: {idx.HResult} :: Message:{idx.Message}");
                    // This one HRESULT maps to -1, which lets callers tell it apart from other
                    // IdcrlException failures, which map to 1.
                    if (idx.HResult == -2147186655)
                        return -1;
                    return 1;
                }
                catch (ServerUnauthorizedAccessException vuc)
                {
                    Log.Error(vuc.Message);
                    return 1;
                }
            });
        }
    }
}
