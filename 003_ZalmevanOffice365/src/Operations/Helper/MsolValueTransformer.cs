/*
 * Turns raw directory, MFA, password and subscription values into short display strings for
 * reports. PreInitializer registers fourteen of the transformers with ValueTransformer under
 * string keys. Each transformer takes the cell value, plus an optional obj holding the whole row.
 * Many return "-" when the value is null, empty or cannot be parsed. Several read other properties
 * of obj through reflection or dynamic binding to choose their wording. The relative-date text and
 * singular/plural count text come from shared ValueTransformer helpers, and this class keeps no
 * state of its own.
 */
using Zalmevan.Office365.Azure.Msol.Data;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Newtonsoft.Json.Linq;
using System;
using Zalmevan.Office365.Constants;
using Newtonsoft.Json;
using Zalmevan.Office365.Configurations;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.ValueTransformer;

namespace Zalmevan.Office365.Operations.Helper;

public class MsolValueTransformer
{
    /// <summary>
    /// The string keys are how callers pick a transformer by name. Each method is registered
    /// together with a boolean flag that is handed to RegisterTransformer as is.
    /// </summary>
    public static void PreInitializer()
    {
        ValueTransformer.RegisterTransformer("JsonTransformer_MFADeviceDetailsList", JsonTransformer_MFADeviceDetailsList, true);
        ValueTransformer.RegisterTransformer("JsonTransformer_MFAUserContactDetails", JsonTransformer_MFAUserContactDetails, true);
        ValueTransformer.RegisterTransformer("FlagTransformer_AllMFAMethods", FlagTransformer_AllMFAMethods, true);
        ValueTransformer.RegisterTransformer("CountTransformer_DaysSincePasswordLastSet", CountTransformer_DaysSincePasswordLastSet, false);
        ValueTransformer.RegisterTransformer("DateTransformer_PasswordExpiryDate", DateTransformer_PasswordExpiryDate, false);
        ValueTransformer.RegisterTransformer("CountTransformer_DaysToPasswordExpiry", CountTransformer_DaysToPasswordExpiry, false);
        ValueTransformer.RegisterTransformer("FlagTransformer_PasswordNeverExpiresSource", FlagTransformer_PasswordNeverExpiresSource, true);
        ValueTransformer.RegisterTransformer("NumberTransformer_PasswordPolicyDays", NumberTransformer_PasswordPolicyDays, false);
        ValueTransformer.RegisterTransformer("StringTransformer_Subscription", StringTransformer_Subscription, true);
        ValueTransformer.RegisterTransformer("JsonTransformer_SubscriptionServices_Graph", JsonTransformer_SubscriptionServices_Graph, true);
        ValueTransformer.RegisterTransformer("DateTimeTransformer_NextLifecycleActivity", DateTimeTransformer_NextLifecycleActivity, false);
        ValueTransformer.RegisterTransformer("DateTransformer_SubscriptionDeletionDetails", DateTransformer_SubscriptionDeletionDetails, false);
        ValueTransformer.RegisterTransformer("DateTransformer_EarlyExpiredLifeCycleDetails", DateTransformer_EarlyExpiredLifeCycleDetails, false);
        ValueTransformer.RegisterTransformer("BooleanTransformer_MFAActivation", BooleanTransformer_MFAActivation, false);
    }

    /// <summary>
    /// Expects a JSON array whose items carry an integer AuthenticationType and a DeviceName. Each
    /// item becomes "DeviceName [Method Name]". The result is the count text from CountTransformer,
    /// then " - ", then the entries joined by commas with no space. An empty array gives "-".
    /// </summary>
    public static string JsonTransformer_MFADeviceDetailsList(object value, object obj = null)
    {
        if (value == null)
            return "-";
        string returnValue = "";
        ExceptionUtil.Try(() =>
        {
            JArray jArray = JArray.Parse((string)value);

            List<string> deviceNameList = new List<string>();
            foreach (JToken item in jArray.Children())
            {
                int authenticationType = (int)item.SelectToken("AuthenticationType");
                // The integer is formatted as flags of StrongAuthenticationPhoneAppAuthType, and
                // the camel-case result is split into words for display.
                string methodName = ValueTransformer.EnumTransformer_Flag(typeof(StrongAuthenticationPhoneAppAuthType), authenticationType.ToString()).CamelCaseToSpaceSeparated();
                deviceNameList.Add((string)item.SelectToken("DeviceName") + " [" + methodName + "]");
            }
            int count = jArray.Count;
            if (count > 0) returnValue = ValueTransformer.CountTransformer(count, "Device", "Devices") + " - " + string.Join(",", deviceNameList);
            if (count == 0) returnValue = "-";
        });
        return returnValue;
    }

    /// <summary>
    /// Summarises Email, PhoneNumber and AlternativePhoneNumber from a JSON object. A field counts
    /// only when it is present and its text is non-empty. Example: both phones and an email give "2
    /// phone numbers, 1 email - p1, p2, e". One phone and an email give "1 phone number, 1 email -
    /// p1, e". An email alone gives just "e".
    /// </summary>
    public static string JsonTransformer_MFAUserContactDetails(object value, object obj = null)
    {
        if (value == null)
            return "-";
        string returnValue = "";
        ExceptionUtil.Try(() =>
        {
            JToken jtoken = JToken.Parse((string)value);

            JToken email = jtoken.SelectToken("Email");
            JToken phoneNumber = jtoken.SelectToken("PhoneNumber");
            JToken alternativePhoneNumber = jtoken.SelectToken("AlternativePhoneNumber");

            int mailCount = 0;
            int phoneNumbersCount = 0;
            if (email != null && email.ToString().Length > 0)
                mailCount++;
            if (phoneNumber != null && phoneNumber.ToString().Length > 0)
                phoneNumbersCount++;
            if (alternativePhoneNumber != null && alternativePhoneNumber.ToString().Length > 0)
                phoneNumbersCount++;

            // Plural wording is used only when both phone fields are filled.
            string phoneString = phoneNumbersCount > 1 ? "phone numbers" : "phone number";

            // The count prefix appears only when more than one contact is present, so a single
            // contact is shown bare.
            if (phoneNumbersCount + mailCount > 1)
                returnValue = $"{phoneNumbersCount} {phoneString}" + (mailCount > 0 ? $", {mailCount} email - " : " - ");
            // With a single phone, whichever of the two fields is non-empty is shown.
            if (phoneNumbersCount > 1) returnValue += $"{phoneNumber}, {alternativePhoneNumber}";
            else if (phoneNumbersCount > 0) returnValue += $"{(phoneNumber != null && phoneNumber.ToString().Length > 0 ? $"{phoneNumber}" : $"{alternativePhoneNumber}")}";

            // The comma goes before the email only when a phone number was written ahead of it.
            if (mailCount > 0) returnValue += $"{(phoneNumbersCount > 0 ? ", " : "")}{email}";
        });
        return returnValue;
    }

    /// <summary>
    /// The flag value is turned into names of MsolMFAMethodTypes, and the methods are counted by
    /// splitting on commas. Example: "A, B, C" becomes "3 Methods (A, B, C)". A single name, or
    /// "-", is returned unchanged.
    /// </summary>
    public static string FlagTransformer_AllMFAMethods(object value, object obj = null)
    {
        if (value == null)
            return "-";
        string returnValue = ValueTransformer.EnumTransformer_Flag(typeof(MsolMFAMethodTypes), value.ToString());
        int methodCount = returnValue.Split(',').Length;
        return returnValue.Equals("-") || methodCount <= 1 ? returnValue : $"{methodCount} Methods ({returnValue})";
    }

    /// <summary>
    /// Shows the boolean only when the row's MFAStatus is 1 or 2; every other status gives "-".
    /// </summary>
    public static string BooleanTransformer_MFAActivation(object value, object obj = null)
    {
        try
        {
            // If obj is null or has no MFAStatus property, unboxing the null result to int throws
            // NullReferenceException, which the catch below turns into "-".
            int casted = (int)obj?.GetType().GetProperty("MFAStatus")?.GetValue(obj); // Extract Obj
            Log.Info($"casted Obj : {casted} : {value}");
            if (casted == 1 || casted == 2)
                return ValueTransformer.BooleanTransformer("Yes", value, obj);
            return "-";
        }
        catch (NullReferenceException)
        {
            return "-";
        }
    }

    public static string CountTransformer_DaysSincePasswordLastSet(object value, object obj = null)
    {
        return ValueTransformer.CountTransformer(value, "Day", "Days", "Changed Today");
    }

    /// <summary>
    /// The value must be a boxed int, or the cast throws. Zero or a positive number counts days
    /// left. A negative number is shown as elapsed time: -3 becomes "Expired " plus the count text
    /// for 3 "day"/"days", plus " ago".
    /// </summary>
    public static string CountTransformer_DaysToPasswordExpiry(object value, object obj = null)
    {
        if (value == null)
            return "-";
        int data = (int)value;
        return data >= 0 ? ValueTransformer.CountTransformer(value, "Day", "Days", "Expires Today") : "Expired " + ValueTransformer.CountTransformer(Math.Abs(data), "day", "days") + " ago";
    }

    public static string DateTransformer_PasswordExpiryDate(object value, object obj = null)
    {
        // The helper's "-" result for a missing date is reworded as "Password Never Expires".
        string day = ValueTransformer.DateTimeTransformer_withRelativeNumberOfDays(value);
        return day.Equals("-") ? "Password Never Expires" : day;
    }

    /// <summary>
    /// Decodes two bits of MsolPasswordNeverExpiresSource. If both are set, the result is "User's
    /// Password Profile, Domain Password Policy". If neither is set, it is "-".
    /// </summary>
    public static string FlagTransformer_PasswordNeverExpiresSource(object value, object obj = null)
    {
        if (value == null)
            return "-";
        int nvalue = (int)value;
        string returnValue = "";
        if ((nvalue & (int)MsolPasswordNeverExpiresSource.UserProfile) == (int)MsolPasswordNeverExpiresSource.UserProfile)
        {
            returnValue += $"User's Password Profile";
        }
        if ((nvalue & (int)MsolPasswordNeverExpiresSource.PasswordPolicy) == (int)MsolPasswordNeverExpiresSource.PasswordPolicy)
        {
            returnValue += (returnValue.Length > 0 ? ", " : "") + $"Domain Password Policy";
        }
        return returnValue.Length > 0 ? returnValue : "-";
    }

    public static string NumberTransformer_PasswordPolicyDays(object value, object obj = null)
    {
        // obj must be non-null and expose a bool PasswordNeverExpires, since unboxing a null
        // result to bool throws and nothing catches it here. When the flag is true the policy days
        // are hidden as "-".
        return (bool)obj?.GetType().GetProperty("PasswordNeverExpires")?.GetValue(obj) ? "-" : ValueTransformer.Suffix_Day(Convert.ToInt32(value), obj);
    }

    public static string StringTransformer_Subscription(object value, object obj = null)
    {
        if (value == null || value.ToString().IsNullOrEmpty())
        {
            return "-";
        }

        string returnValue = value.ToString();
        // Entries are counted by commas. "A,B" becomes "2 Subscriptions (A,B)", while a single
        // name is returned as is.
        int servicePlansCount = returnValue.Split(',').Length;

        return servicePlansCount > 1 ? $"{servicePlansCount} Subscriptions ({returnValue})" : returnValue;
    }

    /// <summary>
    /// Reads ServicePlan.ServiceName from each array item. The name is mapped through
    /// Office365ServiceType.Parse, and the raw name is used when that mapping yields null. An empty
    /// array yields an empty string, not "-". Any parse or lookup exception is logged and gives
    /// "-".
    /// </summary>
    public static string JsonTransformer_SubscriptionServices(object value, object obj = null)
    {
        if (value != null)
        {
            int servicesCount = 0;
            string servicesNames = "";
            try
            {
                JArray servicesArray = JArray.Parse((string)value);
                foreach (JToken serviceInfo in servicesArray)
                {
                    servicesCount++;
                    JToken serviceDetails = serviceInfo.SelectToken("ServicePlan");
                    servicesNames += (servicesNames.Length > 0 ? ", " : "");
                    servicesNames += Office365ServiceType.Parse(serviceDetails.SelectToken("ServiceName").ToString())?.service ?? serviceDetails.SelectToken("ServiceName").ToString();
                }
                return servicesCount > 1 ? $"{servicesCount} Services ({servicesNames})" : servicesNames;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }
        return "-";
    }

    public static string JsonTransformer_SubscriptionServices_Graph(object value, object obj = null)
    {
        if (value != null)
        {
            int servicesCount = 0;
            string servicesNames = "";
            try
            {
                // Each entry needs a servicePlanId holding a valid GUID; a missing key or a bad
                // GUID throws, and the catch below returns "-".
                List<Dictionary<string, object>> servicesArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)value);
                List<string> subscriptionIds = new List<string>();
                foreach (Dictionary<string, object> serviceInfo in servicesArray)
                {
                    servicesCount++;
                    string serviceName = ServicePlansInfo.GetFriendlyName(new Guid(serviceInfo["servicePlanId"].ToString()));
                    // Results that still parse as a GUID are held back and appended after the
                    // readable names. Example: known X, unresolved G, known Y give "3 Services (X,
                    // Y, G)".
                    if (Guid.TryParse(serviceName, out _))
                        subscriptionIds.Add(serviceName);
                    else
                        servicesNames += (servicesNames.Length > 0 ? ", " : "") + serviceName;
                }

                if (subscriptionIds.Count > 0)
                {
                    servicesNames += (servicesNames.Length > 0 ? ", " : "") + string.Join(", ", subscriptionIds);
                }

                return servicesCount > 1 ? $"{servicesCount} Services ({servicesNames})" : servicesNames;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }
        return "-";
    }

    public static string DateTimeTransformer_NextLifecycleActivity(object value, object obj = null)
    {
        if (value == null)
            return "-";
        // obj must expose an int Status property. With a null obj or no such property, unboxing
        // null throws, and nothing here catches it.
        int status = (int)obj?.GetType().GetProperty("Status")?.GetValue(obj);
        // The date is rendered relative to today without a time of day, then prefixed according to
        // the subscription status.
        string day = ValueTransformer._DateTimeTransformer_withRelativeNumberOfDays(value, obj: obj, includeTime: false);

        switch (status)
        {
            case (int)SubscriptionStatus.Warning:
                return "Will Expire " + day;
            case (int)SubscriptionStatus.Suspended:
                return "Will be Suspended " + day;
            case (int)SubscriptionStatus.LockedOut:
                return "Will be Deleted " + day;
            case (int)SubscriptionStatus.Enabled:
                // Enabled and MovedToLockBox show only the date, and a null date becomes an empty
                // string. Statuses not listed here give "-".
                return day ?? "";
            case (int)SubscriptionStatus.Deleted:
                return "Will be Deleted " + day;
            case (int)SubscriptionStatus.MovedToLockBox:
                return day ?? "";
        }
        return "-";
    }

    public static string DateTimeTransformer_NextLifecycleActivity_Graph(object value, object obj = null)
    {
        if (value == null)
            return "-";
        // obj must be a SubscribedSku, or this cast throws InvalidCastException.
        SubscribedSku msolAccountSku = (SubscribedSku)obj;
        int status = msolAccountSku.Status;
        string day = ValueTransformer._DateTimeTransformer_withRelativeNumberOfDays(value, obj: obj, includeTime: false);

        switch (status)
        {
            case (int)subscribedSkuSkuStatus.GracePeriod:
                return "Will Expire " + day;
            case (int)subscribedSkuSkuStatus.Suspended:
                return "Will be Suspended " + day;
            case (int)subscribedSkuSkuStatus.Deleted:
                return "Will be Deleted " + day;
            case (int)subscribedSkuSkuStatus.Enabled:
                return day ?? "";
            // Trial is worded like Deleted, and Warning shows only the date.
            case (int)subscribedSkuSkuStatus.Trial:
                return "Will be Deleted " + day;
            case (int)subscribedSkuSkuStatus.Warning:
                return day ?? "";
        }
        return "-";
    }

    /// <summary>
    /// obj is read by dynamic binding, so the property name is resolved at run time. A null obj or
    /// a missing soonToBeRemovedSubscriptionName raises one of the caught exceptions and yields
    /// "-".
    /// </summary>
    public static string DateTransformer_SubscriptionDeletionDetails(object value, dynamic obj)
    {
        try
        {
            // The status is fixed at 2, so the wording is whichever
            // LockboxAccountTransferActionInfoStatus case has that value.
            return DateTransformer_SubscriptionNextLifecycleDetails(value, obj.soonToBeRemovedSubscriptionName, 2);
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
    /// Reads earlyExpiredSubscriptionActionInfo from obj, then its name and status. A missing name
    /// property leaves the name null, which concatenates as empty, giving "'' will be ...". A
    /// missing action-info value or status property throws, because nothing here catches it.
    /// </summary>
    public static object DateTransformer_EarlyExpiredLifeCycleDetails(object value, object obj)
    {
        if (value == null)
            return "-";
        Type msolObjType = obj.GetType();
        PropertyInfo subscriptionActionInfo = msolObjType.GetProperty("earlyExpiredSubscriptionActionInfo");
        object subscriptionActionInfoAsObj = subscriptionActionInfo.GetValue(obj);
        Type subActionInfoType = subscriptionActionInfoAsObj.GetType();
        PropertyInfo nameProperty = subActionInfoType.GetProperty("name");
        PropertyInfo statusProperty = subActionInfoType.GetProperty("status");
        var name = nameProperty?.GetValue(subscriptionActionInfoAsObj)?.ToString();
        var status = (int)statusProperty.GetValue(subscriptionActionInfoAsObj);
        return DateTransformer_SubscriptionNextLifecycleDetails(value, name, status);
    }

    /// <summary>
    /// Only the Suspended and Deleted statuses produce text; every other status gives "-". Example:
    /// name "E5" with Suspended gives "'E5' will be Suspended " followed by the relative date.
    /// </summary>
    private static string DateTransformer_SubscriptionNextLifecycleDetails(object value, string subscriptionName, int subscriptionStatus)
    {
        if (value == null)
            return "-";

        // A fresh empty object is passed as obj, so the date helper gets none of the row's
        // properties.
        string day = ValueTransformer._DateTimeTransformer_withRelativeNumberOfDays(value, obj: new object(), includeTime: false);

        switch (subscriptionStatus)
        {
            case (int)LockboxAccountTransferActionInfoStatus.Suspended:
                return "'" + subscriptionName + "' will be Suspended " + day;
            case (int)LockboxAccountTransferActionInfoStatus.Deleted:
                return "'" + subscriptionName + "' will be Deleted " + day;
        }
        return "-";
    }
}
