/*
 * Declares the microservice identifier and the [Flags] long set of Office 365 modules. Each module
 * is one bit, so an enabled set is a bitwise OR.
 */
using System;

namespace Zalmevan.Office365.Office365Microservices.Data
{
    public enum WellKnownOffice365Microservice
    {
        Office365 = 0x01
    }

    [Flags()]
    public enum Office365ModuleType : long
    {
        None = 0,
        CommonMode = 1,
        TeamsAnalytics = 1 << 1,
        SharepointAnalytics = 1 << 2,
        ExchangeAnalytics = 1 << 3,
        TeamsBot = 1 << 4,
        AdvancedReporting = 1 << 5,
		ManagementMode = 1 << 6
	}
}
