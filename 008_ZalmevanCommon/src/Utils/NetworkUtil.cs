/*
 * Finds free local TCP ports, tests whether a URL can be reached, builds the machine's network
 * name, fetches the public IP and checks an address against a range. Port selection works in
 * layers: GetFancyUnoccupiedPortNumber tries a fixed list first, then falls back to
 * GetNextAvailablePortStartingFrom, which probes upward through IsPortAvailable. The connectivity
 * check wraps each download attempt in a retry policy from RetryUtil. The class keeps no shared
 * state between calls.
 */
#region

using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Flurl.Http;
using static Zalmevan.Common.Utils.Log;

#endregion

namespace Zalmevan.Common.Utils
{
    public class NetworkUtil
    {
        /// <summary>
        ///     Checks whether given port number is already in use before using it.
        /// </summary>
        /// <param name="portNumber">The port number.</param>
        /// <returns>true if port is available; otherwise false.</returns>
        public static bool IsPortAvailable(int portNumber)
        {
            try
            {
                // Resolves "localhost" so the port is tested on every loopback address it maps to,
                // for example both IPv4 and IPv6.
                IPHostEntry ipHost = Dns.GetHostEntry("localhost");
                foreach (var ip in ipHost.AddressList)
                {
                    TcpListener tcpListener = new TcpListener(ip, portNumber);
                    // Starting and stopping a listener is the actual test; a port already bound on
                    // any address throws SocketException and the method reports false.
                    tcpListener.Start();
                    tcpListener.Stop();
                }
                return true;
            }
            catch (SocketException ex)
            {
                Log.Info($"{Log.GetMethodInfo()} Port {portNumber} under use. ({ex.Message})");
                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e, "portNumber : " + portNumber);
                return false;
            }
        }
        /// <summary>
        ///     Gets the next available port starting at the supplied port number.
        /// </summary>
        /// <param name="portNumber">The first port number to check.  This number will also be returned it is available.</param>
        /// <returns>Next available port number.</returns>
        public static int GetNextAvailablePortStartingFrom(int portNumber)
        {
            const int breakUpperBoundSearch = 49151;
            // Probes upward one port at a time and stops once portNumber passes 49151. For
            // example, starting at 8000 with 8000 and 8001 taken, the loop returns 8002.
            while (!IsPortAvailable(portNumber)
                  && !(portNumber > breakUpperBoundSearch))
                portNumber++;
            return portNumber;
        }

        public static int GetFancyUnoccupiedPortNumber()
        {
            // These ports are tried in this order, and the first free one is returned without any
            // further probing.
            var fancyPortList = new System.Collections.Generic.List<int>
            {
                8000,
                8080,
                8088,
                8888
            };

            foreach (var port in fancyPortList)
                if (IsPortAvailable(port))
                    return port;

            // Falls back to a sequential search from 8000 once every listed port is busy.
            return GetNextAvailablePortStartingFrom(8000);
        }

        /// <summary>
        ///     Checks for the internet connectivity.
        /// </summary>
        /// <returns>true if system has internet access. false otherwise</returns>
        public static bool CheckForInternetConnection()
        {
            return CheckForInternetConnection("https://www.office.com/");
        }

        /// <summary>
        ///     Checks if given url is accessible.
        /// </summary>
        /// <returns>true if system is able to connection to the url; false otherwise</returns>
        public static bool CheckForInternetConnection(string siteName)
        {
            try
            {
                // Each attempt opens the URL as a stream and closes it at once; reaching it is
                // enough to count as success.
                return RetryUtil.internetConnectivityRetryPolicy.Execute(() =>
                {
                    try
                    {
                        using (var client = new System.Net.WebClient())
                        {
                            using (client.OpenRead(siteName))

                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message + $" - Unable to reach '{siteName}'. It will be retried.");
                        // The failure is rethrown so the retry policy sees it and can try again.
                        throw ex;
                    }
                });
            }
            catch (Exception e)
            {
                // Reached only after the retry policy stops retrying, so the caller gets false
                // rather than an exception.
                Log.Exception(e, $"Unable to reach '{siteName}'");
                return false;
            }
        }

        public static string GetComputerNetworkName()
        {
            try
            {
                var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                var hostName = Dns.GetHostName();
                // With no domain, this gives ".", which the check below skips. For example, host
                // "srv1" with domain "corp.local" becomes "srv1.corp.local", while
                // "srv1.corp.local" is left as it is.
                domainName = "." + domainName;
                //Doesn't append the domain if the host name already ends with it.
                if (!hostName.EndsWith(domainName) && domainName != ".") hostName = hostName + domainName;
                return hostName;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public static string GetPublicIp()
        {
            using (var httpClient = new HttpClient())
            {
                // Blocks the calling thread until the response arrives; a network failure is not
                // caught here and reaches the caller.
                return httpClient.GetStringAsync("https://api.ipify.org").Result;
            }
        }

        public static bool IsIpInRange(string ipToCheck, string allowedRange)
        {
            string[] rangeSplit = allowedRange.Split('-');
            // With no dash, the check is an exact string comparison, so the text of ipToCheck must
            // match the entry exactly.
            if (rangeSplit.Length == 1) // single IP instead of a range
            {
               return ipToCheck == rangeSplit[0];
            }
            
            if (rangeSplit.Length == 2)
            {
                // IPAddress.Parse throws on malformed text, and that exception is not caught here.
                IPAddress ipAddress = IPAddress.Parse(ipToCheck);
                IPAddress startIPAddress = IPAddress.Parse(rangeSplit[0]);
                IPAddress endIPAddress = IPAddress.Parse(rangeSplit[1]);
                if (ipAddress.IsIPv4MappedToIPv6) ipAddress = ipAddress.MapToIPv4();
                if (startIPAddress.IsIPv4MappedToIPv6) startIPAddress = startIPAddress.MapToIPv4();
                if (endIPAddress.IsIPv4MappedToIPv6) endIPAddress = endIPAddress.MapToIPv4();
                byte[] ipAddressBytes = ipAddress.GetAddressBytes();
                byte[] startIPAddressBytes = startIPAddress.GetAddressBytes();
                byte[] endIPAddressBytes = endIPAddress.GetAddressBytes();
                // An IPv4 address has 4 bytes and an IPv6 address has 16, so mixed families are
                // treated as out of range.
                if (ipAddressBytes.Length != startIPAddressBytes.Length ||
                    ipAddressBytes.Length != endIPAddressBytes.Length)
                {
                    return false;
                }

                // These flags record whether every byte so far has equalled the start bound or the
                // end bound; once both are false, the address lies strictly between the bounds.
                bool lowerBoundary = true, upperBoundary = true;

                for (int i = 0; i < ipAddressBytes.Length &&
                                (lowerBoundary || upperBoundary); i++)
                {
                    if ((lowerBoundary && ipAddressBytes[i] < startIPAddressBytes[i]) ||
                        (upperBoundary && ipAddressBytes[i] > endIPAddressBytes[i]))
                    {
                        return false;
                    }

                    lowerBoundary &= (ipAddressBytes[i] == startIPAddressBytes[i]);
                    upperBoundary &= (ipAddressBytes[i] == endIPAddressBytes[i]);
                }


                return true;
            }

            // A range text with more than one dash gives no valid bounds and is rejected.
            return false;
        }
    }
}
