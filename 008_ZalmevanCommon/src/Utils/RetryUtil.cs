using System;
using System.Management.Automation.Remoting;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Polly;

namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// Shared Polly policies. Each failed attempt is logged by onRetry before the wait.
    /// </summary>
    public class RetryUtil
    {
        /// <summary>
        /// Any exception: three more attempts after 2, 4 and 8 seconds.
        /// </summary>
        public static readonly Policy generalRetryPolicy = Policy
            .Handle<Exception>()
            .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)), onRetry);

        /// <summary>
        /// Any exception: five more attempts, 30 seconds apart times the attempt number.
        /// </summary>
        public static readonly Policy longRetryPolicy = Policy
            .Handle<Exception>()
            .WaitAndRetry(5, retryAttempt => TimeSpan.FromSeconds(30 * retryAttempt), onRetry);

        /// <summary>
        /// Network failures only (web, HTTP, socket and PowerShell remoting transport errors): three
        /// more attempts after 5, 10 and 15 seconds. Other exceptions pass through at once.
        /// </summary>
        public static readonly Policy internetConnectivityRetryPolicy = Policy
            .Handle<WebException>()
            .Or<HttpRequestException>()
            .Or<SocketException>()
            .Or<PSRemotingTransportException>()
            .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(5 * retryAttempt), onRetry);

        /// <summary>
        /// Any exception: one more attempt after 5 seconds.
        /// </summary>
        public static readonly Policy retryOnceOnError = Policy
            .Handle<Exception>()
            .WaitAndRetry(1, retryAttempt => TimeSpan.FromSeconds(5), onRetry);

        public static void onRetry(Exception exception, TimeSpan timeSpan)
        {
            Log.Error($"Retrying in {timeSpan.TotalSeconds}s after: {exception.Message}");
        }
    }
}
