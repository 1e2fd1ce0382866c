/*
 * Flag set of authentication-strength methods and method pairs, each on its own bit of a long,
 * together with the string each is serialized as. Single methods occupy bits 0 through 16 and the
 * comma-joined pairs bits 17 through 26, followed by UnknownFutureValue and mfa.
 */
using System;
using System.Runtime.Serialization;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    /// <summary>
    /// [Flags] allows members to be ORed, so Password | Sms gives 17, which is a different value
    /// from Password_sms (1048576).
    /// </summary>
    [Flags]
    public enum AuthStrengthCombinations : long
    {
        /// <summary>
        /// EnumMember supplies the string a member is written and read as by serializers that honor
        /// the attribute.
        /// </summary>
        [EnumMember(Value = "password")]Password = 1,
        [EnumMember(Value = "voice")] Voice = 2,
        [EnumMember(Value = "hardwareOath")] HardwareOath = 4,
        [EnumMember(Value = "softwareOath")]SoftwareOath = 8,
        [EnumMember(Value = "sms")]Sms = 16,
        [EnumMember(Value = "fido2")]Fido2 = 32,
        [EnumMember(Value = "windowsHelloForBusiness")]WindowsHelloForBusiness = 64,
        [EnumMember(Value = "microsoftAuthenticatorPush")]MicrosoftAuthenticatorPush = 128,
        [EnumMember(Value = "deviceBasedPush")]DeviceBasedPush = 256,
        [EnumMember(Value = "temporaryAccessPassOneTime")]TemporaryAccessPassOneTime =512,
        [EnumMember(Value = "temporaryAccessPassMultiUse")]TemporaryAccessPassMultiUse = 1024,
        [EnumMember(Value = "email")] Email = 2048,
        [EnumMember(Value = "x509CertificateSingleFactor")] X509CertificateSingleFactor = 4096,
        [EnumMember(Value = "x509CertificateMultiFactor")] X509CertificateMultiFactor = 8192,
        [EnumMember(Value = "federatedSingleFactor")] FederatedSingleFactor = 16384,
        [EnumMember(Value = "federatedMultiFactor")] FederatedMultiFactor = 32768,
        [EnumMember(Value = "qrCodePin")] QrCodePin = 65536,
        /// <summary>
        /// Pair members carry comma-joined strings but hold their own bit, distinct from the OR of
        /// the two single-method bits.
        /// </summary>
        [EnumMember(Value = "password,microsoftAuthenticatorPush")] Password_AuthenticatorPush = 131072,
        [EnumMember(Value = "password,softwareOath")] Password_Soft_Oath = 262144,
        [EnumMember(Value = "password,hardwareOath")] Password_hard_Oath = 524288,
        [EnumMember(Value = "password,sms")] Password_sms = 1048576,
        [EnumMember(Value = "password,voice")] Password_voice = 2097152,
        [EnumMember(Value = "microsoftAuthenticatorPush,federatedSingleFactor")] Push_Federated = 4194304,
        [EnumMember(Value = "softwareOath,federatedSingleFactor")] software_federated = 8388608,
        [EnumMember(Value = "hardwareOath,federatedSingleFactor")] hardware_federated = 16777216,
        [EnumMember(Value = "sms,federatedSingleFactor")] sms_federated = 33554432,
        [EnumMember(Value = "voice,federatedSingleFactor")] voice_federated = 67108864,
        /// <summary>
        /// UnknownFutureValue is bit 27, above every method and pair bit.
        /// </summary>
        [EnumMember(Value = "unknownFutureValue")]UnknownFutureValue = 134217728,
        /// <summary>
        /// mfa is bit 28 and, unlike every other member, carries no EnumMember value.
        /// </summary>
        mfa = 268435456,
    }
}
