/*
 * Looks up country data for a client address in a MaxMind database opened by Load.
 * IpToCountryConversion first strips an IPv4-mapped IPv6 prefix or an IPv4 port. It then parses
 * the address and queries the shared reader; failures are logged and return null.
 */
using Zalmevan.Common.Utils;
using MaxMind.Db;
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Utils
{
    public class IPUtil
    {
        /// <summary>
        /// Shared by every lookup. It stays null if Load was never called or failed, and a lookup
        /// then ends in the general catch and returns null.
        /// </summary>
        private static Reader reader;

        public static void Load(string path)
        {
            try
            {
                reader = new Reader(path);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while reading file " + path);
            }
        }

        public static Dictionary<string, string>? IpToCountryConversion(string IpAddress)
        {
            try
            {
                Regex ipv4WithPortRegexPattern = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b:\d{1,5}");
                Regex ipv6Regex = new Regex(@"^::ffff:(\d+\.\d+\.\d+\.\d+)$");

                var matchIpv6 = ipv6Regex.Match(IpAddress);

                if (matchIpv6.Success)
                {
                    IpAddress = matchIpv6.Groups[1].Value;
                }
                else if (ipv4WithPortRegexPattern.IsMatch(IpAddress))
                {
                    IpAddress = IpAddress.Split(':')[0];
                }

                IPAddress ip = IPAddress.Parse(IpAddress);
                Dictionary<string, string> country = reader.Find<Dictionary<string, string>>(ip);
                return country;
            }
            catch (FormatException)
            {
                // Reached when IPAddress.Parse rejects what is left after stripping.
                Log.Error("An invalid argument was supplied.");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }
    }
}
