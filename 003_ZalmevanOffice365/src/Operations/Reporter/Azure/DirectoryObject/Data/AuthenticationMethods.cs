/*
 * Authentication method kinds take one bit each in a long, from phone 1 to verifiedIdProfile 8192,
 * and combine by OR.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum AuthenticationMethods : long
    {
        None = 0,
        phoneAuthenticationMethod = 1,
        passwordAuthenticationMethod = 2,
        emailAuthenticationMethod = 4,
        temporaryAccessPassAuthenticationMethod = 8,
        passwordlessMicrosoftAuthenticatorAuthenticationMethod = 16,
        microsoftAuthenticatorAuthenticationMethod = 32,
        softwareOathAuthenticationMethod = 64,
        fido2AuthenticationMethod = 128,
        windowsHelloForBusinessAuthenticationMethod = 256,
        platformCredentialAuthenticationMethod = 512,
        qrCodePinAuthenticationMethod = 1024,
        externalAuthenticationMethod = 2048,
        hardwareOathAuthenticationMethod = 4096,
        verifiedIdProfile = 8192,
        /// <summary>
        /// unknown is int.MaxValue, which sets bits 0 to 30, so HasFlag of any named method returns
        /// true for a value equal to unknown.
        /// </summary>
        unknown = int.MaxValue,
    }
}
