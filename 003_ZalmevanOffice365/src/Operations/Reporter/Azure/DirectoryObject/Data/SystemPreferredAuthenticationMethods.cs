/*
 * Preferred methods are bits 1 to 64.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum SystemPreferredAuthenticationMethods
    {
        None,
        Sms,
        Voice,
        PhoneAppNotification = 4,
        PhoneAppOTP = 8,
        SoftwareOTP = 16,
        Fido2 = 32,
        HardwareOTP = 64,
        /// <summary>
        /// int.MaxValue sets every lower bit, so HasFlag of any method is true for this value.
        /// </summary>
        unknownValue = int.MaxValue
    }
}
