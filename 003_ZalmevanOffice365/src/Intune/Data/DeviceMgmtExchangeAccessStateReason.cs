/*
 * Explicit values from none = 0, the default, to deviceNotKnownWithManagedApp = 16.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum DeviceMgmtExchangeAccessStateReason
    {
        none = 0,
        unknown = 1,
        exchangeGlobalRule = 2,
        exchangeIndividualRule = 3,
        exchangeDeviceRule = 4,
        exchangeUpgrade = 5,
        exchangeMailboxPolicy = 6,
        other = 7,
        compliant = 8,
        notCompliant = 9,
        notEnrolled = 10,
        /// <summary>
        /// The numbering skips 11, so (DeviceMgmtExchangeAccessStateReason)11 has no name and
        /// ToString gives 11.
        /// </summary>
        unknownLocation = 12,
        mfaRequired = 13,
        azureADBlockDueToAccessPolicy = 14,
        compromisedPassword = 15,
        deviceNotKnownWithManagedApp = 16
    }
}
