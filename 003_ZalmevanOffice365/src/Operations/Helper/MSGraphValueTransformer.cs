/*
 * Turns raw report values from Microsoft Graph and directory data into display strings. It covers
 * MFA and authentication methods, password age and expiry, subscriptions and their lifecycle,
 * license inheritance, provisioning status and validation errors. PreInitializer registers each
 * static method with ValueTransformer under a string name, so these methods must be registered
 * before they are selected by that name. Every method takes the field value plus an optional row
 * object. Some read sibling fields from that row by reflection, dynamic binding or JSON
 * re-serialization. Empty or unusable input mostly yields "-". Many methods parse JSON text in the
 * value and build a comma-joined summary, prefixed with a count when there are several entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Azure.Msol.Data;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Attributes = Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.Office365.Operations.Helper
{
    /// <summary>
    /// Stateless holder of static transformer methods; all shared state lives in the
    /// ValueTransformer registry that PreInitializer fills.
    /// </summary>
    public class MSGraphValueTransformer
    {
        /// <summary>
        /// Binds each registration name to its method. A method is reachable through
        /// ValueTransformer only under the exact string given here, so renaming a string changes
        /// how callers must refer to it.
        /// </summary>
        public static void PreInitializer()
        {
            ValueTransformer.RegisterTransformer("JsonTransformer_MFADeviceDetailsList", JsonTransformer_MFADeviceDetailsList, true);
            ValueTransformer.RegisterTransformer("FlagTransformer_MFARegisteredMethods", FlagTransformer_MFARegisteredMethods, true);
            ValueTransformer.RegisterTransformer("CountTransformer_DaysSincePasswordLastSet", CountTransformer_DaysSincePasswordLastSet);
            ValueTransformer.RegisterTransformer("DateTransformer_PasswordExpiryDate", DateTransformer_PasswordExpiryDate);
            ValueTransformer.RegisterTransformer("CountTransformer_DaysToPasswordExpiry", CountTransformer_DaysToPasswordExpiry);
            ValueTransformer.RegisterTransformer("FlagTransformer_PasswordNeverExpiresSource", FlagTransformer_PasswordNeverExpiresSource, true);
            ValueTransformer.RegisterTransformer("NumberTransformer_PasswordPolicyDays", NumberTransformer_PasswordPolicyDays);
            ValueTransformer.RegisterTransformer("StringTransformer_Subscription", StringTransformer_Subscription, true);
            ValueTransformer.RegisterTransformer("JsonTransformer_SubscriptionServices", JsonTransformer_SubscriptionServices, true);
            ValueTransformer.RegisterTransformer("DateTimeTransformer_NextLifecycleActivity", DateTimeTransformer_NextLifecycleActivity);
            ValueTransformer.RegisterTransformer("DateTransformer_SubscriptionDeletionDetails", DateTransformer_SubscriptionDeletionDetails);
            ValueTransformer.RegisterTransformer("DateTransformer_EarlyExpiredLifeCycleDetails", DateTransformer_EarlyExpiredLifeCycleDetails);

            ValueTransformer.RegisterTransformer("BooleanTransformer_MFAActivation", BooleanTransformer_MFAActivation);
            ValueTransformer.RegisterTransformer("JsonTransformer_ServiceDetails", JsonTransformer_ServiceDetails);
            ValueTransformer.RegisterTransformer("JsonTransformer_DetailedProvisioningStatus", JsonTransformer_DetailedProvisioningStatus);
            ValueTransformer.RegisterTransformer("JsonTransformerForInheritedLicense", JsonTransformerForInheritedLicense);
            ValueTransformer.RegisterTransformer("GroupNameTransformerForInheritedLicenseClone", GroupNameTransformerForInheritedLicenseClone);
            ValueTransformer.RegisterTransformer("JsonTransformer_IndirectLicenseErrors", JsonTransformer_IndirectLicenseErrors);
            ValueTransformer.RegisterTransformer("TransformerForValidationErrors", TransformerForValidationErrors);

            ValueTransformer.RegisterTransformer("FlagTransformer_AuthenticationRegisteredMethods", FlagTransformer_AuthenticationRegisteredMethods);
            ValueTransformer.RegisterTransformer("JsonTransformer_AuthPhoneAndContactDetail", JsonTransformer_AuthPhoneAndContactDetail);
            ValueTransformer.RegisterTransformer("CountTransformer_CredentialsExpiryDays", CountTransformer_CredentialsExpiryDays);

            ValueTransformer.RegisterTransformer("JsonTransformer_HardwareOathDeviceDetail", JsonTransformer_HardwareOathDeviceDetail);
            ValueTransformer.RegisterTransformer("CountTransformer_DaysUntilActionRequired", CountTransformer_DaysUntilActionRequired);
        }
        /// <summary>
        /// Signed day count: positive means days remaining, zero means "Today", negative means
        /// already past. For example, -3 passes 3 to the shared count formatter with "day"/"days",
        /// and the result is wrapped as "Expired … ago".
        /// </summary>
        public static string CountTransformer_DaysUntilActionRequired(object value, object obj = null)
        {
            if (value == null) return "-"; 
            int count = Convert.ToInt32(value);
            if (count == 0) return "Today";
            // Math.Abs gives the formatter a non-negative count in both directions; the sign only
            // picks the wording on the next line.
            var transformedValue = ValueTransformer.CountTransformer(Math.Abs(count), "day","days");
            return count > 0 ? transformedValue : $"Expired {transformedValue} ago";
        }

        /// <summary>
        /// Expects a JSON array of objects with AuthenticationType and DeviceName. Each device is
        /// rendered as "Name [Auth Type]", and all devices are joined after a device count.
        /// </summary>
        public static string JsonTransformer_MFADeviceDetailsList(object value, object obj = null)
        {
            string returnValue;
            if (value == null) return "-"; 
            // Set before the lambda so the method still has a string to return when the lambda
            // assigns nothing.
            returnValue = "";
            ExceptionUtil.Try(() =>
             {
                 JArray objects = JArray.Parse((string) value);
                 List<string> devices = new List<string>();
                 foreach (JToken resp in objects.Children())
                 {
                     // AuthenticationType is read as an int and then formatted as a flag of
                     // StrongAuthenticationPhoneAppAuthType. The CamelCase result is split into
                     // spaced words.
                     int authType = (int) resp.SelectToken("AuthenticationType");
                     string authTypeValue = StringUtil.CamelCaseToSpaceSeparated(ValueTransformer.EnumTransformer_Flag(typeof(StrongAuthenticationPhoneAppAuthType), authType.ToString(),false));
                     devices.Add((string) resp.SelectToken("DeviceName") + " [" + authTypeValue + "]");
                 }

                 int count = objects.Count;
                 if (count > 0)
                     returnValue = ValueTransformer.CountTransformer(count, "Device", "Devices") + " - " +string.Join(",", devices);
                 // An empty JSON array gives count 0 and shows "-" instead of an empty device
                 // list.
                 if (count == 0)
                     returnValue = "-";
             });
            return returnValue;
        }

        /// <summary>
        /// Formats the bit-flag value by MFARegisteredMethods names, then counts the names by
        /// splitting on commas. For example, a result containing two commas gives 3 and returns "3
        /// Methods (…)". A single name or "-" is returned unchanged.
        /// </summary>
        public static string FlagTransformer_MFARegisteredMethods(object value, object obj = null)
        {
            if (value == null) return "-"; 
            var transformedValue = ValueTransformer.EnumTransformer_Flag(typeof(MFARegisteredMethods), value.ToString());
            int methodsCount = transformedValue.Split(',').Length;
            if (transformedValue.Equals("-") || methodsCount <= 1){
                return transformedValue;
            }
            return $"{methodsCount} Methods ({transformedValue})";
        }
        
        /// <summary>
        /// Ignores value unless the row's MFAStatus property is 1 or 2, then defers to the shared
        /// Boolean formatter with "Yes". Any other status shows "-".
        /// </summary>
        public static string BooleanTransformer_MFAActivation(object value, object obj=null)
        {
            try
            {
                // A null obj or a missing MFAStatus property makes the cast unbox null, which
                // throws NullReferenceException and lands in the catch below.
                var MFAStatus = (int)obj?.GetType().GetProperty("MFAStatus")?.GetValue(obj);

                Log.Info("casted Obj : " + MFAStatus + " : " + value);
                if (MFAStatus == 1 || MFAStatus == 2)
                    return ValueTransformer.BooleanTransformer("Yes", value, obj);
                return "-";
            }
            catch (NullReferenceException)
            {
                return "-";
            }
        }
        
        /// <summary>
        /// Discards the incoming value and recomputes whole days from the row's
        /// LastPasswordChangeTimestamp to today's UTC date. For example, a change two calendar days
        /// ago gives 2; the same day gives the "Changed Today" text.
        /// </summary>
        public static string CountTransformer_DaysSincePasswordLastSet(object value, object obj=null)
        {
            try
            {
                // Comparing .Date on both sides counts calendar days, not 24-hour spans. A null
                // obj or a missing property throws NullReferenceException on unboxing, which maps
                // to "-".
                DateTime LastPasswordChangeTimestamp = (DateTime)obj?.GetType().GetProperty("LastPasswordChangeTimestamp")?.GetValue(obj);
                value = Convert.ToInt32((DateTime.UtcNow.Date - LastPasswordChangeTimestamp.Date).Days);
                return ValueTransformer.CountTransformer(value, "Day", "Days", "Changed Today");
            }
            catch (NullReferenceException)
            {
                return "-";
            }
        }
        
        /// <summary>
        /// A value of 0 marks a credential with no expiry and shows "-". Otherwise the value is
        /// replaced by the distance in days between today (UTC) and the row's endDateTime.
        /// </summary>
        public static string CountTransformer_CredentialsExpiryDays(object value, object obj=null)
        {
            try
            {
                var endDateTime = (DateTime)obj?.GetType().GetProperty("endDateTime")?.GetValue(obj);
                // Both branches produce a non-negative count. An end date 5 days ahead and one 5
                // days behind both give 5, so the direction is not carried into the output.
                if ((int)value != 0) //in App Registration 0 means cred that never expires
                    value = DateTime.UtcNow.Date < endDateTime ? Convert.ToInt32((endDateTime.Date - DateTime.UtcNow.Date).Days) : Convert.ToInt32((DateTime.UtcNow.Date - endDateTime.Date).Days);
                else return "-";
                return ValueTransformer.CountTransformer(value, "Day", "Days", "Today");
            }
            catch (NullReferenceException)
            {
                return "-";
            }
        }
        

        
        /// <summary>
        /// Value is a signed day count to expiry and must be a boxed int for the cast. Zero or more
        /// goes to the shared formatter with "Expires Today" for 0. A negative count such as -4
        /// becomes "Expired 4 days ago" style text.
        /// </summary>
        public static string CountTransformer_DaysToPasswordExpiry(object value, object obj=null)
        {
            if (value == null) return "-";
            var countValue = (int)value;
            if (countValue >= 0)
                return ValueTransformer.CountTransformer(value, "Day", "Days", "Expires Today");
            return $"Expired {ValueTransformer.CountTransformer(Math.Abs(countValue), "day", "days")} ago";
        }

        /// <summary>
        /// Relies on the shared relative-date formatter returning "-" when there is no usable date;
        /// that case is shown as "Password Never Expires".
        /// </summary>
        public static string DateTransformer_PasswordExpiryDate(object value, object obj=null)
        {
            var tempValue = ValueTransformer.DateTimeTransformer_withRelativeNumberOfDays(value);
            return tempValue.Equals("-") ? "Password Never Expires" : tempValue;
        }
        /// <summary>
        /// Tests two bits of PasswordNeverExpiresSource independently. With both set the result is
        /// "User's Password Profile, Domain Password Policy". With neither set it is "-".
        /// </summary>
        public static string FlagTransformer_PasswordNeverExpiresSource(object value, object obj=null)
        {
            if (value == null) return "-";
            int methodsRegistered = Convert.ToInt32(value);
            string enumValue = "";
            if ((methodsRegistered & (int) PasswordNeverExpiresSource.UserProfile) ==
                (int) PasswordNeverExpiresSource.UserProfile)
            {
                enumValue = enumValue + "User's Password Profile";
            }

            if ((methodsRegistered & (int) PasswordNeverExpiresSource.PasswordPolicy) ==
                (int) PasswordNeverExpiresSource.PasswordPolicy)
            {
                // A separator is added only when the profile text is already present, so a
                // policy-only value has no leading comma.
                enumValue = $"{enumValue}{(enumValue.Length > 0 ? ", " : "")}Domain Password Policy";
            }

            return enumValue.Length > 0 ? enumValue : "-";
        }

        /// <summary>
        /// Needs a bool PasswordNeverExpires property on obj. When it is true the day count is
        /// hidden as "-"; otherwise the value is converted to int and given a day suffix.
        /// </summary>
        public static string NumberTransformer_PasswordPolicyDays(object value, object obj=null)
        {
            var passwordNeverExpires = (bool)obj?.GetType().GetProperty("PasswordNeverExpires")?.GetValue(obj);
            return passwordNeverExpires ? "-" : ValueTransformer.Suffix_Day(Convert.ToInt32(value),obj);
        }

        /// <summary>
        /// Value is a comma-separated list of SKU names. For example, "A,B" is respaced to "A, B",
        /// split into 2 parts and returned as "2 Subscriptions (A, B)". A single name is returned
        /// as is.
        /// </summary>
        public static string StringTransformer_Subscription(object value, object obj = null)
        {
            if (value == null || value.ToString().IsNullOrEmpty())
            {
                return "-";
            }
            string skuName = value.ToString().Replace(",", ", ");
            int subscriptionCount = skuName.Split(',').Length;
            if (subscriptionCount > 1)
            {
                return $"{subscriptionCount} Subscriptions ({skuName})";
            }
            return skuName;
        }

        /// <summary>
        /// Value is a JSON array of objects with a servicePlanId. Each id is mapped to a friendly
        /// name, and the list is prefixed with a service count when there is more than one. Any
        /// failure, including a malformed id, is logged and yields "-".
        /// </summary>
        public static string JsonTransformer_SubscriptionServices(object value, object obj = null)
        {
            if (value != null)
            {
                int serviceCount = 0;
                string servicePlans = "";
                try
                {
                
                    List<Dictionary<string, dynamic>> serviceList = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>((string)value);
                    List<string> servicenameList = new List<string>();
                    foreach (var servicePlan in serviceList)
                    {
                        ++serviceCount;
                        servicePlans += (servicePlans.Length > 0 ? ", " : "");
                        string tempServiceName = ServicePlansInfo.GetFriendlyName(new Guid(servicePlan["servicePlanId"].ToString()));
                        // A lookup result that still parses as a Guid had no friendly name. Those
                        // are held back and appended after all named plans, so readable names come
                        // first.
                        if (Guid.TryParse(tempServiceName, out Guid _))
                            servicenameList.Add(tempServiceName);
                        else
                            servicePlans += tempServiceName;
                    }

                    if (servicenameList.Count > 0)
                    {
                        servicePlans = servicePlans + ", " + string.Join(", ", servicenameList);
                    }
                    // serviceCount counts every plan, named or not, so the "N Services" prefix
                    // reflects the whole array.
                    if (serviceCount <= 1) return servicePlans;
                    return $"{serviceCount} Services ({servicePlans})";
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            return "-";
        }

        /// <summary>
        /// Picks a lifecycle phrase from the row's subscription status and appends the relative
        /// date/time text for value. Statuses without a case fall through to "-".
        /// </summary>
        public static string DateTimeTransformer_NextLifecycleActivity(object value, object obj=null)
        {
            if (value == null) return "-";
            // Finds the status property by the SubscribedSku.Status name. If it is absent, it
            // retries with that name plus the attribute text from AttributesCache.
            PropertyInfo subscriptionStatusInfo = obj.GetType().GetProperty(nameof(SubscribedSku.Status));
            if (subscriptionStatusInfo == null)
            {
                Attributes.Attributes attrinfo = Attributes.AttributesCache.GetAttributeInfo(typeof(SubscribedSku).FullName, nameof(SubscribedSku.Status), false);
                subscriptionStatusInfo = obj.GetType().GetProperty(nameof(SubscribedSku.Status) + $"{attrinfo}");
            }

            if (subscriptionStatusInfo != null)
            {
                // The property value must be a boxed int to cast; it is then read as a
                // SubscriptionActionStatus.
                int subscriptionStatus = (int)subscriptionStatusInfo.GetValue(obj);
                string nextLifeTime = ValueTransformer._DateTimeTransformer_withRelativeNumberOfDays(value, obj, false, true, true);
                switch ((SubscriptionActionStatus)subscriptionStatus)
                {
                    case SubscriptionActionStatus.ExpireSoon:
                        return "Will Expire " + nextLifeTime;
                    case SubscriptionActionStatus.SoonToBeSuspended:
                        return "Will be Suspended " + nextLifeTime;
                    case SubscriptionActionStatus.SoonToBeDeleted:
                        return "Will be Deleted " + nextLifeTime;
                    case SubscriptionActionStatus.Suspended:
                        // For Suspended and WarningIssued only the date text is shown, without a
                        // leading phrase.
                        return nextLifeTime ?? "";
                    case SubscriptionActionStatus.TransferPending:
                        return "Will be Deleted " + nextLifeTime;
                    case SubscriptionActionStatus.WarningIssued:
                        return $"{nextLifeTime}";
                }
            }
            return "-";
        }
        
        /// <summary>
        /// obj is dynamic, so a row without SoonToBeRemovedSubscriptionName raises
        /// RuntimeBinderException, and a null row raises NullReferenceException. Both give "-". The
        /// status is fixed to SoonToBeDeleted, so the text always reads "will be Deleted".
        /// </summary>
        public static string DateTransformer_SubscriptionDeletionDetails(object value, dynamic obj)
        {
            try
            {
                return DateTransformer_SubscriptionNextLifecycleDetails(value, obj.SoonToBeRemovedSubscriptionName,(int) SubscriptionActionStatus.SoonToBeDeleted );
            }
            catch (NullReferenceException)
            {
                return "-";
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                return "-";
            }
        }
        
        
        /// <summary>
        /// Round-trips obj through JSON to reach its EarlyExpiredSubscriptionActionInfo field. It
        /// then takes name and status from that JSON and formats them with the shared lifecycle
        /// helper.
        /// </summary>
        public static object DateTransformer_EarlyExpiredLifeCycleDetails(object value, object obj)
        {
            if (value == null) return "-";
        
            JObject subscription =  obj.ToJsonString().Trim().DeserializeFromJson<JObject>();
            dynamic firstLifeCycleDetails = JToken.Parse(subscription["EarlyExpiredSubscriptionActionInfo"].ToString());
            return DateTransformer_SubscriptionNextLifecycleDetails(value, (string)firstLifeCycleDetails.name, (int)firstLifeCycleDetails.status);
        }

        /// <summary>
        /// Shared by the two lifecycle methods above. Only SoonToBeSuspended and SoonToBeDeleted
        /// produce "'Name' will be … &lt;date&gt;"; any other status gives "-".
        /// </summary>
        private static string DateTransformer_SubscriptionNextLifecycleDetails(object value, string subscriptionName,
            int subscriptionStatus)
        {
            if (value == null) return "-";
            // A fresh empty object is passed as the row, so the date text depends only on value
            // and the flags.
            string lifeCycleDateTime = ValueTransformer._DateTimeTransformer_withRelativeNumberOfDays(value, new object(),
                false, true, true);
            switch ((SubscriptionActionStatus)subscriptionStatus)
            {
                case SubscriptionActionStatus.SoonToBeSuspended:
                    return $"'{subscriptionName}' will be Suspended " + lifeCycleDateTime;
                case SubscriptionActionStatus.SoonToBeDeleted:
                    return $"'{subscriptionName}' will be Deleted " + lifeCycleDateTime;
            }
            return "-";
        }
        
        /// <summary>
        /// Value is a JSON object of string to string. For example, {"A":"x","B":"y"} becomes "A:
        /// [x],  B: [y]" with two spaces after the comma. An empty object leaves serviceVal null,
        /// and null is returned.
        /// </summary>
        public static string JsonTransformer_ServiceDetails(object value, object obj = null)
        {
            if (value != null)
            {
                var sVal = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)value);
                string serviceVal = null;
                int i = 0;
                foreach (var item in sVal)
                {
                    serviceVal += (i > 0 ? ",  " + item.Key + ": [" : item.Key + ": [");
                    serviceVal = serviceVal + item.Value + "]";
                    i++;
                }

                return serviceVal;
            }

            return "-";
        }
        
        /// <summary>
        /// Value is JSON mapping resource to status to a list of services. For example,
        /// {"R":{"Ok":["a","b"],"Err":["c"]}} becomes "R: Ok: [(2 Services) a,b], Err: [c]".
        /// </summary>
        public static string JsonTransformer_DetailedProvisioningStatus(object value, object obj = null)
        {
            if (value != null && value.ToString().IsNotNullOrNonEmpty())
            {
                
                var sVal = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, List<string>>>>(value.ToString());
                string serviceVal = null;
                int i = 0;
                foreach (var resourceItem in sVal)
                {
                    // Resources are separated by a comma and three spaces, statuses within a
                    // resource by a comma and one space.
                    serviceVal += (i > 0 ? ",   " + resourceItem.Key + ": " : resourceItem.Key + ": ");
                    i++;
                    int j = 0;
                    foreach(var provisioningStatus in resourceItem.Value){
                        int serviceCnt = provisioningStatus.Value.Count;
                        serviceVal += (j > 0 ? ", " + provisioningStatus.Key + ": " : provisioningStatus.Key + ": ");
                        serviceVal += serviceCnt > 1 ? $"[({serviceCnt} Services) {string.Join(",",provisioningStatus.Value)}]" : "[" + (provisioningStatus.Value[0]) + "]";
                        j++;
                    }
                }

                return serviceVal;
            }

            return "-";
        }
        
         /// <summary>
         /// Value maps a license name to a list of group object ids. Each id is resolved to a
         /// display name through UserIdCache using the row's tenantId, so {"E3":["g1","g2"]}
         /// renders as "E3: 2 Groups [name1, name2]".
         /// </summary>
         public static string JsonTransformerForInheritedLicense(object value, object obj = null)
        {
            try
            {
                if (value != null)
                {
                    // obj must carry an int tenantId property. A null obj or a missing property
                    // throws NullReferenceException, which returns "-".
                    int tenantId = (int)obj.GetType().GetProperty("tenantId").GetValue(obj);
                    var sVal = JsonConvert.DeserializeObject<Dictionary<string,List<string>>>((string)value);
                    string serviceVal = null;
                    int i = 0;
                    foreach (var item in sVal)
                    {
                        var assignedGroups = new List<string>();
                        serviceVal += (i > 0 ? ", " + item.Key + ": " : item.Key + ": ");
                        i++;
                        foreach (var groupItem in item.Value)
                        {
                            var assignedGroup = UserIdCache.getUpn(tenantId,new Guid(groupItem));
                            assignedGroups.Add(assignedGroup);
                        }
                        serviceVal += (item.Value.Count < 2 ? "1 Group [" : $"{item.Value.Count} Groups [") +
                                      string.Join(", ", assignedGroups) + "]";
                    }
                    return serviceVal;    
                }
                return "-";
            }
            catch (NullReferenceException )
            {
                return "-";
            }
        }

         /// <summary>
         /// Same id-to-name resolution as JsonTransformerForInheritedLicense, but the result is
         /// re-serialized as JSON with the same keys and resolved names in place of ids, instead of
         /// a readable sentence.
         /// </summary>
         public static string GroupNameTransformerForInheritedLicenseClone(object value, object obj = null)
         {
             try
             {
                 if (value != null)
                 {
                     int tenantId = (int)obj.GetType().GetProperty("tenantId").GetValue(obj);
                     var cloneObj = new Dictionary<string, List<string>>();
                     var sVal = JsonConvert.DeserializeObject<Dictionary<string,List<string>>>((string)value);
                     foreach (var item in sVal)
                     {
                         var groups = item.Value;
                         // Each key gets its own new list, so a license with no groups still
                         // appears with an empty array.
                         cloneObj[item.Key] = new List<string>();
                         foreach (var groupItem in groups)
                         {
                             var assignedGroup = UserIdCache.getUpn(tenantId, new Guid(groupItem));
                             cloneObj[item.Key].Add(assignedGroup);
                         }
                     }
                     return cloneObj.ToJsonString();    
                 }
                 return "-";
             }
             catch (NullReferenceException )
             {
                 return "-";
             }   
         }

         /// <summary>
         /// Value maps a license to a list of error objects, each a string-to-string map. Errors
         /// are listed inside brackets per license, with an "(N Errors)" prefix when a license has
         /// more than one.
         /// </summary>
         public static string JsonTransformer_IndirectLicenseErrors(object value, object obj = null)
         {
             try
             { 
                 if (value != null && value.ToString().IsNotNullOrNonEmpty())
                 {
                     // obj is taken as dynamic so tenantId can be read below without reflection. A
                     // row without that member raises RuntimeBinderException, which is caught and
                     // returns "-".
                     dynamic obj2 = obj;
                     var sVal = JsonConvert.DeserializeObject<Dictionary<string,List<Dictionary<string, string>>>>((string)value);
                     string serviceVal = null;
                     int i = 0;
                     foreach (var item in sVal)
                     {
                         var errList = item.Value;
                         serviceVal += (i > 0 ? ", " + item.Key + ": " : item.Key + ": ");
                         serviceVal += errList.Count > 1 ? $"[({errList.Count} Errors) " : "[";
                         int j = 0;
                         foreach (var err in errList)
                         {
                             serviceVal += (j > 0 ? ", " : "");
                             int k = 0;
                             foreach (var error in err)
                             {
                                 serviceVal += (k > 0 ? ", " : "");
                                 if (error.Key == "InheritedVia")
                                 {
                                     // InheritedVia holds ids separated by commas and/or spaces.
                                     // Empty pieces are dropped, and a piece that is not a valid
                                     // Guid is skipped, so only parsable ids are resolved to
                                     // names.
                                     string[] objectIds = err[error.Key].Split(new Char [] {',' , ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                     List<string> upn = new List<string>();
                                     foreach (string objectId in objectIds)
                                     {
                                         if(Guid.TryParse(objectId, out Guid _guid)){
                                             upn.Add(UserIdCache.getUpn(obj2.tenantId, new Guid(objectId)));    
                                         } 
                                     }
                                     serviceVal += (error.Key + ": " + String.Join(",",upn));
                                 }
                                 else
                                 {
                                     serviceVal = serviceVal + (error.Key + ": " + error.Value);
                                 }
                                 k++;   
                             }
                             j++;
                         }
                         serviceVal += "]";
                         i++;
                     }
                     return serviceVal;
                 }
                 return "-";
             }
             catch (NullReferenceException )
             {
                 return "-";
             }
             catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
             {
                 return "-";
             }
         }
         
         /// <summary>
         /// Flattens a JSON object into "key : value;" pairs written back to back. Values are
         /// printed with their own ToString, so nested objects are not expanded.
         /// </summary>
         public static string TransformerForValidationErrors(object value, object obj = null)
         {
             try
             {
                 if (value != null)
                 {
                     var sVal = JsonConvert.DeserializeObject<Dictionary<string,object>>((string)value);
                     string serviceVal = null;
                     foreach (var error in sVal)
                     {
                         serviceVal += $"{error.Key} : {error.Value};";
                     }
                     return serviceVal;
                 }
                 return "-";
             }
             catch (NullReferenceException )
             {
                 return "-";
             }
         }
         
         /// <summary>
         /// Same counting scheme as FlagTransformer_MFARegisteredMethods but with
         /// AuthenticationMethods names: one name or "-" passes through, more become "N Methods
         /// (…)".
         /// </summary>
         public static string FlagTransformer_AuthenticationRegisteredMethods(object value, object obj = null)
         {
             if (value == null) return "-";
             var transformedValue = ValueTransformer.EnumTransformer_Flag(typeof(AuthenticationMethods), value.ToString());
             int methodsCount = transformedValue.Split(',').Length;
             if (transformedValue.Equals("-") || methodsCount <= 1){
                 return transformedValue;
             }
             return $"{methodsCount} Methods ({transformedValue})";
         }

         /// <summary>
         /// Value is a JSON object of contact type to detail, rendered as "key: value" pairs joined
         /// by ", ". A null or empty object gives "-", and any exception is logged and also gives
         /// "-".
         /// </summary>
         public static string JsonTransformer_AuthPhoneAndContactDetail(object value, object obj = null)
         {
             try
             {
                 if (value != null)
                 {
                     var sVal = JsonConvert.DeserializeObject<Dictionary<string,string>>((string)value);
                     if(sVal == null || sVal.Count == 0)
                         return "-";
                     if (sVal.Count == 1)
                     {
                         KeyValuePair<string, string> item = sVal.First();
                         return item.Key +": "+ item.Value;
                     }
                     // The single-entry branch above yields the same text this join would; both
                     // paths format entries identically.
                     return string.Join(", ",sVal.Select(kvp => kvp.Key + ": " + kvp.Value));
                 }
                 return "-";
             }
             catch (Exception e)
             {
                 Log.Exception(e);
                 return "-";
             }
         }
         
         /// <summary>
         /// Value is a JSON array of device objects. With one device only its first key/value pair
         /// is shown. With several, each device lists all its pairs inside brackets, and devices
         /// are joined by ", ". Any exception is logged and gives "-".
         /// </summary>
         public static string JsonTransformer_HardwareOathDeviceDetail(object value, object obj = null)
         {
             try
             {
                 if (value != null)
                 {
                     var deviceList = JsonConvert.DeserializeObject<List<Dictionary<string,object>>>((string)value);
                     if(deviceList == null || deviceList.Count == 0)
                         return "-";
                     if (deviceList.Count == 1)
                     {
                         // The first pair is taken from the first device; its remaining pairs are
                         // not shown in the single-device case.
                         KeyValuePair<string, object> item = deviceList.First().First();
                         return $"{item.Key}: {item.Value}";
                     }
                     return string.Join(", ",deviceList.Select(val =>  "[" + string.Join(", ", val.Select(kvp => $"{kvp.Key}: {kvp.Value}")) + "]"));
                 }
                 return "-";
             }
             catch (Exception e)
             {
                 Log.Exception(e);
                 return "-";
             }
         }
    }
}
