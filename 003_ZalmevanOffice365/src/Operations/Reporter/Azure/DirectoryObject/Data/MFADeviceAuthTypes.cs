/*
 * Device MFA kinds are bits: Notification 1, OTP 2, and 3 for both.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum MFADeviceAuthTypes
    {
        None,
        Notification,
        OTP
    }
}
