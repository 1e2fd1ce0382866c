/*
 * Client app type flags on bits 0 to 5, with Unknown at 2^62, clear of all of them.
 */
using Newtonsoft.Json;
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum ClientAppTypes : long
    {
        Browser = 1,
        MobileAppsAndDesktopClients =2,
        ExchangeActiveSync = 4,
        EasSupported = 8,
        Other = 16,
        All = 32,
        Unknown = 4611686018427387904
    }
}
