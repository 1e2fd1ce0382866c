/*
 * Holds one microservice identifier, ActiveDirectory, pinned to 101 so its number stays fixed if
 * members are added.
 */
using Zalmevan.Configurations;
using System;
using System.Collections.Concurrent;
using Zalmevan.Common.Extensions;
using Zalmevan.Common;
using System.Timers;
using Enum = System.Enum;

namespace Zalmevan.ActiveDirectory.ActiveDirectoryMicroservices.Data
{
    public enum WellKnownADMicroservice
    {
        ActiveDirectory = 101
    }
}
