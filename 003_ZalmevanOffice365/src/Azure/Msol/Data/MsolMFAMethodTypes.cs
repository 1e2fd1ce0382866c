/*
 * MFA method flags on bits 0-5, with NA as 0 and the Unknown and UnknownFutureValue markers on
 * bits 8 and 9.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
  [Flags]
    public enum MsolMFAMethodTypes
    {
        NA = 0,
        OneWaySMS = 1,
        TwoWayVoiceMobile = 2,
        PhoneAppOTP = 4,
        PhoneAppNotification = 8,
        TwoWayVoiceAlternateMobile = 16,
        TwoWayVoiceOffice = 32,
        Unknown = 256,
        UnknownFutureValue = 512,
    }
}
