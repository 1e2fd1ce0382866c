/*
 * Phone app auth flags: None is 0, two method bits, and unknown markers on bits 8 and 9.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum StrongAuthenticationPhoneAppAuthType
    {
        None =0,
        Notification =1,
        OTP =2,
        Unknown = 256,
        UnknownFutureValue = 512,
    }
}
