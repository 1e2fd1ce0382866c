/*
 * Registered MFA methods take one bit each in a long and combine by OR; None 0 means no method is
 * registered.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum MFARegisteredMethods : long
    {
        None = 0,
        OneWaySMS = 1,
        mobilePhone = 2,
        softwareOneTimePasscode = 4,
        microsoftAuthenticatorPush = 8,
        alternateMobilePhone = 16,
        officePhone = 32,
        /// <summary>
        /// Unknown takes bit 256; bits 64 and 128 have no member, so a value holding them prints as
        /// a plain number.
        /// </summary>
        Unknown = 256,
        temporaryAccessPass = 512,
        microsoftAuthenticatorPasswordless = 1024,
        windowsHelloForBusiness = 2048,
        fido2SecurityKey = 4096,
        securityQuestion = 8192,
        macOsSecureEnclaveKey = 16384,
        passKeyDeviceBound = 32768,
        passKeyDeviceBoundAuthenticator = 65536,
        passKeyDeviceBoundWindowsHello = 131072,
        hardwareOneTimePasscode = 262144,
        externalAuthMethod = 524288
    }
}
