/*
 * Holds one user's MFA registration record and turns the raw method names into the flag columns
 * that get stored. Transform must run before the record is persisted. It rebuilds AllMFAMethods,
 * DefaultMFAMethod and T_systemPreferredAuthenticationMethods from the string fields, then calls
 * SetSecurityLevel, which reads the new mask and adds recommendation flags.
 * UserMfaRegistrationDetailMap stores only the derived columns, not the string lists. Equality and
 * hashing use the same three-part key as the map.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class UserMfaRegistrationDetail : IPartitionRecord
    {
        /// <summary>
        /// Only method names whose flag is in this mask are added to AllMFAMethods; any other
        /// parsed name is dropped.
        /// </summary>
        public static MFARegisteredMethods mfaMethods = MFARegisteredMethods.OneWaySMS 
            | MFARegisteredMethods.mobilePhone
            | MFARegisteredMethods.softwareOneTimePasscode
            | MFARegisteredMethods.microsoftAuthenticatorPush 
            | MFARegisteredMethods.alternateMobilePhone 
            | MFARegisteredMethods.officePhone 
            | MFARegisteredMethods.temporaryAccessPass
            | MFARegisteredMethods.microsoftAuthenticatorPasswordless
            | MFARegisteredMethods.windowsHelloForBusiness
            | MFARegisteredMethods.fido2SecurityKey
            | MFARegisteredMethods.macOsSecureEnclaveKey
            | MFARegisteredMethods.passKeyDeviceBound
            | MFARegisteredMethods.passKeyDeviceBoundAuthenticator
            | MFARegisteredMethods.passKeyDeviceBoundWindowsHello
            | MFARegisteredMethods.hardwareOneTimePasscode
            | MFARegisteredMethods.externalAuthMethod;
        
        public virtual long partitionId { get; set; }

        [SubPartitionId]
        public virtual int tenantId { get; set; }
        public virtual Guid id { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string userDisplayName { get; set; }
        public virtual string userType { get; set; }
        public virtual bool isAdmin { get; set; }
        public virtual bool isSsprRegistered { get; set; }
        public virtual bool isSsprEnabled { get; set; }
        public virtual bool isSsprCapable { get; set; }
        public virtual bool isMfaRegistered { get; set; }
        public virtual bool isMfaCapable { get; set; }
        public virtual bool isPasswordlessCapable { get; set; }
        /// <summary>
        /// Raw method names that Transform loops over; the list must be non-null or the foreach
        /// throws.
        /// </summary>
        public virtual List<string> methodsRegistered { get; set; }
        /// <summary>
        /// Bitmask of MFARegisteredMethods built by Transform; the stored form of
        /// methodsRegistered.
        /// </summary>
        public virtual long AllMFAMethods { get; set; }
        public virtual string defaultMfaMethod { get; set; }
        public virtual long DefaultMFAMethod { get; set; }
        public virtual bool isSystemPreferredAuthenticationMethodEnabled { get; set; }
        public virtual List<string> systemPreferredAuthenticationMethods { get; set; }
        /// <summary>
        /// Integer flags OR-ed together from systemPreferredAuthenticationMethods.
        /// </summary>
        public virtual int T_systemPreferredAuthenticationMethods { get; set; }
        public virtual string userPreferredMethodForSecondaryAuthentication { get; set; }
        public virtual DateTime lastUpdatedDateTime { get; set; }
        public virtual bool MFAActivated { get; set; }
        public virtual bool IsMethodRegistered { get; set; }
        public virtual int authenticationMethodsRecommendations { get; set; }
        public virtual int securityLevel { get; set; }

        /// <summary>
        /// Compares only the composite key (partitionId, tenantId, id), which matches the
        /// ComposedId in the map; all other fields are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is UserMfaRegistrationDetail c
                   && c?.partitionId == partitionId
                   && c?.tenantId == tenantId
                   && c.id == id;
        }

        /// <summary>
        /// Joins the same three key values, for example "5|2|&lt;guid&gt;", and hashes that string,
        /// so records that are equal get equal hashes.
        /// </summary>
        public override int GetHashCode() => string.Join("|", new List<object> { partitionId, tenantId, id }).GetHashCode();

        public virtual string GetTableName()
        {
            return UserMfaRegistrationDetailMap.tableName;
        }

        public virtual void Transform()
        {
            // Reset so a repeated call rebuilds the mask instead of OR-ing into the previous
            // value.
            AllMFAMethods = 0;
            // The string default is turned into a long through EnumUtil.longEnumParser, with None
            // passed as the default argument.
            DefaultMFAMethod = EnumUtil.longEnumParser(defaultMfaMethod, MFARegisteredMethods.None);
            T_systemPreferredAuthenticationMethods = 0;

            foreach (var method in methodsRegistered)
            {
                // "email" is skipped explicitly. Enum.TryParse is case-sensitive here, so names
                // must match exactly. For ["mobilePhone","email","foo"], only the mobilePhone bit
                // is set.
                if (method != "email" && Enum.TryParse(method, out MFARegisteredMethods parsedMethod) && mfaMethods.HasFlag(parsedMethod))
                    AllMFAMethods = AllMFAMethods | (long)parsedMethod;
            }

            var registeredMethods = (MFARegisteredMethods)AllMFAMethods;

            // Must run after the loop, because SetSecurityLevel rates the user from AllMFAMethods.
            SetSecurityLevel();

            // Flags MFASettingsUnintentionallySet when a default method is set, push is
            // registered, and the default is something other than push.
            if (DefaultMFAMethod > (long)MFARegisteredMethods.None && registeredMethods.HasFlag(MFARegisteredMethods.microsoftAuthenticatorPush) && DefaultMFAMethod != (long)MFARegisteredMethods.microsoftAuthenticatorPush)
                authenticationMethodsRecommendations |= (int)SuggestedAuthenticationChecks.MFASettingsUnintentionallySet;

            // Each name is parsed and OR-ed into the int mask; a null list throws here.
            foreach (string ispaMethod in systemPreferredAuthenticationMethods)
                T_systemPreferredAuthenticationMethods |= EnumUtil.intEnumParser(ispaMethod, SystemPreferredAuthenticationMethods.unknownValue);

            // True only if a counted method bit is set. A user with only "email" gets false here
            // but true for IsMethodRegistered, which counts the raw list.
            MFAActivated = AllMFAMethods > (long)MFARegisteredMethods.None;

            IsMethodRegistered = methodsRegistered.Count > 0;
        }

        /// <summary>
        /// Rates the second-factor setup. Order matters: the strong-method check comes first, then
        /// the phone check applies to users without strong methods; the rest are rated strong.
        /// </summary>
        public virtual void SetSecurityLevel()
        {
            // Recommendation flags are only OR-ed in, so bits already set on
            // authenticationMethodsRecommendations are kept.
            if (isMfaCapable)
            {
                var registeredMethods = (MFARegisteredMethods)AllMFAMethods;

                // Moderate applies when none of the listed strong methods is registered, or when
                // externalAuthMethod is present even alongside strong ones.
                if ((!registeredMethods.HasFlag(MFARegisteredMethods.microsoftAuthenticatorPush) &&
                    !registeredMethods.HasFlag(MFARegisteredMethods.softwareOneTimePasscode) &&
                    !registeredMethods.HasFlag(MFARegisteredMethods.hardwareOneTimePasscode) &&
                    !registeredMethods.HasFlag(MFARegisteredMethods.fido2SecurityKey) &&
                    !registeredMethods.HasFlag(MFARegisteredMethods.windowsHelloForBusiness) &&
                    !registeredMethods.HasFlag(MFARegisteredMethods.macOsSecureEnclaveKey) &&
                    !registeredMethods.HasFlag(MFARegisteredMethods.passKeyDeviceBound) &&
                    !registeredMethods.HasFlag(MFARegisteredMethods.passKeyDeviceBoundAuthenticator) &&
                    !registeredMethods.HasFlag(MFARegisteredMethods.passKeyDeviceBoundWindowsHello)) ||
                    registeredMethods.HasFlag(MFARegisteredMethods.externalAuthMethod))
                {
                    securityLevel = (int)SecurityLevel.moderate;
                    authenticationMethodsRecommendations |= (int)SuggestedAuthenticationChecks.StrongMFAChange;

                    // Push without passwordless adds DisablePush. This only happens in the
                    // moderate branch, which a push user reaches only when externalAuthMethod is
                    // also present.
                    if(registeredMethods.HasFlag(MFARegisteredMethods.microsoftAuthenticatorPush) && 
                        !registeredMethods.HasFlag(MFARegisteredMethods.microsoftAuthenticatorPasswordless))
                        authenticationMethodsRecommendations |= (int)SuggestedAuthenticationChecks.DisablePush;

                    // Drops to weak unless externalAuthMethod is present. This happens when no
                    // temporary pass or phone method is registered, or when OneWaySMS is present.
                    // So mobilePhone alone stays moderate, but mobilePhone plus OneWaySMS becomes
                    // weak.
                    if (!registeredMethods.HasFlag(MFARegisteredMethods.externalAuthMethod) &&
                        ((!registeredMethods.HasFlag(MFARegisteredMethods.temporaryAccessPass) &&
                        !registeredMethods.HasFlag(MFARegisteredMethods.officePhone) &&
                        !registeredMethods.HasFlag(MFARegisteredMethods.alternateMobilePhone) &&
                        !registeredMethods.HasFlag(MFARegisteredMethods.mobilePhone)) ||
                        registeredMethods.HasFlag(MFARegisteredMethods.OneWaySMS)))
                    {
                        securityLevel = (int)SecurityLevel.weak;
                        authenticationMethodsRecommendations |= (int)SuggestedAuthenticationChecks.ModerateMFAChange;
                    }
                }
                else
                {
                    securityLevel = (int)SecurityLevel.strong;
                }
            }
            else
            {
                // Users who are not MFA-capable get EnableMfaForUsers and unsafe_, whatever
                // methods are registered.
                authenticationMethodsRecommendations |= (int)SuggestedAuthenticationChecks.EnableMfaForUsers;
                securityLevel = (int)SecurityLevel.unsafe_;
            }
        }
    }

    /// <summary>
    /// Persists the derived MFA columns; methodsRegistered, defaultMfaMethod and
    /// systemPreferredAuthenticationMethods are not mapped.
    /// </summary>
    public class UserMfaRegistrationDetailMap : ClassMapping<UserMfaRegistrationDetail>
    {
        public static string tableName = DirectoryObject.GetTableName(typeof(UserMfaRegistrationDetail));

        public UserMfaRegistrationDetailMap()
        {
            Table(tableName);
            // Same key as Equals and GetHashCode, so entity identity and row identity agree.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.id);
            });

            Property(x => x.userPrincipalName);
            Property(x => x.userDisplayName);
            Property(x => x.userType);
            Property(x => x.isAdmin);
            Property(x => x.isSsprRegistered);
            Property(x => x.isSsprEnabled);
            Property(x => x.isSsprCapable);
            Property(x => x.isMfaRegistered);
            Property(x => x.isMfaCapable);
            Property(x => x.isPasswordlessCapable);
            // Filled by Transform, so a record saved without calling it stores whatever these
            // properties already held.
            Property(x => x.AllMFAMethods);
            Property(x => x.DefaultMFAMethod);
            Property(x => x.isSystemPreferredAuthenticationMethodEnabled);
            Property(x => x.T_systemPreferredAuthenticationMethods);
            Property(x => x.userPreferredMethodForSecondaryAuthentication);
            Property(x => x.lastUpdatedDateTime);
            Property(x => x.MFAActivated);
            Property(x => x.IsMethodRegistered);
            Property(x => x.authenticationMethodsRecommendations);
            Property(x => x.securityLevel);
        }
    }
}
