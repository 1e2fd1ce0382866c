/*
 * Resolves host names and IP addresses through DNS and decides whether an address belongs to this
 * machine. GetHostNameFromIp reverse-resolves an address and, through IsLocalIpAddress, reports
 * any name that resolves to a loopback or local address as "localhost". Both methods rethrow
 * failures wrapped in a new Exception that keeps the original message and inner exception.
 */
using System;
using System.Net;

namespace Zalmevan.Common.Utils;

public class IpUtil
{
    /// <summary>
    /// True when any address the host resolves to is a loopback address or equals one of the
    /// addresses resolved for this machine's own host name. A DNS failure surfaces as a wrapped
    /// exception, not as false.
    /// </summary>
    public static bool IsLocalIpAddress(string host)
    {
        try
        {
            // get host IP addresses
            var hostIPs = Dns.GetHostAddresses(host);
            // get local IP addresses
            var localIPs = Dns.GetHostAddresses(Dns.GetHostName());

            // test if any host IP equals to any local IP or to localhost
            foreach (var hostIP in hostIPs)
            {
                // is localhost
                if (IPAddress.IsLoopback(hostIP)) return true;
                // is local address
                foreach (var localIP in localIPs)
                {
                    if (hostIP.Equals(localIP)) return true;
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message, ex);
        }

        return false;
    }
    
    public static string GetHostNameFromIp(String ipAddress)
    {
        try
        {
            // Parse rejects a malformed address with a FormatException before any DNS lookup; the
            // parsed value is not used after that.
            var address = IPAddress.Parse(ipAddress);
            var host = Dns.GetHostEntry(ipAddress);
            
            if (IsLocalIpAddress(host.HostName))
            {
                host.HostName = "localhost";
            }
            
            return host.HostName;
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message, ex);
        }
       
    }
}
