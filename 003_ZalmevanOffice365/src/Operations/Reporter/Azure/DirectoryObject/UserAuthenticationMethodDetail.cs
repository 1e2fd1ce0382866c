/*
 * Turns one user's authentication methods, given as a JSON array, into stored rows: a
 * UserAuthenticationMethodDetail per method, one UserAuthenticationDetail summary and, for User
 * targets, one UserMfaRegistrationDetail. UpdateUserAuthenticationMethodInfo walks the array once.
 * For each method it turns the type name into a bit of a method mask, gathers device names, phones
 * and email into local collections, and copies same-named JSON keys onto the per-method record by
 * reflection before inserting it. QR code methods go through UpdateQRAuthMethodInfo, which fills
 * dates and pin data and inserts the record itself. The summary is built from the collections and
 * inserted last, and any exception ends the walk with false.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// One stored row per authentication method of a user. The key fields partitionId, tenantId,
    /// objectId, id and authenticationMethod drive both Equals and GetHashCode. The other
    /// properties are named after the JSON keys of the method objects so they can be filled by
    /// name.
    /// </summary>
    public class UserAuthenticationMethodDetail : IPartitionRecord
    {
        
        /// <summary>
        /// Built once for the type and shared by every instance. The reflective copy in
        /// UpdateUserAuthenticationMethodInfo looks up each JSON key here, and the name indexer
        /// returns null for a key with no matching property, so such keys are skipped.
        /// </summary>
        private static PropertyDescriptorCollection loadingClassPropertiesInfo = 
            TypeDescriptor.GetProperties(typeof(UserAuthenticationMethodDetail));
        public virtual long partitionId { get; set; }
        /// <summary>
        /// Marked as the sub-partition key; it is set from the caller's tenantId for every record
        /// built here.
        /// </summary>
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        /// <summary>
        /// Holds the userId argument parsed as a Guid; the same value goes into the summary row's
        /// objectId.
        /// </summary>
        public virtual Guid objectId { get; set; }
        public virtual long authenticationMethod { get; set; }
        
        /// <summary>
        /// The method's own id from the JSON; for QR code records it is replaced by the id of the
        /// standard or temporary code.
        /// </summary>
        public virtual string id { get; set; }
        public virtual DateTime? createdDateTime { get; set; }
        
        public virtual string displayName { get; set; }
        
        public virtual string emailAddress { get; set; }
        public virtual string aaGuid { get; set; }
        /// <summary>
        /// A JSON array value arrives as a JToken and is converted to JArray by the reflective
        /// copy.
        /// </summary>
        public virtual JArray attestationCertificates { get; set; }
        public virtual string attestationLevel { get; set; }
        public virtual string model { get; set; }
        
        public virtual string deviceTag { get; set; }
        public virtual string phoneAppVersion { get; set; }
        public virtual string clientAppName { get; set; }
        
        
        public virtual string password { get; set; }
        public virtual string phoneNumber { get; set; }
        public virtual string phoneType { get; set; }
        public virtual string smsSignInState { get; set; }
        public virtual string secretKey { get; set; }
        /// <summary>
        /// Set to true by UpdateQRAuthMethodInfo for QR code records; for other methods it comes
        /// from the JSON key of the same name.
        /// </summary>
        public virtual bool isUsable { get; set; }
        public virtual string methodUsabilityReason { get; set; }
        public virtual string temporaryAccessPass { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual long lifetimeInMinutes { get; set; }
        public virtual bool isUsableOnce { get; set; }
        public virtual DateTime creationDateTime { get; set; }
        
        public virtual string keyStrength { get; set; }
        public virtual string platform { get; set; }
        public virtual string standardQRCode { get; set; }
        public virtual string temporaryQRCode { get; set; }
        public virtual DateTime expireDateTime { get; set; }
        public virtual string pin { get; set; }
        public virtual bool forceChangePinNextSignIn { get; set; }
        public virtual DateTime pinCreatedDateTime { get; set; }
        public virtual DateTime updatedDateTime { get; set; }
        /// <summary>
        /// Holds the AuthQRType value of the code most recently passed to UpdateQRAuthMethodInfo.
        /// </summary>
        public virtual int qrType { get; set; }
        public virtual string configurationId { get; set; }
        public virtual DateTime? lastUsedDateTime { get; set; }
        /// <summary>
        /// Filled with the serialized nested "device" object when a method carries one.
        /// </summary>
        public virtual string device { get; set; }

        public UserAuthenticationMethodDetail()
        {
        }

        /// <summary>
        /// Two records are equal when all five key fields match. Dates, secrets and the other
        /// properties are ignored, so two readings of the same method compare equal even if their
        /// values differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserAuthenticationMethodDetail other = (UserAuthenticationMethodDetail)obj;
            return
                (other == null ? null : (long?)other.partitionId) == partitionId &&
                (other == null ? null : (int?)other.tenantId) == tenantId &&
                other.objectId == objectId &&
                other.id == id &&
                other.authenticationMethod == authenticationMethod;
        }

        /// <summary>
        /// Joins the same five key fields with "|" and hashes the resulting string, so records that
        /// are Equal get the same hash; e.g. partitionId 0 and tenantId 7 give a string starting
        /// "0|7|".
        /// </summary>
        public override int GetHashCode() =>
            string.Join("|", new List<object>()
            {
                partitionId,
                tenantId,
                objectId,
                id,
                authenticationMethod
            }).GetHashCode();

        /// <summary>
        /// Returns the table name held by UserAuthenticationMethodDetailMap.
        /// </summary>
        public virtual string GetTableName()
        {
            return UserAuthenticationMethodDetailMap.tableName;
        }
        
        /// <summary>
        /// Reads userAuthenticationMethods as a JSON array of method objects for the user whose id
        /// is userId, which must parse as a Guid. It inserts the per-method and summary rows and
        /// returns true. targetType decides whether MFA registration data is also built and stored.
        /// </summary>
        public static bool UpdateUserAuthenticationMethodInfo(int tenantId, string userId
            ,string userAuthenticationMethods
            ,Type targetType)
        {
            try
            {
                // Collects the OR of every parsed method bit. It becomes authenticationMethods on
                // the summary and is tested at the end for hasExternalAuthMethod.
                long methods = 0;
                
                List<string> deviceNameUsingMicAuthenticator = new List<string>();
                List<string> deviceNameUsingWindowsHelloForBusiness = new List<string>();
                List<string> deviceNameUsingPasswordless = new List<string>();
                List<string> deviceNameUsingPlatformCredential = new List<string>();
                List<string> deviceNameUsingFido2 = new List<string>();
                Dictionary<string, string> phoneNoAuthMethods = new Dictionary<string, string>();

                int deviceAuthType = 0;
                int oathAppCount = 0;
                string userEmailAuthMethod = null;
                bool currentlyTemporaryAccessPassEnabled = false;
                bool isQRPinEnabled = false;

                // A set, so a device name reported by two methods is counted once in
                // MFANoOfDevices and listed once in MFADeviceNames.
                HashSet<string> userMfaRegPolicyDeviceNames =new HashSet<string>();
                // Keyed by "Email" or by the display form of the phone type. Dictionary.Add throws
                // on a repeated key, and the outer catch turns that into a false return.
                Dictionary<string, string> strongAuthDetails = new Dictionary<string, string>();
                List<string> phoneAppDevices = new List<string>();
                bool hasOathWithoutDeviceName = false;
                List<string>oathDevices = new List<string>();

                List<Dictionary<string, object>> hardwareAuthDevices =new List<Dictionary<string, object>>();
                
                // Stays null unless targetType is User; every later use is guarded by the same
                // test.
                UserMfaRegistrationDetail userMfaRegDetail = null;

                UserAuthenticationDetail userAuthenticationDetail = new UserAuthenticationDetail();
                if (targetType == typeof(User))
                {
                    userMfaRegDetail = new UserMfaRegistrationDetail();
                    userMfaRegDetail.id = new Guid(userId);
                    userMfaRegDetail.tenantId = tenantId;
                }
                
                // Each element becomes a dictionary. Nested objects and arrays stay as JObject or
                // JArray values, which is why later code re-parses or converts them.
                List<Dictionary<string, object>> authMethods= JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(userAuthenticationMethods);
                
                foreach (Dictionary<string, object> userAuthMethod in authMethods)
                {
                    UserAuthenticationMethodDetail userAuthenticationMethod =
                        new UserAuthenticationMethodDetail();
                    // A fresh record per method. tenantId and objectId are set here because the
                    // reflective copy only fills properties whose names appear as JSON keys.
                    userAuthenticationMethod.tenantId = tenantId;
                    userAuthenticationMethod.objectId = new Guid(userId);
                    
                    //authenticationMethod = enum parse
                    string authenticationMethodTypeString = userAuthMethod["@odata.type"].ToString();
                    // Keeps the third dot-separated segment of the type name; e.g.
                    // "#microsoft.graph.fido2AuthenticationMethod" yields
                    // "fido2AuthenticationMethod". A name with fewer than two dots throws, and the
                    // whole call returns false.
                    string authenticationMethodType = authenticationMethodTypeString.Split('.')[2];
                    
                    userAuthenticationMethod.authenticationMethod =
                        EnumUtil.longEnumParser<AuthenticationMethods>(authenticationMethodType, AuthenticationMethods.None, true);
                    // Each recognised method adds its bit to the user-wide mask; repeated methods
                    // of the same kind set the same bit again.
                    methods |= userAuthenticationMethod.authenticationMethod;

                    
                    // Methods with a displayName key are sorted by type into per-kind device
                    // lists. The branches use ordinal, case-sensitive Contains against the enum
                    // member name, so a type string holding "MicrosoftAuthenticator" with a
                    // capital M does not match the microsoftAuthenticator branch.
                    if (userAuthMethod.ContainsKey("displayName"))
                    {
                        string deviceName = userAuthMethod["displayName"]?.ToString();
                        
                        // A null or empty displayName leaves the method out of every device list
                        // and out of the device-name set.
                        if (!deviceName.IsNullOrEmpty())
                        {
                            // An external method's displayName goes only to externalAuthName and
                            // is not counted as an MFA device.
                            if(authenticationMethodTypeString.Contains($"{AuthenticationMethods.externalAuthenticationMethod}"))
                                userAuthenticationDetail.externalAuthName = deviceName;
                            else
                            {
                                userMfaRegPolicyDeviceNames.Add(deviceName);
                                if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.fido2AuthenticationMethod}"))
                                {
                                    deviceNameUsingFido2.Add(deviceName);
                                }
                                else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.microsoftAuthenticatorAuthenticationMethod}"))
                                {
                                    deviceNameUsingMicAuthenticator.Add(deviceName);
                                    
                                    // An authenticator app counts as offering both Notification
                                    // and OTP, so both MFADeviceAuthTypes bits are ORed into
                                    // deviceAuthType. Its entry reads like "Phone1 [Notification,
                                    // OTP]".
                                    int reqMFADeviceAuthType =EnumUtil.intEnumParser<MFADeviceAuthTypes>(MFADeviceAuthTypes.Notification.ToString(), MFADeviceAuthTypes.None, true, false);
                                    deviceAuthType |= reqMFADeviceAuthType;
                                    
                                    int softwareOath =EnumUtil.intEnumParser<MFADeviceAuthTypes>(MFADeviceAuthTypes.OTP.ToString(), MFADeviceAuthTypes.None, true, false);
                                    deviceAuthType |= softwareOath;
                                    
                                    phoneAppDevices.Add(
                                        $"{deviceName.ToString()} [{MFADeviceAuthTypes.Notification}" + $", {MFADeviceAuthTypes.OTP}" + "]");
                                }
                                else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.passwordlessMicrosoftAuthenticatorAuthenticationMethod}"))
                                {
                                    deviceNameUsingPasswordless.Add(deviceName);
                                }
                                else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.windowsHelloForBusinessAuthenticationMethod}"))
                                {
                                    deviceNameUsingWindowsHelloForBusiness.Add(deviceName);
                                }
                                else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.platformCredentialAuthenticationMethod}"))
                                {
                                    deviceNameUsingPlatformCredential.Add(deviceName);
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no displayName, a non-null nested "device" object marks a hardware
                        // token. Its own displayName names the device, the raw object is kept for
                        // hardwareDeviceDetails, and the record is inserted here.
                        object hardwareAuthDetails;
                        if (userAuthMethod.ContainsKey("device") && userAuthMethod.TryGetValue("device", out hardwareAuthDetails) && hardwareAuthDetails!=null)
                        {
                            var hardwareDevice = ((JObject)hardwareAuthDetails)
                                .ToObject<Dictionary<string, object>>();
                            // A nested object without displayName throws here and ends the whole
                            // call with false.
                            string oathDeviceName = hardwareDevice["displayName"].ToString();

                            userMfaRegPolicyDeviceNames.Add(oathDeviceName);
                            userAuthenticationMethod.device =
                                userAuthMethod["device"].ToJsonString();

                            oathDevices.Add(oathDeviceName);
                            hardwareAuthDevices.Add(hardwareDevice);
                            
                            MultiTenantTableManager.Insert(userAuthenticationMethod);
                        }
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.emailAuthenticationMethod}"))
                        {
                            // A null emailAddress is stored as null, both in the summary and in
                            // strongAuthDetails.
                            userEmailAuthMethod = userAuthMethod["emailAddress"]?.ToString();
                            strongAuthDetails.Add("Email", userEmailAuthMethod);
                        }
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.phoneAuthenticationMethod}"))
                        {
                            // The "mobile" phone type is shown as "Primary Mobile", and any other
                            // type is converted by StringUtil.CamelCaseToSpaceSeparated. The
                            // result keys both phone dictionaries, so two phones of one type throw
                            // on Add.
                            string phoneType = userAuthMethod["phoneType"].ToString()=="mobile"?
                                "Primary Mobile":StringUtil.CamelCaseToSpaceSeparated(userAuthMethod["phoneType"].ToString());
                            
                            phoneNoAuthMethods.Add(phoneType,userAuthMethod["phoneNumber"].ToString());
                            strongAuthDetails.Add(phoneType ,userAuthMethod["phoneNumber"].ToString());
                        }
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.softwareOathAuthenticationMethod}"))
                        {
                            // Software OTP apps have no name, so each gets a numbered placeholder:
                            // the first is "Unknown_Device1 [OTP]" in phoneAppDevices and
                            // "Unknown_Device1" in the device-name set. The numbering keeps them
                            // distinct in the set.
                            oathAppCount++;
                            int mfaAuthType = EnumUtil.intEnumParser<MFADeviceAuthTypes>(MFADeviceAuthTypes.OTP.ToString(), MFADeviceAuthTypes.None, true, false);
                            deviceAuthType |= mfaAuthType;

                            phoneAppDevices.Add($"Unknown_Device{oathAppCount} [{MFADeviceAuthTypes.OTP.ToString()}]");
                            hasOathWithoutDeviceName = true;
                            
                            userMfaRegPolicyDeviceNames.Add("Unknown_Device" + oathAppCount);
                        }
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.temporaryAccessPassAuthenticationMethod}"))
                        {
                            // Unboxes the JSON boolean; the last temporary access pass seen
                            // decides the summary flag.
                            currentlyTemporaryAccessPassEnabled = (bool) userAuthMethod["isUsable"];
                        }
                        
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.qrCodePinAuthenticationMethod}"))
                        {
                            // Each QR code that is present sets the QR flag, ORs its AuthQRType
                            // into the summary and is handed to UpdateQRAuthMethodInfo, which
                            // makes an insert call. The same instance is reused, so when both
                            // codes exist, the temporary code's values overwrite the standard
                            // code's after that first call.
                            if(userAuthMethod["standardQRCode"] != null)
                            {
                                isQRPinEnabled = true;
                                userAuthenticationMethod.qrType = EnumUtil.intEnumParser<AuthQRType>("standardQRCode", AuthQRType.None, true, false);
                                userAuthenticationDetail.AuthQRType |= userAuthenticationMethod.qrType;
                                // The nested code object is a JObject, so it is written back to
                                // JSON text and re-read as a dictionary. Json.NET's default date
                                // handling turns its date strings into DateTime values for the
                                // casts in UpdateQRAuthMethodInfo.
                                userAuthenticationMethod.UpdateQRAuthMethodInfo(JsonConvert.DeserializeObject<Dictionary<string, Object>>(userAuthMethod["standardQRCode"].ToString()), userAuthMethod);
                            }
                            if(userAuthMethod["temporaryQRCode"] != null)
                            {
                                isQRPinEnabled = true;
                                userAuthenticationMethod.qrType = EnumUtil.intEnumParser<AuthQRType>("temporaryQRCode", AuthQRType.None, true, false);
                                userAuthenticationDetail.AuthQRType |= userAuthenticationMethod.qrType;
                                userAuthenticationMethod.UpdateQRAuthMethodInfo(JsonConvert.DeserializeObject<Dictionary<string, Object>>(userAuthMethod["temporaryQRCode"].ToString()), userAuthMethod);
                            }
                        }
                    }

                    // Every method whose parsed value is not 1024 gets the reflective copy and its
                    // own insert; a value of 1024 skips both.
                    if (userAuthenticationMethod.authenticationMethod != 1024L)
                    {
                        foreach (string key in userAuthMethod.Keys)
                        {
                            // The type key is skipped, and the other keys are matched by exact
                            // name to properties of this class.
                            if (key != "@odata.type")
                            {
                                var property = loadingClassPropertiesInfo?[key];
                                if (property != null)
                                {
                                    try
                                    {
                                        object valueToSet = userAuthMethod[key];
                                        // Nested JSON values are converted to the property's type,
                                        // e.g. a JSON array to JArray. Plain values such as
                                        // strings, bools or DateTimes are set as they are.
                                        if (valueToSet is JToken jToken)
                                            valueToSet = jToken.ToObject(property.PropertyType);
                                        
                                        property.SetValue(userAuthenticationMethod, valueToSet);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A value that cannot be set is logged with its key and
                                        // types, and the loop moves on to the next key, so one bad
                                        // field does not stop the record's insert.
                                        Log.Info($"Failed to set property '{key}' - Value type: {userAuthMethod[key]?.GetType().Name}, Target type: {property.PropertyType.Name}, Value: {userAuthMethod[key]}");
                                        Log.Exception(ex);
                                    }
                                }
                            }
                        }
                        MultiTenantTableManager.Insert(userAuthenticationMethod);
                    }
                    
                    //userMfaRegDetail is null when the targetType is not of User
                    if (targetType == typeof(User) && !authenticationMethodTypeString.Contains($"{AuthenticationMethods.passwordAuthenticationMethod}"))
                    {
                        // Email and QR code methods match none of the branches below either, so
                        // they leave userMfaRegDetail unchanged. Every other non-password method
                        // marks the user as registered and activated.
                        if (!authenticationMethodTypeString.Contains($"{AuthenticationMethods.emailAuthenticationMethod}") &&
                            !authenticationMethodTypeString.Contains($"{AuthenticationMethods.qrCodePinAuthenticationMethod}"))
                        {
                            userMfaRegDetail.isMfaRegistered = true;
                            userMfaRegDetail.MFAActivated = true;
                        }
                        
                        // Each method type ORs fixed bits into AllMFAMethods: a mobile phone sets
                        // 1 and 2, an office phone 32, and any other phone type 16. A type
                        // matching none of these branches sets no bit.
                        if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.phoneAuthenticationMethod}"))
                        {
                            if (userAuthMethod["phoneType"].ToString() == "office")
                            {
                                userMfaRegDetail.AllMFAMethods |= 32L;
                            }
                            else if (userAuthMethod["phoneType"].ToString() == "mobile")
                            {
                                userMfaRegDetail.AllMFAMethods |= 2L;
                                userMfaRegDetail.AllMFAMethods |= 1L;
                            }
                            else
                            {
                                userMfaRegDetail.AllMFAMethods |= 16L;
                            }
                        }
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.temporaryAccessPassAuthenticationMethod}"))
                        {
                            userMfaRegDetail.AllMFAMethods |= 512L;
                        }
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.windowsHelloForBusinessAuthenticationMethod}"))
                        {
                            userMfaRegDetail.AllMFAMethods |= 2048L;
                        }
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.microsoftAuthenticatorAuthenticationMethod}"))
                        {
                            // An authenticator app sets bit 4, as software OTP does, plus its own
                            // bit 8.
                            userMfaRegDetail.AllMFAMethods |= 8L;
                            userMfaRegDetail.AllMFAMethods |= 4L;
                        }
                        else if (authenticationMethodTypeString.Contains($"{AuthenticationMethods.softwareOathAuthenticationMethod}"))
                        {
                            userMfaRegDetail.AllMFAMethods |= 4L;
                        }
                        else if(authenticationMethodTypeString.Contains($"{AuthenticationMethods.fido2AuthenticationMethod}"))
                        {
                            userMfaRegDetail.AllMFAMethods |= 32768L;
                        }
                        else if(authenticationMethodTypeString.Contains($"{AuthenticationMethods.externalAuthenticationMethod}"))
                        {
                            userMfaRegDetail.AllMFAMethods |= 524288L;
                        }
                    }

                }
                // Runs after all methods are read. The security level is computed before the
                // insert so the stored row carries it, and the row is then passed to change
                // tracking.
                if (targetType == typeof(User))
                {
                    userMfaRegDetail.SetSecurityLevel();
                    
                    MultiTenantTableManager.Insert(userMfaRegDetail);
                    
                    ChangeTrackPuRule.AddToChangeTrack(userMfaRegDetail, typeof(UserMfaRegistrationDetail), AuditDataModule.Entra, true);
                }
                
                // The summary row is filled only after the loop, because every field below depends
                // on collections gathered from all methods.
                userAuthenticationDetail.tenantId = tenantId;
                userAuthenticationDetail.objectId = new Guid(userId);
                userAuthenticationDetail.authenticationMethods = methods;
                // Each device list becomes a JSON string, or null when it is empty, so an empty
                // list is never stored as "[]".
                userAuthenticationDetail.deviceNameViaMicrosoftAuthenticator =
                    (deviceNameUsingMicAuthenticator.IsNullOrEmpty()) ? null : deviceNameUsingMicAuthenticator.ToJsonString();
                userAuthenticationDetail.deviceNameViaPasswordless =
                    (deviceNameUsingPasswordless.IsNullOrEmpty()) ? null : deviceNameUsingPasswordless.ToJsonString();
                userAuthenticationDetail.deviceNameViaWindowsHelloForBussiness =
                    (deviceNameUsingWindowsHelloForBusiness.IsNullOrEmpty()) ? null : deviceNameUsingWindowsHelloForBusiness.ToJsonString();
                userAuthenticationDetail.deviceNameViaPlatformCredential =
                    (deviceNameUsingPlatformCredential.IsNullOrEmpty()) ? null : deviceNameUsingPlatformCredential.ToJsonString();
                userAuthenticationDetail.keyNameViaFido2 =
                    (deviceNameUsingFido2.IsNullOrEmpty()) ? null : deviceNameUsingFido2.ToJsonString();
                // Counts only unnamed software OTP apps, not authenticator apps or hardware
                // tokens.
                userAuthenticationDetail.hasThirdPartyAuthenticatorAppConfigured = (oathAppCount > 0) ? true : false;
                userAuthenticationDetail.deviceCountOfThirdPartyAuthenticatorApp = oathAppCount;
                userAuthenticationDetail.AuthenticationPhoneNumbers = (phoneNoAuthMethods.Count > 0) ? phoneNoAuthMethods.ToJsonString() : null;
                userAuthenticationDetail.AuthenticationEmails = userEmailAuthMethod;
                userAuthenticationDetail.currentlyTemporaryAccessPassEnabled = currentlyTemporaryAccessPassEnabled;
                userAuthenticationDetail.MFADeviceAuthTypes = deviceAuthType;
                // Counts distinct names from the set, including the numbered placeholders for
                // unnamed OTP apps and the hardware token names.
                userAuthenticationDetail.MFANoOfDevices = userMfaRegPolicyDeviceNames.Count;
                userAuthenticationDetail.MFADeviceNames = (userMfaRegPolicyDeviceNames.Count > 0) ? userMfaRegPolicyDeviceNames.ToJsonString() : null;
                userAuthenticationDetail.StrongAuthenticationUserDetails = (strongAuthDetails.Count> 0) ? strongAuthDetails.ToJsonString() : null;
                userAuthenticationDetail.StrongAuthenticationPhoneAppDetails = (phoneAppDevices.Count > 0) ? phoneAppDevices.ToJsonString() : null;
                userAuthenticationDetail.IsQRPinCodeEnabled = isQRPinEnabled;
                userAuthenticationDetail.deviceNameViaHardwareOath = (oathDevices.Count > 0) ? oathDevices.ToJsonString() : null;
                userAuthenticationDetail.hardwareDeviceDetails = (hardwareAuthDevices.Count > 0) ? hardwareAuthDevices.ToJsonString() : null;
                // Tests bit 2048 of the combined AuthenticationMethods mask gathered in the loop.
                userAuthenticationDetail.hasExternalAuthMethod = (methods & 2048L) == 2048L;
                
                
                // Inserted last, so an exception earlier leaves no summary row. Insert calls
                // already made for single methods are not undone here.
                MultiTenantTableManager.Insert(userAuthenticationDetail);
                return true;
            }
            catch (Exception ex)
            {
                // Malformed input of any kind, such as a bad Guid, a missing key or a failed cast,
                // is logged and reported only as false.
                Log.Exception(ex);
                return false;
            }

        }

        #region UpdateMethods

        /// <summary>
        /// Fills this record from one QR code object and from the parent method's pin object, then
        /// inserts it. Errors are logged and swallowed, so the caller goes on with the next step.
        /// </summary>
        public virtual void UpdateQRAuthMethodInfo(Dictionary<string, object> qrMethod, Dictionary<string, object> method)
        {
            try 
            {
                // The code's own id replaces the method id, so standard and temporary codes become
                // records with different keys.
                this.id = qrMethod["id"].ToString();
                // These direct casts need the DateTime values produced by the caller's JSON
                // parsing. A missing key or a non-date value throws into the catch below, and no
                // insert call is made.
                this.expireDateTime = (DateTime)qrMethod["expireDateTime"];
                this.startDateTime = (DateTime)qrMethod["startDateTime"];
                this.createdDateTime = (DateTime)qrMethod["createdDateTime"];
                // A QR code present in the JSON is marked usable.
                this.isUsable = true;

                // The pin sits on the parent method, not on the code, and is re-parsed from its
                // JSON text like the code itself.
                Dictionary<string, object> pin = JsonConvert.DeserializeObject<Dictionary<string, Object>>(method["pin"].ToString());
                this.forceChangePinNextSignIn = (bool)pin["forceChangePinNextSignIn"];
                this.pinCreatedDateTime = (DateTime)pin["createdDateTime"];
                this.updatedDateTime = (DateTime)pin["updatedDateTime"];

                // Runs once per code present, so a method with both codes leads to two insert
                // calls.
                MultiTenantTableManager.Insert(this);
            }

            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        #endregion
    }
}
