/*
 * Bit flags selecting AD modules, stored in a long; None is 0 and the others combine by OR, so
 * CommonMode | ManagementMode is 65.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.DirectoryServices.AccountManagement;
using Zalmevan.Common.Extensions;
using Zalmevan.ActiveDirectory.ActiveDirectoryMicroservices.Data;
using Zalmevan.ActiveDirectory.Helpers.Enums;
using Zalmevan.Configurations;
using Zalmevan.ActiveDirectory.AD;

namespace Zalmevan.ActiveDirectory.Controllers
{
    [Flags]
    public enum ADModuleType : long
    {
        /// <summary>
        /// HasFlag(None) is true for every value, so test for no modules with == None.
        /// </summary>
        None = 0,

        CommonMode = 1,

        AdvancedReporting = 32,
        ManagementMode = 64,
    }
}
