namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The IPV values of X-Forefront-Antispam-Report (stored in header_ipv) under the names ComputeFolderStat uses; each member is the IPV value of that name, so both read the same stored numbers.
    /// </summary>
    public enum ASF_IPV
    {
        IPV_IPv4OK = IPV.CAL,
        IPV_NoV4BecauseIPv6 = IPV.NLI
    }
}
